using System;

namespace DLib
{
    /// <summary>
    /// A DLib v1 database (read only)
    /// </summary>
    public class DBase
    {
        public DTable GetTable(string name) { throw new NotImplementedException("issue 6"); }
        public void ShutDown() { throw new NotImplementedException("issue 6"); }
    }

    public class DTableSchema
    {
        public short GetColNoByName(string name) { throw new NotImplementedException("issue 6"); }
        public string GetColumnName(ushort colNo) { throw new NotImplementedException("issue 6"); }
    }

    public class DTable
    {
        public DTableSchema Info { get { throw new NotImplementedException("issue 6"); } }
        public long RowCount { get { throw new NotImplementedException("issue 6"); } }
        public System.Collections.Generic.List<DRow> GetRows(long start, long end) { throw new NotImplementedException("issue 6"); }
        public System.Collections.Generic.List<long> GetRowIds(long start, long end) { throw new NotImplementedException("issue 6"); }
        public System.Collections.Generic.List<PseudoRow> GetPseudoRowsByIds(System.Collections.Generic.List<long> ids) { throw new NotImplementedException("issue 6"); }
        public System.Collections.Generic.List<DRow> GetRows(System.Collections.Generic.List<PseudoRow> rows) { throw new NotImplementedException("issue 6"); }
    }

    public class DRow
    {
        public System.Collections.Generic.List<byte[]> Values { get; } = new System.Collections.Generic.List<byte[]>();
        public System.Collections.Generic.Dictionary<short, byte[]> DynValues { get; } = new System.Collections.Generic.Dictionary<short, byte[]>();
    }

    public class PseudoRow
    {
    }
}
