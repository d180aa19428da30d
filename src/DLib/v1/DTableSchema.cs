using System.Collections.Generic;

namespace DLib
{
    /// <summary>
    /// The columns of a DLib v1 table, by number
    /// </summary>
    public class DTableSchema
    {
        private List<string> m_names = new List<string>();

        internal void AddColumn(string name)
        {
            m_names.Add(name);
        }

        /// <summary>
        /// The number of the column, or -1 when the table does not have it
        /// </summary>
        public short GetColNoByName(string name)
        {
            return (short)m_names.IndexOf(name);
        }

        public string GetColumnName(ushort colNo)
        {
            return m_names[colNo];
        }
    }
}
