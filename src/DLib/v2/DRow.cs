/*
 * Holds one row of a v2 table as encoded values bound to its DTable: column numbers below the
 * fixed count index Values, and higher ones go into DynValues. Setters resolve names through the
 * table, adding unknown columns, and ToDataRow and FromDataRow convert to and from the name-keyed
 * DataRow.
 */
using System;
using System.Collections.Generic;
using DLib.Common;

namespace DLib.v2
{
    /// <summary>
    /// A row of a table: the values of the fixed columns and those of the dynamic columns by column number
    /// </summary>
    public class DRow
    {
        private DTable m_table;

        internal DRow(DTable table)
        {
            m_table = table;
            // The list is built from an array of NumFixedCols nulls, so every fixed column has a
            // slot and Values.Count marks where the dynamic columns start.
            Values = new List<byte[]>(new byte[table.NumFixedCols][]);
            DynValues = new Dictionary<short, byte[]>();
            RowNo = -1;
        }

        internal long RowNo { get; set; }

        public List<byte[]> Values { get; private set; }
        public Dictionary<short, byte[]> DynValues { get; private set; }

        public DTableInfo TableInfo
        {
            get { return m_table.Info; }
        }

        public void SetValue(string column, byte[] value)
        {
            SafeSetValue(column, value, TypeCode.String);
        }

        public void SetValue(string column, string value)
        {
            SafeSetValue(column, ByteConverter.ToByteArray(value), TypeCode.String);
        }

        public void SetValue(string column, int value)
        {
            SafeSetValue(column, ByteConverter.ToByteArray(value), TypeCode.Int32);
        }

        public void SetValue(string column, DateTime value)
        {
            SafeSetValue(column, ByteConverter.ToByteArray(value), TypeCode.DateTime);
        }

        /// <summary>
        /// Sets a value, adding the column to the table with the given type when it does not have it
        /// </summary>
        public void SafeSetValue(string column, byte[] value, TypeCode type)
        {
            // The table returns the column's number, adding the column when needed; a number
            // within Values is a fixed column.
            short colNo = m_table.GetOrAddColumn(column, type);
            if (colNo < Values.Count)
                Values[colNo] = value;
            else
                DynValues[colNo] = value;
        }

        public byte[] GetValue(short colNo)
        {
            // A negative number, such as -1 from GetColNoByName for an unknown name, also passes
            // this test and makes Values throw.
            if (colNo < Values.Count)
                return Values[colNo];

            byte[] value;
            return DynValues.TryGetValue(colNo, out value) ? value : null;
        }

        public DataRow ToDataRow()
        {
            DataRow row = new DataRow();
            DColumns columns = m_table.Info.Columns;
            for (short i = 0; i < Values.Count; i++)
            {
                // Null values are left out, so the DataRow only names columns that have a value;
                // fixed columns come first, then dynamic ones in dictionary order.
                if (Values[i] != null)
                    row.Add(columns[i].Name, new DataValue(columns[i].Type, Values[i]));
            }
            foreach (KeyValuePair<short, byte[]> dyn in DynValues)
            {
                if (dyn.Value != null)
                    row.Add(columns[dyn.Key].Name, new DataValue(columns[dyn.Key].Type, dyn.Value));
            }
            return row;
        }

        public void FromDataRow(DataRow row, DTableInfo info, DTable table)
        {
            m_table = table;
            List<string> columns = null;
            List<DataValue> values = null;
            // Each column goes through SafeSetValue with its own type, so columns the table lacks
            // are added.
            row.GetColumnsAndValues(ref columns, ref values);
            for (int i = 0; i < columns.Count; i++)
                SafeSetValue(columns[i], values[i].Bytes, values[i].Type);
        }

        public void UpdateTable(DTable table, DTableInfo info)
        {
            m_table = table;
        }

        /// <summary>
        /// Drops the dynamic columns that were given no value
        /// </summary>
        public void PrepareForInsert()
        {
            List<short> empty = new List<short>();
            foreach (KeyValuePair<short, byte[]> dyn in DynValues)
            {
                if (dyn.Value == null)
                    empty.Add(dyn.Key);
            }
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws; with {40: null, 41: data}, only 41 is left.
            empty.ForEach(k => DynValues.Remove(k));
        }
    }
}
