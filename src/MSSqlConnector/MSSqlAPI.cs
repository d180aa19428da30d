using System;
using System.Collections.Generic;
using System.Data;
using DLib.v2;

namespace MSSqlConnector
{
    public class ConnectionInfo
    {
        public string ServerInstance { get; set; }
        public bool UseWindowsAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ColumnDefinition
    {
        public string SqlColumnName { get; set; }
        public TypeCode DLibColumnType { get; set; }
    }

    public class MSSqlClient
    {
        public bool GetDataTable(out DataTable table, IEnumerable<ColumnDefinition> columns) { throw new NotImplementedException("issue 10"); }
        public bool Insert(DataTable table, IEnumerable<ColumnDefinition> columns) { throw new NotImplementedException("issue 10"); }
        public bool TableExists() { throw new NotImplementedException("issue 10"); }
        public bool UpdateTable(IEnumerable<ColumnDefinition> columns) { throw new NotImplementedException("issue 10"); }
        public bool CreateTable(IEnumerable<ColumnDefinition> columns) { throw new NotImplementedException("issue 10"); }
        public void DisconnectFromServer() { throw new NotImplementedException("issue 10"); }
    }

    public static class MSSqlAPI
    {
        public static Dictionary<string, string> CreateColumnMap(IEnumerable<ColumnDefinition> columns) { throw new NotImplementedException("issue 10"); }
        public static bool CreateMSSqlClient(ConnectionInfo info, string database, string table, out string message, out MSSqlClient client) { throw new NotImplementedException("issue 10"); }
        public static bool ConvertColumnList(List<DColInfo> columns, ref List<ColumnDefinition> sqlColumns, bool withDescription) { throw new NotImplementedException("issue 10"); }
    }
}
