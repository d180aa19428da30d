using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace selmcrmi.DataStructure
{
    /// <summary>
    /// Maps the older versions' column names, tag hashes and system tag order to the DLib v2 names
    /// </summary>
    public static class FieldMappings
    {
        public class SysTags : ArrayList
        {
        }

        public static Dictionary<string, string> NameMapper() { return new Dictionary<string, string>(); }
        public static Dictionary<string, string> ImportOpNameMapper() { return new Dictionary<string, string>(); }
        public static Dictionary<string, string> HashToNameMapper() { return new Dictionary<string, string>(); }
        public static Dictionary<string, string> W3CToNameMapper(SqlConnection connection) { throw new NotImplementedException("issue 9"); }
        public static Dictionary<string, TypeCode> TagConflictMapper() { return new Dictionary<string, TypeCode>(); }
        public static Dictionary<string, string> SqlExtTagMapper() { return new Dictionary<string, string>(); }
        public static List<string> IgnoredColumnsMapper() { return new List<string>(); }
        public static List<string> EvtFieldsAnonymized() { return new List<string>(); }
        public static List<string> OracleFieldsAnonymized() { return new List<string>(); }
        public static List<string> SqlFieldsAnonymized() { return new List<string>(); }
        public static List<int> SysIndexesAnonymized() { return new List<int>(); }
        public static string SanitizeFieldName(string name) { throw new NotImplementedException("issue 6"); }
    }
}
