namespace DLib
{
    /// <summary>
    /// A reference to a row of a DLib v1 table by its number
    /// </summary>
    public class PseudoRow
    {
        public PseudoRow(long rowId)
        {
            RowId = rowId;
        }

        public long RowId { get; private set; }
    }
}
