/*
 * Holds a whole v2 table in memory as a list whose positions are the row numbers, loaded by
 * walking the index file's Int64 offsets into the data file. A record is the Int64 row number, the
 * Int32 fixed count followed by that many values, then the Int32 dynamic count followed by (Int16
 * column number, value) pairs. A value is an Int32 length (-1 for null) and its bytes. Writes only
 * append records and move index entries, so RebuildIndex can recover the index from the data file.
 * Queries are kept by id, and their results are row lists that RunQuery evaluates and
 * MarkDeletedFlag rewrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DLib.Common;
using DLib.v2.Storage;
using Filtering;

namespace DLib.v2
{
    using GFILog = DLib.Common.Logging.GFILog;
    using PseudoRow = DLib.v2.Storage.PseudoRow;

    /// <summary>
    /// A table of a DLib v2 database. On disk: its schema, its rows in a data file and an index file
    /// (row number to offset in the data file). A changed row is appended again and its index entry moved.
    /// </summary>
    public class DTable
    {
        private const string DeletedColumn = "is deleted";

        /// <summary>
        /// Row number N is always at position N, as Load and Insert enforce.
        /// </summary>
        private readonly List<DRow> m_rows = new List<DRow>();
        private readonly Dictionary<string, DQuery> m_queries = new Dictionary<string, DQuery>();
        /// <summary>
        /// Results exist only for queries that have been run; GetResultsCountForQuery tells
        /// "unknown" from "not run" by this dictionary.
        /// </summary>
        private readonly Dictionary<string, List<DRow>> m_results = new Dictionary<string, List<DRow>>();

        internal DTable(DBase dbase, string name)
        {
            DBase = dbase;
            Name = name;
            Load();
        }

        public string Name { get; private set; }
        public DBase DBase { get; private set; }
        public DTableInfo Info { get; private set; }

        public int NumFixedCols
        {
            get { return Info.NumFixedCols; }
        }

        public long RowCount
        {
            get { return m_rows.Count; }
        }

        private string SchemaFile { get { return Path.Combine(DBase.DataPath, Name + ".schema"); } }
        internal string DataFile { get { return Path.Combine(DBase.DataPath, Name + ".data"); } }
        internal string IndexFile { get { return Path.Combine(DBase.DataPath, Name + ".index"); } }

        /// <summary>
        /// Writes a new standard table's files
        /// </summary>
        internal static void Create(string dataPath, string name)
        {
            DTableInfo.CreateStandard(name).Save(Path.Combine(dataPath, name + ".schema"));
            File.WriteAllBytes(Path.Combine(dataPath, name + ".data"), new byte[0]);
            File.WriteAllBytes(Path.Combine(dataPath, name + ".index"), new byte[0]);
        }

        public DRow NewRow()
        {
            return new DRow(this);
        }

        public void AddDynamicColumn(string name, TypeCode type, bool indexed)
        {
            GetOrAddColumn(name, type);
        }

        internal short GetOrAddColumn(string name, TypeCode type)
        {
            // The schema is saved only when a column is added, and an existing name returns its
            // number whatever type is asked for.
            short colNo = Info.GetColNoByName(name);
            if (colNo < 0)
            {
                colNo = Info.AddColumn(name, type);
                Info.Save(SchemaFile);
            }
            return colNo;
        }

        public bool Insert(List<DRow> rows)
        {
            int first = m_rows.Count;
            try
            {
                foreach (DRow row in rows)
                {
                    row.UpdateTable(this, Info);
                    // Numbers follow on from the loaded rows: with 5 rows, a batch of 2 gets 5 and
                    // 6, which WriteRows uses to place their index entries at bytes 40 and 48.
                    row.RowNo = m_rows.Count;
                    m_rows.Add(row);
                }
                WriteRows(rows);
                return true;
            }
            catch (Exception e)
            {
                // Only the in-memory list is rolled back to its size before the call; callers see
                // false.
                m_rows.RemoveRange(first, m_rows.Count - first);
                GFILog.LogException(e);
                return false;
            }
        }

        public void InsertPacked(byte[] packedRows)
        {
            List<DRow> rows = new List<DRow>();
            foreach (DataRow dataRow in Utils.UnpackDataRows(packedRows))
            {
                DRow row = NewRow();
                row.FromDataRow(dataRow, Info, this);
                rows.Add(row);
            }
            if (!Insert(rows))
                throw new IOException("Cannot insert the rows into table " + Name + ".");
        }

        public List<long> GetRowIds(long start, long end)
        {
            List<long> ids = new List<long>();
            // Half-open and clamped: start -2, end 5 and 3 rows give 0, 1, 2.
            for (long id = Math.Max(0, start); id < Math.Min(end, RowCount); id++)
                ids.Add(id);
            return ids;
        }

        public List<PseudoRow> GetPseudoRowsByIds(List<long> ids)
        {
            return ids.ConvertAll(id => new PseudoRow(id));
        }

        public List<DRow> GetRows(List<PseudoRow> pseudoRows)
        {
            // The ids index the list directly, so an id outside 0..RowCount-1 throws.
            return pseudoRows.ConvertAll(p => m_rows[(int)p.RowId]);
        }

        /// <summary>
        /// Makes the index file again from the data file; the last record of a row number wins
        /// </summary>
        public void RebuildIndex()
        {
            Dictionary<long, long> offsets = new Dictionary<long, long>();
            using (Stream data = DBase.OpenFile(DataFile, false))
            {
                BinaryReader reader = new BinaryReader(data);
                while (data.Position < data.Length)
                {
                    long offset = data.Position;
                    try
                    {
                        // Later records of a row number overwrite earlier ones, because a changed
                        // row is appended again. A damaged tail stops the scan, and everything
                        // before it is kept.
                        offsets[ReadRecord(reader, data.Length).RowNo] = offset;
                    }
                    catch (Exception e) when (e is IOException || e is InvalidDataException)
                    {
                        GFILog.LogWarning("Data file of table {0} ends with a damaged record at {1}.", Name, offset);
                        break;
                    }
                }
            }

            File.WriteAllBytes(IndexFile, new byte[0]);
            using (Stream index = DBase.OpenFile(IndexFile, true))
            {
                BinaryWriter writer = new BinaryWriter(index);
                // Entries stop at the first missing row number: records for rows 0, 1 and 3 give
                // an index of two entries, and row 3 is no longer loaded.
                for (long rowNo = 0; offsets.ContainsKey(rowNo); rowNo++)
                    writer.Write(offsets[rowNo]);
                writer.Flush();
            }
            GFILog.LogInfo("Index of table {0} rebuilt.", Name);
            // Load reads the table again through the new index, so the rows in memory match the
            // files.
            Load();
        }

        public bool IsDeletionEnabled()
        {
            // True as soon as any row carries the deleted flag.
            return m_rows.Any(IsDeleted);
        }

        #region Queries

        public string AddQuery(DQuery query, out int errCode, out string errMsg)
        {
            string id = Guid.NewGuid().ToString();
            m_queries[id] = query;
            errCode = 0;
            errMsg = string.Empty;
            return id;
        }

        /// <summary>
        /// Evaluates the query's filter over the rows not marked deleted, in row order
        /// </summary>
        public void RunQuery(string queryId, bool synchronous)
        {
            FilterEvaluator evaluator = new FilterEvaluator(this);
            evaluator.Initialize(m_queries[queryId].Filter);
            // Rows are converted with ToDataRow one at a time; an unknown query id throws from the
            // dictionary lookup.
            m_results[queryId] = m_rows.Where(r => !IsDeleted(r) && evaluator.IsMatch(r.ToDataRow())).ToList();
        }

        /// <summary>
        /// The number of results, or -4 for an unknown query and -1 for one that has not run
        /// </summary>
        public long GetResultsCountForQuery(string queryId)
        {
            if (!m_queries.ContainsKey(queryId))
                return -4;
            return m_results.ContainsKey(queryId) ? m_results[queryId].Count : -1;
        }

        public List<DRow> GetResultsForQuery(string queryId, long start, long end)
        {
            List<DRow> results;
            if (!m_results.TryGetValue(queryId, out results))
                return null;

            start = Math.Max(0, start);
            // The range is inclusive and clamped: 10 results, start 8 and end 20 give results 8
            // and 9; a start past the end gives an empty list.
            end = Math.Min(end, results.Count - 1);
            return end < start ? new List<DRow>() : results.GetRange((int)start, (int)(end - start + 1));
        }

        public List<DRow> GetResultsForQueryWithoutAnon(string queryId, long start, long end)
        {
            return GetResultsForQuery(queryId, start, end);
        }

        public int RemoveQuery(string queryId)
        {
            m_queries.Remove(queryId);
            m_results.Remove(queryId);
            return 0;
        }

        public int MarkDeletedFlag(string queryId, bool deleted)
        {
            List<DRow> results;
            if (!m_results.TryGetValue(queryId, out results))
                return -4;

            // Only the rows of the last run of the query are flagged, so the query must have run;
            // otherwise -4 is returned.
            foreach (DRow row in results)
                row.SafeSetValue(DeletedColumn, ByteConverter.ToByteArray((byte)(deleted ? 1 : 0)), TypeCode.Byte);
            // Each flagged row is appended again and its index entry moved to the new record.
            WriteRows(results);
            return 0;
        }

        private bool IsDeleted(DRow row)
        {
            // The column is looked up on each call; a table without the column has no deleted
            // rows, and a null value counts as not deleted.
            short colNo = Info.GetColNoByName(DeletedColumn);
            byte[] value = colNo < 0 ? null : row.GetValue(colNo);
            return value != null && value[0] == 1;
        }

        #endregion

        #region Files

        private void Load()
        {
            Info = DTableInfo.Load(Name, SchemaFile);
            m_rows.Clear();
            // A missing index file acts as an empty one, so the table loads with no rows.
            using (Stream index = File.Exists(IndexFile) ? DBase.OpenFile(IndexFile, false) : new MemoryStream())
            using (Stream data = DBase.OpenFile(DataFile, false))
            {
                BinaryReader indexReader = new BinaryReader(index);
                BinaryReader dataReader = new BinaryReader(data);
                // A trailing fragment shorter than 8 bytes is ignored.
                while (index.Position + 8 <= index.Length)
                {
                    long offset = indexReader.ReadInt64();
                    try
                    {
                        // An entry must point inside the data file and at the record of the very
                        // row number it stands for. The first failure ends loading with a warning,
                        // leaving only the rows before it.
                        if (offset < 0 || offset >= data.Length)
                            throw new InvalidDataException("offset out of the data file");
                        data.Position = offset;
                        DRow row = ReadRecord(dataReader, data.Length);
                        if (row.RowNo != m_rows.Count)
                            throw new InvalidDataException("row number does not match");
                        m_rows.Add(row);
                    }
                    catch (Exception e) when (e is IOException || e is InvalidDataException)
                    {
                        GFILog.LogWarning("Index of table {0} is damaged at row {1}: {2}. Rebuild the index.", Name, m_rows.Count, e.Message);
                        break;
                    }
                }
            }
        }

        private DRow ReadRecord(BinaryReader reader, long length)
        {
            DRow row = new DRow(this);
            row.RowNo = reader.ReadInt64();
            // The fixed count must equal the schema's, so a record written under another number of
            // fixed columns is treated as damaged.
            if (row.RowNo < 0 || reader.ReadInt32() != NumFixedCols)
                throw new InvalidDataException("bad record header");

            for (int i = 0; i < NumFixedCols; i++)
                row.Values[i] = ReadValue(reader, length);

            int dynCount = reader.ReadInt32();
            // The count is bounded by the schema's columns before it drives the loop, and each
            // column number must fall among the dynamic ones.
            if (dynCount < 0 || dynCount > Info.Columns.Count)
                throw new InvalidDataException("bad dynamic column count");
            for (int i = 0; i < dynCount; i++)
            {
                short colNo = reader.ReadInt16();
                if (colNo < NumFixedCols || colNo >= Info.Columns.Count)
                    throw new InvalidDataException("bad dynamic column");
                row.DynValues[colNo] = ReadValue(reader, length);
            }
            return row;
        }

        private static byte[] ReadValue(BinaryReader reader, long length)
        {
            int size = reader.ReadInt32();
            if (size == -1)
                return null;
            // The length may not run past the given end: at position 96 of a 100-byte file, a
            // length of 8 is rejected. A read past the end throws EndOfStreamException, an
            // IOException, which the callers catch as damage.
            if (size < 0 || size > length - reader.BaseStream.Position)
                throw new InvalidDataException("bad value length");
            return reader.ReadBytes(size);
        }

        /// <summary>
        /// Appends the rows' records to the data file and points their index entries at them
        /// </summary>
        private void WriteRows(List<DRow> rows)
        {
            using (Stream data = DBase.OpenFile(DataFile, true))
            using (Stream index = DBase.OpenFile(IndexFile, true))
            {
                BinaryWriter dataWriter = new BinaryWriter(data);
                BinaryWriter indexWriter = new BinaryWriter(index);
                // Records always go at the end of the data file; older records of the same row
                // stay there unreferenced.
                data.Seek(0, SeekOrigin.End);
                foreach (DRow row in rows)
                {
                    // Each entry sits at RowNo * 8, so a new row extends the index and a changed
                    // row overwrites its old entry.
                    index.Position = row.RowNo * 8;
                    indexWriter.Write(data.Position);

                    dataWriter.Write(row.RowNo);
                    // The written fixed count is the row's own value count, which ReadRecord later
                    // checks against the schema's number of fixed columns.
                    dataWriter.Write(row.Values.Count);
                    foreach (byte[] value in row.Values)
                        WriteValue(dataWriter, value);
                    dataWriter.Write(row.DynValues.Count);
                    foreach (KeyValuePair<short, byte[]> dyn in row.DynValues)
                    {
                        dataWriter.Write(dyn.Key);
                        WriteValue(dataWriter, dyn.Value);
                    }
                }
                dataWriter.Flush();
                indexWriter.Flush();
            }
        }

        private static void WriteValue(BinaryWriter writer, byte[] value)
        {
            // -1 marks null, which is how ReadValue tells null from an empty value.
            writer.Write(value == null ? -1 : value.Length);
            if (value != null)
                writer.Write(value);
        }

        #endregion
    }
}
