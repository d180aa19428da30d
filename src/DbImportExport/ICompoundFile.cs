namespace DbImportExport
{
    /// <summary>
    /// A legacy export file: named data blocks listed in a footer
    /// </summary>
    public interface ICompoundFile
    {
        CFFooter Footer { get; }
        CFDataBlock ReadDataBlock(int index);
        void CloseFile();
    }
}
