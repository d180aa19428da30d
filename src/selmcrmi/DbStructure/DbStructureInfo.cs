namespace selmcrmi.DbStructure
{
    /// <summary>
    /// Looks up the log tables of the older versions (only Processor's unused GetTableInfo calls it)
    /// </summary>
    public static class DbStructureInfo
    {
        public static LogTableInfo GetLogTableInfoByName(string tableName)
        {
            return new LogTableInfo();
        }
    }
}
