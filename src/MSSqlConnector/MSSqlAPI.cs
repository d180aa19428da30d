/*
 * Opens a SQL Server connection for export and turns DLib column descriptions into SQL Server
 * column definitions. CreateMSSqlClient builds the connection string from a ConnectionInfo, opens
 * it and hands the open connection to a new MSSqlClient, which then owns it. ConvertColumnList
 * makes the ColumnDefinition list that MSSqlClient uses to create, extend and fill the table.
 * CreateColumnMap turns that list into a lookup from DLib names to SQL names.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DLib.v2;

namespace MSSqlConnector
{
    /// <summary>
    /// Connects to SQL Server and maps DLib columns to SQL Server columns
    /// </summary>
    public static class MSSqlAPI
    {
        /// <summary>
        /// On success, client wraps the open connection for the given table, and the caller closes
        /// it through DisconnectFromServer; on failure, client is null and message holds the
        /// exception text.
        /// </summary>
        public static bool CreateMSSqlClient(ConnectionInfo info, string database, string table, out string message, out MSSqlClient client)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = info.ServerInstance;
            builder.InitialCatalog = database;
            builder.IntegratedSecurity = info.UseWindowsAuthentication;
            // With Windows authentication, no user name or password goes into the connection
            // string.
            if (!info.UseWindowsAuthentication)
            {
                builder.UserID = info.Username;
                builder.Password = info.Password;
            }

            SqlConnection connection = new SqlConnection(builder.ConnectionString);
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                // The connection is disposed here because no client will own it.
                connection.Dispose();
                message = string.Format("Cannot connect to SQL Server {0}, database {1}: {2}", info.ServerInstance, database, ex.Message);
                client = null;
                return false;
            }

            message = string.Format("Connected to SQL Server {0}, database {1}.", info.ServerInstance, database);
            client = new MSSqlClient(connection, table);
            return true;
        }

        /// <summary>
        /// One column definition per DLib column, and the description column when asked
        /// </summary>
        public static bool ConvertColumnList(List<DColInfo> columns, ref List<ColumnDefinition> sqlColumns, bool withDescription)
        {
            // Appends to the list it is given and stops at the first column with no SQL type; for
            // example, [date (DateTime), data (Object)] adds date, logs data and returns false,
            // leaving date in the list.
            foreach (DColInfo column in columns)
            {
                ColumnDefinition definition = new ColumnDefinition(column.Name, column.Type);
                if (definition.SqlType == null)
                {
                    DLib.Common.Logging.GFILog.LogError("Column {0} has type {1}, which cannot be exported.", column.Name, column.Type.ToString());
                    return false;
                }
                sqlColumns.Add(definition);
            }
            if (withDescription)
            {
                // The description column is added after all DLib columns as nvarchar(4000).
                sqlColumns.Add(new ColumnDefinition("description", TypeCode.String));
            }
            return true;
        }

        /// <summary>
        /// DLib column name to SQL Server column name
        /// </summary>
        public static Dictionary<string, string> CreateColumnMap(IEnumerable<ColumnDefinition> columns)
        {
            // Keys ignore case, and a later definition with the same DLib name overwrites an
            // earlier one; for example, "event id" maps to "event_id".
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ColumnDefinition column in columns)
            {
                map[column.DLibColumnName] = column.SqlColumnName;
            }
            return map;
        }
    }
}
