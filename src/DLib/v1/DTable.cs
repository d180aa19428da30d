using System;
using System.Collections.Generic;
using System.IO;

namespace DLib
{
    /// <summary>
    /// A table of a DLib v1 database, read whole from its file: "DLIB1", Int32 column count, each column
    /// (string name, byte TypeCode), Int64 row count, each row: each column (Int32 length, -1 for null, bytes),
    /// Int32 dynamic count, each (Int16 column number, Int32 length, bytes)
    /// </summary>
    public class DTable
    {
        private DTableSchema m_info = new DTableSchema();
        private List<DRow> m_rows = new List<DRow>();

        internal DTable(string file)
        {
            if (!File.Exists(file))
                return;

            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                if (reader.ReadString() != "DLIB1")
                    throw new InvalidDataException("Not a DLib v1 table: " + file);

                int colCount = reader.ReadInt32();
                for (int i = 0; i < colCount; i++)
                {
                    m_info.AddColumn(reader.ReadString());
                    reader.ReadByte(); // the type code: values move on as they are stored
                }

                long rowCount = reader.ReadInt64();
                for (long r = 0; r < rowCount; r++)
                {
                    DRow row = new DRow();
                    for (int i = 0; i < colCount; i++)
                        row.Values.Add(ReadValue(reader));

                    int dynCount = reader.ReadInt32();
                    for (int i = 0; i < dynCount; i++)
                    {
                        short colNo = reader.ReadInt16();
                        row.DynValues[colNo] = ReadValue(reader);
                    }
                    m_rows.Add(row);
                }
            }
        }

        public DTableSchema Info
        {
            get { return m_info; }
        }

        public long RowCount
        {
            get { return m_rows.Count; }
        }

        /// <summary>
        /// The rows start..end, end included
        /// </summary>
        public List<DRow> GetRows(long start, long end)
        {
            end = Math.Min(end, RowCount - 1);
            return end < start ? new List<DRow>() : m_rows.GetRange((int)start, (int)(end - start + 1));
        }

        /// <summary>
        /// The row numbers from start up to end, end left out
        /// </summary>
        public List<long> GetRowIds(long start, long end)
        {
            List<long> ids = new List<long>();
            for (long id = start; id < Math.Min(end, RowCount); id++)
                ids.Add(id);
            return ids;
        }

        public List<PseudoRow> GetPseudoRowsByIds(List<long> ids)
        {
            return ids.ConvertAll(id => new PseudoRow(id));
        }

        public List<DRow> GetRows(List<PseudoRow> rows)
        {
            return rows.ConvertAll(p => m_rows[(int)p.RowId]);
        }

        private static byte[] ReadValue(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : reader.ReadBytes(length);
        }
    }
}
