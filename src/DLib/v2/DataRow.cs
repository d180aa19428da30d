/*
 * Maps column names, case-insensitively, to DataValues while keeping the order in which columns
 * were first added, which GetColumnsAndValues returns.
 */
using System;
using System.Collections.Generic;

namespace DLib.v2
{
    /// <summary>
    /// A row as column name to typed value
    /// </summary>
    public class DataRow
    {
        private readonly List<string> m_columns = new List<string>();
        private readonly Dictionary<string, DataValue> m_values = new Dictionary<string, DataValue>(StringComparer.OrdinalIgnoreCase);

        public void Add(string column, DataValue value)
        {
            // A repeated name in any case replaces the value but keeps its first position and
            // spelling: Add("Name", a) then Add("name", b) gives ["Name"] with b.
            if (!m_values.ContainsKey(column))
                m_columns.Add(column);
            m_values[column] = value;
        }

        public void GetColumnsAndValues(ref List<string> columns, ref List<DataValue> values)
        {
            // Fresh lists replace whatever the caller passed, so changing them leaves the row
            // unchanged.
            columns = new List<string>(m_columns);
            values = m_columns.ConvertAll(c => m_values[c]);
        }

        public bool HasCol(string column)
        {
            return m_values.ContainsKey(column);
        }

        public DataValue GetValue(string column)
        {
            DataValue value;
            return m_values.TryGetValue(column, out value) ? value : null;
        }
    }
}
