using System;

namespace selmcrmi.DbStructure
{
    public class LogTableInfo
    {
    }

    public static class DbStructureInfo
    {
        public static LogTableInfo GetLogTableInfoByName(string tableName)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
