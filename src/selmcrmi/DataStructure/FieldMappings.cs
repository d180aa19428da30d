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
        /// <summary>
        /// The names of the system tags (%@NN@value~NN~%), in the order they come
        /// </summary>
        public class SysTags : ArrayList
        {
            public SysTags()
            {
                Add("computer");
                Add("user sid");
            }
        }

        /// <summary>
        /// Older column names to DLib v2 column names; case-insensitive: the legacy SQL database has the
        /// upper-case forms of the legacy names (EVENT_ID for event_id)
        /// </summary>
        public static Dictionary<string, string> NameMapper()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // DLib v1 tables: their columns carry the DLib v2 names
                { "date", "date" },
                { "time", "time" },
                { "log name", "log name" },
                { "monitored machine", "monitored machine" },
                { "computer", "computer" },
                { "source device", "source device" },
                { "event id", "event id" },
                { "description id", "description id" },
                { "os version", "os version" },
                { "importance", "importance" },
                { "in work hours", "in work hours" },
                { "isadmin", "isadmin" },
                { "user sid", "user sid" },
                { "action", "action" },
                { "severity", "severity" },
                { "facility", "facility" },
                { "snmp version", "snmp version" },
                { "trap data", "trap data" },
                { "session id", "session id" },
                { "entry id", "entry id" },
                { "statement id", "statement id" },
                { "return code", "return code" },
                { "session cpu", "session cpu" },
                { "proxy session id", "proxy session id" },
                { "instance number", "instance number" },
                { "scn", "scn" },
                { "dbid", "dbid" },
                { "logoff lread", "logoff lread" },
                { "logoff pread", "logoff pread" },
                { "logoff lwrite", "logoff lwrite" },
                { "duration", "duration" },
                { "database id", "database id" },
                { "transaction id", "transaction id" },
                // Legacy export files (.exp): the lower-case legacy columns of their blocks
                { "monitored_machine", "monitored machine" },
                { "source_device", "source device" },
                { "event_id", "event id" },
                { "description_id", "description id" },
                { "os_version", "os version" },
                { "in_work_hours", "in work hours" },
                { "user_sid", "user sid" },
                { "snmp_version", "snmp version" },
                { "trap_data", "trap data" },
                { "message", "message" },
                { "session_id", "session id" },
                { "entry_id", "entry id" },
                { "statement_id", "statement id" },
                { "return_code", "return code" },
                { "session_cpu", "session cpu" },
                { "proxy_session_id", "proxy session id" },
                { "instance_number", "instance number" },
                { "logoff_lread", "logoff lread" },
                { "logoff_pread", "logoff pread" },
                { "logoff_lwrite", "logoff lwrite" },
                { "database_id", "database id" },
                { "transaction_id", "transaction id" },
                // W3C entries get these from their file (see Processor.ImportW3CelfEntriesFromFile)
                { "version", "version" },
                { "software", "software" },
                { "file name", "file name" },
                // Legacy SQL w3celf_entries: the id of its file, which brings the file's version, software and name
                { "w3celf_id", "w3celf id" },
            };
        }

        /// <summary>
        /// Names of the import operations to DLib v2 column names
        /// </summary>
        public static Dictionary<string, string> ImportOpNameMapper()
        {
            return new Dictionary<string, string>
            {
                // DLib v1 sql table: the column whose name maps to "computer" is set by its own name here
                { "computer", "computer" },
            };
        }

        /// <summary>
        /// Hashes of the extended tags (%@hash@value~hash~%) to DLib v2 column names
        /// </summary>
        public static Dictionary<string, string> HashToNameMapper()
        {
            return new Dictionary<string, string>
            {
                { "20", "object name" },
                { "21", "session id" },             // the logon id, hex ("0x3e7"), see TagConflictMapper
            };
        }

        /// <summary>
        /// Ids of the legacy database's W3C extra fields (%id@value~id~) to DLib v2 column names
        /// </summary>
        public static Dictionary<string, string> W3CToNameMapper(SqlConnection connection)
        {
            var map = new Dictionary<string, string>();
            try
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand("SELECT FIELD_ID, FIELD_NAME FROM w3celf_extra_fields", connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader["FIELD_NAME"].ToString();
                        map[reader["FIELD_ID"].ToString()] = name == "computer" ? "source device" : name == "event-id" ? "event id" : name;
                    }
                }
            }
            catch (Exception e)
            {
                DLib.Common.Logging.GFILog.LogException(e);
            }
            finally
            {
                connection.Close();
            }
            return map;
        }

        /// <summary>
        /// Columns that a tag's text value must be parsed into, by their type
        /// </summary>
        public static Dictionary<string, TypeCode> TagConflictMapper()
        {
            return new Dictionary<string, TypeCode>
            {
                { "session id", TypeCode.Int64 },
            };
        }

        /// <summary>
        /// Hashes of the SQL Server audit extended tags to DLib v2 column names
        /// </summary>
        public static Dictionary<string, string> SqlExtTagMapper()
        {
            return new Dictionary<string, string>
            {
                { "30", "database name" },
                { "31", "statement" },
            };
        }

        /// <summary>
        /// Older columns (lower case) that are not moved
        /// </summary>
        public static List<string> IgnoredColumnsMapper()
        {
            return new List<string>
            {
            };
        }

        /// <summary>
        /// Windows events columns (DLib v2 names, and the lower-case legacy names of the .exp blocks) that are kept anonymized
        /// </summary>
        public static List<string> EvtFieldsAnonymized()
        {
            return new List<string>
            {
                "user sid",
                "source device",
                "user_sid",
                "source_device",
            };
        }

        /// <summary>
        /// Oracle audit columns (DLib v2 names, and the lower-case legacy names of the .exp blocks) that are kept anonymized
        /// </summary>
        public static List<string> OracleFieldsAnonymized()
        {
            return new List<string>
            {
                "user sid",
                "source device",
                "user_sid",
                "source_device",
            };
        }

        /// <summary>
        /// SQL Server audit columns (DLib v2 names, and the lower-case legacy names of the .exp blocks) that are kept anonymized
        /// </summary>
        public static List<string> SqlFieldsAnonymized()
        {
            return new List<string>
            {
                "user sid",
                "source device",
                "user_sid",
                "source_device",
            };
        }

        /// <summary>
        /// Positions of the anonymized system tags (see SysTags)
        /// </summary>
        public static List<int> SysIndexesAnonymized()
        {
            return new List<int>
            {
                0,
                1,
            };
        }

        /// <summary>
        /// A tag or field name as a DLib v2 column name: trimmed, lower case
        /// </summary>
        public static string SanitizeFieldName(string name)
        {
            return name.Trim().ToLowerInvariant();
        }
    }
}
