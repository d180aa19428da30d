namespace DLib.v2.Storage
{
    /// <summary>
    /// A reference to a row of a table by its number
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
