namespace DbImportExport
{
    /// <summary>
    /// The name of a data block and where it lies in the file
    /// </summary>
    public class CFDataBlockInfo
    {
        public string Name { get; set; }
        public long Offset { get; set; }
        public int Length { get; set; }
    }
}
