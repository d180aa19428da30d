namespace DbImportExport
{
    /// <summary>
    /// The bytes of one data block
    /// </summary>
    public class CFDataBlock
    {
        public byte[] Data { get; set; }
    }
}
