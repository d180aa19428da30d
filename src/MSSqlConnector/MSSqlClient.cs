/*
 * Runs table checks, DDL and batched inserts against one SQL Server table over a connection it is
 * handed. A caller checks TableExists, then calls CreateTable or UpdateTable with the same
 * ColumnDefinition list, builds an empty DataTable with GetDataTable, fills it and passes it to
 * Insert. Insert finds each value by SqlColumnName, so the DataTable needs those column names,
 * which GetDataTable supplies. Statements that go through Execute log SqlException and return
 * false. The queries in TableExists and UpdateTable are not wrapped, so their errors reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using selmcrmi;

namespace MSSqlConnector
{
    /// <summary>
    /// An open connection to a SQL Server database and the table that events are exported to
    /// </summary>
    public class MSSqlClient
    {
        /// <summary>
        /// SQL Server accepts at most 1000 row value expressions in one INSERT ... VALUES, so rows
        /// are sent in batches of this size.
        /// </summary>
        private const int RowsPerInsert = 1000;

        private readonly SqlConnection m_connection;
        private readonly string m_table;

        public MSSqlClient(SqlConnection connection, string table)
        {
            m_connection = connection;
            m_table = table;
        }

        public bool TableExists()
        {
            // Matches the table name in any schema; the name is passed as an N'...' literal with
            // its quotes doubled.
            using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = " + Literal(m_table), m_connection))
            {
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        public bool CreateTable(IEnumerable<ColumnDefinition> columns)
        {
            // For example, the column "event id" of type Int32 becomes "[event_id] int NULL".
            return Execute("CREATE TABLE [" + m_table + "] (" + string.Join(", ", columns.Select(Definition)) + ")");
        }

        /// <summary>
        /// Adds to the table the columns it lacks
        /// </summary>
        public bool UpdateTable(IEnumerable<ColumnDefinition> columns)
        {
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // TOP 0 returns no rows, but the reader still exposes the table's column names.
            using (SqlCommand command = new SqlCommand("SELECT TOP 0 * FROM [" + m_table + "]", m_connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    existing.Add(reader.GetName(i));
                }
            }

            // Columns are compared by SQL name, ignoring case, and columns that already exist keep
            // their type. If nothing is missing, no statement runs and the method returns true.
            List<ColumnDefinition> missing = columns.Where(c => !existing.Contains(c.SqlColumnName)).ToList();
            return missing.Count == 0 || Execute("ALTER TABLE [" + m_table + "] ADD " + string.Join(", ", missing.Select(Definition)));
        }

        public bool GetDataTable(out DataTable table, IEnumerable<ColumnDefinition> columns)
        {
            // The table is created empty, and the method returns true in every case.
            table = new DataTable(m_table);
            foreach (ColumnDefinition column in columns)
            {
                // Column types follow DataType, which is derived from SqlType; for example,
                // tinyint and smallint columns both hold short.
                table.Columns.Add(column.SqlColumnName, column.DataType);
            }
            return true;
        }

        /// <summary>
        /// Inserts the rows of the data table with INSERT ... VALUES statements, the values written as literals
        /// </summary>
        public bool Insert(DataTable table, IEnumerable<ColumnDefinition> columns)
        {
            List<string> names = columns.Select(c => c.SqlColumnName).ToList();
            string insert = "INSERT INTO [" + m_table + "] ([" + string.Join("], [", names) + "]) VALUES ";
            // For example, 2500 rows give three statements of 1000, 1000 and 500 rows, and 0 rows
            // give none. The loop stops at the first failed batch, and batches already run are not
            // undone here.
            for (int start = 0; start < table.Rows.Count; start += RowsPerInsert)
            {
                StringBuilder sql = new StringBuilder(insert);
                for (int i = start; i < Math.Min(start + RowsPerInsert, table.Rows.Count); i++)
                {
                    DataRow row = table.Rows[i];
                    // Only the first row of a batch has no leading comma; values follow the order
                    // of names.
                    sql.Append(i > start ? ", (" : "(").Append(string.Join(", ", names.Select(n => Literal(row[n])))).Append(')');
                }
                if (!Execute(sql.ToString()))
                {
                    return false;
                }
            }
            return true;
        }

        public void DisconnectFromServer()
        {
            // Nothing in this class reopens the connection, so the client cannot be used after
            // this call.
            m_connection.Close();
        }

        private bool Execute(string sql)
        {
            try
            {
                // Only SqlException is caught; other exceptions from the command reach the caller.
                using (SqlCommand command = new SqlCommand(sql, m_connection))
                {
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (SqlException ex)
            {
                DLib.Common.Logging.GFILog.LogError("SQL Server error {0} on table {1}: {2}", ex.Number, m_table, ex.Message);
                return false;
            }
        }

        private static string Definition(ColumnDefinition column)
        {
            // Every column is created nullable, matching the NULL literals that Literal writes.
            return "[" + column.SqlColumnName + "] " + column.SqlType + " NULL";
        }

        /// <summary>
        /// A value as a SQL literal: NULL, N'text' (cut to 4000 characters), a date or an invariant number
        /// </summary>
        private static string Literal(object value)
        {
            // DBNull.Value is what a DataRow cell holds when it was never set.
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }
            if (value is string)
            {
                string text = (string)value;
                // The text is cut to fit nvarchar(4000), and quotes are doubled; for example,
                // O'Brien becomes N'O''Brien'.
                return "N'" + (text.Length > 4000 ? text.Substring(0, 4000) : text).Replace("'", "''") + "'";
            }
            if (value is DateTime)
            {
                // Written in ISO 8601 form with milliseconds and no time zone, so the server's
                // language settings do not change how it is read.
                return "'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            }
            // Numbers are written with the invariant culture, so 1.5 stays "1.5" and never becomes
            // "1,5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
