/*
 * Copies event records from a DLib events table into a SQL Server table. Initialize reads the
 * command-line parameters, connects to SQL Server and DLib, checks the encryption and
 * anonymization passwords, picks and converts the columns, creates or updates the destination
 * table, loads the descriptions cache and builds the filters. ExecuteQuery then runs a DLib query
 * with those filters and stores its ID and result count. CopyData reads the results in pages,
 * turns each DRow into a DataTable row, inserts the rows in batches and can then flag the source
 * records as deleted. Calls must go Initialize, ExecuteQuery, CopyData, then Shutdown, because
 * each step needs state the previous one sets.
 */
using CmdLineCommon;
using EvtMgrs;
using DLib.v2;
using DLib.v2.Filter;
using MSSqlConnector;
using selmcrmi;
using selmcrmi.DbConnections;
using FilteringConfig = selmcrmi.FilteringConfig;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DLibM
{
    using GFILog = DLib.Common.Logging.GFILog;

    /// <summary>
    /// Fields keep their defaults until Initialize succeeds. CopyData reads what Initialize and
    /// ExecuteQuery stored, so one instance carries the whole export.
    /// </summary>
    public class DLibv2ToSQLServerExporter
    {
        private Params cmdParams;
        /// <summary>
        /// Set by the markEventsAsDeleted flag. When true, CopyData flags the query's source
        /// records as deleted, but only after every batch has been inserted.
        /// </summary>
        private bool markRecordsAsDelete = false;
        /// <summary>
        /// Stays empty until ExecuteQuery succeeds and is reset to empty when the query fails;
        /// CopyData treats an empty ID as "no query run".
        /// </summary>
        private string dlibQueryID = string.Empty;
        private DBase dlibDatabase = null;
        /// <summary>
        /// Filled from the decoded tableColumns parameter, or with all standard columns of the
        /// events table when that parameter is absent.
        /// </summary>
        private List<DColInfo> dlibColumns = new List<DColInfo>();
        private DTable dlibEventsTable = null;
        private DTable dlibDescriptionsTable = null;
        /// <summary>
        /// When true, column conversion adds a description column, and every row looks up its
        /// description text in descriptionsCache.
        /// </summary>
        private bool exportDescription = false;
        /// <summary>
        /// Null rather than empty when no filter was given, and passed to DQuery exactly as stored.
        /// </summary>
        private List<FilteringConfig.FilterLine> sourceFilters = null;
        private MSSqlClient sqlClient = null;
        /// <summary>
        /// Keyed by SQL column name, so a later definition with the same name replaces an earlier
        /// one.
        /// </summary>
        private Dictionary<string, MSSqlConnector.ColumnDefinition> sqlColumns = new Dictionary<string, MSSqlConnector.ColumnDefinition>();
        /// <summary>
        /// Maps a description id to its description info. It stays null unless descriptions are
        /// exported, and it is refreshed when a lookup misses.
        /// </summary>
        private Dictionary<int, DescriptionsHelper.DescriptionInfo> descriptionsCache = null;
        /// <summary>
        /// Passed by ref to UpdateDescriptionCache together with the cache, so its value carries
        /// over from one refresh to the next.
        /// </summary>
        private long descriptionsTableLastCacheCount = 0;
        /// <summary>
        /// The read page size equals the write batch size (1000), so in practice every full page
        /// read from DLib triggers one SQL insert.
        /// </summary>
        private readonly long readFromDLibPageSize = 1000;
        private readonly long writeToSQLPageSize = 1000;

        public DLibv2ToSQLServerExporter(Params cmdParams)
        {
            this.cmdParams = cmdParams;
        }

        /// <summary>
        /// Set to false at the start of Initialize and to true only when Initialize completes.
        /// CopyData and ExecuteQuery refuse to run while it is false.
        /// </summary>
        public bool IsInstanceValid { get; set; }
        /// <summary>
        /// Number of query results. ExecuteQuery sets it to -2 on failure, and CopyData needs it to
        /// be above zero.
        /// </summary>
        public long RecordCount { get; set; }

        /// <summary>
        /// Returns false, without throwing, on any failure. The percent arguments bound the
        /// progress range shown while copying, and the two task counts are passed to the progress
        /// display unchanged.
        /// </summary>
        public bool CopyData(int totalTasks, int finishedTasks, int percentCompletedStart, int percentCompletedFinish)
        {
            if (!IsInstanceValid)
            {
                GFILog.LogError("Not initialized, aborting!");
                return false;
            }

            if (String.IsNullOrEmpty(dlibQueryID) || RecordCount <= 0)
            {
                GFILog.LogError("Query not executed or executed with error, aborting!");
                return false;
            }

            // Progress is scaled into this range. For example, with start 20 and finish 60 the
            // range is 40; after 1000 of 4000 records the display shows 20 + 40 * 0.25 = 30.
            int displayPercentRange = percentCompletedFinish - percentCompletedStart;
            bool success = true;

            // The map turns DLib column names into SQL column names; AppendRecordsToDataTable uses
            // it for every value it copies.
            Dictionary<string, string> columnMap = MSSqlConnector.MSSqlAPI.CreateColumnMap(sqlColumns.Values);

            try
            {
                System.Data.DataTable dataTable;
                // The DataTable is shaped by the SQL column definitions; a new one is requested
                // after every insert.
                if (!sqlClient.GetDataTable(out dataTable, sqlColumns.Values))
                {
                    throw new Exception("Exception when creating SQL Server insert data table object. Check logs for details.");
                }

                long dataTableRowCount = 0;
                long currentEndRow = 0;
                long recordCountCopiedSQL = 0;
                long startRow = 0;

                while (startRow < RecordCount)
                {
                    // End rows are inclusive. For example, with RecordCount 2500 the pages are
                    // 0-999, 1000-1999 and 2000-2499.
                    currentEndRow = Math.Min(startRow + readFromDLibPageSize - 1, RecordCount - 1);

                    List<DRow> rows = dlibEventsTable.GetResultsForQuery(dlibQueryID, startRow, currentEndRow);
                    // RecordCount promised rows for this range, so getting none, or a null list,
                    // is treated as a failed read and ends the copy.
                    if (rows == null || rows.Count <= 0)
                    {
                        string message = "Returned rows list was null";
                        if (rows != null)
                        {
                            if (rows.Count == 0)
                            {
                                message = string.Format("No rows were returned, when {0} rows where expected, from {1} to {2}.", (currentEndRow - startRow + 1), startRow, currentEndRow);
                            }
                            else
                            {
                                message = string.Format("Internal DLib error is {0}.", rows.Count);
                            }
                        }
                        throw new Exception("Cannot fetch data from DLib.", new Exception(message));
                    }

                    // This is the total the table should hold once the page is added.
                    // AppendRecordsToDataTable reports the rows it added, and a mismatch aborts.
                    long preAppendCount = dataTableRowCount + rows.Count;
                    dataTableRowCount += AppendRecordsToDataTable(dataTable, rows, columnMap);
                    if (dataTableRowCount != preAppendCount)
                    {
                        string message = String.Format("Error when preparing data for insert. {0} records were expected, {1} are prepared.", preAppendCount, dataTableRowCount);
                        throw new Exception(message);
                    }

                    // Rows gather in the DataTable until at least writeToSQLPageSize of them are
                    // waiting, then they go out in one insert.
                    if (dataTableRowCount >= writeToSQLPageSize)
                    {
                        if (!sqlClient.Insert(dataTable, sqlColumns.Values))
                        {
                            throw new Exception("Insert failed. Check logs for details.");
                        }

                        recordCountCopiedSQL += dataTableRowCount;

                        // The fraction uses records actually inserted, so rows that are only
                        // buffered do not move the progress value.
                        int displayPercent = percentCompletedStart + (int)((double)displayPercentRange * (double)recordCountCopiedSQL / (double)RecordCount);
                        string message = String.Format("Copied {0} of {1} records ...", recordCountCopiedSQL, RecordCount);
                        Program.DisplayProgressInfo(totalTasks, finishedTasks, displayPercent, "Copying data ...", message);

                        Console.WriteLine(message);

                        // A fresh table from GetDataTable and the counter reset below start the
                        // next batch, so rows already sent are not added to it again.
                        if (!sqlClient.GetDataTable(out dataTable, sqlColumns.Values))
                        {
                            throw new Exception("Exception when creating SQL Server insert data table object. Check logs for details.");
                        }

                        dataTableRowCount = 0;
                    }

                    // The next page starts right after this page's inclusive end row.
                    startRow = currentEndRow + 1;
                }

                // Sends the last partial batch. When RecordCount is an exact multiple of the batch
                // size the table is empty here and this block is skipped.
                if (dataTableRowCount > 0)
                {
                    if (!sqlClient.Insert(dataTable, sqlColumns.Values))
                    {
                        throw new Exception("Insert failed. Check logs for details.");
                    }
                    recordCountCopiedSQL += dataTableRowCount;

                    string message = String.Format("Copied {0} of {1} records ...", recordCountCopiedSQL, RecordCount);
                    // The finishing percent is shown directly, since at this point all records
                    // have been handled.
                    Program.DisplayProgressInfo(totalTasks, finishedTasks, percentCompletedFinish, "Copying data ...", message);

                    Console.WriteLine(message);
                }

                // Reached only after every insert succeeded. A failure while marking is logged as
                // a warning and does not change the returned result.
                if (markRecordsAsDelete)
                {
                    // Any nonzero return from MarkDeletedFlag is counted as a failure to mark.
                    if (dlibEventsTable.MarkDeletedFlag(dlibQueryID, true) != 0)
                    {
                        Console.WriteLine("Unable to mark records as deleted.");
                        GFILog.LogWarning("Unable to mark records as deleted.");
                    }
                    else
                    {
                        Console.WriteLine("Records marked as deleted.");
                        GFILog.LogWarning("Records marked as deleted.");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read, row preparation or insert ends the copy. No rollback is done
                // here, so batches inserted earlier stay in SQL Server, and the deleted marking is
                // skipped.
                Console.WriteLine("Exception when copying data from DLibv2 to SQL Server. Exception: {0}. Inner exception: {1}.", ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty);
                GFILog.LogError("Exception when copying data from DLibv2 to SQL Server. Exception: {0}. Inner exception: {1}.", ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Needs a successful Initialize, because the query is built on the events table and
        /// filters that Initialize stored.
        /// </summary>
        public bool ExecuteQuery()
        {
            if (!IsInstanceValid)
            {
                GFILog.LogError("Not initalized, aborting!");
                return false;
            }

            try
            {
                int errorCode;
                String errorStr;
                // The stored filters go straight into the query; when no filter was given they are
                // null.
                DQuery query = new DQuery(dlibEventsTable, sourceFilters, null, EvaluationPolicy.AndSorterOnly, QueryCompileMode.NonSargable);
                // AddQuery returns the query ID. A nonzero error code is thrown with its error
                // string as the message, which lands in the catch below.
                dlibQueryID = dlibEventsTable.AddQuery(query, out errorCode, out errorStr);
                if (errorCode != 0)
                    throw new Exception(errorStr);
                // The query has to run before its result count can be read; that count becomes
                // RecordCount.
                dlibEventsTable.RunQuery(dlibQueryID, true);
                RecordCount = dlibEventsTable.GetResultsCountForQuery(dlibQueryID);
            }
            catch (Exception ex)
            {
                Console.WriteLine("When importing to SQL Server, exception when executing from DLibv2 query: {0}.", ex.Message);
                GFILog.LogError("When importing to SQL Server, exception when executing from DLibv2 query: {0}.", ex.Message);

                // A count of -2 and an empty ID make a later CopyData call refuse to copy.
                RecordCount = -2;
                dlibQueryID = String.Empty;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs its steps in order and returns false at the first one that fails, leaving
        /// IsInstanceValid false. The SQL connection may already be open at that point; Shutdown
        /// still closes it.
        /// </summary>
        public bool Initialize()
        {
            IsInstanceValid = false;

            GFILog.LogInfo("Checking connection parameters.");
            // The server, database, dbauth and table parameters are required in every case.
            // Username and password are required only for SQL authentication.
            if (!cmdParams.HasParameter("server"))
            {
                Console.WriteLine("No server specified.");
                GFILog.LogError("You need to specify server parameter!");
                return false;
            }
            if (!cmdParams.HasParameter("database"))
            {
                Console.WriteLine("No database specified.");
                GFILog.LogError("You need to specify database parameter!");
                return false;
            }
            if (!cmdParams.HasParameter("dbauth"))
            {
                Console.WriteLine("No dbauth specified.");
                GFILog.LogError("You need to specify dbauth parameter!");
                return false;
            }
            if (!cmdParams.HasParameter("table"))
            {
                Console.WriteLine("No table specified.");
                GFILog.LogError("You need to specify table parameter!");
                return false;
            }

            string errorMessage;

            // fetch parameters
            string server = cmdParams.FetchParamValue("server");
            string database = cmdParams.FetchParamValue("database");
            string table = cmdParams.FetchParamValue("table");
            // Windows authentication is used whenever the dbauth value contains "win" in any case,
            // such as "Windows" or "WIN". Any other value needs a username and password.
            bool useWindowsAuthentication = cmdParams.FetchParamValue("dbauth").ToLowerInvariant().Contains("win");
            string username = String.Empty;
            string password = String.Empty;


            // fetch username and password if dbauth is not windows
            if (!useWindowsAuthentication)
            {
                GFILog.LogInfo("Fetching username and password.");
                // get username
                if (!cmdParams.HasParameter("username"))
                {
                    Console.WriteLine("No username specified.");
                    GFILog.LogError("You need to specify username parameter!");
                    return false;
                }
                // get password
                if (!cmdParams.HasParameter("password"))
                {
                    Console.WriteLine("No password specified.");
                    GFILog.LogError("You need to specify password parameter!");
                    return false;
                }

                username = cmdParams.FetchParamValue("username");
                password = cmdParams.FetchParamValue("password");
            }

            // connect to database

            // create connection info
            ConnectionInfo sqlConnectionInfo = new ConnectionInfo();
            sqlConnectionInfo.ServerInstance = server;
            sqlConnectionInfo.UseWindowsAuthentication = useWindowsAuthentication;
            sqlConnectionInfo.Password = password;
            sqlConnectionInfo.Username = username;

            // On success the client is connected to the given database and table. The message that
            // comes back is still logged below as information.
            if (!MSSqlAPI.CreateMSSqlClient(sqlConnectionInfo, database, table, out errorMessage, out sqlClient))
            {
                GFILog.LogError(errorMessage);
                Console.WriteLine(errorMessage);
                return false;
            }

            GFILog.LogInfo(errorMessage);
            Console.WriteLine(errorMessage);

            GFILog.LogInfo("Successfully connected to Sql Server!");
            Console.WriteLine("Successfully connected to Sql Server!");

            // connect to dlib
            // encryption must be ok before connecting to dlib server!
            GFILog.LogInfo("Checking encryption.");
            DbConnInfo descriptor = DbConnsMgr.MainFileStorage;
            // Checks the main file storage's path and database name. When that storage is
            // encrypted, sourceEncPass must be present and must pass IsPasswordOK before the run
            // continues.
            if (DBUtils.IsDbEncrypted(descriptor.Path, descriptor.DbName))
            {
                if (!cmdParams.HasParameter("sourceEncPass"))
                {
                    Console.WriteLine("Encryption is enabled, but sourceEncPass specified!");
                    GFILog.LogError("Encryption is enabled, but sourceEncPass specified!");
                    return false;
                }

                if (!DBUtils.IsPasswordOK(descriptor.Path, descriptor.DbName, cmdParams.FetchParamValue("sourceEncPass")))
                {
                    Console.WriteLine("Encryption is enabled, but sourceEncPass is incorrect!");
                    GFILog.LogError("Encryption is enabled, but sourceEncPass is incorrect!");
                    return false;
                }
                Console.WriteLine("Encryption is enabled - sourceEncPass validated!");
                GFILog.LogError("Encryption is enabled - sourceEncPass validated!");
            }

            GFILog.LogInfo("Connecting to DLib server.");
            // The events and descriptions tables are both required, even when descriptions will
            // not be exported.
            dlibDatabase = DLibConnector.DLibAPI.GetMainDBase();
            dlibEventsTable = dlibDatabase?.GetTable("events");
            dlibDescriptionsTable = dlibDatabase?.GetTable("descriptions");
            if (dlibDatabase == null || dlibDescriptionsTable == null || dlibEventsTable == null)
            {
                GFILog.LogError("Unexpected error occurred when connecting to DLib!");
                Console.WriteLine("Unexpected error occurred when connecting to DLib!");
                return false;
            }

            GFILog.LogInfo("Successfully connected to DLib Server!");
            Console.WriteLine("Successfully connected to DLib Server!");

            // CHECK ANONYMIZATION

            GFILog.LogInfo("Checking anonymization.");
            // With anonymization on, both anonpass parameters must be present and must equal the
            // configured passwords exactly, with case counting.
            if (EncryptionSettings.AnonymizeData)
            {
                if (!cmdParams.HasParameter("anonpass1"))
                {
                    Console.WriteLine("Anonymization is enabled, anonpass1 is needed!");
                    GFILog.LogError("Anonymization is enabled, anonpass1 is needed!");
                    return false;
                }
                if (cmdParams.FetchParamValue("anonpass1") != EncryptionSettings.Password1)
                {
                    Console.WriteLine("Anonymization is enabled, but anonpass1 is incorrect!");
                    GFILog.LogError("Anonymization is enabled, but anonpass1 is incorrect!");
                    return false;
                }
                if (!cmdParams.HasParameter("anonpass2"))
                {
                    Console.WriteLine("Anonymization is enabled, anonpass2 is needed!");
                    GFILog.LogError("Anonymization is enabled, anonpass2 is needed!");
                    return false;
                }
                if (cmdParams.FetchParamValue("anonpass2") != EncryptionSettings.Password2)
                {
                    Console.WriteLine("Anonymization is enabled, but anonpass2 is incorrect!");
                    GFILog.LogError("Anonymization is enabled, but anonpass2 is incorrect!");
                    return false;
                }
                Console.WriteLine("Anonymization is enabled - password(s) are ok.");
                GFILog.LogInfo("Anonymization is enabled - password(s) are ok.");
            }

            // FETCH COLUMNS
            GFILog.LogInfo("Fetching columns.");
            if (cmdParams.HasParameter("tableColumns"))
            {
                try
                {
                    // The parameter is decoded with DecodeParam, read from XML as a list of column
                    // names, and turned into column infos. Any exception in these steps stops
                    // Initialize.
                    String encodedColumns = cmdParams.FetchParamValue("tableColumns");
                    String decodedColumns = cmdParams.DecodeParam(encodedColumns);
                    List<string> columns = Utils.ObjectFromXMLStr<List<string>>(decodedColumns);
                    dlibColumns = DLibConnector.DLibAPI.GetListDColInfo(columns);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error when decoding columns!");
                    GFILog.LogExceptionEx("Exception when decoding columns", ex);
                    return false;
                }
            }
            else
            {
                dlibColumns = dlibEventsTable.Info.Columns.StandardColumns;
                Console.WriteLine("Exporting all columns.");
                GFILog.LogInfo("Exporting all columns.");
            }

            // These two are on/off switches given without a value, checked with HasSimpleParam.
            if (cmdParams.HasSimpleParam("descriptions"))
            {
                exportDescription = true;
                Console.WriteLine("Descriptions will be exported.");
                GFILog.LogInfo("Descriptions will be exported.");
            }

            if (cmdParams.HasSimpleParam("markEventsAsDeleted"))
            {
                markRecordsAsDelete = true;
                Console.WriteLine("Records will be marked as deleted.");
                GFILog.LogInfo("Records will be marked as deleted.");
            }

            // CONVERT COLUMNS TO SQL SERVER
            GFILog.LogInfo("Converting columns.");
            List<MSSqlConnector.ColumnDefinition> sqlColumnList = new List<MSSqlConnector.ColumnDefinition>();
            // Turns the chosen DLib columns into SQL column definitions, adding the description
            // column when exportDescription is set.
            if (!MSSqlAPI.ConvertColumnList(dlibColumns, ref sqlColumnList, exportDescription))
            {
                Console.WriteLine("Error when converting columns!");
                GFILog.LogError("Error when converting columns!");
                return false;
            }

            // The dictionary must be filled before PrepareTable, because creating or updating the
            // table uses its definitions.
            this.sqlColumns = new Dictionary<string, MSSqlConnector.ColumnDefinition>();
            foreach (MSSqlConnector.ColumnDefinition c in sqlColumnList)
            {
                sqlColumns[c.SqlColumnName] = c;
            }

            // PREPARE SQL TABLE
            GFILog.LogInfo("Preparing table.");
            if (!PrepareTable())
            {
                Console.WriteLine("Error when preparing destination table!");
                GFILog.LogError("Error when preparing destination table!");
                return false;
            }

            // LOAD DESCRIPTION CACHE IF NEEDED
            if (exportDescription)
            {
                GFILog.LogInfo("Loading descriptions cache.");
                // The cache starts empty and is filled once here; AppendRecordsToDataTable
                // refreshes it when an id is missing.
                descriptionsCache = new Dictionary<int, DescriptionsHelper.DescriptionInfo>();
                DescriptionsHelper.UpdateDescriptionCache(ref descriptionsCache, dlibDescriptionsTable, ref descriptionsTableLastCacheCount);
            }

            // CREATE FILTERS
            GFILog.LogInfo("Loading export filters.");
            sourceFilters = new List<FilteringConfig.FilterLine>();
            sourceFilters = Program.GetFilter(sourceFilters, cmdParams);
            // An empty filter list is stored as null, so the query gets null instead of an empty
            // list.
            if (sourceFilters.Count == 0)
            {
                sourceFilters = null;
            }

            GFILog.LogInfo("Initialization completed successfully.");
            IsInstanceValid = true;
            return true;
        }        
        
        /// <summary>
        /// Disconnects whenever a SQL client exists, even if Initialize failed after connecting.
        /// </summary>
        public void Shutdown()
        {
            if (IsInstanceValid)
            {
                GFILog.LogInfo("Shutting down.");
                IsInstanceValid = false;
            }

            if (sqlClient != null)
                sqlClient.DisconnectFromServer();
        }

        /// <summary>
        /// Updates an existing table to match sqlColumns, or creates it from them, and returns the
        /// client's result.
        /// </summary>
        private bool PrepareTable()
        {
            if (sqlClient.TableExists())
            {
                GFILog.LogInfo("Table exists, updating.");
                Console.WriteLine("Table exists, updating.");
                return sqlClient.UpdateTable(sqlColumns.Values);
            }
            else
            {
                GFILog.LogInfo("Table does not exists, creating.");
                Console.WriteLine("Table does not exists, creating.");
                return sqlClient.CreateTable(sqlColumns.Values);
            }
        }

        /// <summary>
        /// Adds one SQL row per DRow and returns the number of input records; any exception goes up
        /// to CopyData's catch. The columns and values lists are reused from row to row through
        /// ref.
        /// </summary>
        private long AppendRecordsToDataTable(System.Data.DataTable sqlDataTable, List<DRow> dlibRecords, Dictionary<string, string> columnMap)
        {
            List<string> columns = new List<string>();
            List<DataValue> values = new List<DataValue>();
            DataRow dlibRow;
            int columnCount;
            string exceptionMsg;
            System.Data.DataRow newSQLRecord;

            foreach (DRow dlibRecord in dlibRecords)
            {
                // get record values
                dlibRow = dlibRecord.ToDataRow();
                // Fills two lists that run side by side, columns and values. The same index is
                // used in both, so different lengths abort the copy.
                dlibRow.GetColumnsAndValues(ref columns, ref values);
                columnCount = columns.Count;
                if (columnCount != values.Count)
                {
                    exceptionMsg = String.Format("Unexpected condition when obtaining columns and values from a DLib data row. Number of columns is {0}, number of corresponding values is {1}.", columnCount, values.Count);
                    throw new Exception(exceptionMsg);
                }

                newSQLRecord = sqlDataTable.NewRow();

                for (int i = 0; i < columnCount; i++)
                {
                    string sqlColumn;
                    // DLib columns missing from the map are skipped without a message. Mapped
                    // columns with no definition are logged and skipped, which leaves that field
                    // at the DataRow default.
                    if (columnMap.TryGetValue(columns[i], out sqlColumn))
                    {
                        MSSqlConnector.ColumnDefinition columnDef;
                        if (!sqlColumns.TryGetValue(sqlColumn, out columnDef))
                        {
                            GFILog.LogWarning("For DLib column {0}, corresponding SQL column {1}, no columkn definition object was found.", columns[i], sqlColumn);
                            continue;
                        }

                        // NOTE: when retrieving the value from the enumerator, it will return the column value
                        // in the correct data type, and so it needs to be casted to int, long, etc
                        // casting must be done first to short (bit), int (smallint) or long (int) and the to its internal type, else exception is thrown!
                        // i.e. retrieved value is object, so use the actual object type and afterwards cast to destination type.
                        switch (columnDef.DLibColumnType)
                        {
                            case TypeCode.Byte:
                            case TypeCode.Int16:
                                newSQLRecord[sqlColumn] = (short)values[i];
                                break;
                            case TypeCode.UInt16:
                            case TypeCode.Int32:
                                newSQLRecord[sqlColumn] = (int)values[i];
                                break;
                            case TypeCode.UInt32:
                            case TypeCode.Int64:
                            case TypeCode.UInt64:
                                newSQLRecord[sqlColumn] = (long)values[i];
                                break;
                            case TypeCode.Double:
                                newSQLRecord[sqlColumn] = (double)values[i];
                                break;
                            case TypeCode.DateTime:
                                newSQLRecord[sqlColumn] = (DateTime)values[i];
                                break;
                            case TypeCode.String:
                                string inp = (string)values[i];
                                // Strings longer than 4000 characters are cut to 4000; for
                                // example, a 5000-character value keeps only its first 4000
                                // characters.
                                if (inp.Length > 4000)
                                {
                                    inp = inp.Substring(0, 4000);
                                }
                                newSQLRecord[sqlColumn] = inp;
                                break;
                            // Any other type code throws, which stops the whole copy.
                            default:
                                throw new Exception(string.Format("Unsupported type code {0}", columnDef.DLibColumnType));
                        }
                    }
                }

                // A cache miss refreshes the cache once and tries again. If the id is still
                // missing, a warning is logged and the description field stays unset.
                if (exportDescription && dlibRow.HasCol("description id"))
                {
                    int descriptionID = (int)dlibRow.GetValue("description id");
                    DescriptionsHelper.DescriptionInfo descriptionInfo = descriptionsCache.ContainsKey(descriptionID) ? descriptionsCache[descriptionID] : null;
                    if (descriptionInfo == null)
                    {
                        DescriptionsHelper.UpdateDescriptionCache(ref descriptionsCache, dlibDescriptionsTable, ref descriptionsTableLastCacheCount);
                        descriptionInfo = descriptionsCache.ContainsKey(descriptionID) ? descriptionsCache[descriptionID] : null;
                    }
                    if (descriptionInfo != null)
                    {
                        // FormatDescription gets the template and OS version from the cache, plus
                        // the DLib row to fill it from.
                        newSQLRecord["description"] = DescriptionsHelper.FormatDescription(descriptionInfo.Description, descriptionInfo.OSVersion, dlibRow);
                    }
                    else
                    {
                        GFILog.LogWarning("Expected description for description id {0} was not found. Ignored.", descriptionID);
                    }
                }

                sqlDataTable.Rows.Add(newSQLRecord);
            }

            // Returns the input count, not the number of rows added. CopyData compares its running
            // total against this count.
            return dlibRecords.Count;
        }
    }
}
