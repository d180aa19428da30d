/*
 * Moves event and description rows into the DLib.v2 events and descriptions tables from SQL
 * tables, DLib (v1) tables and legacy .exp compound files, and writes them to a versioned,
 * compressed .dat file that ImportFromFile reads back. SQL and file importers take rows from a
 * pool, set log format and name, rename columns through m_nameMap then m_sqlLegacyNameMap, unpack
 * tag strings and flush batches of m_maxrecords through FillTable, which filters events before
 * inserting. The database, tables, filter lines, anonymization flag and W3C maps are static, so
 * each constructor resets them for every instance, and W3C header data must load before W3C
 * entries.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using DbImportExport;
using GFILog;
using selmcrmi;
using System.IO;
using System.Collections;
using DLib.Common;
using DLib.v2;
using DLib.v2.Storage;
using DLib.Misc;
using Encryption;
using System.Globalization;
using Filtering;
using DLib.v2.Filter;
using selmcrmi.DbStructure;
using selmcrmi.ImportExportSettings;
using selmcrmi.FilteringConfig;
using System.Linq;
using System.Diagnostics;
using selmcrmi.DbConnections;
using DLibConnector;
using DataRow = DLib.v2.DataRow;


namespace DLibM
{

    #region DLibM
    /// <summary>
    /// Imports event data from SQL, DLib v.1 and files into DLib v.2 and exports it to files
    /// </summary>
    public class Processor
    {
        #region Constructors

        /// <summary>
        /// Constructs a processor object
        /// </summary>
        /// <param name="connection"></param>
		/// <param name="filterLines"></param>
        public Processor(SqlConnection connection, List<FilterLine> filterLines)
        {
            // Prepares an instance for SQL imports as well as file, DLib and export work. Besides
            // the per-instance maps, it reassigns static fields (m_filterLines, m_database,
            // m_tableEvents, m_tableDescriptions, m_w3celfs, m_w3CMapForFiles, m_Anonymized), so
            // constructing any Processor resets that shared state for every existing instance too,
            // including W3C data loaded by an earlier import.
            m_filterLines = filterLines;
            //Get link mappings
            m_connection = connection;
            // Every mapper below renames a source column first through m_nameMap and then, if the
            // result is a key there, through m_sqlLegacyNameMap; the two lookups are applied in
            // that order wherever both are used.
            m_nameMap = selmcrmi.DataStructure.FieldMappings.NameMapper();
            m_sqlLegacyNameMap = selmcrmi.DataStructure.FieldMappings.ImportOpNameMapper();
            m_hashMap = selmcrmi.DataStructure.FieldMappings.HashToNameMapper();
            // m_w3CMap is built only here because W3CToNameMapper takes the connection;
            // ProcessW3cExtTags reads it during the SQL W3C import, while the file imports use
            // m_w3CMapForFiles instead.
            m_w3CMap = selmcrmi.DataStructure.FieldMappings.W3CToNameMapper(m_connection);
            m_sysTagMap = new selmcrmi.DataStructure.FieldMappings.SysTags();
            // m_typeMap names the fields whose text is parsed into DateTime, Int32, Int64 or
            // String before storing; both TryAddItemToDRow overloads consult it for every tag
            // value they write.
            m_typeMap = selmcrmi.DataStructure.FieldMappings.TagConflictMapper();
            m_sqlExtTagsMap = selmcrmi.DataStructure.FieldMappings.SqlExtTagMapper();
            // m_ignoredColumns lists source columns that are not copied: GetColumns drops them
            // from SQL schemas, and the DLib and list mappers skip them by their lower-cased
            // names.
            m_ignoredColumns = selmcrmi.DataStructure.FieldMappings.IgnoredColumnsMapper();

            // Legacy .exp data blocks hold UTF-16 text, which ImportFromLegacyFiles decodes with
            // this encoding before ProcessDataBlock splits it into rows.
            m_encoding = new UnicodeEncoding();
            m_strings = new ResStrings();
            // These W3C lookups start empty; the w3celfs and extra-field steps fill them and the
            // entry imports read them, so entries processed before those steps get no version,
            // software or file name, and file entries get no mapped extra fields.
            m_w3celfs = new Dictionary<string, W3CTags>();
            m_w3CMapForFiles = new Dictionary<string, string>();
            // Reset here; only an import called with decryption requested sets it to true, and
            // nothing else clears it, so it stays true for later calls until another Processor is
            // constructed.
            m_Anonymized = false;
            m_w3cTags = new W3CTags();

            // Batch size for every import: 1000 rows while the DLib server runs, where batches are
            // packed and sent with InsertPacked, or 10000 otherwise. The importers compute a row's
            // slot as (i - 1) % m_maxrecords and flush when i % m_maxrecords is 0; with 1000, row
            // 1000 fills slot 999 and triggers a flush, and row 1001 goes to slot 0 of the emptied
            // list.
            m_maxrecords = DLib.ServerMgr.IsServerRunning() ? 1000 : 10000;
            // Written as the first Int32 of every export; ImportFromFile skips any .dat file whose
            // first Int32 differs from this value.
            m_RWToFileVersionNo = 1;

            // The same names label the sections of an export file, so ImportFromFile can tell
            // which table each compressed block belongs to.
            m_eventsTableName = "events";
            m_descriptionsTableName = "descriptions";

            // m_evtTableInfo is a snapshot of the events table layout; GetColumnNumber and
            // CreateEventRow refresh it when dynamic columns appear, and GetColumnInfo reads from
            // it.
            m_database = GetDatabase();
            m_tableEvents = m_database.GetTable(m_eventsTableName);
			m_tableDescriptions = m_database.GetTable(m_descriptionsTableName);
            m_evtTableInfo = m_tableEvents.Info;
            // Names of event, oracle and sql fields whose values are decrypted when anonymized
            // data is imported; m_sysIndexesAnonymized instead holds sys tag positions, matched
            // against the running tag index of the sys tag parsers.
            m_evtFieldsAnonymized = selmcrmi.DataStructure.FieldMappings.EvtFieldsAnonymized();
            m_oracleFieldsAnonymized = selmcrmi.DataStructure.FieldMappings.OracleFieldsAnonymized();
            m_sqlFieldsAnonymized = selmcrmi.DataStructure.FieldMappings.SqlFieldsAnonymized();
            m_sysIndexesAnonymized = selmcrmi.DataStructure.FieldMappings.SysIndexesAnonymized();

            m_strings.SetModule("maintenance");
        }

        /// <summary>
        /// Constructor used when editing/creating queries
        /// </summary>
		/// <param name="filterLines"></param>
        public Processor(List<FilterLine> filterLines)
        {
            // Prepares the same state without a SQL connection: m_connection and m_w3CMap stay
            // null, so ImportFromSql on such an instance fails inside TestConnection, while file,
            // DLib and export work proceed as with the other constructor. The static fields are
            // reset here as well.
            m_filterLines = filterLines;
            //Get link mappings
            m_nameMap = selmcrmi.DataStructure.FieldMappings.NameMapper();
            m_hashMap = selmcrmi.DataStructure.FieldMappings.HashToNameMapper();
            m_sqlLegacyNameMap = selmcrmi.DataStructure.FieldMappings.ImportOpNameMapper();
            m_sysTagMap = new selmcrmi.DataStructure.FieldMappings.SysTags();
            m_typeMap = selmcrmi.DataStructure.FieldMappings.TagConflictMapper();
            m_ignoredColumns = selmcrmi.DataStructure.FieldMappings.IgnoredColumnsMapper();
            m_sqlExtTagsMap = selmcrmi.DataStructure.FieldMappings.SqlExtTagMapper();

            m_encoding = new UnicodeEncoding();
            m_strings = new ResStrings();
            m_w3celfs = new Dictionary<string, W3CTags>();
            m_w3CMapForFiles = new Dictionary<string, string>();
            m_Anonymized = false;
            m_w3cTags = new W3CTags();

            // Same batch-size rule as the first constructor; it fixes the ceiling used by every
            // pos = (i - 1) % m_maxrecords calculation and by the DLib row-range batches.
            m_maxrecords = DLib.ServerMgr.IsServerRunning() ? 1000 : 10000;
            m_RWToFileVersionNo = 1;

            m_eventsTableName = "events";
            m_descriptionsTableName = "descriptions";

            // Reassigning these static fields replaces the database and tables seen by all
            // instances, including any database that ExportToFile opened with a password.
            m_database = GetDatabase();
            m_tableEvents = m_database.GetTable(m_eventsTableName);
			m_tableDescriptions = m_database.GetTable(m_descriptionsTableName);
            m_evtTableInfo = m_tableEvents.Info;
            m_evtFieldsAnonymized = selmcrmi.DataStructure.FieldMappings.EvtFieldsAnonymized();
            m_oracleFieldsAnonymized = selmcrmi.DataStructure.FieldMappings.OracleFieldsAnonymized();
            m_sqlFieldsAnonymized = selmcrmi.DataStructure.FieldMappings.SqlFieldsAnonymized();
            m_sysIndexesAnonymized = selmcrmi.DataStructure.FieldMappings.SysIndexesAnonymized();

            m_strings.SetModule("maintenance");
        }

        #endregion Constructors

        #region Methods


        #region WRLib

        /// <summary>
        /// Undoes the escaping of a cell read from a legacy data block: each \" becomes a quote,
        /// then each \\ becomes a single backslash. For the cell text a\"b the result is a"b; for
        /// C:\\x it is C:\x. ProcessDataBlock calls it on every cell after SplitEx has split the
        /// row.
        /// </summary>
        public static string UnescapeString(string str)
        {
            return str.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

       
        // Converting the trap data format of DLib v.1 and files to the DLib v.2 format.
        public static string ConvertTrapDataFormat(string oldFormat)
        {
            // Input format: "@variable_name_1@variable_value_1~variable_name_1~@variable_name_2@variable_value_2~variable_name_2~"
            // Output format: "$variable_name_1:variable_value_1$$variable_name_2:variable_value_2$"
            string newFormat = "";
            while (oldFormat.Length > 0)
            {
                // The name runs from index 1 to the next '@', so the remaining text must start
                // with '@'; otherwise IndexOf returns -1 and Substring throws.
                string name = oldFormat.Substring(1, oldFormat.IndexOf('@', 1) - 1);
                // String.Replace removes every occurrence of @name@ in the remaining text, not
                // just the leading one, so the same marker elsewhere is dropped too.
                oldFormat = oldFormat.Replace(String.Format("@{0}@", name), "");
                String close = String.Format("~{0}~", name);
                // The value ends at the first ~name~; if that marker is absent, IndexOf gives -1
                // and Substring throws ArgumentOutOfRangeException, which reaches the caller's
                // catch.
                string value = oldFormat.Substring(0, oldFormat.IndexOf(close, 0));
                // Removes the value together with its closing marker; Replace again strips every
                // matching occurrence, leaving the next @name@ at the front.
                oldFormat = oldFormat.Replace(value + close, "");
                newFormat += String.Format("${0}:{1}$", name, value);
            }
            return newFormat;
        }
        #endregion

        #region DLib

        // Needed for importing from the data base. 
        private List<DRow> m_rowsPool = new List<DRow>();
        
        /// <summary>
        /// Gets the proper numerical representation of the given column
        /// </summary>
        /// <param name="colName"></param>
        /// <returns></returns>
        public int GetColumnNumber(string colName)
        {
            // Looks up a column by name in the cached events layout; an unknown name is first
            // added to the events table as a dynamic String column, so any mapped name, including
            // one produced by a tag map, gets a column number.
            if(!m_evtTableInfo.HasCol(colName))
            {
                // After adding the column the cached info is reread; without that, the
                // GetColNoByName call below would look in the old layout and not find the new
                // column.
                m_tableEvents.AddDynamicColumn(colName, TypeCode.String, false);
                m_evtTableInfo = m_tableEvents.Info;
            }

            return m_evtTableInfo.GetColNoByName(colName);
        }

        /// <summary>
        /// Returns the DColInfo with the specified number
        /// </summary>
        /// <param name="colNo"></param>
        /// <returns></returns>
        public DColInfo GetColumnInfo(int colNo)
        {
            // Indexes the cached layout directly, so the number passed in must come from
            // GetColumnNumber on the current layout.
            return m_evtTableInfo.Columns[colNo];
        }

        /// <summary>
        /// Hands out event rows from m_rowsPool instead of building one per record. When the pool
        /// is empty it refreshes the layout and builds 1000 rows at once, so each row reflects the
        /// dynamic columns that existed at that refill; callers keep the returned row and the pool
        /// never takes it back.
        /// </summary>
        public DRow CreateEventRow()
        {
            if(m_rowsPool.Count == 0)
            {
                m_evtTableInfo = m_tableEvents.Info;
                m_rowsPool = Utils.CreateNRows(1000, m_tableEvents, m_evtTableInfo, m_tableEvents.NumFixedCols);
            }

            // Taking from the end of the list avoids shifting the remaining elements on each
            // removal.
            var result = m_rowsPool[m_rowsPool.Count - 1];
            m_rowsPool.RemoveAt(m_rowsPool.Count - 1);

            return result;
        }

        /// <summary>
        /// Simple attempt to open connection to specified db
        /// </summary>
        private void TestConnection()
        {
            // Opens and immediately closes the connection to validate the parameters. On failure
            // it logs, prints a hint and rethrows, so ImportFromSql's catch ends the import before
            // any table is read.
            try
            {
                m_connection.Open();
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogException(e);
                Console.WriteLine("\nOne or more of the provided parameters are incorrect. Check the parameters again and resubmit. \n\nError details:{0}", e.Message);
                throw;
            }

            // The connection is closed again because each importer opens it itself, and
            // SqlConnection.Open throws if the connection is already open.
            m_connection.Close();

        }

        /// <summary>
        /// Both helpers return the main DLib.v2 database from DLibConnector; the constructors store
        /// it in the static m_database.
        /// </summary>
        private static DBase GetDatabase()
        {
            return GetDLibDb();
        }

        private static DBase GetDLibDb()
        {
            return DLibConnector.DLibAPI.GetMainDBase(); //gets me connection to DLibv2 database
        }

        private static int GetRowCount(SqlConnection conn, string table)
        {
            // Counts rows of a source table so the importer can skip empty tables and report
            // progress against a total. The table name is concatenated into the SQL text; the
            // callers pass fixed table names.
            conn.Open();
            int result = 0;

            try
            {
                SqlCommand count = new SqlCommand("select count(*) from " + table, conn);
                // A CommandTimeout of 0 removes the time limit, so large tables are counted
                // however long it takes.
                count.CommandTimeout = 0;
                result = (int)count.ExecuteScalar();
            }
            catch
            {
                // A failed count is logged and reported as 0, which makes the calling importer
                // skip that table entirely.
                GFILog.GFILog.LogError("Select count(*) from table - {0} failed. Return 0", table);
            }

            // Closing here leaves the connection closed for the next step, which opens it again.
            conn.Close();
            return result;
        }

        private DataColumnCollection GetAllColumns(SqlConnection conn, String table)
        {
            // TOP 0 returns no rows but the full schema, so the DataColumnCollection lists every
            // column name. SqlDataAdapter.Fill opens a closed connection and closes it again
            // itself, so the caller's connection state is unchanged.
            String getColumnsString = "SELECT TOP 0 * FROM " + table;
            SqlDataAdapter getColumnsReader = new SqlDataAdapter(getColumnsString, conn);
            DataSet dataSet = new DataSet();
            getColumnsReader.Fill(dataSet);

            return dataSet.Tables[0].Columns;
        }

        /// <summary>
        /// Same schema read as GetAllColumns, minus the columns in m_ignoredColumns; the importers
        /// use this set for reader-based mapping and GetAllColumns when every value is needed, as
        /// for decryption.
        /// </summary>
        private DataColumnCollection GetColumns(SqlConnection conn, string table)
        {
            string getColumnsString = "SELECT TOP 0 * FROM " + table;
            SqlDataAdapter getColumnsReader = new SqlDataAdapter(getColumnsString, conn);
            DataSet dataSet = new DataSet();
            getColumnsReader.Fill(dataSet);

            // Each ignored name is upper-cased before the lookup and the removal.
            foreach (string s in this.m_ignoredColumns)
                if (dataSet.Tables[0].Columns.Contains(s.ToUpperInvariant()))
                {
                    dataSet.Tables[0].Columns.Remove(s.ToUpperInvariant());
                }

            return dataSet.Tables[0].Columns;
        }

        private SqlDataReader GetReader(SqlConnection conn, string tableName)
        {
            // Returns a reader over the whole table; the connection must already be open and stays
            // open while the reader is in use.
            string getReaderString = "select * from " + tableName;

            SqlCommand getReader = new SqlCommand(getReaderString, conn);
            return getReader.ExecuteReader();
        }

        /// <summary>
        /// Starts process of importing events/descriptions from database into dlib with provided constraints.
        /// </summary>
        /// <param name="anon"></param>
        public void ImportFromSql(bool anon, string anonpass1, string anonpass2, List<string> logsToImport, List<FilterLine> filterLines)
        {
            try
            {
                // The filter lines go into the static m_filterLines, which the filtering FillTable
                // overloads read when they build their FilterEvaluator.
                m_filterLines = filterLines;

                // The connection is validated before anything else; an exception from it lands in
                // the catch at the end, so no table is touched.
                TestConnection();
                Program.DisplayProgressInfo(14, 1, 15, "Connecting to SQL...", "Get DataBase!");

                // Decryption keys are derived from the two passwords once; after that DecryptList
                // and the field decryptors can restore anonymized values.
                if (anon)
                {
                    m_Anonymized = true;
                    EncryptionApi.InitializeAnonDecryption(EncryptionSettings.ComposePasswords(anonpass1, anonpass2));
                }
                GFILog.GFILog.LogInfo("Anonymized: {0}", m_Anonymized);

                // Keys acted on below are system, application, custom, directory, dns, security,
                // filereplication, oracle, snmp, sql, syslog and text; any other entry is only
                // logged.
                foreach (string log in logsToImport)      
                    GFILog.GFILog.LogInfo("Log to import: {0}", log);

                // Converting from Dlib v.1.5 to Dlib v.2. (12%)
                if (logsToImport.Contains("system"))
                {
                    // Each importer catches and logs its own exceptions and closes the connection
                    // if it is still open, so a failing table does not stop the tables after it.
                    // They run in the order of the checks below, not in the order of their
                    // progress step numbers.
                    Program.DisplayProgressInfo(14, 12, 70, "Importing System Events", "");
                    ImportSystemEvents(m_tableEvents, m_connection);
                }

                // Converting from Dlib v.1.5 to Dlib v.2. (1:20%)
                if (logsToImport.Contains("application"))
                {
                    Program.DisplayProgressInfo(14, 2, 20, "Importing Application Events", "");
                    ImportApplicationEvents(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (2:25%)
                if (logsToImport.Contains("custom"))
                {
                    Program.DisplayProgressInfo(14, 3, 25, "Importing Custom Events", "");
                    ImportCustomLogs(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (3:30%)
                if (logsToImport.Contains("directory"))
                {
                    Program.DisplayProgressInfo(14, 4, 30, "Importing Directory Events", "");
                    ImportDirectoryEvents(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (4:35%)
                if (logsToImport.Contains("dns"))
                {
                    Program.DisplayProgressInfo(14, 5, 35, "Importing DNS Events", "");
                    ImportDnsEvents(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (5:40%)
                if (logsToImport.Contains("security"))
                {
                    Program.DisplayProgressInfo(14, 6, 40, "Importing Events", "");
                    ImportEvents(m_tableEvents, m_connection);
                }

                // Converting from Dlib v.1.5 to Dlib v.2. (6:45%)
                if (logsToImport.Contains("filereplication"))
                {
                    Program.DisplayProgressInfo(14, 7, 45, "Importing File Replication Events", "");
                    ImportFileReplicationEvents(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (7:50%)
                if (logsToImport.Contains("oracle"))
                {
                    Program.DisplayProgressInfo(14, 8, 50, "Importing Oracle Audit Events", "");
                    ImportOracleAudit(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (8:55%)
                if (logsToImport.Contains("snmp"))
                {
                    Program.DisplayProgressInfo(14, 9, 55, "Importing SNMP Traps Events", "");
                    ImportSnmpTraps(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (9:60%)
                if (logsToImport.Contains("sql"))
                {
                    Program.DisplayProgressInfo(14, 10, 60, "Importing SQL Audit Events", "");
                    ImportSqlAudit(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (10:65%)
                if (logsToImport.Contains("syslog"))
                {
                    Program.DisplayProgressInfo(14, 11, 65, "Importing Syslog Events", "");
                    ImportSyslog(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (11:75%)
                if (logsToImport.Contains("text"))
                {
                    // ImportW3Celfs must run before ImportW3C: it fills m_w3celfs, which
                    // ProccessW3CStandardColumns reads by w3celf_id to add version, software and
                    // file name to each entry.
                    Program.DisplayProgressInfo(14, 13, 75, "Importing text logs events", "");
                    ImportW3Celfs(m_tableEvents, m_connection);
                    ImportW3C(m_tableEvents, m_connection);
                }

                //Converting from Dlib v.1.5 to Dlib v.2. (12:80%)
                Program.DisplayProgressInfo(14, 14, 80, "Importing Descriptions for Events", "");
                // Descriptions are imported on every run, whatever logsToImport holds;
                // ImportDescriptions skips ids the DLib.v2 table already has.
                DTable descriptionsTable = m_database.GetTable("descriptions");
                ImportDescriptions(descriptionsTable, m_connection);

                Console.WriteLine("Import completed succesfully.");
            }
            catch (Exception e)
            {
                // Only failures outside the per-table importers, such as in TestConnection or the
                // encryption setup, reach this catch; they are logged and reported, and the method
                // returns normally.
                GFILog.GFILog.LogException(e);
                Console.WriteLine("Import failed, please see logs for details!");
            }

            return;
        }
        
        private void FillTable(DTable table, List<DRow> rowsToProcess, long alreadyProcessed, int totalRecords, bool isDescription)
        {
            // Inserts one batch produced by the SQL or legacy-file importers. Event rows are
            // converted to DataRows and kept only when they match the current filter lines;
            // description rows are inserted as they are. alreadyProcessed and totalRecords only
            // feed the progress line. Failures are logged and the batch is dropped, so the caller
            // continues with the next batch.
            var rowsToInsert = new List<DRow>();
            var rowsInsertSw = new Stopwatch();
            rowsInsertSw.Start();

            DataRow unfilteredRow;
            if (!isDescription)
            {
                // A new evaluator is built for every batch from the static m_filterLines, so a
                // change to the filters between batches takes effect at the next flush.
                FilterEvaluator filterEvaluator = new FilterEvaluator(table);
                filterEvaluator.Initialize(m_filterLines);

                foreach (var r in rowsToProcess)
                {
                  unfilteredRow = r.ToDataRow();         
                  if (filterEvaluator.IsMatch(unfilteredRow))          
                      rowsToInsert.Add(r);                         
                }
            }
            else
            {
                rowsToInsert = rowsToProcess;
            }

            Console.WriteLine(">>>Inserting {0} records...", rowsToInsert.Count);

            try
            {
                // Every row is prepared before either insert path; both paths below receive
                // prepared rows.
                foreach (var row in rowsToInsert)
                    row.PrepareForInsert();

                // With the server running the rows are packed into one buffer and sent with
                // InsertPacked; otherwise the table inserts the list directly.
                if (DLib.ServerMgr.IsServerRunning())
                    table.InsertPacked(Utils.PackRows(rowsToInsert));
                else
                    table.Insert(rowsToInsert);

                rowsInsertSw.Stop();
                var timeElapsed = rowsInsertSw.Elapsed;
                // Elapsed time prints as minutes:seconds.milliseconds, for example 01:05.250; any
                // hour part is not shown.
                Console.Write(">>>Succeeded in {0:00}:{1:00}.{2:000}.\t\t",
                    timeElapsed.Minutes, timeElapsed.Seconds, timeElapsed.Milliseconds);

                Console.WriteLine("Total progress: [{0}/{1}] - time {2}", alreadyProcessed, totalRecords, System.DateTime.Now.ToLongTimeString());

                GFILog.GFILog.LogInfo(rowsToInsert.Count + " records ported successfully");
            }
            catch (Exception e)
            {
                // An insert failure is printed and logged, and this batch's rows are not retried;
                // the importer that called this keeps going with its next batch.
                Console.WriteLine("Insert Failure. \\n Details: {0}", e);
                GFILog.GFILog.LogException(e);
            }
        }

        /// <summary>
        /// Unfiltered variant used by ImportFromFile, which has already applied the filter lines
        /// while unpacking rows; it prepares and inserts rows the same way as the filtering
        /// overload.
        /// </summary>
        private void FillTable(DTable table, List<DRow> rowsToInsert, long alreadyProcessed)
        {
            var rowsInsertSw = new Stopwatch();
            rowsInsertSw.Start();

            Console.WriteLine(">>>Inserting {0} records...", rowsToInsert.Count);

            try
            {
                foreach (var row in rowsToInsert)
                    row.PrepareForInsert();

                if (DLib.ServerMgr.IsServerRunning())
                    table.InsertPacked(Utils.PackRows(rowsToInsert));
                else
                    table.Insert(rowsToInsert);

                rowsInsertSw.Stop();
                var timeElapsed = rowsInsertSw.Elapsed;
                Console.Write(">>>Succeeded in {0:00}:{1:00}.{2:000}.\t\t",
                    timeElapsed.Minutes, timeElapsed.Seconds, timeElapsed.Milliseconds);


                Console.WriteLine("Total progress: [{0}]", alreadyProcessed);

                GFILog.GFILog.LogInfo(rowsToInsert.Count + " records ported successfully");
            }
            catch (Exception e)
            {
                Console.WriteLine("Insert Failure. \\n Details: {0}", e);
                GFILog.GFILog.LogException(e);
            }
        }

        /// <summary>
        /// Static variant used by the DLib (v1) importers. It filters event rows with the static
        /// m_filterLines just like the instance overload, but always sends rows through
        /// InsertPacked whether or not the server runs, and prints no timing.
        /// </summary>
        private static void FillTable(DTable table, List<DRow> rowsToProcess, bool isDescription)
        {
            var rowsToInsert = new List<DRow>();
            DataRow unfilteredRow;
            // The evaluator is built even for descriptions, which then bypass it below.
            FilterEvaluator filterEvaluator = new FilterEvaluator(table);
            filterEvaluator.Initialize(m_filterLines);
            if (!isDescription)
            {
                foreach (var r in rowsToProcess)
                {
                    unfilteredRow = r.ToDataRow();
                    if (filterEvaluator.IsMatch(unfilteredRow))
                        rowsToInsert.Add(r);
                }
            }
            else
            {
                rowsToInsert = rowsToProcess;
            }

            Console.Write(">>>Inserting {0} records...", rowsToInsert.Count);

            try
            {
                foreach (var row in rowsToInsert)
                    row.PrepareForInsert();

                table.InsertPacked(Utils.PackRows(rowsToInsert));
                
                Console.WriteLine(" Success.\t\t");

                GFILog.GFILog.LogInfo(rowsToInsert.Count + " records ported successfully");
            }
            catch (Exception e)
            {
                Console.WriteLine("Insert Failure. \\n Details: {0}", e);
                GFILog.GFILog.LogException(e);
            }
        }
        /// <summary>
        /// Writes one tag value into a row under its mapped column name, returning false only when
        /// a typed conversion throws. The callers count how many generic field columns they fill
        /// from this result.
        /// </summary>
        private bool TryAddItemToDRow(DRow row, string fieldName, string value)
        {
            //Sanitize fieldName
            fieldName = selmcrmi.DataStructure.FieldMappings.SanitizeFieldName(fieldName);
            // The sanitized name is renamed through m_nameMap when it is a key there; otherwise
            // SetValue receives the sanitized name as it stands.
            if (m_nameMap.ContainsKey(fieldName)) fieldName = m_nameMap[fieldName];

            //Check for conflicting type
            if (m_typeMap.ContainsKey(fieldName))
            {
                // Attempt to parse the value to the container of the field
                try
                {
                    // Fields listed in m_typeMap are parsed to their declared type; the switch
                    // picks the converter from the TypeCode stored for the name.
                    switch (m_typeMap[fieldName])
                    {
                        case TypeCode.DateTime:
                            // DateTime.Parse throws on unparsable text, which lands in the catch
                            // below and makes the method return false.
                            row.SetValue(fieldName, ByteConverter.ToByteArray(DateTime.Parse(value)));
                            break;
                        case TypeCode.Int32:
                            int parsedInt;

                            bool iSuc;
                            // An unparsable integer leaves the column unset but still counts as
                            // success, because the method returns true after the switch.
                            iSuc = int.TryParse(value, out parsedInt);

                            if (iSuc)
                            {
                                row.SetValue(fieldName, ByteConverter.ToByteArray(parsedInt));
                            }
                            break;
                        case TypeCode.Int64:
                            // A 0x prefix switches to hexadecimal: 0x1F becomes 1F and parses as
                            // 31; a value without the prefix is parsed as decimal. Replace removes
                            // every 0x in the text, not only the leading one.
                            if (value.StartsWith("0x"))
                            {
                                value = value.Replace("0x", "");
                                long parsedLongHex;
                                bool hexSuc;
                                hexSuc = long.TryParse(value, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out parsedLongHex);
                                if (hexSuc)
                                {
                                    row.SetValue(fieldName, ByteConverter.ToByteArray(parsedLongHex));
                                }
                                break;
                            }
                            long parsedLong;
                            bool decSuc;
                            decSuc = long.TryParse(value, out parsedLong);

                            if (decSuc)
                            {
                                row.SetValue(fieldName, ByteConverter.ToByteArray(parsedLong));
                            }
                            break;
                        default:
                            // A TypeCode other than the handled ones is logged and the value is
                            // dropped, yet the method still returns true.
                            GFILog.GFILog.LogInfo("Illegal type code detected.");
                            break;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    GFILog.GFILog.LogInfo("Failed to parse the given information to the proper column type.");
                    GFILog.GFILog.LogException(e);
                    return false;
                }
            }
            else
            {
                // Fields without a declared type are stored as their raw string.
                row.SetValue(fieldName, ByteConverter.ToByteArray(value));
                return true;
            }
        }

        /// <summary>
        /// Same conversion as the single-row overload, applied to rows[current], with an extra
        /// String case. Because value is passed by ref, a change made here, such as removing a 0x
        /// prefix, is seen by the caller's variable and by any later call that reuses it.
        /// </summary>
        private bool TryAddItemToDRow(ref List<DRow> row, int current, string fieldName, ref string value)
        {
            //Sanitize fieldName
            fieldName = selmcrmi.DataStructure.FieldMappings.SanitizeFieldName(fieldName);
            if (m_nameMap.ContainsKey(fieldName)) fieldName = m_nameMap[fieldName];

            //Check for conflicting type
            if (m_typeMap.ContainsKey(fieldName))
            {
                // Attempt to parse the value to the container of the field
                try
                {
                    switch (m_typeMap[fieldName])
                    {
                        case TypeCode.DateTime:
                            row[current].SetValue(fieldName, ByteConverter.ToByteArray(DateTime.Parse(value)));
                            break;
                        case TypeCode.Int32:
                            int parsedInt;
                            var success = int.TryParse(value, out parsedInt);
                            if (success)
                            {
                                row[current].SetValue(fieldName, ByteConverter.ToByteArray(parsedInt));
                            }
                            break;
                        case TypeCode.Int64:
                            long parsedLong;

                            // Example: a value of 0xFF becomes FF in the caller's variable as well
                            // and is stored here as 255.
                            if (value.StartsWith("0x"))
                            {
                                value = value.Replace("0x", "");
                                var successHex = long.TryParse(value, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out parsedLong);
                                if (successHex)
                                {
                                    row[current].SetValue(fieldName, ByteConverter.ToByteArray(parsedLong));
                                }
                            }
                            else
                            {
                                var successLong = long.TryParse(value, out parsedLong);
                                if (successLong)
                                {
                                    row[current].SetValue(fieldName, ByteConverter.ToByteArray(parsedLong));
                                }
                            }
                            break;
                        case TypeCode.String:
                            // For a String-typed field whose existing column has another type, the
                            // value is written under the name with " str" appended instead, so a
                            // field x on an Int32 column is stored under x str.
                            if (row[current].TableInfo.HasCol(fieldName))
                            {
                                short colNoByName = row[current].TableInfo.GetColNoByName(fieldName);
                                if (row[current].TableInfo.Columns[colNoByName].Type != TypeCode.String)
                                {
                                    fieldName = fieldName + " str";
                                }
                            }
                            row[current].SetValue(fieldName, ByteConverter.ToByteArray(value));
                            break;
                        default:
                            GFILog.GFILog.LogInfo("Illegal type code detected.");
                            break;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    GFILog.GFILog.LogInfo("Failed to parse the given information to the proper column type.");
                    GFILog.GFILog.LogException(e);
                    return false;
                }
            }
            else
            {
                row[current].SetValue(fieldName, ByteConverter.ToByteArray(value));
                return true;
            }
        }

        /// <summary>
        /// Copies one SQL reader row into rows[pos]. Only columns known to m_nameMap are used; each
        /// is renamed, resolved to a column number (creating a String column if needed) and
        /// converted according to that column's type. A failure in one column is logged and the
        /// loop moves on, so a row can be inserted with some columns unset.
        /// </summary>
        private void ProccessStandardColumns(ref List<DRow> rows, ref SqlDataReader reader, int pos, DataColumnCollection columns, DTable table)
        {
            var standardColumnName = string.Empty;
            foreach (DataColumn column in columns)
            {
                try
                {
                    if (m_nameMap.ContainsKey(column.ColumnName))
                    {
                        standardColumnName = m_nameMap[column.ColumnName];

                        // The legacy rename is applied to the already mapped name, so a column can
                        // be renamed twice.
                        if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                        {
                            standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                        }

                        // GetColumnNumber may add a dynamic String column, so names absent from
                        // the table end up in string columns.
                        int colNumber = GetColumnNumber(standardColumnName);

                        var colInfo = GetColumnInfo(colNumber);

                        var value = reader[column.ColumnName];

                        // trap data is rewritten from the @name@value~name~ form to $name:value$
                        // before storage; a NULL value fails the string cast and is logged by the
                        // catch.
                        if(standardColumnName == "trap data")
                        {
                            value = ConvertTrapDataFormat((string)value);
                        }

                        if (colInfo.Type == TypeCode.Int32)
                        {
                            // Anything that is not a boxed Int32, including DBNull, is stored as 0
                            // for Int32 columns.
                            if (value is Int32)
                            {
                                rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(((Int32)value)));
                            }
                            else
                            {
                                rows[pos].SetValue(standardColumnName, 0);
                            }
                        }
                        else if (colInfo.Type == TypeCode.Byte)
                        {
                            if (value is String)
                            {
                                // isadmin is normalized so that an empty string or 0 becomes 0 and
                                // any other text becomes 1; for example "5" is stored as the byte
                                // 1.
                                if (standardColumnName == "isadmin")
                                {
                                    if (value.ToString() == "0" || value.ToString() == "")
                                    {
                                        value = "0";
                                    }
                                    else
                                    {
                                        value = "1";
                                    }
                                }

                                // Empty text in a Byte column is stored as 0; text that still does
                                // not parse as a byte, such as 300, leaves the column unset.
                                if (value.ToString() == "")
                                    value = "0";

                                byte parsedByte;
                                bool parseSuccess = byte.TryParse(value.ToString(), out parsedByte);
                                if (parseSuccess)
                                    rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(parsedByte));
                            }
                            else
                            {
                                // A non-string value is cast straight to byte; a DBNull or another
                                // boxed type throws and the column is skipped by the catch.
                                rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray((byte)value));
                            }
                        }
                        else if (colInfo.Type == TypeCode.Int64)
                        {
                            // Both branches parse the text form, so an Int64 column accepts
                            // strings, boxed integers and decimal text; DBNull becomes empty text
                            // and is skipped.
                            if (value is String)
                            {
                                long parsedLong;
                                bool parseSuccess = long.TryParse(value.ToString(), out parsedLong);
                                if (parseSuccess)
                                    rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(parsedLong));
                            }
                            else
                            {
                                long parsedLong;
                                bool parseSuccess = long.TryParse(value.ToString(), out parsedLong);
                                if (parseSuccess)
                                    rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(parsedLong));
                            }
                        }

                        else if (colInfo.Type == TypeCode.DateTime)
                        {
                            // DBNull.ToString() is empty, so NULL dates are skipped; other values
                            // are cast directly to DateTime.
                            if (!string.IsNullOrEmpty(value.ToString()))
                            {
                                rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray((DateTime)value));
                            }
                        }

                        else if (colInfo.Type == TypeCode.String)
                        {
                            rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(value.ToString()));
                        }
                    }
                }
                catch (Exception e)
                {
                    // standardColumnName still holds the last mapped name, so the log names the
                    // failing column when the failure came after the mapping.
                    GFILog.GFILog.LogError("Cannot process column: {0} {1}", standardColumnName, e.Message);
                }
            }
        }

        /// <summary>
        /// Copies a w3celf_entries reader row into rows[pos], like ProccessStandardColumns but
        /// inside a single try, so the first failing column stops the remaining columns of that
        /// row. When the row's w3celf_id matches a header loaded by ImportW3Celfs, the header's
        /// version, software and file name are collected as name~;~value items for the list mapper.
        /// </summary>
        private void ProccessW3CStandardColumns(ref List<DRow> rows, ref SqlDataReader reader, int pos, DataColumnCollection columns, DTable table)
        {
            var standardColumnName = string.Empty;

            var w3cColumns = new List<string>();
            var currentColname = string.Empty;
            var hasW3celfInfo = false;

            try
            {
                foreach (DataColumn column in columns)
                {
                    currentColname = column.ColumnName;

                    if (m_nameMap.ContainsKey(column.ColumnName))
                    {
                        var index = GetColumnNumber(m_nameMap[column.ColumnName]);
                        var colInfo = GetColumnInfo(index);

                        var value = reader[column.ColumnName];

                        // w3celf_id is only examined when it is itself a key of m_nameMap, since
                        // this check sits inside the mapped-column branch.
                        if (column.ColumnName.ToLowerInvariant().Equals("w3celf_id"))
                        {
                            if (m_w3celfs.ContainsKey(value.ToString()))
                            {
                                w3cColumns.Add("version~;~" + m_w3celfs[value.ToString()].Version);
                                w3cColumns.Add("software~;~" + m_w3celfs[value.ToString()].Software);
                                w3cColumns.Add("file name~;~" + m_w3celfs[value.ToString()].FileName);
                                hasW3celfInfo = true;
                            }
                        }

                        // Int32 and Int64 values are cast directly, so NULLs throw here and end
                        // the row's processing through the catch.
                        if (colInfo.Type == TypeCode.Int32)
                            rows[pos].SetValue(m_nameMap[column.ColumnName], ByteConverter.ToByteArray(((Int32)value)));
                        else if (colInfo.Type == TypeCode.Int64)
                        {
                            if (value is String)
                            {
                                long parsedLong;
                                bool parseSuccess = long.TryParse((string)value, out parsedLong);
                                if (parseSuccess)
                                    rows[pos].SetValue(m_nameMap[column.ColumnName], ByteConverter.ToByteArray(parsedLong));
                            }
                            else
                                rows[pos].SetValue(m_nameMap[column.ColumnName], ByteConverter.ToByteArray(((Int64)value)));
                        }
                        else if (colInfo.Type == TypeCode.DateTime)
                        {
                            if (!string.IsNullOrEmpty(value.ToString()))
                            {
                                var tempDate = (DateTime)value;

                                // Dates go through the DateTime overload of SetValue rather than a
                                // byte array.
                                rows[pos].SetValue(m_nameMap[column.ColumnName], tempDate);
                            }
                        }
                        else if (colInfo.Type == TypeCode.String)
                            rows[pos].SetValue(m_nameMap[column.ColumnName], ByteConverter.ToByteArray(value.ToString()));
                    }
                }

                // The header items are stored through the same list mapper that file imports use,
                // with fixUTCTime set to true.
                if (hasW3celfInfo)
                    ProcessStandardColumnsFromList(ref rows, ref w3cColumns, table, pos, true);
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogError("Cannot process column: {0} {1}", currentColname, e.Message);
            }
        }

        /// <summary>
        /// Splits the SYS_TAGS text of the current reader row into values and writes them
        /// positionally: the n-th value goes to the column named by m_sysTagMap[n]. There is no try
        /// here, so a NULL SYS_TAGS, which fails the string cast, or malformed text throws out to
        /// the importer's catch and ends that table's import.
        /// </summary>
        private void ProcessSysTags(ref SqlDataReader reader, int record, ref List<DRow> rowsToInsert)
        {
            string rawSystemTags = (string)reader["SYS_TAGS"];
            string currentTag = string.Empty;
            // Slot of the current row in the batch list; record is the 1-based row count, so
            // record 1 maps to slot 0, and so does record m_maxrecords + 1 after the flush.
            int pos = ((record - 1) % m_maxrecords);
            int startIndex = 0;
            int dLibMapIndex = 0;

            // Each value is taken to have exactly five characters before it and to end at the next
            // '~'. After reading a value of length L that starts at s, startIndex moves to s + L +
            // 5 and the next pass adds 5, so the next value is read from s + L + 10; for a value
            // ab at index 5 the next is read from 15. The loop ends once startIndex reaches the
            // text's length.
            while (startIndex < rawSystemTags.Length)
            {
                startIndex += 5; // Move start to end of tag identifier = %@Base:
                currentTag = rawSystemTags.Substring(startIndex, rawSystemTags.IndexOf('~', startIndex) - startIndex);
               
                // The result is ignored; a failed conversion just leaves that column unset.
                TryAddItemToDRow(ref rowsToInsert, pos, (string)m_sysTagMap[dLibMapIndex], ref currentTag);               
                dLibMapIndex++;

                // Move start forward by length of tag + 5 (6 minus 1) for ~:%tag~% (6 characters)
                startIndex += (currentTag.Length + 5);
            }
        }

        private void ProcessExtTags(ref SqlDataReader reader, int record, ref List<DRow> rowsToInsert, string tableName)
        {
            int count = 0;
            string rawExtTags = (string)reader["EXT_TAGS"];
            int pos = ((record - 1) % m_maxrecords);

            while (rawExtTags.Length > 0)
            {
                rawExtTags = rawExtTags.Remove(0, 2);  // Removes %@
                string hash = rawExtTags.Substring(0, rawExtTags.IndexOf('@'));  // Gets the hash between @ and @
                rawExtTags = rawExtTags.Remove(0, rawExtTags.IndexOf('@') + 1);

                string value = rawExtTags.Substring(0, rawExtTags.IndexOf("~" + hash + "~%")); // Gets value before ~hash~%
                // The removal length is the value plus 1 + hash length + 1 + 1, the whole ~hash~%
                // marker; for abc~h1~% that is 8 characters, leaving the next entry at the front.
                rawExtTags = rawExtTags.Remove(0, rawExtTags.IndexOf("~" + hash + "~%") + 1 + hash.Length + 1 + 1); // Removes ~hash~%

                // Unknown hashes get no named column but still land in the generic field columns
                // below.
                if (m_hashMap.ContainsKey(hash))
                    TryAddItemToDRow(ref rowsToInsert, pos, m_hashMap[hash], ref value);
                if (tableName == "sql_server_audit" && m_sqlExtTagsMap.ContainsKey(hash))
                    TryAddItemToDRow(ref rowsToInsert, pos, m_sqlExtTagsMap[hash], ref value);

                // add field to Ext tags                

                var fieldPrefix = count < 10 ? "field 0" : "field ";
                // Generic columns are numbered field 00 to field 09 and then field 10 onward, so
                // the names sort in order; the counter only advances when the write succeeded, so
                // after a failed conversion the next tag reuses the same number.
                var tagAdded = TryAddItemToDRow(ref rowsToInsert, pos, fieldPrefix + count, ref value);

                if (tagAdded)
                    count++;
            }
        }

        /// <summary>
        /// Unpacks EXTRA_FIELDS of a w3celf_entries row: entries of one leading character, then
        /// hash@value~hash~. Example: %7@GET~7~ yields hash 7 and value GET and removes six
        /// characters, leaving nothing. Hashes not in m_w3CMap are dropped. A NULL column or
        /// malformed text throws to ImportW3C's catch.
        /// </summary>
        private void ProcessW3cExtTags(ref SqlDataReader reader, int record, ref List<DRow> rowsToInsert)
        {
            var extraFields = (string)reader["EXTRA_FIELDS"];
            var pos = ((record - 1) % m_maxrecords);

            while (extraFields.Length > 0)
            {
                string hash, value;
                extraFields = extraFields.Remove(0, 1);
                hash = extraFields.Substring(0, extraFields.IndexOf('@'));
                extraFields = extraFields.Remove(0, extraFields.IndexOf('@') + 1);

                value = extraFields.Substring(0, extraFields.IndexOf("~" + hash + "~"));
                extraFields = extraFields.Remove(0, extraFields.IndexOf("~" + hash + "~") + 1 + hash.Length + 1);

                if (m_w3CMap.ContainsKey(hash))
                {
                    switch (m_w3CMap[hash])
                    {

                        // session id and event id use Parse, which throws on non-numeric text and
                        // so ends the W3C import through ImportW3C's catch.
                        case "session id":
                            rowsToInsert[pos].SetValue(m_w3CMap[hash], ByteConverter.ToByteArray(Int64.Parse(value)));
                            break;
                        case "event id":
                            rowsToInsert[pos].SetValue(m_w3CMap[hash], ByteConverter.ToByteArray(Int32.Parse(value)));
                            break;
                        // gmt time is split: the date part goes to date, and the clock part goes
                        // to time on the fixed day 1980-01-01, the form the other importers also
                        // use for time. Example: 2020-03-04 10:11:12 gives date 2020-03-04 and
                        // time 1980-01-01 10:11:12.
                        case "gmt time":
                            var datetimeValue = DateTime.Parse(value);

                            var time = new DateTime(1980, 1, 1, datetimeValue.Hour, datetimeValue.Minute, datetimeValue.Second);
                            rowsToInsert[pos].SetValue("date", ByteConverter.ToByteArray(datetimeValue.Date));
                            rowsToInsert[pos].SetValue("time", ByteConverter.ToByteArray(time));
                            break;
                        default:
                            // Other mapped names go through TryAddItemToDRow, so m_typeMap parsing
                            // still applies to them.
                            TryAddItemToDRow(ref rowsToInsert, pos, m_w3CMap[hash], ref value);
                            break;
                    }
                }
            }
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads
        private void ImportApplicationEvents(DTable table, SqlConnection conn)
        {
            // Reads application_events row by row and inserts the rows as windows/application
            // events. Tables with zero rows, or whose count failed, are skipped. The anonymized
            // path packs all columns into name~;~value items, decrypts them and maps them with the
            // list-based helpers; the plain path maps straight from the reader. Both flush every
            // m_maxrecords rows and then once more for the remainder.
            Console.WriteLine("Started importing application events.");
            GFILog.GFILog.LogInfo("Started importing application events.");
            try
            {
                int totalRecords = GetRowCount(conn, "application_events");
                if (totalRecords != 0)
                {
                    var temp = new List<DRow>();
                    // coll omits ignored columns and drives reader-based mapping; collNames keeps
                    // every column, because the anonymized path decrypts from a list in which
                    // values such as anon_fields are looked up by name.
                    var coll = GetColumns(m_connection, "application_events");
                    DataColumnCollection collNames = GetAllColumns(conn, "application_events");

                    int i = 0;

                    // GetRowCount and the schema reads leave the connection closed, so it is
                    // opened here for the reader and closed after the last flush.
                    conn.Open();
                    SqlCommand reading = new SqlCommand("select * from application_events", conn);
                    // No command timeout, so reading a large table is not cut off.
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {
                            var myList = new List<string>();

                            foreach (DataColumn nameOfColumn in collNames)
                            {      
                               // Column names are lower-cased, matching the lower-case keys such
                               // as ext_tags and sys_tags that the list helpers search for; the
                               // value is the field's text form, empty for NULL.
                               myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());

                            }
                            
                            // DecryptList returns the list unchanged when the row carries no
                            // usable anon_fields value, so non-anonymized rows also pass through
                            // this path.
                            myList = DecryptList(myList, "events");

                            i++;
                            // pos equals temp.Count - 1 because temp is cleared exactly when i is
                            // a multiple of m_maxrecords.
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            // log format and log name are set before mapping, so they are present
                            // even when the source row has no such columns.
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));
                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("application"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            // An empty logName is passed, so the sql-specific ext tag mapping
                            // never applies to this table.
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            // A full batch is inserted and the list emptied; the pooled rows have
                            // been handed to the insert and are not reused.
                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        // Flushes the final partial batch; for example 2500 rows with a batch size
                        // of 1000 leave 500 here.
                        if(temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));
                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("application"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            // The plain path passes the table name, but ProcessExtTags only treats
                            // sql_server_audit specially, so here it behaves as the empty string
                            // does above.
                            ProcessExtTags(ref reader, i, ref temp, "application_events");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing application events.");
                Console.WriteLine("Finished importing application events. \n");
            }
            catch (Exception e)
            {
                // The connection is closed if the failure left it open, so the next importer's
                // Open does not throw.
                Console.WriteLine("Failed to import application events");
                GFILog.GFILog.LogError("Failed to import application events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportCustomLogs(DTable table, SqlConnection conn)
        {
            // Imports custom_logs with the same two-path flow as ImportApplicationEvents; rows are
            // tagged log format windows and log name custom logs.
            Console.WriteLine("Started importing custom logs.");
            GFILog.GFILog.LogInfo("Started importing custom logs.");
            try
            {
                int totalRecords = GetRowCount(conn, "custom_logs");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "custom_logs");
                    DataColumnCollection collNames = GetAllColumns(conn, "custom_logs");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();


                    SqlCommand reading = new SqlCommand("select * from custom_logs", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();
                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {                       
                            var myList = new List<string>();
                            foreach (DataColumn nameOfColumn in collNames)
                            {
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            myList = DecryptList(myList, "events");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("custom logs"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("custom logs"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "custom_logs");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importinf custom logs.");
                Console.WriteLine("Finished importing custom logs. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import custom events");
                GFILog.GFILog.LogError("Failed to import custom logs: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportDirectoryEvents(DTable table, SqlConnection conn)
        {
            // Imports directory_events with the same two-path flow, tagging rows
            // windows/directory.
            Console.WriteLine("Started importing directory events.");
            GFILog.GFILog.LogInfo("Started importing directory events.");
            try
            {
                int totalRecords = GetRowCount(conn, "directory_events");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "directory_events");
                    DataColumnCollection collNames = GetAllColumns(conn, "directory_events");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();
                    SqlCommand reading = new SqlCommand("SELECT * FROM directory_events", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    if (m_Anonymized)
                    {
                        while (reader.Read())
                        {                        
                            var myList = new List<string>();                       
                            foreach (DataColumn nameOfColumn in collNames)
                            {     
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            myList = DecryptList(myList, "events");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
              
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("directory"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
         
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("directory"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "directory_events");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing directory events.");
                Console.WriteLine("Finished importing directory events. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import directory events");
                GFILog.GFILog.LogError("Failed to import directory events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportDnsEvents(DTable table, SqlConnection conn)
        {
            // Imports dns_events with the same two-path flow, tagging rows windows/dns.
            Console.WriteLine("Started importing DNS events.");
            GFILog.GFILog.LogInfo("Started importing DNS events.");
            try
            {
                int totalRecords = GetRowCount(conn, "dns_events");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "dns_events");
                    DataColumnCollection collNames = GetAllColumns(conn, "dns_events");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();
                    SqlCommand reading = new SqlCommand("SELECT * FROM dns_events", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {                      
                            var myList = new List<string>();                    
                            foreach (DataColumn nameOfColumn in collNames)
                            {
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            myList = DecryptList(myList, "events");
                         
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
              
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("dns"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                   
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("dns"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "dns_events");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing DNS events.");
                Console.WriteLine("Finished importing DNS events. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import DNS events");
                GFILog.GFILog.LogError("Failed to import DNS events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads
        private void ImportEvents(DTable table, SqlConnection conn)
        {
            // Imports the SQL events table as the security log, with the same two-path flow and
            // log name security.
            Console.WriteLine("Started importing security events.");
            GFILog.GFILog.LogInfo("Started importing security events.");
            try
            {
                int totalRecords = GetRowCount(conn, "events");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "events");
                    DataColumnCollection collNames = GetAllColumns(conn, "events");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();
                  
                    SqlCommand reading = new SqlCommand("SELECT * FROM events", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {                        
                            var myList = new List<string>();
                        
                            foreach (DataColumn nameOfColumn in collNames)
                            {        
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            myList = DecryptList(myList, "events");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                          
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("security"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                           
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("security"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "events");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing security events.");
                Console.WriteLine("Finished importing security events. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import security events");
                GFILog.GFILog.LogError("Failed to import security events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportFileReplicationEvents(DTable table, SqlConnection conn)
        {
            // Imports file_replication_events with the same two-path flow, tagging rows
            // windows/file replication.
            Console.WriteLine("Started importing file replication events.");
            GFILog.GFILog.LogInfo("Started importing file replication events events.");
            try
            {
                int totalRecords = GetRowCount(conn, "file_replication_events");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "file_replication_events");
                    DataColumnCollection collNames = GetAllColumns(conn, "file_replication_events");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();
                    SqlCommand reading = new SqlCommand("SELECT * FROM file_replication_events", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {
                            var myList = new List<string>();
                            
                            foreach (DataColumn nameOfColumn in collNames)
                            {
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            myList = DecryptList(myList, "events");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("file replication"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                          
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("file replication"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "file_replication_events");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing file replication events.");
                Console.WriteLine("Finished importing file replication events. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import file replication events");

                GFILog.GFILog.LogError("Failed to import file replication events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportOracleAudit(DTable table, SqlConnection conn)
        {
            // Imports oracle_audit rows with log format oracle and no log name or tag parsing.
            // Both paths derive date and time from TIMESTAMP and copy ACTION explicitly before
            // mapping the remaining columns.
            Console.WriteLine("Started importing oracle audits.");
            GFILog.GFILog.LogInfo("Started importing oracle audits.");
            try
            {
                int totalRecords = GetRowCount(conn, "oracle_audit");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "oracle_audit");

                    // With DATE and TIME removed from this set, the plain path maps neither
                    // column, leaving date and time to the values computed from TIMESTAMP.
                    coll.Remove("DATE");
                    coll.Remove("TIME");

                    DataColumnCollection collNames = GetAllColumns(conn, "oracle_audit");

                    var temp = new List<DRow>();
                    int i = 0;
                    string split = "~;~";

                    conn.Open();

                    SqlCommand reading = new SqlCommand("SELECT * FROM oracle_audit", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();
                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {                        
                            var myList = new List<string>();
                   
                            foreach (DataColumn nameOfColumn in collNames)
                            {
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            // Oracle rows are decrypted against m_oracleFieldsAnonymized.
                            myList = DecryptList(myList, "oracle");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                           
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("oracle"));

                            string[] strData = new string[2];
                            string actionString = string.Empty;

                            // The first timestamp item is sanitized and its text parsed below.
                            foreach (var item in myList)
                            {
                                strData = Regex.Split(item, split);
                                if (strData[0].ToLowerInvariant().Equals("timestamp"))
                                {
                                    actionString = SanitizeString(strData[1]);
                                    break;
                                }
                            }

                            // If the text does not parse, date and time stay unset. Otherwise time
                            // keeps only the clock part on 1980-01-01, so 2021-06-01 08:30:15
                            // gives date 2021-06-01 and time 1980-01-01 08:30:15.
                            if(DateTime.TryParse(actionString, out DateTime tempDate))
                            {
                                temp[pos].SetValue("date", ByteConverter.ToByteArray(tempDate.Date));
                                var tempTime = new DateTime(1980, 1, 1, tempDate.Hour, tempDate.Minute, tempDate.Second);
                                temp[pos].SetValue("time", ByteConverter.ToByteArray(tempTime));
                            }

                            foreach (var item in myList)
                            {
                                strData = Regex.Split(item, split);                        
                                if (strData[0].ToLowerInvariant().Equals("action"))
                                {
                                    actionString = SanitizeString(strData[1]);
                                    break;
                                }
                            }
                          
                            // action is written as text before the other columns are mapped.
                            temp[pos].SetValue("action", ByteConverter.ToByteArray(actionString));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                                   
                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("oracle"));
                            // TIMESTAMP is cast to DateTime, so a NULL throws and ends the oracle
                            // import through the catch.
                            var newValue = ((DateTime)reader["TIMESTAMP"]).Date;
                            temp[pos].SetValue("date", ByteConverter.ToByteArray(newValue));
                            newValue = (DateTime)reader["TIMESTAMP"];
                            var time = new DateTime(1980, 1, 1, newValue.Hour, newValue.Minute, newValue.Second);
                            temp[pos].SetValue("time", ByteConverter.ToByteArray(time));
                            temp[pos].SetValue("action", ByteConverter.ToByteArray(reader["ACTION"].ToString()));
                  

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                      

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing oracle audits.");
                Console.WriteLine("Finished importing oracle audits. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import oracle events");
                GFILog.GFILog.LogError("Failed to import oracle events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSnmpTraps(DTable table, SqlConnection conn)
        {
            // Imports snmp_traps with log format snmp only: there is no anonymized branch and no
            // ext or sys tag parsing; trap data is converted inside ProccessStandardColumns.
            Console.WriteLine("Started importing SNMP traps.");
            GFILog.GFILog.LogInfo("Started importing SNMP traps.");
            try
            {
                int totalRecords = GetRowCount(conn, "snmp_traps");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "snmp_traps");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();

                    SqlCommand reading = new SqlCommand("SELECT * FROM snmp_traps", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();
               
                    while (reader.Read())
                    {
                        i++;
                        int pos = ((i - 1) % m_maxrecords);

                        temp.Add(CreateEventRow());

                     
                        temp[pos].SetValue("log format", ByteConverter.ToByteArray("snmp"));

                        ProccessStandardColumns(ref temp, ref reader, pos, coll, table);

                        if (i % m_maxrecords == 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                            temp.Clear();
                        }
                    }

                    if (temp.Count > 0)
                    {
                        FillTable(table, temp, i, totalRecords, false);
                    }
                    conn.Close();
                }
                GFILog.GFILog.LogInfo("Finished importing SNMP traps.");
                Console.WriteLine("Finished importing SNMP traps. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import SNMP events");
                GFILog.GFILog.LogError("Failed to import SNMP events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads
        private void ImportSqlAudit(DTable table, SqlConnection conn)
        {
            // Imports sql_server_audit rows with log format sql. Ext tags are parsed with the
            // table name so that hashes in m_sqlExtTagsMap also get their sql column names; sys
            // tags are not read for this table.
            Console.WriteLine("Started importing sql audits.");
            GFILog.GFILog.LogInfo("Started importing sql audits.");
            try
            {
                int totalRecords = GetRowCount(conn, "sql_server_audit");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "sql_server_audit");
                    DataColumnCollection collNames = GetAllColumns(conn, "sql_server_audit");


                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();

                    SqlCommand reading = new SqlCommand("SELECT * FROM sql_server_audit", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {
                            var myList = new List<string>();
                            foreach (DataColumn nameOfColumn in collNames)
                            {
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            // SQL rows are decrypted against m_sqlFieldsAnonymized.
                            myList = DecryptList(myList, "sql");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                 
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("sql"));

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            // Unlike the other anonymized paths, this one passes sql_server_audit,
                            // so the sql ext tag names apply here as well.
                            ProcessExtTagsFromList(ref myList, i, ref temp, "sql_server_audit");

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                      
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("sql"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "sql_server_audit");

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                GFILog.GFILog.LogInfo("Finished importing sql audits.");
                Console.WriteLine("Finished importing sql audits. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import SQL events");
                GFILog.GFILog.LogError("Failed to import SQL events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSyslog(DTable table, SqlConnection conn)
        {
            // Imports syslog_messages with log format syslog only, without anonymization or tag
            // parsing.
            Console.WriteLine("Started importing syslogs.");
            GFILog.GFILog.LogInfo("Started importing syslogs.");
            try
            {
                int totalRecords = GetRowCount(conn, "syslog_messages");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "syslog_messages");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();

                    SqlCommand reading = new SqlCommand("SELECT * FROM syslog_messages", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();


                    while (reader.Read())
                    {
                        i++;
                        int pos = ((i - 1) % m_maxrecords);
                        temp.Add(CreateEventRow());
             
                        temp[pos].SetValue("log format", ByteConverter.ToByteArray("syslog"));

                        ProccessStandardColumns(ref temp, ref reader, pos, coll, table);

                        if (i % m_maxrecords == 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                            temp.Clear();
                        }
                    }

                    if (temp.Count > 0)
                    {
                        FillTable(table, temp, i, totalRecords, false);
                    }
                    conn.Close();
                }
                GFILog.GFILog.LogInfo("Finished importing syslogs.");
                Console.WriteLine("Finished importing syslogs. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import syslog events");

                GFILog.GFILog.LogError("Failed to import syslog events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSystemEvents(DTable table, SqlConnection conn)
        {
            // Imports system_events with the same two-path flow as ImportApplicationEvents,
            // tagging rows windows/system.
            Console.WriteLine("Started importing system events.");
            GFILog.GFILog.LogInfo("Started importing system events.");
            try
            {
                int totalRecords = GetRowCount(conn, "system_events");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "system_events");
                    DataColumnCollection collNames = GetAllColumns(conn, "system_events");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();

                    
                    SqlCommand reading = new SqlCommand("SELECT * FROM system_events", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();
                    if (m_Anonymized) 
                    {
                        while (reader.Read())
                        {
                            var myList = new List<string>();
                            foreach (DataColumn nameOfColumn in collNames)
                            {
                                myList.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName].ToString());
                            }

                            myList = DecryptList(myList, "events");

                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());

                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("system"));
                      

                            ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                            ProcessExtTagsFromList(ref myList, i, ref temp, "");
                            ProcessSysTagsFromList(ref myList, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                    else
                    {
                        while (reader.Read())
                        {
                            i++;
                            int pos = ((i - 1) % m_maxrecords);
                            temp.Add(CreateEventRow());
                           
                            temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                            temp[pos].SetValue("log name", ByteConverter.ToByteArray("system"));

                            ProccessStandardColumns(ref temp, ref reader, pos, coll, table);
                            ProcessExtTags(ref reader, i, ref temp, "system_events");
                            ProcessSysTags(ref reader, i, ref temp);

                            if (i % m_maxrecords == 0)
                            {
                                FillTable(table, temp, i, totalRecords, false);
                                temp.Clear();
                            }
                        }

                        if (temp.Count > 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                        }
                        conn.Close();
                    }
                }

                Console.WriteLine("Started importing system events.");
                GFILog.GFILog.LogInfo("Started importing system events.");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import system events");
                GFILog.GFILog.LogError("Failed to import system events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// Loads the w3celfs header rows into m_w3celfs, keyed by w3celf_id, with each header's
        /// version, software and file name; no event rows are written. ImportW3C later attaches
        /// these values to every entry with a matching id.
        /// </summary>
        private void ImportW3Celfs(DTable table, SqlConnection conn)
        {
            Console.WriteLine("Started importing text logs.");
            GFILog.GFILog.LogInfo("Started importing text logs.");
            try
            {
                var w3cFields = new List<List<string>>();
                var rowFields = new List<string>();

                string[] strData = new string[2];
                var w3cId = string.Empty;
                const string pattern = @"~;~";

                var totalRecords = GetRowCount(conn, "w3celfs");

                if (totalRecords != 0)
                {
                    var coll = GetColumns(conn, "w3celfs");
                    var collNames = GetAllColumns(conn, "w3celfs");

                    var temp = new List<DRow>();

                    conn.Open();

                    SqlCommand reading = new SqlCommand("SELECT * FROM w3celfs", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    // All rows are read into memory before any parsing, so the connection can be
                    // closed before the loop that follows.
                    while (reader.Read())
                    {
                        rowFields = new List<string>();
                        foreach (DataColumn nameOfColumn in collNames)
                            rowFields.Add(nameOfColumn.ColumnName.ToLowerInvariant() + "~;~" + reader[nameOfColumn.ColumnName]);
                        w3cFields.Add(rowFields);
                    }

                    conn.Close();

                    foreach (var w3cField in w3cFields)
                    {
                        // A new W3CTags object per header row, so each dictionary entry holds its
                        // own values.
                        m_w3cTags = new W3CTags();
                        foreach (var item in w3cField)
                        {
                            strData = Regex.Split(item, pattern);

                            if (strData[0].ToLowerInvariant().Equals("w3celf_id"))
                            {
                                // Values are unquoted with SanitizeString; w3cId keeps the last id
                                // seen until the next w3celf_id item.
                                w3cId = SanitizeString(strData[1]);
                            }

                            if (strData[0].ToLowerInvariant().Equals("version"))
                            {
                                m_w3cTags.Version = SanitizeString(strData[1]);
                            }

                            if (strData[0].ToLowerInvariant().Equals("software"))
                            {
                                m_w3cTags.Software = SanitizeString(strData[1]);
                            }

                            if (strData[0].ToLowerInvariant().Equals("file_name"))
                            {
                                m_w3cTags.FileName = SanitizeString(strData[1]);
                            }
                        }
                        // The first header with a given id wins; later rows with the same id are
                        // ignored.
                        if (!m_w3celfs.ContainsKey(w3cId))
                        {
                            m_w3celfs.Add(w3cId, m_w3cTags);
                        }
                    }
                }
                Console.WriteLine("Import of text logs completed succesfully.");
            }

            catch (Exception e)
            {
                GFILog.GFILog.LogException(e);
                Console.WriteLine("Import of text logs failed, please check logs for details.");
            }
        }

        // Maps the extra field ids of text logs to DLib v.2 column names
        private void ImportW3CelfsExtraFields(List<List<string>> dataBlock)
        {
            // Builds m_w3CMapForFiles from extra-field rows: each row maps its field_id to a
            // column name, renaming computer to source device and event-id to event id, keeping
            // action, and using other names as they stand. For field_id 4 and field_name computer
            // the map gets 4 -> source device. A repeated id overwrites the earlier mapping.
            string[] strData = new string[2];
            var name = string.Empty;
            var id = string.Empty;

            const string pattern = @"~;~";

            try
            {
                foreach (var list in dataBlock)
                {
                    foreach (var item in list)
                    {
                        strData = Regex.Split(item, pattern);

                        if (strData[0].ToLowerInvariant().Equals("field_name"))
                        {
                            name = SanitizeString(strData[1]);
                        }

                        if (strData[0].ToLowerInvariant().Equals("field_id"))
                        {
                            id = SanitizeString(strData[1]);
                        }
                    }

                    switch (name)
                    {
                        case "computer":
                            m_w3CMapForFiles[id] = "source device";
                            break;
                        case "event-id":
                            m_w3CMapForFiles[id] = "event id";
                            break;
                        case "action":
                            m_w3CMapForFiles[id] = "action";
                            break;
                        default:
                            m_w3CMapForFiles[id] = name;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogException(e);
            }
        }

        // After this oper function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportW3C(DTable table, SqlConnection conn)
        {
            // Imports w3celf_entries as text/w3c events. Each entry's standard columns are copied,
            // the matching header values from m_w3celfs are attached, and EXTRA_FIELDS is unpacked
            // with m_w3CMap.
            Console.WriteLine("Started importing text logs.");
            GFILog.GFILog.LogInfo("Started importing text logs.");
            try
            {
                int totalRecords = GetRowCount(conn, "w3celf_entries");
                if (totalRecords != 0)
                {
                    DataColumnCollection coll = GetColumns(conn, "w3celf_entries");

                    var temp = new List<DRow>();
                    int i = 0;

                    conn.Open();             

                    SqlCommand reading = new SqlCommand("SELECT * FROM w3celf_entries", conn);
                    reading.CommandTimeout = 0;
                    SqlDataReader reader = reading.ExecuteReader();

                    while (reader.Read())
                    {
                        i++;
                        int pos = ((i - 1) % m_maxrecords);

                        temp.Add(CreateEventRow());
                        temp[pos].SetValue("log format", ByteConverter.ToByteArray("text"));
                        temp[pos].SetValue("log name", ByteConverter.ToByteArray("w3c"));

                        ProccessW3CStandardColumns(ref temp, ref reader, pos, coll, table);
                        // Extra fields here use m_w3CMap, built by the constructor from the
                        // connection, not the file map m_w3CMapForFiles.
                        ProcessW3cExtTags(ref reader, i, ref temp);

                        if (i % m_maxrecords == 0)
                        {
                            FillTable(table, temp, i, totalRecords, false);
                            temp.Clear();
                        }
                    }

                    if (temp.Count > 0)
                    {
                        FillTable(table, temp, i, totalRecords, false);
                    }
                    conn.Close();
                }
                GFILog.GFILog.LogInfo("Finished importing text logs.");
                Console.WriteLine("Finished importing text logs. \n");

            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to import text logs events");

                GFILog.GFILog.LogError("Failed to import text logs events: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }

        /// <summary>
        /// Imports SQL descriptions that the DLib.v2 descriptions table does not yet hold. All
        /// existing rows are read first to collect their ids, then each new SQL row is copied field
        /// by field and the whole set is inserted at once, unfiltered.
        /// </summary>
        private void ImportDescriptions(DTable table, SqlConnection conn)
        {
            Console.WriteLine("Started importing descriptions.");
            GFILog.GFILog.LogInfo("Started importing descriptions.");
            try
            {
                // Fetches every existing row; the first value of each is read as the Int32
                // description id.
                List<PseudoRow> DLibrowsIds = table.GetPseudoRowsByIds(table.GetRowIds(0, table.RowCount));

                var DLibDescription = table.GetRows(DLibrowsIds);

                var DescriptionIdsInDLib = DLibDescription.Select(r => ByteConverter.ToInt32(r.Values[0])).ToList(); // let's get all the Description ids from the Dlib v.2.

                conn.Open();
                SqlCommand reading = new SqlCommand("SELECT * FROM descriptions", conn); // getting to the SQL server
                reading.CommandTimeout = 0;
                SqlDataReader reader = reading.ExecuteReader();

                var temp = new List<DRow>();

                while (reader.Read())
                {
                    // Each new id is added to the list as it is taken, so a duplicate id later in
                    // the SQL table is skipped too. The lookup is a linear scan of the list for
                    // each row.
                    if (!DescriptionIdsInDLib.Contains((int)reader["DESCRIPTION_ID"])) // adding only those descriptions that are NOT already inside dlib v.2.
                    {
                        DescriptionIdsInDLib.Add((int)reader["DESCRIPTION_ID"]);

                        DRow row = table.NewRow();

                        // The casts throw on NULL values, which ends the description import
                        // through the catch.
                        row.SetValue("description id", ByteConverter.ToByteArray((int)reader["DESCRIPTION_ID"]));
                        row.SetValue("event id", ByteConverter.ToByteArray((int)reader["EVENT_ID"]));
                        row.SetValue("description", ByteConverter.ToByteArray((string)reader["DESCRIPTION"]));
                        row.SetValue("source hash", ByteConverter.ToByteArray((string)reader["SOURCE_HASH"]));
                        row.SetValue("template", ByteConverter.ToByteArray((string)reader["TEMPLATE"]));
                        row.SetValue("flags", ByteConverter.ToByteArray((int)reader["FLAGS"]));

                        temp.Add(row);
                    }
                }

                if (temp.Count > 0)
                {
                    // Inserted as one batch through the filtering overload with isDescription set,
                    // which bypasses the filter.
                    FillTable(table, temp, temp.Count, temp.Count, true);
                }
                conn.Close();
        
            GFILog.GFILog.LogInfo("Finished importing descriptions.");
            Console.WriteLine("Finished importing descriptions. \n");
            }
            catch(Exception e)
            {
                Console.WriteLine("Failed to import descriptions");
                GFILog.GFILog.LogError("Failed to import descriptions: {0}", e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
        }


        // ---------------------------------------------------
        // Starting point in the process of importing DLib v.1. data into Dlib v.2. structure


        /// <summary>
        /// Importing from dlib the standard way
        /// </summary>
        public void ImportFromDlib()
        {
            // Default run: no decryption, the main v1 database, and no filter lines.
            ImportFromDlib(false, "", "", "(main)", "", new List<FilterLine>());
        }

        /// <summary>
        /// Importing from dlib, user can select his prefered path and dbname
        /// </summary>
        /// <param name="anon"></param>
        /// <param name="anonpass1"></param>
        /// <param name="anonpass2"></param>
        /// <param name="path"></param>
        /// <param name="dName"></param>
        /// <param name="filterLines"></param>
        public void ImportFromDlib(bool anon, string anonpass1, string anonpass2, string path, string dName, List<FilterLine> filterLines)
        {
            // Imports every supported table of a DLib (v1) database into DLib.v2 in a fixed order:
            // syslog, text (w3c), snmp traps, oracle, evt, sql and descriptions. Unlike the SQL
            // path there is no log selection; filter lines still apply through the static
            // FillTable.
            m_filterLines = filterLines;
            if (anon)
            {
                m_Anonymized = true;
                EncryptionApi.InitializeAnonDecryption(EncryptionSettings.ComposePasswords(anonpass1, anonpass2));
            }

            Program.DisplayProgressInfo(9, 1, 5, "Open connection...", "");

            DLib.DBase DLogDb;

            // connect to v1
            switch (path)
            {
                // The literal (main) selects the default v1 database; any other path is opened
                // together with dName.
                case "(main)":
                    DLogDb = DLib.Misc.DBaseMgr.GetMainDBase(); // prepare all paths for old dlib.
                    break;
                default:
                    DLogDb = DLib.Misc.DBaseMgr.GetMainDBase(path, dName); // prepare all paths for old dlib.
                    break;
            }

            DBase dlib2db = m_database; // select this for next v.2  - Dlib v.2. DataBase
            DTable eventsTable = dlib2db.GetTable("events");

            // 1. Converting from Dlib v.1.5 to Dlib v.2. (12%) 
            Program.DisplayProgressInfo(9, 2, 15, "Import Syslog Events", "");
            Console.WriteLine("Imports from DLib(v1) syslog have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) syslog have been initiated.");
            DLib.DTable syslogTable = DLogDb.GetTable("syslog");      
            ImportFromDlibSyslog(syslogTable, eventsTable);
            GFILog.GFILog.LogInfo("Dlib(v1) syslog has finished being imported.");
            Console.WriteLine("Dlib(v1) syslog has finished being imported.");

            // 2. Converting from Dlib v.1.5 to Dlib v.2. (1:25%) 
            Program.DisplayProgressInfo(9, 3, 25, "Import text logs Events", "");
            Console.WriteLine("Imports from DLib(v1) text logs have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) text logs have been initiated.");
            DLib.DTable w3cFieldsDlibv1 = DLogDb.GetTable("w3c fields");
            // The w3c fields table is read first to map extra-field hashes to names before the w3c
            // rows are imported.
            var w3CExtraFieldsMapper = DLibW3CExtraFieldsMapper(w3cFieldsDlibv1);            
            DLib.DTable w3cLogTable = DLogDb.GetTable("w3c");
            ImportFromDlibW3C(w3cLogTable, eventsTable, w3CExtraFieldsMapper);         
            GFILog.GFILog.LogInfo("Dlib(v1) text logs has finished being imported.");
            Console.WriteLine("Dlib(v1) text logs has finished being imported.");

            // 3. Converting from Dlib v.1.5 to Dlib v.2. (2:35%) 
            Program.DisplayProgressInfo(9, 4, 35, "Import SNMP Events", "");
            Console.WriteLine("Imports from DLib(v1) snmp traps have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) snmp traps have been initiated.");
            DLib.DTable snmpTable = DLogDb.GetTable("snmp traps");     
            ImportFromDlibSnmp(snmpTable, eventsTable);          
            GFILog.GFILog.LogInfo("Dlib(v1) snmp traps has finished being imported.");
            Console.WriteLine("Dlib(v1) snmp traps has finished being imported.");
           


            // 4. Converting from Dlib v.1.5 to Dlib v.2. (3:45%) 
            Program.DisplayProgressInfo(9, 5, 45, "Import Oracle Events", "");
            Console.WriteLine("Imports from DLib(v1) oracle have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) oracle have been initiated.");
            DLib.DTable oracleTable = DLogDb.GetTable("oracle");
          
            ImportFromDlibOracle(oracleTable, eventsTable);

            GFILog.GFILog.LogInfo("Dlib(v1) oracle has finished being imported.");
            Console.WriteLine("Dlib(v1) oracle has finished being imported.");

            // 5. Converting from Dlib v.1.5 to Dlib v.2. (4:55%) 
            Program.DisplayProgressInfo(9, 6, 55, "Import Windows Events", "");
            Console.WriteLine("Imports from DLib(v1) windows events have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) windows events been initiated.");
            DLib.DTable evtTable = DLogDb.GetTable("evt");
      
            ImportFromDlibEvt(evtTable, eventsTable); 
            
            GFILog.GFILog.LogInfo("Dlib(v1) windows events have finished being imported.");
            Console.WriteLine("Dlib(v1) windows events have finished being imported.");

            // 6. Converting from Dlib v.1.5 to Dlib v.2. (5:65%) 
            Program.DisplayProgressInfo(9, 7, 65, "Import SQL Events", "");
            Console.WriteLine("Imports from DLib(v1) sql have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) sql have been initiated.");
            DLib.DTable sqlTable = DLogDb.GetTable("sql");
          
            ImportFromDlibSql(sqlTable, eventsTable);
                 
            GFILog.GFILog.LogInfo("Dlib(v1) sql has finished being imported.");
            Console.WriteLine("Dlib(v1) sql has finished being imported.");

            // 7. Converting from Dlib v.1.5 to Dlib v.2. (6:75%)            
            Program.DisplayProgressInfo(9, 8, 75, "Import Descriptions fot Events", "");
            Console.WriteLine("Imports from DLib(v1) descriptions have been initiated.");
            GFILog.GFILog.LogInfo("Imports from DLib(v1) descriptions have been initiated.");
            DLib.DTable desTable = DLogDb.GetTable("descriptions");
            // eventsTable now points at the DLib.v2 descriptions table for the last step.
            eventsTable = dlib2db.GetTable("descriptions");        
            ImportFromDlibDescriptions(desTable, eventsTable);
         
            GFILog.GFILog.LogInfo("Dlib(v1) descriptions have finished being imported.");
            Console.WriteLine("Dlib(v1) descriptions have finished being imported.");

            Program.DisplayProgressInfo(9, 9, 90, "Close connection...", "");
            // Shuts the v1 database down after the last step; only the oracle and sql importers
            // catch their own exceptions, so a failure in another step propagates to the caller
            // before this line.
            DLogDb.ShutDown();
        }

        /// <summary>
        /// Builds a hash-to-name map from the v1 w3c fields table: the key is the second value of
        /// each row and the name is the first, both read as strings. A repeated key keeps the last
        /// row's name.
        /// </summary>
        private static Dictionary<string, string> DLibW3CExtraFieldsMapper(DLib.DTable w3CTable)
        {
            var dictW3cMapperdLib1 = new Dictionary<string, string>();

            List<DLib.PseudoRow> rowIds = w3CTable.GetPseudoRowsByIds(w3CTable.GetRowIds(0, w3CTable.RowCount));
            List<DLib.DRow> allRows = w3CTable.GetRows(rowIds);
            foreach (DLib.DRow row in allRows)
            {
                dictW3cMapperdLib1[ByteConverter.ToString(row.Values[1])] = ByteConverter.ToString(row.Values[0]);
            }

            return dictW3cMapperdLib1;
        }

        /// <summary>
        /// Copies the v1 evt table into DLib.v2 in batches of m_maxrecords rows. Mapped columns are
        /// converted by name, while ext tags and sys tags are unpacked into separate columns,
        /// decrypting anonymized values when m_Anonymized is set. Each row is tagged log format
        /// windows and keeps its dynamic values; each batch is filtered and inserted through the
        /// static FillTable.
        /// </summary>
        private void ImportFromDlibEvt(DLib.DTable tableOut, DTable tableIn)
        {
            var temp = new List<DRow>();
            var isAnonymized = false;
            var isNotSecurity = true;
            string logName = string.Empty;
            string nameOfColumn = string.Empty;
            string standardColumnName = string.Empty;

            short anonFieldsNo = 0;
            short extTagNo = 0;
            short relExtTagNo = 0;
            short sysTagNo = 0;
            short logNameNo = 0;

            List<int> indexList = new List<int>();

            // Column numbers are looked up once for the whole table; anon fields is only looked up
            // when decrypting.
            if (m_Anonymized)
                anonFieldsNo = tableOut.Info.GetColNoByName("anon fields");
            extTagNo = tableOut.Info.GetColNoByName("ext tags");
            relExtTagNo = tableOut.Info.GetColNoByName("rel exttags");
            sysTagNo = tableOut.Info.GetColNoByName("sys tags");
            logNameNo = tableOut.Info.GetColNoByName("log name");

            long rowCount = tableOut.RowCount;
            // Rows are fetched by id range: with a batch size of 1000, ids 0-999, then 1000-1999
            // and so on until startRow reaches RowCount.
            for (long startRow = 0; startRow < rowCount; startRow += m_maxrecords)
            {
                // Getting portion of rows based on their row ids
                List<DLib.DRow> rows = tableOut.GetRows(startRow, (startRow + m_maxrecords - 1));

                // A fresh set of target rows is built per batch, matching the number of source
                // rows fetched; source row n of the batch goes into temp[n].
                temp = Utils.CreateNRows(rows.Count, tableIn, tableIn.Info, tableIn.NumFixedCols);

                int count = 0; // count row number

                foreach (DLib.DRow row in rows)
                {
                    DRow tempLine = temp[count++];

                    isNotSecurity = true;
                    isAnonymized = false;

                    // The log name drives two choices: security rows skip the generic field
                    // columns, and the anonymized computer tag is compared against it.
                    logName = ByteConverter.ToString(row.Values[logNameNo]);

                    if(logName.ToLowerInvariant() == "security")
                        isNotSecurity = false;

                    if (m_Anonymized)
                    {
                        // A column number of 0 is taken to mean there is no anon fields column;
                        // otherwise every row's bit field is turned into the positions of its
                        // encrypted ext tags.
                        if (anonFieldsNo != 0)
                        {
                            isAnonymized = true;
                            var anonBitField = ByteConverter.ToInt64(row.Values[anonFieldsNo]);
                            indexList = BitFieldToIndexesList(anonBitField);
                        }
                    }

                    // Go through and add columns
                    for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; columnNoDlib1++)
                    {

                        // Get statistics
                        nameOfColumn = tableOut.Info.GetColumnName((ushort)columnNoDlib1);
                        byte[] valToMove = row.Values[columnNoDlib1];

                        // Tag columns are handled separately below; other columns are copied only
                        // when not ignored and known to m_nameMap.
                        if (columnNoDlib1 != extTagNo && columnNoDlib1 != relExtTagNo && columnNoDlib1 != sysTagNo
                            && !m_ignoredColumns.Contains(nameOfColumn.ToLowerInvariant())
                            && m_nameMap.ContainsKey(nameOfColumn))
                        {
                            standardColumnName = m_nameMap[nameOfColumn];

                            // Deal with conflicting types by just selecting correct converter
                            // Same with sql and legacy names
                            if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                            {
                                standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                            }

                            switch (standardColumnName)
                            {

                                // These fields are read as one byte and widened to Int32 for
                                // DLib.v2.
                                case "importance":
                                case "in work hours":
                                    tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                    break;
                                // Same isadmin rule as the SQL path: empty or 0 gives 0, anything
                                // else 1.
                                case "isadmin":
                                    string isAdminText = ByteConverter.ToString(valToMove);

                                    if (isAdminText == "" || isAdminText == "0")
                                    {
                                        isAdminText = "0";
                                    }
                                    else
                                    {
                                        isAdminText = "1";
                                    }

                                    bool success = byte.TryParse(isAdminText, out byte isAdmin);
                                    if (success)
                                        tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(isAdmin));
                                    break;
                                default:

                                    // Default copy: raw bytes, unless the row is anonymized and
                                    // the field is in m_evtFieldsAnonymized, in which case the
                                    // text is decrypted and stored as a string.
                                    if (isAnonymized)
                                    {
                                        if (m_evtFieldsAnonymized.Contains(standardColumnName))
                                        {
                                            string decryptedValue = ByteConverter.ToString(valToMove);

                                            decryptedValue = EncryptionApi.DecryptStringForAnon(decryptedValue);

                                            tempLine.SetValue(standardColumnName, decryptedValue);
                                        }
                                        else
                                        {
                                            tempLine.SetValue(standardColumnName, valToMove);
                                        }
                                    }
                                    else
                                    {
                                        tempLine.SetValue(standardColumnName, valToMove);
                                    }

                                    break;
                            }
                        }

                        // Ext tags are decrypted at the positions in indexList, then unpacked as
                        // %@hash@value~hash~% entries with the same parsing ProcessExtTags uses.
                        if (columnNoDlib1 == extTagNo)
                        {
                            string tags = ByteConverter.ToString(row.Values[extTagNo]);

                            int extraFieldCounter = 0;

                            if (isAnonymized)
                            {
                                tags = DecryptExtraField(tags, indexList);
                            }

                            while (tags.Length > 0)
                            {
                                tags = tags.Remove(0, 2);  // Removes %@
                                string hash = tags.Substring(0, tags.IndexOf('@'));  // Gets the hash between @ and @
                                tags = tags.Remove(0, tags.IndexOf('@') + 1);

                                string tagValue = tags.Substring(0, tags.IndexOf("~" + hash + "~%")); // Gets value before ~hash~%
                                tags = tags.Remove(0, tags.IndexOf("~" + hash + "~%") + 1 + hash.Length + 1 + 1); // Removes ~hash~%

                                if (m_hashMap.ContainsKey(hash))
                                    TryAddItemToDRow(tempLine, m_hashMap[hash], tagValue);

                                // Security rows get only the hash-mapped columns; other logs also
                                // fill the numbered field columns.
                                if (isNotSecurity)
                                {
                                    var fieldPrefix = extraFieldCounter < 10 ? "field 0" : "field ";
                                    var tagAdded = TryAddItemToDRow(tempLine, fieldPrefix + extraFieldCounter, tagValue);

                                    if (tagAdded)
                                        extraFieldCounter++;
                                }
                            }
                           
                        }

                        // Sys tags are decrypted at the m_sysIndexesAnonymized positions, then
                        // written positionally through m_sysTagMap with the same offsets as
                        // ProcessSysTags.
                        if (columnNoDlib1 == sysTagNo)
                        {
                            string rawSystemTags = ByteConverter.ToString(row.Values[sysTagNo]);
                            string currentTag = string.Empty;
                            int startIndex = 0;
                            int dLibMapIndex = 0;
                            bool subStitute = false;
                            if (isAnonymized)
                            {
                                rawSystemTags = DecryptSysTagField(rawSystemTags, indexList);
                            }

                            while (startIndex < rawSystemTags.Length)
                            {
                                startIndex += 5; // Move start to end of tag identifier = %@Base:
                                currentTag = rawSystemTags.Substring(startIndex, rawSystemTags.IndexOf('~', startIndex) - startIndex);

                                if (m_Anonymized)
                                {
                                    if (m_sysIndexesAnonymized.Contains(dLibMapIndex))
                                    {
                                        // At an anonymized computer position whose value equals
                                        // the log name, the computer column is filled from the
                                        // row's monitored machine column, and subStitute
                                        // suppresses writing the raw value.
                                        if ((string)m_sysTagMap[dLibMapIndex] == "computer")
                                        {
                                            if (currentTag.ToLowerInvariant() == logName.ToLowerInvariant()) // Let's change the value_1
                                            {
                                                subStitute = true;
                                                var col = GetColumnNumber("monitored machine");
                                                // temp[count - 1] is tempLine itself, read at the
                                                // monitored machine column number of the events
                                                // layout.
                                                string val = ByteConverter.ToString(temp[count - 1].Values[col]);
                                                TryAddItemToDRow(tempLine, (string)m_sysTagMap[dLibMapIndex], val);
                                            }

                                        }
                                        else
                                        {
                                            // subStitute is cleared only at a later anonymized
                                            // position whose name is not user sid; until then raw
                                            // values are not written, so a following user sid
                                            // keeps the suppression.
                                            if (subStitute)
                                            {
                                                if ((string)m_sysTagMap[dLibMapIndex] != "user sid")
                                                {
                                                    subStitute = false;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!subStitute)
                                {
                                    TryAddItemToDRow(tempLine, (string)m_sysTagMap[dLibMapIndex], currentTag);
                                }
                                dLibMapIndex++;

                                 //Move start forward by length of tag + 5 (6 minus 1) for ~:%tag~% (6 characters)
                                startIndex += (currentTag.Length + 5);
                            }
                        }
                    }
                   
                    // Set after the columns, so it replaces any mapped log format.
                    tempLine.SetValue("log format", ByteConverter.ToByteArray("windows"));

                    //Moving dynvalues
                    for (int index = 0; index < row.DynValues.Count; index++)
                        tempLine.DynValues.Add((short)tempLine.DynValues.Count, row.DynValues[(short)index]);
                }

                // Each batch is filtered and inserted with InsertPacked through the static
                // FillTable, then the list is emptied.
                FillTable(tableIn, temp, false);
                temp.Clear();
            }
        }

        /// <summary>
        /// Copies the v1 syslog table in batches, like ImportFromDlibEvt but without tag columns or
        /// decryption; severity and facility are also widened from byte to Int32, and rows are
        /// tagged syslog.
        /// </summary>
        private void ImportFromDlibSyslog(DLib.DTable tableOut, DTable tableIn)
        {
            List<DRow> temp = new List<DRow>();

            string nameOfColumn = string.Empty;
            string standardColumnName = string.Empty;

            // Gather the total rows
            long rowCount = tableOut.RowCount;

            // In portions defined by maxrows we need to write the rows
            for (long startRow = 0; startRow < rowCount; startRow += m_maxrecords)
            {
                List<DLib.DRow> rows = tableOut.GetRows(startRow, (startRow + m_maxrecords - 1));
                temp = Utils.CreateNRows(rows.Count, tableIn, tableIn.Info, tableIn.NumFixedCols);

                int count = 0; // count row number

                foreach (DLib.DRow row in rows)
                {
                    DRow tempLine = temp[count++];

                    // Go through and add columns
                    for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; columnNoDlib1++)
                    {
                        // Get statistics
                        nameOfColumn = tableOut.Info.GetColumnName((ushort)columnNoDlib1);
                        byte[] valToMove = row.Values[columnNoDlib1];

                        if (m_ignoredColumns.Contains(nameOfColumn.ToLowerInvariant()))
                            continue;
                        if (!m_nameMap.ContainsKey(nameOfColumn))
                        {
                            continue;
                        }

                        standardColumnName = m_nameMap[nameOfColumn];

                        // Deal with conflicting types by just selecting correct converter
                        // Same with sql and legacy names
                        if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                        {
                            standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                        }

                        switch (standardColumnName)
                        {

                            case "importance":
                            case "severity":
                            case "facility":
                            case "in work hours":
                                tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                break;
                            case "isadmin":
                                string isAdminText = ByteConverter.ToString(valToMove);

                                if (isAdminText == "" || isAdminText == "0")
                                {
                                    isAdminText = "0";
                                }
                                else
                                {
                                    isAdminText = "1";
                                }

                                bool success = byte.TryParse(isAdminText, out byte isAdmin);
                                if (success)
                                    tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(isAdmin));
                                break;
                            default:
                                tempLine.SetValue(standardColumnName, valToMove);
                                break;
                        }
                    }

                    tempLine.SetValue("log format", ByteConverter.ToByteArray("syslog"));

                    // Moving dynvalues
                    for (int index = 0; index < row.DynValues.Count; index++)
                        tempLine.DynValues.Add((short)tempLine.DynValues.Count, row.DynValues[(short)index]);
                }
                FillTable(tableIn, temp, false);
                temp.Clear();
            }
        }


        /// <summary>
        /// Copies the v1 w3c table in batches and tags rows text/w3c. Column 11 is treated as the
        /// extra-field string by position, not by name, and unpacked with the mapper built from w3c
        /// fields; other columns are renamed as usual, with no ignored-column check.
        /// </summary>
        private void ImportFromDlibW3C(DLib.DTable tableOut, DTable tableIn, Dictionary<string, string> w3CMapper)
        {
            List<DRow> temp = new List<DRow>();

       
            string nameOfColumn = string.Empty;
            string standardColumnName = string.Empty;

            // Gather the total rows
            long rowCount = tableOut.RowCount;

            // In portions defined by maxrows we need to write the rows
            for (long startRow = 0; startRow < rowCount; startRow += m_maxrecords)
            {
                List<DLib.DRow> rows = tableOut.GetRows(startRow, (startRow + m_maxrecords - 1));
                temp = Utils.CreateNRows(rows.Count, tableIn, tableIn.Info, tableIn.NumFixedCols);

                int count = 0; // count row number

                foreach (DLib.DRow row in rows)
                {
                    DRow tempLine = temp[count++];
                
                    // Go through and add columns
                    for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; columnNoDlib1++)
                    {
                        // Entries here have one leading character, then hash@value~hash~; for
                        // %3@200~3~ the hash is 3 and the value 200. Hashes absent from w3CMapper
                        // are dropped.
                        if (columnNoDlib1 == 11)
                        {
                            string tags = ByteConverter.ToString(row.Values[11]);
                            while (tags.Length > 0)
                            {
                                tags = tags.Remove(0, 1);  // Removes %
                                string hash = tags.Substring(0, tags.IndexOf('@'));  // Gets the hash between @ and @
                                tags = tags.Remove(0, tags.IndexOf('@') + 1);

                                string value = tags.Substring(0, tags.IndexOf("~" + hash + "~")); // Gets value before ~hash~
                                tags = tags.Remove(0, tags.IndexOf("~" + hash + "~") + 1 + hash.Length + 1); // Removes ~hash~

                                if (w3CMapper.ContainsKey(hash))
                                {
                                    TryAddItemToDRow(tempLine, w3CMapper[hash], value);
                                }
                            }
                        }
                        else
                        {
                            // Get statistics
                            nameOfColumn = tableOut.Info.GetColumnName((ushort)columnNoDlib1);
                            byte[] valToMove = row.Values[columnNoDlib1];


                            if (!m_nameMap.ContainsKey(tableOut.Info.GetColumnName((ushort)columnNoDlib1)))
                            {
                                continue;
                            }

                            standardColumnName = m_nameMap[nameOfColumn];

                            // Deal with conflicting types by just selecting correct converter
                            // Same with sql and legacy names
                            if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                            {
                                standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                            }

                            switch (standardColumnName)
                            {

                                case "importance":
                                case "in work hours":
                                    tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                    break;
                                case "isadmin":
                                    string isAdminText = ByteConverter.ToString(valToMove);

                                    if (isAdminText == "" || isAdminText == "0")
                                    {
                                        isAdminText = "0";
                                    }
                                    else
                                    {
                                        isAdminText = "1";
                                    }

                                    bool success = byte.TryParse(isAdminText, out byte isAdmin);
                                    if (success)
                                        tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(isAdmin));
                                    break;
                                default:
                                    tempLine.SetValue(standardColumnName, valToMove);
                                    break;
                            }
                        }
                    }

                    // These two use the string overload of SetValue.
                    tempLine.SetValue("log format", "text");
                    tempLine.SetValue("log name", "w3c");

                    // Moving dynvalues
                    for (int index = 0; index < row.DynValues.Count; index++)
                        tempLine.DynValues.Add((short)tempLine.DynValues.Count, row.DynValues[(short)index]);
                }

                FillTable(tableIn, temp, false);
                temp.Clear();
            }
        }

        private void ImportFromDlibSnmp(DLib.DTable tableOut, DTable tableIn)
        {
            List<DRow> temp = new List<DRow>();

            string nameOfColumn = string.Empty;
            string standardColumnName = string.Empty;

            // Gather the total rows
            long rowCount = tableOut.RowCount;

            // In portions defined by maxrows we need to write the rows
            for (long startRow = 0; startRow < rowCount; startRow += m_maxrecords)
            {
                List<DLib.DRow> rows = tableOut.GetRows(startRow, (startRow + m_maxrecords - 1));
                temp = Utils.CreateNRows(rows.Count, tableIn, tableIn.Info, tableIn.NumFixedCols);

                int count = 0; // count row number

                foreach (DLib.DRow row in rows)
                {
                    DRow tempLine = temp[count++];

                    // Go through and add columns
                    for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; columnNoDlib1++)
                    {
                        // Get statistics
                        nameOfColumn = tableOut.Info.GetColumnName((ushort)columnNoDlib1);
                        byte[] valToMove = row.Values[columnNoDlib1];


                        if (m_ignoredColumns.Contains(nameOfColumn.ToLowerInvariant()))
                            continue;
                        if (!m_nameMap.ContainsKey(nameOfColumn))
                        {
                            continue;
                        }

                        standardColumnName = m_nameMap[nameOfColumn];

                        // Deal with conflicting types by just selecting correct converter
                        // Same with sql and legacy names
                        if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                        {
                            standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                        }

                        switch (standardColumnName)
                        {

                            case "snmp version":
                            case "importance":
                            case "in work hours":
                                tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                break;
                            case "isadmin":
                                string isAdminText = ByteConverter.ToString(valToMove);

                                if (isAdminText == "" || isAdminText == "0")
                                {
                                    isAdminText = "0";
                                }
                                else
                                {
                                    isAdminText = "1";
                                }

                                bool success = byte.TryParse(isAdminText, out byte isAdmin);
                                if (success)
                                    tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(isAdmin));
                                break;
                            case "trap data":
                                tempLine.SetValue(standardColumnName, ConvertTrapDataFormat(ByteConverter.ToString(valToMove)));
                                break;
                            default:
                                tempLine.SetValue(standardColumnName, valToMove);
                                break;
                        }
                    }

                    tempLine.SetValue("log format", ByteConverter.ToByteArray("snmp"));

                    // Moving dynvalues
                    for (int index = 0; index < row.DynValues.Count; index++)
                        tempLine.DynValues.Add((short)tempLine.DynValues.Count, row.DynValues[(short)index]);
                }

                FillTable(tableIn, temp, false);
                temp.Clear();
            }
        }

        /// <summary>
        /// Copies the v1 oracle table in batches, widening numeric ids to Int64, turning action
        /// codes into text and decrypting m_oracleFieldsAnonymized fields when anonymized. One try
        /// covers all batches, so a failure stops the rest of the table and logs the last column
        /// name seen.
        /// </summary>
        private void ImportFromDlibOracle(DLib.DTable tableOut, DTable tableIn)
        {
            bool isAnonymized = false;
            short anonymizedNo = 0;

            string nameOfColumn = string.Empty;
            string standardColumnName = string.Empty;

            try
            {
                List<DRow> temp = new List<DRow>();

                if (m_Anonymized)
                {
                    // Here the anon fields column only switches decryption on for every row; no
                    // bit field is read.
                    anonymizedNo = tableOut.Info.GetColNoByName("anon fields");
                    if (anonymizedNo != 0)
                    {
                        isAnonymized = true;  
                    }
                }
             
                // Gather the total rows
                long rowCount = tableOut.RowCount;

                // In portions defined by maxrows we need to write the rows
                for (long startRow = 0; startRow < rowCount; startRow += m_maxrecords)
                {
                    // Getting portion of rows based on their row ids
                    List<DLib.DRow> rows = tableOut.GetRows(startRow, (startRow + m_maxrecords - 1));

                    temp = Utils.CreateNRows(rows.Count, tableIn, tableIn.Info, tableIn.NumFixedCols);

                    int count = 0; // count row number

                    foreach (DLib.DRow row in rows)
                    {
                        DRow tempLine = temp[count++];

                        // Go through and add columns
                        for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; ++columnNoDlib1)
                        {
                            // Get statistics
                            nameOfColumn = tableOut.Info.GetColumnName((ushort)columnNoDlib1).Trim(); 
                            byte[] valToMove = row.Values[columnNoDlib1];

                            if (m_ignoredColumns.Contains(nameOfColumn.ToLowerInvariant()))
                                continue;
                            if (!m_nameMap.ContainsKey(nameOfColumn))
                            {
                                continue;
                            }

                            standardColumnName = m_nameMap[nameOfColumn];

                            // Deal with conflicting types by just selecting correct converter
                            // Same with sql and legacy names
                            if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                            {
                                standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                            }

                            switch (standardColumnName)
                            {

                                case "in work hours":
                                    tempLine.SetValue("in work hours", ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                    break;

                                case "isadmin":
                                    string isAdminText = ByteConverter.ToString(valToMove);

                                    if (isAdminText == "" || isAdminText == "0")
                                    {
                                        isAdminText = "0";
                                    }
                                    else
                                    {
                                        isAdminText = "1";
                                    }

                                    bool success = byte.TryParse(isAdminText, out byte isAdmin);
                                    if (success)
                                        tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(isAdmin));
                                    break;

                                // These are read as Int32 and stored as Int64.
                                case "logoff lread":
                                case "logoff pread":
                                case "logoff lwrite":
                                case "session id":
                                case "entry id":
                                case "statement id":
                                case "return code":
                                case "session cpu":
                                case "proxy session id":
                                case "instance number":
                                case "scn":
                                case "dbid":
                                    tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray((long)ByteConverter.ToInt32(valToMove)));
                                    break;

                                // The numeric action code is stored as its decimal text, so 103
                                // becomes "103".
                                case "action":
                                    tempLine.SetValue("action", ByteConverter.ToByteArray((ByteConverter.ToInt32(valToMove)).ToString()));
                                    break;

                                case "duration":
                                    // The Int32 is formatted and parsed back into a long, which
                                    // succeeds for any int's decimal text; the effect is a
                                    // widening to Int64.
                                    var duration = ByteConverter.ToInt32(valToMove);
                                    bool durationParsed = long.TryParse(duration.ToString(), out long durationValue);
                                    if (durationParsed)
                                        tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(durationValue));
                                    break;
                                case "database id":
                                    var dBaseId = ByteConverter.ToInt32(valToMove);
                                    bool databaseIdParsed = long.TryParse(dBaseId.ToString(), out long databaseIdValue);
                                    if (databaseIdParsed)
                                        tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(databaseIdValue));
                                    break;
                                case "transaction id":
                                    var tranId = ByteConverter.ToInt32(valToMove);
                                    bool transactionIdParsed = long.TryParse(tranId.ToString(), out long transactionIdValue);
                                    if (transactionIdParsed)
                                        tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(transactionIdValue));
                                    break;

                                default:

                                    if (isAnonymized)
                                    {
                                        if (m_oracleFieldsAnonymized.Contains(standardColumnName))
                                        {
                                            string decryptedValue = ByteConverter.ToString(valToMove);

                                            decryptedValue = EncryptionApi.DecryptStringForAnon(decryptedValue);

                                            tempLine.SetValue(standardColumnName, decryptedValue);
                                        }
                                        else
                                        {
                                            tempLine.SetValue(standardColumnName, valToMove);
                                        }
                                    }
                                    else
                                    {
                                        tempLine.SetValue(standardColumnName, valToMove);
                                    }

                                    break;
                            }
                        }

                       // log format is set after the columns, replacing any mapped value.
                       tempLine.SetValue("log format", "oracle");

                        // Moving dynvalues
                       for (int index = 0; index < row.DynValues.Count; index++)
                            tempLine.DynValues.Add((short)tempLine.DynValues.Count, row.DynValues[(short)index]);
                    }

                    FillTable(tableIn, temp, false);
                    temp.Clear();
                }
            }
            catch (Exception e)
            {
                // nameOfColumn identifies the column being converted when the exception occurred.
                GFILog.GFILog.LogInfo("Inserting column: {0}", nameOfColumn);
                GFILog.GFILog.LogError("Import oracle events from DLib v1. to DLib v2 failed. Exception: {0}", e.Message);
            }
        }
        
        /// <summary>
        /// Copies the v1 sql table in batches with log format sql. The ext tags column is unpacked
        /// and only hashes in m_sqlExtTagsMap are kept; other columns are renamed and converted as
        /// in the oracle copy, with anonymized fields decrypted. One try covers the whole table.
        /// </summary>
        private void ImportFromDlibSql(DLib.DTable tableOut, DTable tableIn)
        {           
          
            string value = string.Empty;
            string nameOfColumn = string.Empty;
            string standardColumnName = string.Empty;

            try
            {
                List<DRow> temp = new List<DRow>();
                bool isAnonymized = false;

                short anonymizedNo = 0;
                short sqlExtTagsNo = 0;

                List<int> indexList = new List<int>();

                if (m_Anonymized)
                {
                    anonymizedNo = tableOut.Info.GetColNoByName("anon fields");
                }

                // The ext tags column number decides which column takes the tag branch below.
                sqlExtTagsNo = tableOut.Info.GetColNoByName("ext tags");

                // Gather the total rows
                long rowCount = tableOut.RowCount;

                // In portions defined by maxrows we need to write the rows
                long startRow = 0;
                // i counts rows across all batches; the flush check inside the row loop uses it.
                int i = 0;
                while (startRow < rowCount)
                {
                    // Getting portion of rows based on their row ids
                    List<DLib.DRow> rows = tableOut.GetRows(startRow, (startRow + m_maxrecords - 1));
                    temp = Utils.CreateNRows(rows.Count, tableIn, tableIn.Info, tableIn.NumFixedCols);

                    int count = 0; // count row number
                    // startRow is advanced before the rows are processed, so the while condition
                    // is already set for the next pass.
                    startRow += m_maxrecords;

                    foreach (DLib.DRow row in rows)
                    {
                        i++;
                        //Handling anonymized rows

                        if (m_Anonymized)
                        {   
                            // The bit field gives the positions of encrypted ext tags for
                            // DecryptExtraField.
                            if (anonymizedNo != 0)
                            {
                                isAnonymized = true;
                                var anonBitField = ByteConverter.ToInt64(row.Values[anonymizedNo]);
                                indexList = BitFieldToIndexesList(anonBitField);
                            }
                        }

                        DRow tempLine = temp[count++];

                        
                        // log format is set before the columns here.
                        tempLine.SetValue("log format", ByteConverter.ToByteArray("sql"));
                        

                        // Go through and add columns
                        for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; ++columnNoDlib1)
                        {
                            // Get statistics
                            nameOfColumn = tableOut.Info.GetColumnName((ushort)columnNoDlib1);
                            byte[] valToMove = row.Values[columnNoDlib1];


                            if (columnNoDlib1 != sqlExtTagsNo) 
                            {
                                if (m_ignoredColumns.Contains(nameOfColumn.ToLowerInvariant()))
                                    continue;
                                if (!m_nameMap.ContainsKey(nameOfColumn))
                                {
                                    continue;
                                }

                                standardColumnName = m_nameMap[nameOfColumn];

                                // Deal with conflicting types by just selecting correct converter
                                // Same with sql and legacy names
                                if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                                {
                                    standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                                }

                                switch (standardColumnName)
                                {
                                    case "importance":
                                        tempLine.SetValue("importance", ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                        break;

                                    case "in work hours":
                                        tempLine.SetValue("in work hours", ByteConverter.ToByteArray((int)ByteConverter.ToByte(valToMove)));
                                        break;
                                    // computer is stored under the m_sqlLegacyNameMap name looked
                                    // up by the source column name, nameOfColumn.
                                    case "computer":
                                        tempLine.SetValue(m_sqlLegacyNameMap[nameOfColumn], valToMove);
                                        break;
                                    case "isadmin":
                                        string isAdminText = ByteConverter.ToString(valToMove);

                                        if (isAdminText == "" || isAdminText == "0")
                                        {
                                            isAdminText = "0";
                                        }
                                        else
                                        {
                                            isAdminText = "1";
                                        }

                                        bool success = byte.TryParse(isAdminText, out byte isAdmin);
                                        if (success)
                                            tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(isAdmin));
                                        break;

                                    case "duration":
                                        var duration = ByteConverter.ToInt32(valToMove);
                                        bool durationParsed = long.TryParse(duration.ToString(), out long durationValue);
                                        if (durationParsed)
                                            tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(durationValue));
                                        break;
                                    case "database id":
                                        var dBaseId = ByteConverter.ToInt32(valToMove);
                                        bool databaseIdParsed = long.TryParse(dBaseId.ToString(), out long databaseIdValue);
                                        if (databaseIdParsed)
                                            tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(databaseIdValue));
                                        break;                                    
                                    case "transaction id":
                                        var tranId = ByteConverter.ToInt32(valToMove);
                                        bool transactionIdParsed = long.TryParse(tranId.ToString(), out long transactionIdValue);
                                        if (transactionIdParsed)
                                            tempLine.SetValue(standardColumnName, ByteConverter.ToByteArray(transactionIdValue));
                                        break;

                                    default:
                                        if (isAnonymized)
                                        {
                                            // The anonymized-field check uses the m_nameMap name,
                                            // before the legacy rename.
                                            if (m_sqlFieldsAnonymized.Contains(m_nameMap[nameOfColumn]))
                                            {
                                                value = string.Empty;

                                                value = ByteConverter.ToString(valToMove);

                                                value = EncryptionApi.DecryptStringForAnon(value);

                                                tempLine.SetValue(standardColumnName, value);
                                            }
                                            else
                                            {
                                                tempLine.SetValue(standardColumnName, valToMove);
                                            }
                                        }
                                        else
                                        {
                                            tempLine.SetValue(standardColumnName, valToMove);
                                        }
                                       
                                        break;
                                }
                            }
                            else // looks like extended tags
                            {
                                // Sql ext tags use the %@hash@value~hash~% form; unlike the evt
                                // copy, no generic field columns are filled.
                                string tags = ByteConverter.ToString(row.Values[sqlExtTagsNo]);

                                if (isAnonymized)
                                {
                                    tags = DecryptExtraField(tags, indexList);
                                }

                                while (tags.Length > 0)
                                {
                                    tags = tags.Remove(0, 2);  // Removes %@
                                    string hash = tags.Substring(0, tags.IndexOf('@'));  // Gets the hash between @ and @
                                    tags = tags.Remove(0, tags.IndexOf('@') + 1);


                                    string tagValue = tags.Substring(0, tags.IndexOf("~" + hash + "~%")); // Gets value before ~hash~%
                                    tags = tags.Remove(0, tags.IndexOf("~" + hash + "~%") + 1 + hash.Length + 1 + 1); // Removes ~hash~%

                                    if (m_sqlExtTagsMap.ContainsKey(hash))
                                    {
                                        TryAddItemToDRow(tempLine, m_sqlExtTagsMap[hash], tagValue);
                                    }
                                   
                                }
                            }
                        }

                        // Moving dynvalues
                        for (int index = 0; index < row.DynValues.Count; index++)
                            tempLine.DynValues.Add((short)tempLine.DynValues.Count, row.DynValues[(short)index]);

                        // When i reaches a multiple of m_maxrecords the rows so far are flushed
                        // and the list cleared; the check after the loop flushes any rows left.
                        if (i % m_maxrecords == 0)
                        {
                            FillTable(tableIn, temp, false);
                            temp.Clear();
                        }
                    }
                    if (temp.Count > 0)
                    {
                        FillTable(tableIn, temp, false);
                        temp.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogError("Insert column: {0} ", nameOfColumn);
                GFILog.GFILog.LogError("Failed to import sql events from DLib v.1. Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Copies v1 descriptions whose id, the first value read as Int32, is not already in
        /// DLib.v2; each column is copied under its v1 name. All new rows go in one FillTable call,
        /// which skips filtering for descriptions.
        /// </summary>
        private static void ImportFromDlibDescriptions(DLib.DTable tableOut, DTable tableIn)
        {
            List<PseudoRow> id_DLibVersion_2 = tableIn.GetPseudoRowsByIds(tableIn.GetRowIds(0, tableIn.RowCount));
            List<DRow> all_from_DLibVersion_2 = tableIn.GetRows(id_DLibVersion_2);

            // Let's import only these ids that are NOT in Dlib v.2.
            List<int> DescriptionIdsInDLib2 = all_from_DLibVersion_2.Select(r => ByteConverter.ToInt32(r.Values[0])).ToList(); // let's get all the Description ids from the Dlib v.2.

            List<DLib.PseudoRow> id_DLib_v1 = tableOut.GetPseudoRowsByIds(tableOut.GetRowIds(0, tableOut.RowCount));
            List<DLib.DRow> rows = tableOut.GetRows(id_DLib_v1); // from Dlib v.1.

            List<DRow> temp = new List<DRow>();

            foreach (DLib.DRow row in rows)
            {
                if (!DescriptionIdsInDLib2.Contains(ByteConverter.ToInt32(row.Values[0]))) // adding only those descriptions that are NOT already inside dlib v.2.
                {
                    // The id is recorded so duplicates within the v1 table are skipped as well.
                    DescriptionIdsInDLib2.Add(ByteConverter.ToInt32(row.Values[0]));

                    DRow rowOnTemporary = tableIn.NewRow();

                    for (int columnNoDlib1 = 0; columnNoDlib1 < row.Values.Count; ++columnNoDlib1)
                    {
                        rowOnTemporary.SetValue(tableOut.Info.GetColumnName((ushort)columnNoDlib1), row.Values[columnNoDlib1]);
                    }
                    temp.Add(rowOnTemporary);
                }
            }

            FillTable(tableIn, temp, true);
        }



        // ---------------------------------------------------
        // Starting point in the process of importing DLib v.1 older file structure into Dlib v.2. 

        /// <summary>
        /// Importing from files
        /// </summary>
        /// <param name="job">Import job with the source location and passwords</param>
        /// <param name="logsToImport">Logs to import</param>
        /// <param name="filterLines"></param>
        public void ImportFromLegacyFiles(ImpExpJob job, List<string> logsToImport, List<FilterLine> filterLines)
        {
            // Imports every .exp file in the job's source folder. Each file is opened as a
            // compound file; every block named in its footer is read, decoded as UTF-16, parsed by
            // ProcessDataBlock and routed by name to the matching importer when that log was
            // requested. A fully processed file is renamed with .imported so later runs skip it.
            try
            {
                GFILog.GFILog.LogInfo("Running job: {0}", job.JobType.ToString());

                m_filterLines = filterLines;

                foreach (string log in logsToImport)             
                    GFILog.GFILog.LogInfo("Log to import: {0}", log);

                // OpenFolders sets the static m_sourceFolder used below.
                OpenFolders(job);

                string fileName;
                int blockIndex;
                double percentProgress, progressInfo;
                CFDataBlock block;
                string dataInBlock;
                List<List<string>> dataBlock;

                // Only Import jobs do any work; other job types fall through to the end.
                if (job.JobType == JobType.Import)
                {

                    // Decryption is set up only when the job asks for it.
                    if (job.DecryptAnonymizedData)
                    {
                        m_Anonymized = true;
                        EncryptionApi.InitializeAnonDecryption(EncryptionSettings.ComposePasswords(job.Password1, job.Password2));
                    }

                    GFILog.GFILog.LogInfo("Getting file list"); 
                    Console.WriteLine("Getting files to process list! \n");

                    List<string> fileList = new List<string>();
                    // Files already renamed to *.exp.imported no longer match this pattern.
                    fileList.AddRange(Directory.GetFiles(m_sourceFolder, "*.exp"));

                    GFILog.GFILog.LogInfo("Processing {0} files", fileList.Count);
                    Console.WriteLine("{0} files to proccess. \n", fileList.Count);

                    // With no files, the progress shows failure and the method returns.
                    if (fileList.Count == 0) // Let's check if there are any files to process above
                    {
                        Console.WriteLine("There are no legacy files \".exp\" to process in {0} path! \n", m_sourceFolder);
                        Program.DisplayProgressInfo(1, 1, 100, "Import failed!", "");
                        return;
                    } 

                    foreach (var fp in fileList)
                    {
                        try
                        {

                            fileName = Path.GetFileName(fp);

                            // The compound file is opened read-only with the job's file password;
                            // an error here goes to the catch around this file, which logs it and
                            // moves to the next file without renaming it.
                            m_cf = CFUtils.OpenFile(fp, CFUtils.CFAccessMode.READ_ONLY, job.Password);

                            blockIndex = 0;                       
                            var totalTasks = m_cf.Footer.BlocksInfos.Count;

                            progressInfo = 0;
                            // Each block adds 100 / blockCount percent; with 4 blocks, 25 per
                            // block.
                            var increment = 100.0 / totalTasks;
                            percentProgress = 0;
                            GFILog.GFILog.LogInfo("Processing file {0}", fp);
                            Program.DisplayProgressInfo(totalTasks, 0, (int)percentProgress, "Import data", "Processing file: " + fileName);

                            foreach (CFDataBlockInfo dBlockInfo in m_cf.Footer.BlocksInfos)
                            {
                                GFILog.GFILog.LogInfo("Processing block {0}", dBlockInfo.Name);

                                percentProgress += increment;
                                progressInfo++;

                                try
                                {
                                    // blockIndex counts alongside the footer loop, so block n is
                                    // read for the n-th footer entry.
                                    block = m_cf.ReadDataBlock(blockIndex);
                                    // The block bytes are UTF-16 text that ProcessDataBlock splits
                                    // into header and rows.
                                    dataInBlock = m_encoding.GetString(block.Data);

                                    // Each block becomes a list of rows, each row a list of
                                    // name~;~value items with names from the block header.
                                    dataBlock = ProcessDataBlock(dataInBlock);

                                    Program.DisplayProgressInfo(totalTasks, (int)progressInfo, (int)percentProgress, "Processing block " + dBlockInfo.Name, "Processing " + dataBlock.Count + " " + dBlockInfo.Name);

                                    // Routing follows the block order in the footer; w3celfs and
                                    // w3celf_extra_fields blocks must come before w3celf_entries
                                    // for entries to receive header values and mapped extra
                                    // fields. Descriptions are always imported, event blocks only
                                    // when their log key is in logsToImport, and unknown block
                                    // names are ignored.
                                    switch (dBlockInfo.Name.ToLowerInvariant())
                                    {

                                        case "descriptions":
                                            if (dataBlock.Count > 0)
                                                ImportDescriptionsFromFile(m_tableDescriptions, dataBlock);
                                            break;

                                        case "file_replication_events":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("filereplication"))
                                                ImportFileReplicationEventsFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "directory_events":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("directory"))
                                                ImportDirectoryEventsFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "custom_logs":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("custom"))
                                                ImportCustomLogsFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "application_events":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("application"))                                
                                                ImportApplicationEventsFromFile(m_tableEvents, dataBlock);

                                            break;
                                        case "events":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("security"))                                      
                                                ImportEventsFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "sql_server_audit":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("sql")) 
                                                ImportSqlAuditFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "oracle_audit":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("oracle"))                                       
                                                ImportOracleAuditFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "system_events":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("system"))
                                            {
                                                ImportSystemEventsFromFile(m_tableEvents, dataBlock);
                                            }
                                            break;

                                        case "snmp_traps":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("snmp"))                                       
                                                ImportSnmpTrapsFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "syslog_messages":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("syslog"))                                      
                                                ImportSyslogFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "w3celfs":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("text"))
                                                ImportW3CelfsFromFile(dataBlock);
                                            break;

                                        case "w3celf_extra_fields":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("text"))
                                                ImportW3CelfsExtraFieldsFromFile(dataBlock);
                                            break;

                                        case "w3celf_entries":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("text"))
                                                ImportW3CelfEntriesFromFile(m_tableEvents, dataBlock);
                                            break;

                                        case "dns_events":
                                            if (dataBlock.Count > 0 && logsToImport.Contains("dns"))
                                                ImportDnsEventsFromFile(m_tableEvents, dataBlock);
                                            break;

                                        default:
                                            break;

                                    }
                                }
                                catch (Exception e)
                                {
                                    // A block failure closes the file, reports failure and returns
                                    // from the whole import, so later files are not processed and
                                    // this file keeps its .exp name.
                                    GFILog.GFILog.LogError("Processing block {0} Error: {1}", dBlockInfo.Name, e.Message);
                                    Program.DisplayProgressInfo(1, 1, 100, "Import failed!", "");
                                    Console.Write("Error when importing from legacy file {0}. \n", fp);
                                    Console.Write(e.Message);
                                    m_cf.CloseFile();
                                    return;
                                }

                                blockIndex++; // move to next block
                            }
                            Program.DisplayProgressInfo(totalTasks, totalTasks, 100, "Import finished!", fileName + " imported!");
                        }
                        catch (Exception e)
                        {
                            // An error outside block processing, such as opening the file, skips
                            // to the next file.
                            GFILog.GFILog.LogError(e.Message);
                            continue;
                        }

                        m_cf.CloseFile();
                        // Renaming marks the file as done; running again imports only the
                        // remaining .exp files.
                        System.IO.File.Move(fp, fp + ".imported");
                    }
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
        }

        /// <summary>
        /// Maps a row given as name~;~value items into rows[pos]. Each item's name is renamed
        /// through m_nameMap and m_sqlLegacyNameMap, its value unquoted, and the text parsed
        /// according to the target column type, creating a String column for unknown names. One try
        /// covers the loop, so the first failing item ends the mapping for the rest of the row; the
        /// catch logs the item and column.
        /// </summary>
        private void ProcessStandardColumnsFromList(ref List<DRow> rows, ref List<string> list, DTable table, int pos, bool fixUTCTime)
        {
            string split = "~;~";
            string[] strData = new string[2];
            DColInfo colInfo = new DColInfo();

            string colNumber = string.Empty;
            string item = string.Empty;
            string standardColumnName = string.Empty;

            try
            {
                foreach (var stat in list)
                {
                    // Regex.Split with ~;~ splits on that literal text, since it holds no pattern
                    // characters; an item without the separator has no second part and throws when
                    // strData[1] is read.
                    item = stat;
                    //Determine source of information
                    strData = Regex.Split(stat, split);

                    //Check if the ignored columns contain the unidentified column
                    if (m_ignoredColumns.Contains(strData[0].ToLowerInvariant()) || !m_nameMap.ContainsKey(strData[0]))
                        continue;
         
                    // Items whose name is ignored or unknown to m_nameMap are skipped; names are
                    // matched exactly as given.
                    standardColumnName = m_nameMap[strData[0]];

                    // Deal with conflicting types by just selecting correct converter
                    // Same with sql and legacy names
                    if (m_sqlLegacyNameMap.ContainsKey(standardColumnName))
                    {
                        standardColumnName = m_sqlLegacyNameMap[standardColumnName];
                    }

                    // Surrounding quotes are removed, so "abc" becomes abc.
                    string value = SanitizeString(strData[1]);                   

                    int colNo = GetColumnNumber(standardColumnName);
                    colNumber = colNo.ToString();
                    colInfo = GetColumnInfo(colNo);

                    // trap data is converted to the $name:value$ form before the type switch.
                    if (colInfo.Name == "trap data")
                    {
                        value = ConvertTrapDataFormat(value);
                    }

                    //Parse int data
                    if (colInfo.Type == TypeCode.Int32)
                    {
                        // Int32 text that does not parse leaves the column unset.
                        if (Int32.TryParse(value, out int parsedInt))
                            rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(parsedInt));
                    }
                    else if (colInfo.Type == TypeCode.Byte)
                    {
                        if (value != null)
                        {
                            // isadmin uses the same rule as the SQL path: empty or 0 gives 0,
                            // anything else 1.
                            if (standardColumnName == "isadmin")
                            {
                                if (value == "0" || value == "")
                                {
                                    value = "0";
                                }
                                else
                                {
                                    value = "1";
                                }
                            }

                            if (value == "")
                                value = "0";

                            byte tmpValue;
                            bool parseSuccess = byte.TryParse(value, out tmpValue);
                            if (parseSuccess)
                                rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(tmpValue));
                        }
                    }
                    else if (colInfo.Type == TypeCode.Int64)
                    {
                        long tmpValue;                 
                        bool parseSuccess = long.TryParse(value, out tmpValue);
                        if (parseSuccess)
                        {
                            rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(tmpValue));
                        }        
                    }

                    // Parse datetime data
                    else if (colInfo.Type == TypeCode.DateTime)
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            // When DateTime.TryParse fails, the text is read as comma-separated
                            // integers: year, month, day, hour, minute, second, millisecond. The
                            // loop stops before the last part, so 2020,5,17,13,4,9,250,0 gives
                            // 2020-05-17 13:04:09.250, while fewer than seven parts make the array
                            // index throw and end the row's mapping.
                            if (!DateTime.TryParse(value, out DateTime tempDate))
                            {
                                var parts = value.Split(',');
                                var dateValues = new int[parts.Length];
                                for (var i = 0; i < parts.Length - 1; i++)
                                    if (int.TryParse(parts[i], out var tempValue))
                                        dateValues[i] = tempValue;

                                tempDate = new DateTime(dateValues[0], dateValues[1], dateValues[2], dateValues[3], dateValues[4], dateValues[5], dateValues[6]);
                            }

                            // The date is stored under colInfo.Name, the resolved column's own
                            // name.
                            rows[pos].SetValue(colInfo.Name, tempDate);
                        }
                    }

                    // Parse string data
                    else if (colInfo.Type == TypeCode.String)
                    {
                        // Strings are stored unconverted after the quote stripping.
                        rows[pos].SetValue(standardColumnName, ByteConverter.ToByteArray(value.ToString()));
                    }
                }
            }
            catch (Exception e)
            {
                // The log records the raw item, its parts and the column being processed when the
                // failure occurred.
                GFILog.GFILog.LogError("LINE: {0}", item);
                GFILog.GFILog.LogError("Line to insert is colname: {0} value: {1}", strData[0], strData[1]);
                GFILog.GFILog.LogError("Column number is: {0}", colNumber);
                GFILog.GFILog.LogError("Column info name is: {0} and type is: {1}", colInfo.Name, colInfo.Type.ToString());
                GFILog.GFILog.LogError(e.Message);
                Console.Write(e.Message);
            }
        }

        /// <summary>
        /// Finds the ext_tags item of a list row and unpacks its entries into rows[pos], writing
        /// each value under its m_hashMap name, under the sql ext tag name when logName is
        /// sql_server_audit, and as the next generic field column. Errors are printed and stop the
        /// remaining tags of that row.
        /// </summary>
        private void ProcessExtTagsFromList(ref List<string> list, int record, ref List<DRow> rowsToInsert, string logName)
        {
            int count = 0;

            try
            {
                string[] strData = new string[2];
                string rawExtTags = string.Empty;
                string split = "~;~";
                foreach (var item in list)
                {
                    strData = Regex.Split(item, split);

                    if (strData[0].ToLowerInvariant().Equals("ext_tags"))
                    {
                        rawExtTags = SanitizeString(strData[1]);
                        break;
                    }
                }

                int pos = ((record - 1) % m_maxrecords);

                // The loop needs more than two characters left, so up to two trailing characters
                // are tolerated.
                while (rawExtTags.Length > 2)
                {
                    // Everything before the first '@' is dropped and then the '@' itself, so a
                    // leading % or any other prefix is skipped. Example: %@h1@abc~h1~% gives hash
                    // h1 and value abc.
                    rawExtTags = rawExtTags.Remove(0, rawExtTags.IndexOf('@'));  // Removes %@
                    rawExtTags = rawExtTags.Remove(0, 1);
                    string hash = rawExtTags.Substring(0, rawExtTags.IndexOf('@'));  // Gets the hash between @ and @
                    rawExtTags = rawExtTags.Remove(0, rawExtTags.IndexOf('@') + 1);


                    string value = rawExtTags.Substring(0, rawExtTags.IndexOf("~" + hash + "~%")); // Gets value before ~hash~%
                    rawExtTags = rawExtTags.Remove(0, rawExtTags.IndexOf("~" + hash + "~%") + 1 + hash.Length + 1 + 1); // Removes ~hash~%

                    if (m_hashMap.ContainsKey(hash))
                        TryAddItemToDRow(ref rowsToInsert, pos, m_hashMap[hash], ref value);

                    if (logName == "sql_server_audit" && m_sqlExtTagsMap.ContainsKey(hash))
                    {
                        TryAddItemToDRow(ref rowsToInsert, pos, m_sqlExtTagsMap[hash], ref value);                                        
                    }

                    // add field to Ext tags                

                    var fieldPrefix = count < 10 ? "field 0" : "field ";
                    // Same numbering as ProcessExtTags: field 00 to field 09, then field 10
                    // onward, advancing only on a successful write.
                    var tagAdded = TryAddItemToDRow(ref rowsToInsert, pos, fieldPrefix + count, ref value);             

                    if (tagAdded)
                        count++;
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }        
        }

        /// <summary>
        /// Finds the sys_tags item of a list row and writes its values positionally through
        /// m_sysTagMap with the same fixed offsets as ProcessSysTags. With anonymization on, a
        /// computer value equal to the row's log name is replaced by the row's monitored machine
        /// value and the raw value is not written. Errors are printed and stop the remaining tags.
        /// </summary>
        private void ProcessSysTagsFromList(ref List<string> list, int record, ref List<DRow> rowsToInsert)
        {
            string currentTag = string.Empty;
            string[] strData = new string[2];
            string restOfSysTags = string.Empty;
            string split = "~;~";

            int startIndex = 0;
            int dLibMapIndex = 0;
            int pos = ((record - 1) % m_maxrecords);

            bool subStitute = false;

            try
            {
                foreach (var item in list)
                {
                    strData = Regex.Split(item, split);

                    if (strData[0].ToLowerInvariant().Equals("sys_tags"))
                    {
                        restOfSysTags = SanitizeString(strData[1]);
                        break;
                    }
                }

                while (startIndex < restOfSysTags.Length)
                {
                    startIndex += 5; // Move start to end of tag identifier = %@Base:
                    currentTag = restOfSysTags.Substring(startIndex, restOfSysTags.IndexOf('~', startIndex) - startIndex);

                    if (m_Anonymized)    
                    {
                        if (m_sysIndexesAnonymized.Contains(dLibMapIndex))
                        {
                            if ((string)m_sysTagMap[dLibMapIndex] == "computer")
                            {
                                // The comparison uses the row's log name column, which the
                                // importers set before calling this method; a row without one
                                // skips the substitution.
                                var col = GetColumnNumber("log name");
                                if (rowsToInsert[pos].Values[col] != null)
                                {
                                    if (currentTag.ToLowerInvariant() == ByteConverter.ToString(rowsToInsert[pos].Values[col]).ToLowerInvariant()) // Let's change the value_1
                                    {
                                        subStitute = true;
                                        var compCol = GetColumnNumber("monitored machine");
                                        string val = ByteConverter.ToString(rowsToInsert[pos].Values[compCol]);
                                        TryAddItemToDRow(ref rowsToInsert, pos, (string)m_sysTagMap[dLibMapIndex], ref val);
                                    }
                                }
                            }
                            else
                            {
                                // As in ImportFromDlibEvt, the suppression ends only at a later
                                // anonymized position whose name is not user sid.
                                if (subStitute)
                                {
                                    if ((string)m_sysTagMap[dLibMapIndex] != "user sid")
                                    {
                                        subStitute = false;
                                    }
                                }
                            }
                        }
                    }

                    if (!subStitute)
                    {
                        TryAddItemToDRow(ref rowsToInsert, pos, (string)m_sysTagMap[dLibMapIndex], ref currentTag);
                    }

                    dLibMapIndex++;

                    // Move start forward by length of tag + 5 (6 minus 1) for ~:%tag~% (6 characters)
                    startIndex += (currentTag.Length + 5);
                }
            }

            catch (Exception e)
            {
                Console.Write(e.Message);
            }
        }

        /// <summary>
        /// Finds the extra_fields item of a list row and unpacks its entries with m_w3CMapForFiles,
        /// which the w3celf_extra_fields block fills. Unknown hashes are dropped, and errors are
        /// printed and end the remaining entries.
        /// </summary>
        private void ProcessW3cExtTagsFromList(ref List<string> list, int record, ref List<DRow> rowsToInsert)
        {
            try
            {
                string[] strData = new string[2];
                string extraFields = string.Empty;
                string split = "~;~";


                foreach (var item in list)
                {
                    strData = Regex.Split(item, split);

                    if (strData[0].ToLowerInvariant().Equals("extra_fields"))
                    {
                        extraFields = SanitizeString(strData[1]);
                        break;
                    }
                }

                var pos = ((record - 1) % m_maxrecords);

                string hash, value;

                // Same one-character prefix form as ProcessW3cExtTags; more than two characters
                // must remain for another entry to be read.
                while (extraFields.Length > 2)
                {
                    extraFields = extraFields.Remove(0, 1);
                    hash = extraFields.Substring(0, extraFields.IndexOf('@'));
                    extraFields = extraFields.Remove(0, extraFields.IndexOf('@') + 1);

                    value = extraFields.Substring(0, extraFields.IndexOf("~" + hash + "~"));
                    extraFields = extraFields.Remove(0, extraFields.IndexOf("~" + hash + "~") + 1 + hash.Length + 1);

                    if (m_w3CMapForFiles.ContainsKey(hash))
                    {
                        switch (m_w3CMapForFiles[hash])
                        {
                            case "session id":
                                rowsToInsert[pos].SetValue(m_w3CMapForFiles[hash], ByteConverter.ToByteArray(Int64.Parse(value)));
                                break;
                            case "event id":
                                rowsToInsert[pos].SetValue(m_w3CMapForFiles[hash], ByteConverter.ToByteArray(Int32.Parse(value)));
                                break;                          
                            // gmt time is shifted by the machine's current offset from UTC before
                            // splitting. Example: with an offset of +2 hours, 2020-01-01 23:30:00
                            // becomes 2020-01-02 01:30:00, giving date 2020-01-02 and time
                            // 1980-01-01 01:30:00.
                            case "gmt time":
                                var datetimeValue = DateTime.Parse(value);
                                var timeSpan = DateTime.Now - DateTime.UtcNow;

                                //timezone switch
                                datetimeValue = datetimeValue + timeSpan; //adding timezone time to utc time so we can get a proper time.

                                var time = new DateTime(1980, 1, 1, datetimeValue.Hour, datetimeValue.Minute, datetimeValue.Second);
                                rowsToInsert[pos].SetValue("date", ByteConverter.ToByteArray(datetimeValue.Date));
                                rowsToInsert[pos].SetValue("time", ByteConverter.ToByteArray(time));
                                break;
                            default:
                                TryAddItemToDRow(ref rowsToInsert, pos, m_w3CMapForFiles[hash], ref value);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportDescriptionsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a descriptions block, skipping ids the table already holds or that appeared
            // earlier in the block; rows without a description_id item are added as well.
            // Convert.ToInt32 throws on non-numeric text, and with no try here the exception ends
            // the legacy file import through its block catch.
            Console.WriteLine("Started importing descriptions from file.");    
            GFILog.GFILog.LogInfo("Started importing descriptions from file.");       

            List<PseudoRow> DLibrowsIds = table.GetPseudoRowsByIds(table.GetRowIds(0, table.RowCount));

            var DLibDescription = table.GetRows(DLibrowsIds);

            var DescriptionIdsInDLib = DLibDescription.Select(r => ByteConverter.ToInt32(r.Values[0])).ToList(); // let's get all the Description ids from the Dlib v.2.

            var temp = new List<DRow>();

            string split = "~;~";

            DRow row;
            string[] strData;

            foreach (var list in dataBlock)
            {
                row = table.NewRow();
                bool isIdStored = false;

                foreach (var item in list)
                {
                    strData = Regex.Split(item, split);

                    switch (strData[0].ToLowerInvariant())
                    {
                        case "description_id":

                            // A known id marks the row as stored; continue moves on to the next
                            // item, so the row is still filled but not added.
                            if (DescriptionIdsInDLib.Contains(Convert.ToInt32(strData[1])))
                            {
                                isIdStored = true;
                                continue;
                            }

                            DescriptionIdsInDLib.Add(Convert.ToInt32(strData[1]));

                            row.SetValue("description id", ByteConverter.ToByteArray(Convert.ToInt32(strData[1])));
                            break;
                        case "event_id":
                            row.SetValue("event id", ByteConverter.ToByteArray(Convert.ToInt32(strData[1])));
                            break;
                        case "description":
                            row.SetValue("description", ByteConverter.ToByteArray(strData[1]));
                            break;
                        case "source_hash":
                            row.SetValue("source hash", ByteConverter.ToByteArray(strData[1]));
                            break;
                        case "template":
                            row.SetValue("template", ByteConverter.ToByteArray(strData[1]));
                            break;
                        case "flags":
                            row.SetValue("flags", ByteConverter.ToByteArray(Convert.ToInt32(strData[1])));
                            break;
                        default:
                            break;
                    }
                }
                // Only rows whose id was new are queued for insertion.
                if (!isIdStored) temp.Add(row);
            }

            if (temp.Count > 0)
            {
                // All new descriptions go in one batch through the filtering overload, which skips
                // the filter for descriptions.
                FillTable(table, temp, temp.Count, temp.Count, true);
            }

            GFILog.GFILog.LogInfo("Finished importing descriptions from block contained in file.");
            Console.WriteLine("Finished importing descriptions from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportFileReplicationEventsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a file_replication_events block: each list row is decrypted when
            // m_Anonymized is set, tagged windows/file replication and mapped with the standard,
            // ext tag and sys tag list helpers, flushing every m_maxrecords rows and then the
            // remainder.
            Console.WriteLine("Started importing file replication events.");
            GFILog.GFILog.LogInfo("Started importing file replication events events.");

            // totalRecords is the block's row count, used only for the progress line.
            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            foreach (var list in dataBlock)
            {
                var myList = list;
                if (m_Anonymized)
                {                  
                    myList = DecryptList(list, "events");
                }

                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                temp[pos].SetValue("log name", ByteConverter.ToByteArray("file replication"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "");
                ProcessSysTagsFromList(ref myList, i, ref temp);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }
            GFILog.GFILog.LogInfo("Finished importing security events from block contained in file.");
            Console.WriteLine("Finished importing security events from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportDirectoryEventsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a directory_events block with the same flow, tagging rows windows/directory.
            Console.WriteLine("Started importing directory events from file.");
            GFILog.GFILog.LogInfo("Started importing directory events from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            foreach (var list in dataBlock)
            {
                var myList = list;
                if (m_Anonymized)
                {
                    myList = DecryptList(list, "events");
                }

                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                temp[pos].SetValue("log name", ByteConverter.ToByteArray("directory"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "");
                ProcessSysTagsFromList(ref myList, i, ref temp);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }
            GFILog.GFILog.LogInfo("Finished importing directory events from block contained in file.");
            Console.WriteLine("Finished importing directory events from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportCustomLogsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a custom_logs block with the same flow, tagging rows windows/custom logs.
            Console.WriteLine("Started importing custom logs.");
            GFILog.GFILog.LogInfo("Started importing custom logs.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            foreach (var list in dataBlock)
            {
                var myList = list;
                if (m_Anonymized)
                {
                    myList = DecryptList(list, "events");
                }

                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                temp[pos].SetValue("log name", ByteConverter.ToByteArray("custom logs"));


                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "");
                ProcessSysTagsFromList(ref myList, i, ref temp);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }

            GFILog.GFILog.LogInfo("Finished importing custom logs from block contained in file.");
            Console.WriteLine("Finished importing custom logs from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads
        private void ImportApplicationEventsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports an application_events block with the same flow, tagging rows
            // windows/application.
            Console.WriteLine("Started importing application events from file.");
            GFILog.GFILog.LogInfo("Started importing application events from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
           
            int i = 0;
             
            foreach (var list in dataBlock)
            {
                var myList = list;
                if (m_Anonymized) 
                {
                    myList = DecryptList(list, "events");
                }
                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                temp[pos].SetValue("log name", ByteConverter.ToByteArray("application"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "");
                ProcessSysTagsFromList(ref myList, i, ref temp);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }

            GFILog.GFILog.LogInfo("Finished importing application events from block contained in file.");
            Console.WriteLine("Finished importing application events from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportEventsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports an events block as the security log with the same flow, inside a try that
            // prints an error and drops the rest of the block.
            Console.WriteLine("Started importing security events from file.");
            GFILog.GFILog.LogInfo("Started importing security events from file.");

            try
            {
                var totalRecords = dataBlock.Count;

                var temp = new List<DRow>();
                int i = 0;

                List<string> myList;
                foreach (var list in dataBlock)
                {
                    myList = list;
                    if (m_Anonymized)
                    {
                        myList = DecryptList(list, "events"); // decrypt the list
                    }

                    i++;
                    int pos = ((i - 1) % m_maxrecords);

                    temp.Add(CreateEventRow());

                    temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                    temp[pos].SetValue("log name", ByteConverter.ToByteArray("security"));

                    ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                    ProcessExtTagsFromList(ref myList, i, ref temp, "");
                    ProcessSysTagsFromList(ref myList, i, ref temp);

                    if (i % m_maxrecords == 0)
                    {
                        FillTable(table, temp, i, totalRecords, false);
                        temp.Clear();
                    }
                }

                if (temp.Count > 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            GFILog.GFILog.LogInfo("Finished importing security events from block contained in file.");
            Console.WriteLine("Finished importing security events from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSqlAuditFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a sql_server_audit block with log format sql; ext tags are parsed with
            // sql_server_audit so the sql ext tag names apply, and no sys tags are read.
            Console.WriteLine("Started importing sql audits from file."); 
            GFILog.GFILog.LogInfo("Started importing sql audits from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            foreach (var list in dataBlock)
            {
                var myList = list;
                if (m_Anonymized) 
                {
                    myList = DecryptList(list, "sql");
                }

                i++;

                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("sql"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "sql_server_audit");

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }

            GFILog.GFILog.LogInfo("Finished importing sql audits from block contained in file.");
            Console.WriteLine("Finished importing sql audits from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportOracleAuditFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports an oracle_audit block with log format oracle, setting time from the
            // comma-separated timestamp and action from the action item before mapping the other
            // columns.
            Console.WriteLine("Started importing oracle audits from file."); 
            GFILog.GFILog.LogInfo("Started importing oracle audits from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;
            string split = "~;~";

            foreach (var list in dataBlock)
            {
                var myList = list;
                if (m_Anonymized)
                {
                    myList = DecryptList(list, "oracle");
                }

                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("oracle"));

                // Getting the TIMESTAMP from the list for the time column
                string[] strData = new string[2];
                string extraString = string.Empty;

                foreach (var item in list)
                {
                    strData = Regex.Split(item, split);
                    if (strData[0].ToLowerInvariant().Equals("timestamp"))
                    {
                        extraString = SanitizeString(strData[1]);
                        break;

                    }
                }

                // The timestamp is parsed only as comma-separated integers, with the last part
                // skipped: 2021,6,1,8,30,15,0,0 gives 08:30:15, stored on 1980-01-01. Fewer than
                // seven parts, or out-of-range values, throw; with no try here the exception ends
                // the file import through its block catch.
                var parts = extraString.Split(',');
                var dateValues = new int[parts.Length];
                for (var q = 0; q < parts.Length - 1; q++)
                    if (int.TryParse(parts[q], out var tempValue))
                        dateValues[q] = tempValue;

                var tempDateTime = new DateTime(dateValues[0], dateValues[1], dateValues[2], dateValues[3], dateValues[4], dateValues[5], dateValues[6]);

                var time = new DateTime(1980, 1, 1, tempDateTime.Hour, tempDateTime.Minute, tempDateTime.Second);
                temp[pos].SetValue("time", ByteConverter.ToByteArray(time));

                // Getting the action from the list
                foreach (var item in list)
                {
                    strData = Regex.Split(item, split);

                    if (strData[0].ToLowerInvariant().Equals("action"))
                    {
                        extraString = SanitizeString(strData[1]);
                        break;
                    }
                }

                temp[pos].SetValue("action", ByteConverter.ToByteArray(extraString));

               
                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
              

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }

            GFILog.GFILog.LogInfo("Finished importing oracle audits from block contained in file.");
            Console.WriteLine("Finished importing oracle audits from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSystemEventsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a system_events block with the same flow as the other windows logs, tagging
            // rows windows/system.
            Console.WriteLine("Started importing system events from file.");
            GFILog.GFILog.LogInfo("Started importing system events from file.");
            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            foreach (var list in dataBlock) 
            {
                var myList = list;
                if (m_Anonymized) 
                {
                    myList = DecryptList(list, "events");
                }
                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                temp[pos].SetValue("log name", ByteConverter.ToByteArray("system"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "");
                ProcessSysTagsFromList(ref myList, i, ref temp);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }

            Console.WriteLine("Started importing system events from block contained in file."); 
            GFILog.GFILog.LogInfo("Started importing system events from block contained in file.");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSnmpTrapsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports an snmp_traps block with log format snmp; only standard columns are mapped,
            // and trap data is converted to the $name:value$ form there.
            Console.WriteLine("Started importing SNMP traps from file.");
            GFILog.GFILog.LogInfo("Started importing SNMP traps from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            List<string> myList;
            foreach (var list in dataBlock)
            {
                myList = list;
                DRow _row = CreateEventRow();

                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("snmp"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }
            GFILog.GFILog.LogInfo("Finished importing SNMP traps from block contained in file.");
            Console.WriteLine("Finished importing SNMP traps from block contained in file. \n");
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportSyslogFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a syslog_messages block with log format syslog, mapping only the standard
            // columns.
            Console.WriteLine("Started importing syslogs from file.");
            GFILog.GFILog.LogInfo("Started importing syslogs from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            List<string> myList;
            foreach (var list in dataBlock)
            {
                myList = list;
                DRow _row = CreateEventRow();

                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("syslog"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }

            GFILog.GFILog.LogInfo("Finished importing syslogs from block contained in file.");
            Console.WriteLine("Finished importing syslogs from block contained in file. \n");
        }
        
        /// <summary>
        /// Loads a w3celfs block into m_w3celfs, keyed by w3celf_id, holding version, software and
        /// file name; the first header for an id wins. Errors are logged and stop the rest of the
        /// block.
        /// </summary>
        private void ImportW3CelfsFromFile(List<List<string>> dataBlock)
        {
            string[] strData = new string[2];

            string w3CId = string.Empty;
            const string pattern = @"~;~";

            try
            {

                foreach (var list in dataBlock) 
                {
                    m_w3cTags = new W3CTags();

                    foreach (var item in list)
                    {
                        strData = Regex.Split(item, pattern);

                        if (strData[0].ToLowerInvariant().Equals("w3celf_id"))
                        {
                            w3CId = SanitizeString(strData[1]);
                        }

                        if (strData[0].ToLowerInvariant().Equals("version"))
                        {
                            m_w3cTags.Version = SanitizeString(strData[1]);
                        }

                        if (strData[0].ToLowerInvariant().Equals("software"))
                        {
                            m_w3cTags.Software = SanitizeString(strData[1]);
                        }

                        if (strData[0].ToLowerInvariant().Equals("file_name"))
                        {
                            m_w3cTags.FileName = SanitizeString(strData[1]);

                            // A file name holding doubled backslashes has each pair collapsed, so
                            // C:\\logs\\a.log becomes C:\logs\a.log.
                            if(m_w3cTags.FileName.Contains("\\\\"))
                            {
                                m_w3cTags.FileName = m_w3cTags.FileName.Replace(@"\\", @"\");
                            }
                        }
                    }

                    if (!m_w3celfs.ContainsKey(w3CId))
                        m_w3celfs.Add(w3CId, m_w3cTags);
                }
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogException(e);
                Console.WriteLine("Import of text logs failed, please see debug logs for details.");
            }
        }

        // Maps the extra field ids of text logs from files to DLib v.2 column names
        private void ImportW3CelfsExtraFieldsFromFile(List<List<string>> dataBlock)
        {
            // Builds m_w3CMapForFiles from a w3celf_extra_fields block with the same renames as
            // the SQL variant: computer becomes source device, event-id becomes event id, other
            // names are kept. For field_id 7 and field_name action the map gets 7 -> action.
            string[] strData = new string[2];

            var name = string.Empty;

            var id = string.Empty;

            const string pattern = @"~;~";

            try
            {
                foreach (var list in dataBlock)
                {
                    foreach (var item in list)
                    {
                        strData = Regex.Split(item, pattern);

                        if (strData[0].ToLowerInvariant().Equals("field_name"))
                            name = SanitizeString(strData[1]);

                        if (strData[0].ToLowerInvariant().Equals("field_id"))
                            id = SanitizeString(strData[1]);
                    }

                    switch (name)
                    {
                        case "computer":
                            m_w3CMapForFiles[id] = "source device";
                            break;
                        case "event-id":
                            m_w3CMapForFiles[id] = "event id";
                            break;
                        case "action":
                            m_w3CMapForFiles[id] = "action";
                            break;
                        default:
                            m_w3CMapForFiles[id] = name;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogException(e);
            }
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportW3CelfEntriesFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a w3celf_entries block as text/w3c events: each list row gets its header
            // values from m_w3celfs, is mapped through the standard list helper, and has its
            // extra_fields entries unpacked with m_w3CMapForFiles. One try covers the block, so an
            // error prints and drops the remaining rows.
            try
            {
                Console.WriteLine("Started importing text logs logs from file."); 
                GFILog.GFILog.LogInfo("Started importing text logs logs from file.");

                var totalRecords = dataBlock.Count;

                var temp = new List<DRow>();
                int i = 0;
                string split = "~;~";
                string[] strData = new string[2];

                // The W3C entries get the version, software and file name of the file they belong to
                // attached before the columns are mapped.
                foreach (var list in dataBlock)
                {
                    foreach (var item in list)
                    {
                        strData = Regex.Split(item, split);

                        if (strData[0].ToLowerInvariant().Equals("w3celf_id"))
                        {
                            strData[1] = SanitizeString(strData[1]);
                            if (m_w3celfs.ContainsKey(strData[1]))
                            {
                                // The header values are appended to the block's own list, so
                                // dataBlock itself changes; the break right after matters, because
                                // adding to a list being enumerated makes the next iteration of
                                // foreach throw.
                                list.Add("version~;~" + m_w3celfs[strData[1]].Version);
                                list.Add("software~;~" + m_w3celfs[strData[1]].Software);
                                list.Add("file name~;~" + m_w3celfs[strData[1]].FileName);
                                break;
                            }
                        }
                    }

                    var myList = list;

                    i++;
                    int pos = ((i - 1) % m_maxrecords);

                    temp.Add(CreateEventRow());

                    temp[pos].SetValue("log format", ByteConverter.ToByteArray("text"));

                    temp[pos].SetValue("log name", ByteConverter.ToByteArray("w3c"));

                    ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, true);
                  

                    ProcessW3cExtTagsFromList(ref myList, i, ref temp);

                    if (i % m_maxrecords == 0)
                    {
                        FillTable(table, temp, i, totalRecords, false);
                        temp.Clear();
                    }
                }

                if (temp.Count > 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                }

                GFILog.GFILog.LogInfo("Finished importing text logs logs from block contained in file.");
                Console.WriteLine("Finished importing text logs logs from block contained in file. \n");
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
        }

        // After this function does its job, all of our created tables will be filled with correct info that Dlib v.2. reads.
        private void ImportDnsEventsFromFile(DTable table, List<List<string>> dataBlock)
        {
            // Imports a dns_events block with the same flow as the other windows logs, tagging
            // rows windows/dns.
            Console.WriteLine("Started importing DNS events from file.");
            GFILog.GFILog.LogInfo("Started importing DNS events from file.");

            var totalRecords = dataBlock.Count;

            var temp = new List<DRow>();
            int i = 0;

            List<string> myList;
            foreach (var list in dataBlock)
            {
                myList = list;
                if (m_Anonymized)
                {
                    myList = DecryptList(list, "events");
                }
                i++;
                int pos = ((i - 1) % m_maxrecords);

                temp.Add(CreateEventRow());

                temp[pos].SetValue("log format", ByteConverter.ToByteArray("windows"));

                temp[pos].SetValue("log name", ByteConverter.ToByteArray("dns"));

                ProcessStandardColumnsFromList(ref temp, ref myList, table, pos, false);
                ProcessExtTagsFromList(ref myList, i, ref temp, "");
                ProcessSysTagsFromList(ref myList, i, ref temp);

                if (i % m_maxrecords == 0)
                {
                    FillTable(table, temp, i, totalRecords, false);
                    temp.Clear();
                }
            }

            if (temp.Count > 0)
            {
                FillTable(table, temp, i, totalRecords, false);
            }
            GFILog.GFILog.LogInfo("Finished importing DNS events block contained in file.");
            Console.WriteLine("Finished importing DNS events block contained in file. \n");
        }

#region Encryption methods for imports

        /// <summary>
        /// Returns a copy of a list row with anonymized values decrypted, or the input list when
        /// the row is not anonymized. The first pass reads anon_fields: a missing item, an empty
        /// value or a value whose lowest bit is clear returns the list unchanged. The second pass
        /// rebuilds every item with quotes stripped, decrypting fields named in the table's
        /// anonymized list and the ext and sys tag strings.
        /// </summary>
        private List<string> DecryptList(List<string> list, string tableName)
        {
            var anonOccurred = new List<int>();
            var newList = new List<string>();
            string[] strData = new string[2];

            string columnStr = string.Empty;
            string valueStr = string.Empty;

            const string pattern = @"~;~";

            bool hasAnonFields = false;

            try
            {

                foreach (var item in list)
                {
                    strData = Regex.Split(item, pattern);

                    if (strData[0].ToLowerInvariant().Equals("anon_fields"))
                    {
                        hasAnonFields = true;
                        if (SanitizeString(strData[1]) == "")
                            return list;

                        // A value that is not an Int64 stops the search but leaves hasAnonFields
                        // set, so the second pass still runs with an empty position list.
                        if (!Int64.TryParse(SanitizeString(strData[1]), out long tempValue))
                            break;

                        // Bit 0 flags an anonymized row. Example: 513 has bits 0 and 9 set, so the
                        // row is anonymized and the ext tag at position 0 is decrypted.
                        if ((tempValue & 1) != 1)
                            return list;
                       
                        anonOccurred = BitFieldToIndexesList(tempValue);
           
                        break;
                    }
                }

                if (!hasAnonFields)
                {
                    return list; //returns the original non "Decrypted" list 
                }

                foreach (string item in list)
                {
                    strData = Regex.Split(item, pattern);

                    columnStr = SanitizeString(strData[0]);
                    valueStr = SanitizeString(strData[1]);

                    if (!string.IsNullOrEmpty(valueStr))
                    {
                        // tableName is matched with Contains, so events selects event fields, sql
                        // selects sql fields and oracle selects oracle fields.
                        if (tableName.Contains("events"))
                        {
                            if (m_evtFieldsAnonymized.Contains(SanitizeString(columnStr.ToLowerInvariant())))
                            {
                                valueStr = EncryptionApi.DecryptStringForAnon(valueStr);
                            }
                        }

                        else if (tableName.Contains("sql"))
                        {
                            if (m_sqlFieldsAnonymized.Contains(SanitizeString(columnStr.ToLowerInvariant())))
                            {
                                valueStr = EncryptionApi.DecryptStringForAnon(valueStr);
                            }
                        }
                        else if (tableName.Contains("oracle"))
                        {
                            if (m_oracleFieldsAnonymized.Contains(SanitizeString(columnStr.ToLowerInvariant())))
                            {
                                valueStr = EncryptionApi.DecryptStringForAnon(valueStr);
                            }
                        }

                        // ext_tags and rel_ext_tags are decrypted at the positions from
                        // anon_fields; sys_tags at the fixed m_sysIndexesAnonymized positions.
                        if (columnStr.ToLowerInvariant() == "ext_tags")
                        {
                            valueStr = DecryptExtraField(valueStr, anonOccurred);
                        }
                        else if (columnStr.ToLowerInvariant() == "rel_ext_tags")
                        {
                            valueStr = DecryptExtraField(valueStr, anonOccurred);
                        }
                        else if (columnStr.ToLowerInvariant() == "sys_tags")
                        {
                            valueStr = DecryptSysTagField(valueStr, anonOccurred);
                        }
                    }
                  
                    // Items are rebuilt with the sanitized name and value, so quotes around either
                    // are gone in the returned list.
                    newList.Add(columnStr + "~;~" + valueStr);
                }
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogError(e.Message);
                // On any error the input list is returned and the partial decryption is discarded.
                return list;
            }
        
            return newList;
        }

        /// <summary>
        /// Turns an anon_fields value into tag positions: bit i, for i from 9 upward, yields
        /// position i - 9. BitConverter.GetBytes uses the machine's byte order, so on little-endian
        /// systems bit i of the array is bit i of the number. Example: 0x600, with bits 9 and 10
        /// set, gives positions 0 and 1; bits 0 to 8 never contribute.
        /// </summary>
        private List<int> BitFieldToIndexesList(long bitField)
        {
            var bitArray = new BitArray(BitConverter.GetBytes(bitField));

            var result = new List<int>();

            for (int i = 9; i < bitArray.Length; i++)
            {
                if (bitArray[i])
                    result.Add(i - 9);
            }

            return result;
        }

        private string DecryptExtraField(string field, List<int> indexes)
        {
            if (string.IsNullOrEmpty(field)) return field;

            string resultString = "";
            var orignal = field;
            try
            {
                int counter = 0;
                while (field.Length > 0)
                {
                    // So that it outputs the %@
                    resultString += "%@";

                    // Removes the hash divider
                    field = field.Remove(0, 2);

                    string hash;
                    int hashDivider = field.IndexOf('@');
                    hash = field.Substring(0, hashDivider);
                    field = field.Remove(0, hashDivider + 1);

                    // Adding the hash to the output
                    resultString += hash + "@";

                    // Taking care of the following
                    hash = "~" + hash + "~";
                    // Finds the closing ~hash~; the removal below drops the value, the marker and
                    // one further character, which the output writes back as %.
                    hashDivider = field.IndexOf(hash);

                    // This is the value
                    var value = field.Substring(0, hashDivider);

                    // Removing the data about the outout and sperator
                    field = field.Remove(0, hashDivider + hash.Length + 1);

                    //If the order of the indexes for the ext fields works,
                    //then it works according to what is to be decrypted
                    if (indexes.Contains(counter))
                    {
                        value = EncryptionApi.DecryptStringForAnon(value);
                    }

                    // Adding the value to the output along with the necessary data
                    resultString += value + hash + "%";

                    // We have added a token to the output
                    counter++;
                }
            }
            catch (Exception)
            {
                return orignal;
            }

            return resultString;
        }

        /// <summary>
        /// Same rebuild for sys tag strings, but the positions to decrypt come from
        /// m_sysIndexesAnonymized, so every row uses the same fixed positions.
        /// </summary>
        private string DecryptSysTagField(string field, List<int> indexes)
        {
            if (string.IsNullOrEmpty(field)) return field;

            string resultString = "";
            var orignal = field;
            try
            {
                int counter = 0;
                while (field.Length > 0)
                {
                    // So that it outputs the %@
                    resultString += "%@";

                    // Removes the hash divider
                    field = field.Remove(0, 2);

                    string hash;
                    int hashDivider = field.IndexOf('@');
                    hash = field.Substring(0, hashDivider);
                    field = field.Remove(0, hashDivider + 1);

                    // Adding the hash to the output
                    resultString += hash + "@";

                    // Taking care of the following
                    hash = "~" + hash + "~";
                    hashDivider = field.IndexOf(hash);

                    // This is the value
                    var value = field.Substring(0, hashDivider);

                    // Removing the data about the outout and sperator
                    field = field.Remove(0, hashDivider + hash.Length + 1);

                    // The system tags to be decrypted are given by their position
                    if (m_sysIndexesAnonymized.Contains(counter))
                    {
                        value = EncryptionApi.DecryptStringForAnon(value);
                    }

                    // Adding the value to the output along with the necessary data
                    resultString += value + hash + "%";

                    // We have added a token to the output
                    counter++;
                }
            }
            catch (Exception)
            {
                return orignal;
            }

            return resultString;
        }

#endregion

        /// <summary>
        /// Remove open and close quotes if they exist in the string.
        /// </summary>
        /// <param name="stringToSanitize"></param>
        /// <returns></returns>
        private string SanitizeString(string stringToSanitize)
        {
            // Strips one pair of surrounding double quotes, so "abc" becomes abc; a value quoted
            // on only one side is returned unchanged.
            if (stringToSanitize.StartsWith("\"") && stringToSanitize.EndsWith("\""))
            {
                stringToSanitize = stringToSanitize.Remove(0, 1);
                stringToSanitize = stringToSanitize.Remove(stringToSanitize.Length - 1, 1);
            }

            return stringToSanitize;
        }

        /// <summary>
        /// Static copy of SanitizeString with the same behaviour.
        /// </summary>
        private static string SanitizeStrings(string stringToSanitize)
        {
            if (stringToSanitize.StartsWith("\"") && stringToSanitize.EndsWith("\""))
            {
                stringToSanitize = stringToSanitize.Remove(0, 1);
                stringToSanitize = stringToSanitize.Remove(stringToSanitize.Length - 1, 1);
            }

            return stringToSanitize;
        }

        /// <summary>
        /// Turns a legacy data block into rows of name~;~value items. The text is split on ~;~;
        /// part 0 holds the column header and part 1 the rows, and any later parts are ignored.
        /// Each row is split into cells by SplitEx and its cells are unescaped. For columns id and
        /// name and the row 5;"a" the result is [id~;~5, name~;~a].
        /// </summary>
        public static List<List<string>> ProcessDataBlock(string data)
        {
            const string split = "~;~";

            var total = new List<List<string>>();

            string[] dataBlockSplit = Regex.Split(data, split); // data in Data Block separated in 2 cells - header and rest of Data Block

            var columnsName = GetColumnHeader(dataBlockSplit[0]); //Getting the columns names as a string array
            // A block without ~;~ has no part 1 and throws here, which the caller's block catch
            // handles.
            var rows = GetRowData(dataBlockSplit[1]); //Getting the rows as a list, may be empty

            foreach (var row in rows)
            {
                var rowData = SplitEx(row, ';').ToArray();

                // Rows whose cell count differs from the column count are dropped without logging.
                if (rowData.Length == columnsName.Length)
                {
                    var block = new List<string>();

                    for (var i = 0; i <= columnsName.Length - 1; i++)
                        block.Add(columnsName[i] + "~;~" + UnescapeString(rowData[i]));

                    total.Add(block);
                }
            }
            return total;
        }

        /// <summary>
        /// Extracts column names from the header: it splits on ';', blanks the first element if it
        /// holds cols: and the second if it holds bookmark,, drops empty elements and cuts each
        /// name at its first comma. Example: cols:2;bookmark,int;id,int;name,str gives id and name.
        /// The header needs at least two elements, or the second check throws.
        /// </summary>
        public static string[] GetColumnHeader(string columnData)
        {
            char[] split = { ';' };
            int pos = -1;
            var colHeader = columnData.Split(split);

            if (colHeader[0].Contains("cols:"))
                colHeader[0] = "";
            if (colHeader[1].Contains("bookmark,"))
                colHeader[1] = "";

            var onlyNonEmpty = from element in colHeader
                               where element != ""
                               select element;

            string[] retVal = onlyNonEmpty.ToArray();

            for (int i = 0; i <= retVal.Length - 1; ++i)
            {
                pos = retVal[i].IndexOf(',');
                if (pos != -1) retVal[i] = retVal[i].Substring(0, pos);
            }
            return retVal;
        }

        /// <summary>
        /// Extracts row texts: the part after rows:N is split on the ;r:N, markers and empty pieces
        /// are dropped. Example: rows:2;r:0,5;"a";r:1,6;"b" gives 5;"a" and 6;"b". Text without a
        /// rows:N marker has no part 1 and throws.
        /// </summary>
        public static string[] GetRowData(string rowData)
        {
            const string pattern = @"rows:\d+";
            const string split = @";r:\d+,";

            const int colsData = 1; //The actual rows data is always second part - [1] element

            var rowsOnly = Regex.Split(rowData, pattern);
            var rowsReturn = Regex.Split(rowsOnly[colsData], split);


            var onlyNonEmpty = from element in rowsReturn
                                where element != ""
                                select element;

            return onlyNonEmpty.ToArray();
        }

        // Splits a row on the separator, values in quotes may hold escaped quotes and separators
        private static List<string> SplitEx(string sourceStr, char separator)
        {
            // Splits a row on the separator, honouring quoted cells. A quoted cell runs to the
            // first quote not preceded by a backslash; escaped quotes are kept with their
            // backslash for UnescapeString. Example: "a;b";c gives a;b and c, after a ';' is
            // appended because the row did not end with one.
            int position = 0;
            var result = new List<string>();

            // The trailing separator lets IndexOf find the end of the last unquoted cell.
            if (!sourceStr.Trim().EndsWith(";"))
                sourceStr += ";";

            while (position < sourceStr.Length)
            {
                var item = new StringBuilder();
                int offset;

                if (sourceStr[position] == '"')
                {
                    position++;
                    offset = 0;
                    bool inQuotes = true;

                    do
                    {
                        if (sourceStr[position + offset] == '"')
                        {
                            if (offset == 0)
                                inQuotes = false;
                            else if (sourceStr[position + offset - 1] != '\\')
                                inQuotes = false;
                            else
                                item.Append(sourceStr[position + offset]);
                        }
                        else
                        {
                            item.Append(sourceStr[position + offset]);
                        }

                        offset++;
                    } while (inQuotes);

                    // Skips past the closing quote and the separator after it; an empty quoted
                    // cell "" yields an empty string.
                    position += offset + 1;
                }
                else
                {
                    offset = sourceStr.IndexOf(separator, position);
                    // With no further separator the split ends and the remaining text is
                    // discarded.
                    if (offset < 0)
                        break;

                    item.Append(sourceStr.Substring(position, offset - position));
                    position = offset + 1;
                }

                result.Add(item.ToString());
            }

            return result;
        }

        /// <summary>
        /// Copies the job's folder locations into the static m_sourceFolder and m_destinationFolder
        /// when they are folders; it returns true even after logging an exception.
        /// </summary>
        private static bool OpenFolders(ImpExpJob job)
        {
            bool retVal = true;

            try
            {
                if (job.SourceLocType == LocationType.Folder)
                    m_sourceFolder = job.SourceLocation.LocationName;

                if (job.DestinationLocType == LocationType.Folder)
                    m_destinationFolder = job.DestinationLocation.LocationName;
            }
            catch (Exception e)
            {
                GFILog.GFILog.LogError("Unexpected exception: {0}", e.Message);
            }

            return retVal;
        }

        private static LogTableInfo GetTableInfo(string tableName)
        {
            return DbStructureInfo.GetLogTableInfoByName(tableName);
        }


        #endregion

        #region ExportToDlib

        /// <summary>
        /// Adds a server-compiled query for the filter lines to dTable, runs it and returns the
        /// number of matching rows, or -1 with errorCode set. The query id is returned so the
        /// caller can page results with GetResultsForQueryWithoutAnon and remove the query
        /// afterwards; after a failed add there is no query to remove.
        /// </summary>
        public long GetDTableRowCount(DTable dTable, List<FilterLine> filterLines, out string currentQueryID, out int errorCode)
        {
            currentQueryID = string.Empty;
            errorCode = 0;
            string error;
            var dQuery = new DQuery(dTable, filterLines, null, EvaluationPolicy.IgnoreErrors, QueryCompileMode.CompileAsServer);
            currentQueryID = dTable.AddQuery(dQuery, out errorCode, out error);
            if (errorCode != 0)
            {
                Console.Write("Add query failed: error code = {0}, error message = {1}", errorCode.ToString(), error);
                GFILog.GFILog.LogError("Add query failed: error code = {0}, error message = {1}", errorCode.ToString(), error);
                return -1;
            }
            dTable.RunQuery(currentQueryID, true);
            // A negative result count is treated as an error code and returned through errorCode.
            long resultCount = (int)dTable.GetResultsCountForQuery(currentQueryID);
            if (resultCount < 0)
            {
                errorCode = (int)resultCount;
                Console.Write("Run query failed: error code = {0}", resultCount.ToString());
                GFILog.GFILog.LogError("Run query failed: error code = {0}", resultCount.ToString());
                return -1;
            }
            return resultCount;
        }

        /// <summary>
        /// Exporting data from DBase into a file
        /// </summary>
        /// <param name="path">File to write in</param>
        /// <returns>0 if everything went well, otherwise an error code</returns>
        public int ExportToFile(string path, string sourceEncPass, string destinationEncPass, bool isEncrypted, bool isAnonymized, List<FilterLine> filterLines, bool deleteExportedEvents)
        {
            // Writes the filtered events and all descriptions to path in this layout: Int32
            // version, Int64 total rows, then for each chunk the table name, an Int32 length and
            // the compressed packed rows, descriptions first. Any error closes the stream, deletes
            // the partial file and returns its code, or -2 for an exception. On success it can
            // mark the exported events deleted, then removes both queries and writes a .hash file.
            Stream fileStream = null;
            try
            {
                m_filterLines = filterLines;
                BinaryWriter writeBinary;
                DBase database = null;

                double progressInfo = 0;
                int maxRecordsToInsert = 1000;
                long currentRow = 0;
                int finishedTasks = 0;
                int progressPercent = 0;
                long totalRecords = 0;
                double insertPercent = 0;

                int errorCode = 0;
                long eventsCount = 0;
                long descriptionsCount = 0;
                string currentQueryID;
                string descriptionsQueryID;

                // With isEncrypted, the source database is reopened with sourceEncPass and becomes
                // the static m_database, which later calls on any instance also use.
                if (isEncrypted)
                {
                    DLibMUtils.OpenDLibv2(DbConnsMgr.MainFileStorage.Path, DbConnsMgr.MainFileStorage.DbName, sourceEncPass, out database, true);
                    m_database = database;
                }

                DTable eventsTable = m_database.GetTable(m_eventsTableName);
                DTable descriptionsTable = m_database.GetTable(m_descriptionsTableName);

                // FileMode.Create overwrites an existing file at path.
                fileStream = new FileStream(path, FileMode.Create);
                // A destination password wraps the file stream in EncryptedStream, so everything
                // written after this point passes through it.
                if (!string.IsNullOrEmpty(destinationEncPass))
                {
                    fileStream = new EncryptedStream(fileStream, destinationEncPass);
                }

                // get query events
                eventsCount = GetDTableRowCount(eventsTable, m_filterLines, out currentQueryID, out errorCode);
                // errorCode comes back from GetDTableRowCount; the partial file is removed before
                // returning it.
                if (errorCode != 0)  // add query or run query error
                {
                    fileStream.Close();
                    System.IO.File.Delete(path);
                    return errorCode;
                }
                // get query descriptions
                descriptionsCount = GetDTableRowCount(descriptionsTable, null, out descriptionsQueryID, out errorCode);
                if (errorCode != 0)  // add query or run query error
                {
                    fileStream.Close();
                    System.IO.File.Delete(path);
                    return errorCode;
                }

                totalRecords = eventsCount + descriptionsCount;

                // One progress task per 1000 rows, rounded up: 2500 rows give 3 tasks and 33.3
                // percent per task.
                progressInfo = (double)totalRecords / (double)maxRecordsToInsert;
                progressInfo = Math.Ceiling(progressInfo);
                insertPercent = 100 / progressInfo;

                writeBinary = new BinaryWriter(fileStream);
                // ImportFromFile reads these two header values back and stops reading sections
                // once it has inserted the total number of rows.
                writeBinary.Write(m_RWToFileVersionNo);
                writeBinary.Write(totalRecords);

                // Export descriptions
                Console.WriteLine("Export descriptions to file: {0}", path);
                GFILog.GFILog.LogInfo("Export descriptions to file: {0}", path);
                // Descriptions are written before events, so an import of this file inserts
                // descriptions first.
                errorCode = ExportDescriptions(descriptionsTable, writeBinary, isAnonymized, maxRecordsToInsert, progressInfo, progressPercent, finishedTasks, insertPercent, currentRow, totalRecords, descriptionsCount, descriptionsQueryID);
                if (errorCode != 0)
                {
                    Console.WriteLine("Export will be rolled back due to export descriptions error.");
                    GFILog.GFILog.LogWarning("Export will be rolled back due to export descriptions error.");
                    fileStream.Close();
                    System.IO.File.Delete(path);
                    return errorCode;
                }

                // Export events
                Console.WriteLine("Export events to file: {0}", path);
                GFILog.GFILog.LogInfo("Export events to file: {0}", path);
                errorCode = ExportEvents(eventsTable, writeBinary, isAnonymized, maxRecordsToInsert, progressInfo, out progressPercent, out finishedTasks, out currentRow, insertPercent, totalRecords, eventsCount, currentQueryID, descriptionsCount);
                if (errorCode != 0)
                {
                    Console.WriteLine("Export will be rolled back due to export events error.");
                    GFILog.GFILog.LogWarning("Export will be rolled back due to export events error.");
                    fileStream.Close();
                    System.IO.File.Delete(path);
                    return errorCode;
                }

                if (deleteExportedEvents)
                {
                    // delete exported events from DLib
                    Console.WriteLine("Deleting exported events from the source.");
                    // Deletion happens only after both sections are written; a failure here still
                    // deletes the export file and returns the error code.
                    errorCode = eventsTable.MarkDeletedFlag(currentQueryID, true);
                    if (errorCode != 0)
                    {
                        Console.WriteLine("Could not delete exported events - error code {0}. Export will be rolled back.", errorCode);
                        GFILog.GFILog.LogWarning("Could not delete exported events - error code {0}. Export will be rolled back.", errorCode);
                        fileStream.Close();
                        System.IO.File.Delete(path);
                        return errorCode;
                    }
                    else
                        Console.WriteLine("Source exported events deleted.");
                }

                // The removal results overwrite errorCode and are not checked; the method
                // continues to the success path.
                errorCode = eventsTable.RemoveQuery(currentQueryID);
                errorCode = descriptionsTable.RemoveQuery(descriptionsQueryID);

                Console.WriteLine("Removed queries.");
                GFILog.GFILog.LogWarning("Removed queries.");

                Program.DisplayProgressInfo((int)progressInfo, (int)progressInfo, 100, "Export finished!", "");
                // BinaryWriter.Close also closes the underlying stream, so the hashes below read
                // the finished file.
                writeBinary.Close();

                // Hashes are written to path.hash; a failure there is only logged and the export
                // still returns 0.
                computeHashes(path);

                return 0;
            }

            catch (Exception e)
            {
                Console.Write(e.Message);
                if (fileStream != null)
                {
                    fileStream.Close();
                    System.IO.File.Delete(path);
                }
                return -2;
            }
        }

        /// <summary>
        /// Export events in the Engine format
        /// </summary>
        private int ExportEvents(DTable dTable, BinaryWriter writeBinary, bool isAnonymized, int maxRecordsToInsert, double totalTasks, out int progressPercent, out int finishedTasks,
            out long currentRow, double insertPercent, long totalRecords, long totalEvents, string currentQueryID, long previouslyInserted)
        {
            // Writes the query's events as one or more sections, each preceded by the events table
            // name. Up to maxRecordsToInsert rows are fetched per chunk by row range, and a fetch
            // that returns nothing makes the method return -5. progressPercent, finishedTasks and
            // currentRow are reported back for the progress display.
            DataRow unFilteredRow;

            var rowsToInsert = new List<DRow>();
            var rowsDataToInsert = new List<DataRow>();

            long startRow = 0;
            long endRow = 0;
            finishedTasks = 0;
            currentRow = 0;
            progressPercent = (int)Math.Ceiling(insertPercent);

            int copyProgressPercent = progressPercent;
            double totalProcent = 0;

            // The table name is written even when there are no events, before the zero check
            // below.
            writeBinary.Write(m_eventsTableName);

            long eventsRows = totalEvents;

            if (eventsRows == 0) return 0;

            // Try to insert max recs and if its less send recs to insert = table rows
            if (maxRecordsToInsert >= eventsRows)
            {
                finishedTasks++;
                progressPercent++;

                // All events fit in one chunk: rows 0 to eventsRows - 1 are fetched and written as
                // a single section.
                endRow = eventsRows - 1;

                // Get rows needed
                rowsToInsert = dTable.GetResultsForQueryWithoutAnon(currentQueryID, 0, endRow);

                // An empty fetch for a non-zero count returns -5, which ExportToFile turns into a
                // deleted export file.
                if (rowsToInsert == null || rowsToInsert.Count == 0)
                {
                    Console.WriteLine("[1] Could not fetch records from 0 to {0}.", endRow);
                    GFILog.GFILog.LogError("[1] Could not fetch records from 0 to {0}.", endRow);
                    return -5;
                }

                Console.WriteLine(">>>Writing {0} records...", rowsToInsert.Count);

                DataRow u;

                foreach (DRow r in rowsToInsert)
                {
                    u = r.ToDataRow();
                    rowsDataToInsert.Add(u);
                }

                var binaryData = Utils.CompressObj(Utils.PackDataRows(rowsDataToInsert));
                writeBinary.Write(binaryData.Length);
                writeBinary.Write(binaryData);

                Console.WriteLine("Total progress: [{0}/{1}]", rowsToInsert.Count + previouslyInserted, totalRecords.ToString());
                Program.DisplayProgressInfo((int)totalTasks, finishedTasks, copyProgressPercent, "Writing events!", "");
            }
            else
            {
                // Chunked path. Example with 2500 events and chunks of 1000: rows 0-999 are
                // fetched first; each pass writes the current chunk, advances startRow and endRow
                // by its size, clamps endRow to 2499 and fetches the next range, giving sections
                // 0-999, 1000-1999 and 2000-2499, after which startRow reaches 2500 and the loop
                // stops.
                endRow = maxRecordsToInsert - 1;
                //In a loop request maximum records specified to insert, write to file and request next portion of data
                // Get rows needed
                rowsToInsert = dTable.GetResultsForQueryWithoutAnon(currentQueryID, 0, endRow);
                if (rowsToInsert == null || rowsToInsert.Count == 0)
                {
                    Console.WriteLine("[2] Could not fetch records from 0 to {0}.", endRow);
                    GFILog.GFILog.LogError("[2] Could not fetch records from 0 to {0}.", endRow);
                    return -5; // no results for query
                }

                do
                {
                    finishedTasks++;
                    totalProcent += insertPercent;
                    copyProgressPercent = (int)Math.Floor(totalProcent);

                    startRow += rowsToInsert.Count;

                    endRow += rowsToInsert.Count;

                    Program.DisplayProgressInfo((int)totalTasks, finishedTasks, copyProgressPercent, "Writing events!", "");

                    Console.WriteLine(">>>Writing {0} records...", rowsToInsert.Count);
                    currentRow = startRow;

                    Console.WriteLine("Total progress: [{0}/{1}]", currentRow + previouslyInserted, totalRecords.ToString());

                    foreach (DRow r in rowsToInsert)
                    {
                        unFilteredRow = r.ToDataRow();
                        rowsDataToInsert.Add(unFilteredRow);
                    }

                    var binaryData = Utils.CompressObj(Utils.PackDataRows(rowsDataToInsert));

                    // A new list per chunk keeps each section holding only its own rows.
                    rowsDataToInsert = new List<DataRow>();

                    writeBinary.Write(binaryData.Length);
                    writeBinary.Write(binaryData);

                    // endRow is clamped to the last row so the next fetch does not ask past the
                    // query's results.
                    endRow = (int)Math.Min(eventsRows - 1, endRow);

                    // currentRow equals startRow, the number of rows written so far; reaching the
                    // total ends the loop without another fetch.
                    if (currentRow >= eventsRows)
                        break;

                    rowsToInsert = dTable.GetResultsForQueryWithoutAnon(currentQueryID, currentRow, endRow);

                    if (rowsToInsert == null || rowsToInsert.Count == 0)
                    {
                        Console.WriteLine("[3] Could not fetch records from {0} to {1}.", currentRow, endRow);
                        GFILog.GFILog.LogError("[3] Could not fetch records from {0} to {1}.", currentRow, endRow);
                        return -5; // no results for query
                    }

                    if (rowsToInsert == null)
                        rowsToInsert = new List<DRow>();

                    if (rowsToInsert.Count > 0)
                    {
                        // Each further chunk is its own section, so the table name is written
                        // again before it.
                        writeBinary.Write(m_eventsTableName);
                    }

                    // A collection is forced after each chunk to release the previous chunk's
                    // rows.
                    GC.Collect();
                } while (rowsToInsert.Count > 0);
            }

            progressPercent = copyProgressPercent;

            return 0;
        }

        /// <summary>
        /// Export descriptions in the engine format
        /// </summary>
        private int ExportDescriptions(DTable dTable, BinaryWriter writeBinary, bool isAnonymized, int maxRecordsToInsert, double totalTasks,
            int progressPercent, int finishedTasks, double insertPercent, long currentRow, long totalRecords, long totalDescriptions, string currentQueryID)
        {
            // Writes all descriptions of the query as sections in the same layout as ExportEvents,
            // but returns before writing the table name when there are none. progressPercent,
            // finishedTasks and currentRow are passed by value, so their updates only affect this
            // method's progress output.
            DataRow unfilteredRow;
            var rowsToInsert = new List<DRow>();
            var filteredData = new List<DataRow>();

            int copyProgressPercent = progressPercent;
            double totalProcent = 0;

            long startRow = 0;
            long endRow = 0;

            long allRows = totalDescriptions;

            // No descriptions means no section at all, not even the table name.
            if (allRows == 0) return 0;

            writeBinary.Write(m_descriptionsTableName);

            // Try to insert max recs and if its less send recs to insert = table rows
            if (maxRecordsToInsert >= allRows)
            {
                endRow = allRows - 1;

                rowsToInsert = dTable.GetResultsForQueryWithoutAnon(currentQueryID, 0, endRow);
                if (rowsToInsert == null || rowsToInsert.Count == 0)
                {
                    Console.Write("Could not fetch records from 0 to {0}.", endRow);
                    GFILog.GFILog.LogError("Could not fetch records from 0 to {0}.", endRow);
                    return -5; // no results for query
                }

                Console.WriteLine(">>>Writing {0} records...", rowsToInsert.Count);

                DataRow u;

                foreach (DRow r in rowsToInsert)
                {
                    u = r.ToDataRow();
                    filteredData.Add(u);
                }

                var binaryData = Utils.CompressObj(Utils.PackDataRows(filteredData));
                writeBinary.Write(binaryData.Length);
                writeBinary.Write(binaryData);

                // The progress total adds the table's whole RowCount, not the number of rows
                // fetched.
                currentRow += dTable.RowCount;
                Console.WriteLine("Total progress: [{0}/{1}]", currentRow.ToString(), totalRecords.ToString());
                Program.DisplayProgressInfo((int)totalTasks, finishedTasks, copyProgressPercent, "Writing descriptions!", "");

            }
            else
            {
                // Chunked path, paging by startRow and clamping endRow exactly as ExportEvents
                // does.
                endRow = maxRecordsToInsert - 1;
                //In a loop request maximum records specified to insert, write to file and request next portion of data
                rowsToInsert = dTable.GetResultsForQueryWithoutAnon(currentQueryID, 0, endRow);
                if (rowsToInsert == null || rowsToInsert.Count == 0)
                {
                    Console.Write("Could not fetch records from 0 to {0}.", endRow);
                    GFILog.GFILog.LogError("Could not fetch records from 0 to {0}.", endRow);
                    return -5; // no results for query
                }

                do
                {
                    finishedTasks++;

                    startRow += rowsToInsert.Count;

                    endRow += rowsToInsert.Count;
                    totalProcent += insertPercent;
                    copyProgressPercent = (int)Math.Floor(totalProcent);
                    Program.DisplayProgressInfo((int)totalTasks, finishedTasks, copyProgressPercent, "Writing descriptions!", "");

                    Console.WriteLine(">>>Writing {0} records...", rowsToInsert.Count);
                    currentRow += rowsToInsert.Count;

                    Console.WriteLine("Total progress: [{0}/{1}]", currentRow.ToString(), totalRecords.ToString());

                    foreach (DRow r in rowsToInsert)
                    {
                        unfilteredRow = r.ToDataRow();
                        filteredData.Add(unfilteredRow);
                    }

                    var binaryData = Utils.CompressObj(Utils.PackDataRows(filteredData));

                    filteredData = new List<DataRow>();

                    writeBinary.Write(binaryData.Length);
                    writeBinary.Write(binaryData);

                    endRow = (int)Math.Min(allRows - 1, endRow);

                    if (startRow >= allRows)
                        break;

                    rowsToInsert = dTable.GetResultsForQueryWithoutAnon(currentQueryID, startRow, endRow);
                    if (rowsToInsert == null || rowsToInsert.Count == 0)
                    {
                        Console.Write("Could not fetch records from {0} to {1}.", startRow, endRow);
                        GFILog.GFILog.LogError("Could not fetch records from {0} to {1}.", startRow, endRow);
                        return -5; // no results for query
                    }

                    if (rowsToInsert == null)
                        rowsToInsert = new List<DRow>();

                    if (rowsToInsert.Count > 0)
                    {
                        writeBinary.Write(m_descriptionsTableName);
                    }

                    GC.Collect();
                } while (rowsToInsert.Count > 0);
            }

            return 0;
        }

        /// <summary>
        /// Calculates hashes for the given file: MD5 (if FIPS is disabled), SHA1, and SHA256
        /// </summary>
        /// <param name="fileName"></param>
        private static void computeHashes(string fileName)
        {
            // Writes path.hash with lines MD5=, SHA1= and SHA256= followed by lowercase hex
            // digests of the export file. MD5 is tried in its own try because MD5.Create throws
            // when the system enforces FIPS-validated algorithms; then only the SHA lines are
            // written. The stream is rewound after each hash so the next one reads the whole file.
            try
            {
                FileStream fs = new FileStream(fileName, FileMode.Open);
                string hashesFile = fileName + ".hash";

                StreamWriter sw = new StreamWriter(hashesFile); //the file we will write the hashes to

                SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                try
                {
                    MD5 hashMD5 = System.Security.Cryptography.MD5.Create();

                    //Create MD5 - not in FIPS
                    sw.Write("MD5=" + ByteArrayToHexString(hashMD5.ComputeHash(fs)) + System.Environment.NewLine);
                    // Rewinding lets SHA1 read the file from the start; if MD5 failed before
                    // reading, the stream is still at the start.
                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                }
                catch (Exception e)
                {
                    GFILog.GFILog.LogError("Unexpected exception when computing MD5 hash: {0}", e.Message);
                }

                //Create SHA1
                sw.Write("SHA1=" + ByteArrayToHexString(sha1.ComputeHash(fs)) + System.Environment.NewLine);
                fs.Seek(0, System.IO.SeekOrigin.Begin);

                //Create SHA256
                sw.Write("SHA256=" + ByteArrayToHexString(sha256.ComputeHash(fs)) + System.Environment.NewLine);
                fs.Seek(0, System.IO.SeekOrigin.Begin);

                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                GFILog.GFILog.LogError("Unexpected exception when creating file hash: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Convert an array of bytes to a string of hex digits
        /// </summary>
        /// <param name="bytes">array of bytes</param>
        /// <returns>String of hex digits</returns>
        private static string ByteArrayToHexString(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits, so the bytes 0x0A and 0xFF give 0aff.
            String hexstr = "";

            foreach (byte b in bytes)
                hexstr += b.ToString("x2");

            return hexstr;
        }
        #endregion

        #region ImportFromDLib

        /// <summary>
        /// Importing from file with specified password to the running DLib
        /// </summary>
        /// <param name="path">Import path</param>
        /// <param name="password">encrypted file password</param>
        /// <param name="filterLines"></param>
        public void ImportFromFile(string path, string password, List<FilterLine> filterLines)
        {
            // Imports every .dat export in a folder into the running DLib. Each file must start
            // with the current version number; its sections are read in turn, uncompressed and
            // unpacked, filtered with the filter lines and inserted in batches of 1000 into the
            // events or descriptions table named by the section. A finished file is renamed with
            // .imported; an exception ends the whole import.
            Stream fileStream = null;
            try
            {
                m_filterLines = filterLines;
                DRow row;

                int counter = 0;
                string fileName = string.Empty;

                double progressInfo = 0;
                int maxRecordsToInsert = 1000;
                long rowsInserted = 0;
                long logSize = 0;
                int totalDataBlocks = 0;

                DBase database = m_database;

                DTable eventsTable = database.GetTable(m_eventsTableName);
                DTable descriptionsTable = database.GetTable(m_descriptionsTableName);

                DTable table = eventsTable;

                var fileList = new List<string>();
                GFILog.GFILog.LogInfo("Getting file list");
                Console.WriteLine("Getting file list");
                fileList.AddRange(Directory.GetFiles(path, "*.dat"));
                GFILog.GFILog.LogInfo("Processing {0} files", fileList.Count);
                Console.WriteLine("Processing {0} files", fileList.Count);
                foreach (var fp in fileList)
                {
                    counter++;
                    rowsInserted = 0;
                    fileName = Path.GetFileName(fp);
                    Console.WriteLine("Processing file {0} out of {1}", counter, fileList.Count);
                    Console.WriteLine("Processing file: {0}", fileName);

                    fileStream = new FileStream(fp, FileMode.Open, FileAccess.Read);
                    // With a password every read, including the version header, goes through
                    // EncryptedStream.
                    if (!string.IsNullOrEmpty(password))
                    {
                        fileStream = new EncryptedStream(fileStream, password);
                    }

                    BinaryReader readBinary = new BinaryReader(fileStream);
                    var rowsToInsert = new List<DRow>();

                    int streamFileFormatVersion = readBinary.ReadInt32();

                    // A mismatched version skips the file without renaming it, so it is tried
                    // again on the next run.
                    if (streamFileFormatVersion != m_RWToFileVersionNo)
                    {
                        Console.WriteLine("Version of this file is incorrect: {0}! This issue can be caused by: \n1.Decryption password is incorrect! \n2.You are attempting to import an older or newer Dlib data structure", streamFileFormatVersion.ToString());
                        GFILog.GFILog.LogWarning("Version of this file is incorrect: {0}! This issue can be caused by: \n1.Decryption password is incorrect! \n2.You are attempting to import an older or newer Dlib data structure", streamFileFormatVersion.ToString());
                        Program.DisplayProgressInfo(1, 1, 100, "Import operation failed!", "");
                        readBinary.Close();
                        continue;
                    }
                    Console.WriteLine("Version is: {0}", streamFileFormatVersion.ToString());

                    // The total row count from the header bounds the loop: reading stops at the
                    // end of the stream or once that many rows have been inserted.
                    logSize = readBinary.ReadInt64();

                    // Progress tasks are total rows / 1000 rounded up, as in ExportToFile.
                    progressInfo = (double)logSize / (double)maxRecordsToInsert;
                    progressInfo = Math.Ceiling(progressInfo);
                    var increment = 100 / progressInfo;

                    double progressPercentInfo = increment;

                    long totalFileSize = readBinary.BaseStream.Length;

                    while (readBinary.BaseStream.Position < totalFileSize && logSize > rowsInserted)
                    {
                        totalDataBlocks++;
                        progressPercentInfo += increment;

                        // The section name picks the target table; an unknown name leaves the
                        // previously selected table in use.
                        string tableName = readBinary.ReadString();
                        if (tableName == m_eventsTableName)
                        {
                            table = eventsTable;
                        }
                        else if (tableName == m_descriptionsTableName)
                        {
                            table = descriptionsTable;
                        }
                        DTableInfo tableInfo = table.Info;
                        GFILog.GFILog.LogInfo("Table name is: {0}", tableName);
                        Console.WriteLine("Table name is: {0}", tableName);

                        // Read the compressed binary data
                        int length = readBinary.ReadInt32();
                        // The declared length must fit in the bytes left in the stream; otherwise
                        // InvalidDataException ends the import through the outer catch before any
                        // buffer is allocated.
                        if (length < 0 || length > totalFileSize - readBinary.BaseStream.Position)
                        {
                            throw new InvalidDataException(String.Format("Invalid data block length {0} in file {1}.", length, fileName));
                        }
                        GFILog.GFILog.LogInfo(">>>Read {0} bytes from file...", length.ToString());
                        Console.WriteLine(">>>Read {0} bytes from file...", length.ToString());
                        byte[] compressed = new byte[length];
                        // ReadExactly fills the whole buffer or throws EndOfStreamException.
                        readBinary.BaseStream.ReadExactly(compressed, 0, length);
                        // Unpack and uncompress
                        List<DataRow> decompressedData = Utils.UnpackDataRows(Utils.UncompressObj<byte[]>(compressed));
                        // A new evaluator per section, built for the table that section targets.
                        FilterEvaluator filterEvaluator = new FilterEvaluator(table);
                        filterEvaluator.Initialize(m_filterLines);

                        foreach (DataRow line in decompressedData)
                        {
                            if (filterEvaluator.IsMatch(line))
                            {
                                rowsInserted += 1;
                                // Description rows come from NewRow, event rows from the pool, and
                                // both are filled from the DataRow with the target table's layout.
                                if (tableName == m_descriptionsTableName)
                                {
                                    row = table.NewRow(); // Fixing issue with unspecified PseudoRow column
                                }
                                else // events
                                {
                                    row = CreateEventRow();
                                }

                                row.FromDataRow(line, tableInfo, table);

                                rowsToInsert.Add(row);

                                // rowsInserted counts matched rows across all sections of the
                                // file, so a flush happens whenever that running count hits a
                                // multiple of 1000: if the first section leaves 600 rows, the next
                                // section flushes after its 400th matching row.
                                if (rowsInserted % maxRecordsToInsert == 0)
                                {
                                    Program.DisplayProgressInfo((int)progressInfo, Math.Min((int)progressInfo, totalDataBlocks), (int)progressPercentInfo,
                                        "Insert " + rowsToInsert.Count + " rows in " + tableName + " table !", "Processing file " + counter + " out of " + fileList.Count);
                                    FillTable(table, rowsToInsert, rowsInserted);
                                    rowsToInsert.Clear();
                                    rowsToInsert = new List<DRow>();
                                }
                            }
                        }

                        // Rows left in the section are inserted before the next section is read,
                        // since the next section may target the other table.
                        if (rowsToInsert.Count > 0)
                        {
                            Program.DisplayProgressInfo((int)progressInfo, Math.Min((int)progressInfo, totalDataBlocks), (int)progressPercentInfo,
                                "Insert " + rowsToInsert.Count + " rows in " + tableName + " table !", "Processing file " + counter + " out of " + fileList.Count);
                            FillTable(table, rowsToInsert, rowsInserted);
                        }

                        rowsToInsert.Clear();
                        rowsToInsert = new List<DRow>();

                        compressed = null;

                        GC.Collect();
                    }

                    Program.DisplayProgressInfo((int)progressInfo, (int)progressInfo, 100, "File " + fileName + " was imported!", "");
          
                    readBinary.Close();
                    // The file is renamed only after all its sections were read.
                    System.IO.File.Move(fp, fp + ".imported");
                }

                Program.DisplayProgressInfo((int)progressInfo, (int)progressInfo, 100, "Import finished!", "");
            }
            catch (Exception e)
            {
                // Any exception ends the whole import, leaving the remaining files as they are.
                Console.Write(e.Message);
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        #endregion

        #endregion Methods

        #region Variables

        private readonly Dictionary<string, string> m_nameMap;  // Maps dlib1 names to dlib2 names
        private readonly Dictionary<string, string> m_sqlLegacyNameMap; // Maps old sql names to collumns that should be used in legacy files
        private readonly Dictionary<string, string> m_hashMap; // Maps dlib1 hashes to dlib2 names
        private readonly Dictionary<string, string> m_w3CMap; // Maps w3c hashes to dlib2 names
        private readonly Dictionary<string, string> m_sqlExtTagsMap; // Maps old sql collumns to new name
        /// <summary>
        /// Indexed by tag position; the sys tag parsers cast each entry to string and write the
        /// n-th tag value to the column it names.
        /// </summary>
        private readonly ArrayList m_sysTagMap;  // System tag names in the order they appear in the tags
        private readonly Dictionary<string, TypeCode> m_typeMap; // Elements which need to be specially parsed from the provided data
        private readonly int m_maxrecords; // Defines the maximum amount of records that can be dumped from the database at a time
        /// <summary>
        /// Null when the query constructor was used.
        /// </summary>
        private readonly SqlConnection m_connection;
        /// <summary>
        /// Compared in lower case by the DLib and list mappers; GetColumns upper-cases each entry
        /// before removing it from a SQL schema.
        /// </summary>
        private readonly List<string> m_ignoredColumns;
        private static Dictionary<string, W3CTags> m_w3celfs; // Variable that holds temporary data of w3c files
        private static Dictionary<string, string> m_w3CMapForFiles; // Maps w3c hashes to dlib2 names for data from files
        /// <summary>
        /// Scratch object replaced for each header row, so every W3CTags stored in m_w3celfs is a
        /// distinct instance.
        /// </summary>
        private static W3CTags m_w3cTags;
        private static string m_sourceFolder;
        private static string m_destinationFolder;
        /// <summary>
        /// The compound file currently being imported by ImportFromLegacyFiles; it is closed after
        /// the file's blocks are processed or when a block fails.
        /// </summary>
        private static ICompoundFile m_cf;
        private static ResStrings m_strings;
        private static UnicodeEncoding m_encoding;
        /// <summary>
        /// Shared by all instances; once an import sets it, the list and DLib importers keep
        /// decrypting until a constructor resets it.
        /// </summary>
        private static bool m_Anonymized;
        private readonly List<string> m_evtFieldsAnonymized;
        private readonly List<string> m_sqlFieldsAnonymized;
        private readonly List<string> m_oracleFieldsAnonymized;
        /// <summary>
        /// Sys tag positions, not names: DecryptSysTagField decrypts these positions and the sys
        /// tag parsers apply the computer substitution at them.
        /// </summary>
        private readonly List<int> m_sysIndexesAnonymized;
        private static int m_RWToFileVersionNo;

        private static string m_eventsTableName;
        private static string m_descriptionsTableName;
        /// <summary>
        /// Shared by all instances; ExportToFile may replace it with a database opened with a
        /// password.
        /// </summary>
        private static DBase m_database;
        /// <summary>
        /// Snapshot of the events layout, refreshed when GetColumnNumber adds a column or
        /// CreateEventRow refills the pool.
        /// </summary>
        private static DTableInfo m_evtTableInfo;
        private static DTable m_tableEvents;
        private static DTable m_tableDescriptions;

        /// <summary>
        /// Shared filter lines; each public import and export entry point overwrites them, and the
        /// filtering FillTable overloads and ImportFromFile read them when building an evaluator.
        /// </summary>
        private static List<FilterLine> m_filterLines;

        #endregion
    }
    #endregion Class Processor
}
