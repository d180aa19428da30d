/*
 * Imports events and description rows from one DLib v2 database into another from the command
 * line. The job runs in a fixed order. The constructor reads the parameters, checks the
 * anonymization passwords against EncryptionSettings and opens both databases, recording the
 * outcome in status flags. Import then checks those flags, merges the small descriptions tables by
 * key and copies the filtered events in batches. It can then mark the copied source events as
 * deleted and reports progress through one shared static ProgressInfo. SyncDbs is another entry
 * point: it treats the destination's event count as the number of source rows already copied, and
 * appends the rest.
 */
using System;

using selmcrmi;
using CmdLineCommon;

using DLib.Common;
using DLib.Common.Logging;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;

using MSSqlConnector;
using DLib.v2;
using DLib.v2.Filter;
using FilteringConfig = selmcrmi.FilteringConfig;

namespace DLibM
{
    using GFILog = DLib.Common.Logging.GFILog;

    /// <summary>
    /// Helpers shared by the importer: opening a database with its encryption rules, and pushing
    /// progress to the command-line display.
    /// </summary>
    public static class DLibMUtils
    {
        /// <summary>
        /// A single instance reused by every DisplayProgressInfo call; each call overwrites all
        /// five of its fields before handing it to ProgressUtils.
        /// </summary>
        static ProgressInfo progressInfo = new ProgressInfo();
        /// <summary>
        /// Decides the encryption flag and password for DConnectionInfo, then opens the database.
        /// An existing encrypted database needs a password that DBUtils accepts, or it throws. An
        /// existing unencrypted one ignores any password given. A source that does not exist
        /// throws. A destination that does not exist is opened as encrypted only when a non-empty
        /// password was passed. A null result from OpenDBase throws, so callers either get a usable
        /// DBase or an exception.
        /// </summary>
        public static void OpenDLibv2(string path, string name, string encPass, out DBase resDB, bool isSource)
        {
            resDB = null;
            bool resEnc = false;
            if (DBUtils.DoesDbExists(path, name))
            {
                resEnc = DBUtils.IsDbEncrypted(path, name);
                bool isOpenEnc = !string.IsNullOrEmpty(encPass);
                if ( resEnc )
                {
                    if ( ! isOpenEnc )
                        throw new Exception("Database at \"" + path + "\" with name \"" + name + "\" is encrypted, but no encryption password was passed to the job.");

                    if (!DBUtils.IsPasswordOK(path, name, encPass))
                        throw new Exception("Database at \"" + path + "\" with name \"" + name + "\" is encrypted, but the encryption password passed to the job is invalid.");
                }
                else
                {
                    // The password passed in is dropped here, so an unencrypted database is always
                    // opened with an empty password whatever the job supplied.
                    isOpenEnc = false;
                    encPass = "";
                }
            }
            else
            {
                if ( isSource )
                    throw new Exception("Cannot import data from database at \"" + path + "\" with name \"" + name + "\" because it is empty.");

                // Only reached for a destination that does not exist yet; a password here decides
                // that it is opened with encryption on.
                if (!string.IsNullOrEmpty(encPass))
                {
                    resEnc = true;
                }
            }

            resDB = DLibConnector.DLibAPI.OpenDBase( new DConnectionInfo(path, name, resEnc, encPass) );

            if (resDB == null)
            {
                throw new Exception("Database at \"" + path + "\" with name \"" + name + "\" could not be opened.");
            }
        }

        /// <summary>
        /// The arguments are copied into the shared progressInfo, which is reassigned to
        /// ProgressUtils before display. Callers pass an absolute percentage, not an increment.
        /// </summary>
        public static void DisplayProgressInfo(int totalTasks, int finishedTasks, int progressValue, string operation, string secondaryOperation)
        {
            progressInfo.TotalTasks = totalTasks;
            progressInfo.FinishedTasks = finishedTasks;
            progressInfo.ProgressValue = progressValue;
            progressInfo.Operation = operation;
            progressInfo.SecondaryOperation = secondaryOperation;
            CmdLineCommon.ProgressUtils.ProgressInfo = progressInfo;
            CmdLineCommon.ProgressUtils.DisplayProgress();
        }
    }

    /// <summary>
    /// Its state is set up entirely in the constructor. Callers read SyntaxOK and SemanticOK, then
    /// call Import or SyncDbs on the two DBase handles the constructor opened.
    /// </summary>
    public class DLibv2ToDLibv2Importer
    {
        #region private vars
        /// <summary>
        /// Starts true, turns false only when anonpass1 is supplied, and turns true again once the
        /// passwords match EncryptionSettings or anonymization is off there.
        /// </summary>
        private bool anonPassOK = true;
        private bool syntaxOK;
        private bool connectionsOK;
        private bool isAnonymized;
        private bool deleteCopiedEvents;

        private string destinationPath = "";
        private string destinationName = "";
        private string destinationEncPass = "";
        private string sourcePath = "";
        private string sourceName = "";
        private string sourceEncPass = "";
        private string anonpass1 = "";
        private string anonpass2 = "";

        /// <summary>
        /// Both handles are set only when the constructor gets as far as opening the databases; an
        /// early return leaves them null.
        /// </summary>
        DBase sourceDB;
        DBase destinationDB;
        #endregion

        #region Constructor
        /// <summary>
        /// Each early return leaves the flags as set so far. Missing any of the four path or name
        /// parameters leaves syntaxOK false. A wrong anonymization password returns with anonPassOK
        /// false. Anonymization being required with no password returns with connectionsOK false.
        /// In each of these cases no database is opened.
        /// </summary>
        public DLibv2ToDLibv2Importer( Params cmdParams )
        {
            syntaxOK = false;
            connectionsOK = false;
            isAnonymized = false;
            anonPassOK = true;
            deleteCopiedEvents = false;

            //Check for paremeters
            /***********************************************************************/
            if (!cmdParams.HasParameter("destinationPath") || 
                !cmdParams.HasParameter("destinationName") || 
                !cmdParams.HasParameter("sourcePath") || 
                !cmdParams.HasParameter("sourceName"))
            {
                return;
            }

            destinationPath = cmdParams.FetchParamValue("destinationPath");
            destinationName = cmdParams.FetchParamValue("destinationName");
            if ( cmdParams.HasParameter( "destinationEncPass" ) )
            {
                destinationEncPass = cmdParams.FetchParamValue("destinationEncPass");
            }
            sourcePath = cmdParams.FetchParamValue("sourcePath");
            sourceName = cmdParams.FetchParamValue("sourceName");
            if ( cmdParams.HasParameter( "sourceEncPass" ) )
            {
                sourceEncPass = cmdParams.FetchParamValue("sourceEncPass");
            }
            if ( cmdParams.HasParameter("anonpass1") )
            {
                anonpass1 = cmdParams.FetchParamValue("anonpass1");
                // anonpass2 is optional; without it the empty string is compared to Password2
                // below.
                anonpass2 = cmdParams.HasParameter("anonpass2") ? cmdParams.FetchParamValue("anonpass2") : "";
                isAnonymized = true;
                anonPassOK = false;
            }

            // A flag parameter with no value: when present, copied source events are marked
            // deleted after the import.
            deleteCopiedEvents = cmdParams.HasSimpleParam("markEventsAsDeleted");
            /***********************************************************************/

            //Everything ok, we can start
            syntaxOK = true;

            // When passwords were given but EncryptionSettings.AnonymizeData is off, isAnonymized
            // is cleared and the passwords are never checked.
            if (isAnonymized)
            {
                if (EncryptionSettings.AnonymizeData)
                {
                    // Password1 is checked first, so a wrong anonpass1 reports the singular
                    // message even if anonpass2 is wrong too.
                    if (anonpass1 != EncryptionSettings.Password1)
                    {
                        Console.WriteLine("Anonymization password is incorrect. No import will be performed.");
                        GFILog.LogError("Anonymization password is incorrect. No import will be performed.");
                        return;
                    }
                    else if (anonpass2 != EncryptionSettings.Password2)
                    {
                        Console.WriteLine("Anonymization passwords are incorrect. No import will be performed.");
                        GFILog.LogError("Anonymization passwords are incorrect. No import will be performed.");
                        return;
                    }
                }
                else
                {
                    isAnonymized = false;
                }
                anonPassOK = true;
            }
            else if (EncryptionSettings.AnonymizeData)
            {
                // anonPassOK stays true on this path; it is connectionsOK staying false that stops
                // Import.
                Console.WriteLine("No anonymization passwords were supplied, but anonymization applies.");
                GFILog.LogError("No anonymization passwords were supplied, but anonymization applies.");
                return;
            }

            //Try to open both sources & dest DLibs2
            try
            {
                // The source is opened first with isSource true, so a missing source throws before
                // the destination is touched.
                DLibMUtils.OpenDLibv2(sourcePath, sourceName, sourceEncPass, out sourceDB, true);
                DLibMUtils.OpenDLibv2(destinationPath, destinationName, destinationEncPass, out destinationDB, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                GFILog.LogError(ex.ToString());
                // The new exception carries only the original text as its message; the original is
                // not attached as InnerException.
                throw new Exception(ex.ToString());
            }

            connectionsOK = true;
        }
        #endregion

        #region Properties
        public bool SyntaxOK
        {
            get { return syntaxOK; }
        }

        /// <summary>
        /// True only when both databases opened and the anonymization check passed; SyntaxOK is
        /// reported separately.
        /// </summary>
        public bool SemanticOK
        {
            get { return connectionsOK && anonPassOK; }
        }

        public bool ConnectionsOK
        {
            get { return connectionsOK; }
        }

        public bool AnonPassOK
        {
            get { return anonPassOK; }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Counts every row in both events tables. It copies source rows at positions
        /// destRecordsCount through srcRecordsCount - 1 in batches of up to 1000, then merges the
        /// descriptions tables. Nothing is copied when the destination has as many rows as the
        /// source or more. This method does not check SyntaxOK or SemanticOK, so it expects a
        /// constructor run that opened both databases.
        /// </summary>
        public void SyncDbs()
        {
            //Syncing events table
            /***********************************************************************/
            Console.WriteLine("Appending to events table...");
            GFILog.LogInfo("Appending to events table...");

            int resErrCode;
            string resErrorMessage;

            //Prepare a query that retrieves all records. That does not include any restrictions of any kind.
            DQuery qPlainSource = new DQuery(sourceDB.GetTable("events"), new List<FilteringConfig.FilterLine>(), null, EvaluationPolicy.hideUnknownResultsEvaluationPolicy, QueryCompileMode.textual);
            string idSource = sourceDB.GetTable("events").AddQuery(qPlainSource, out resErrCode, out resErrorMessage);
            if (resErrCode != 0)
                throw new Exception("Error adding query for table " + sourceDB.DataPath + "::events: " + resErrorMessage);

            //And run it on the source table
            sourceDB.GetTable("events").RunQuery(idSource, true);
            long srcRecordsCount = sourceDB.GetTable("events").GetResultsCountForQuery(idSource);

            //Prepare a query that retrieves all records, but in the destination table.
            DQuery qPlainDest = new DQuery(destinationDB.GetTable("events"), new List<FilteringConfig.FilterLine>(), null, EvaluationPolicy.hideUnknownResultsEvaluationPolicy, QueryCompileMode.textual);
            string idDest = destinationDB.GetTable("events").AddQuery(qPlainDest, out resErrCode, out resErrorMessage);
            if (resErrCode != 0)
                throw new Exception("Error adding query for table " + destinationDB.DataPath + "::events: " + resErrorMessage);

            //And run it on the destination table
            destinationDB.GetTable("events").RunQuery(idDest, true);
            long destRecordsCount = destinationDB.GetTable("events").GetResultsCountForQuery(idDest);

            //append if we need it
            if (srcRecordsCount > destRecordsCount)
            {
                Console.WriteLine("We have {0} records to copy to destination database.", srcRecordsCount - destRecordsCount);
                GFILog.LogInfo("We have {0} records to copy to destination database.", srcRecordsCount - destRecordsCount);

                DTable destEventsTable = destinationDB.GetTable("events");
                DTableInfo destinationTableInfo = destEventsTable.Info;

                // Each pass asks for an inclusive range of diff + 1 rows starting at
                // destRecordsCount. With 2500 source rows and 1000 already in the destination, the
                // first pass has diff = min(1499, 999) = 999 and fetches rows 1000..1999. The
                // second has diff = min(499, 999) = 499 and fetches rows 2000..2499, which leaves
                // destRecordsCount at 2500 and ends the loop.
                while (srcRecordsCount > destRecordsCount)
                {
                    //Start copy of fields we need
                    long diff = Math.Min(srcRecordsCount - destRecordsCount - 1, 999);
                    List<DRow> resDRows = sourceDB.GetTable("events").GetResultsForQuery(idSource, destRecordsCount, destRecordsCount + diff);
                    // Empty rows are built for the destination schema, then each one is filled
                    // from the source row's DataRow form, so columns are matched through the
                    // DataRow rather than by index.
                    List<DRow> newDRowsCollection = Utils.CreateNRows(resDRows.Count, destEventsTable, destinationTableInfo, destEventsTable.NumFixedCols);
                    for (int i = 0; i < resDRows.Count; i++)
                    {
                        newDRowsCollection[i].FromDataRow(resDRows[i].ToDataRow(), destinationTableInfo, destEventsTable);
                    }

                    if (!destEventsTable.Insert(newDRowsCollection))
                    {
                        throw new Exception("Could not insert into destination table source rows from " + destRecordsCount + " to " + (destRecordsCount + diff) + ". Check DLib log for details.");
                    }

                    destRecordsCount = destRecordsCount + diff + 1;
                    // Info is read again after the insert, so the next batch is built from the
                    // table's info as it stands after this one.
                    destinationTableInfo = destEventsTable.Info;
                    Console.WriteLine("Copied {0} records.", diff + 1);
                    GFILog.LogInfo("Copied {0} records.", diff + 1);
                }
            }

            Console.WriteLine("Events table appended.");
            GFILog.LogInfo("Events table appended.");

            // Both queries are removed only after all batches succeed; an exception above leaves
            // them registered on the tables.
            sourceDB.GetTable("events").RemoveQuery(idSource);
            destinationDB.GetTable("events").RemoveQuery(idDest);

            Console.WriteLine("Sync queries removed.");
            GFILog.LogInfo("Sync queries removed.");
            /***********************************************************************/

            //merging desc tables
            /***********************************************************************/
            Console.WriteLine("Merging descriptions tables...");
            GFILog.LogInfo("Merging descriptions tables...");
            MergeSmallTables(sourceDB.GetTable("descriptions"), destinationDB.GetTable("descriptions"), 
                new List<string>() { "description id", "os version" });
            Console.WriteLine("Descriptions tables merged.");
            GFILog.LogInfo("Descriptions tables merged.");
            /***********************************************************************/
        }

        /// <summary>
        /// Performs a data import from the source database to the destination database.
        /// </summary>
        public void Import( List<FilteringConfig.FilterLine> sourceFilter )
        {
            // The checks run in constructor order: syntax, then connections, then anonymization. A
            // failure is logged and returns without throwing. Missing tables are reported the same
            // way.
            if ( !this.SyntaxOK )
            {
                Console.WriteLine("Import parameter syntax is invalid. No import will be performed.");
                GFILog.LogError("Import parameter syntax is invalid. No import will be performed.");
                return;
            }

            if (!this.connectionsOK)
            {
                Console.WriteLine("There was a problem connecting to the databases. No import will be performed.");
                GFILog.LogError("There was a problem connecting to the databases. No import will be performed.");
                return;
            }

            if (!this.AnonPassOK)
            {
                Console.WriteLine("Anonymization passwords are incorrect. No import will be performed.");
                GFILog.LogError("Anonymization passwords are incorrect. No import will be performed.");
                return;
            }

            DTable sourceDescriptionsTable = sourceDB.GetTable("descriptions");
            if (sourceDescriptionsTable == null)
            {
                Console.WriteLine("Could not obtain the description table from the source database {0}, on path {1}", this.sourceName, this.sourcePath);
                GFILog.LogError("Could not obtain the description table from the source database {0}, on path {1}", this.sourceName, this.sourcePath);
                return;
            }

            DTable sourceEventsTable = sourceDB.GetTable("events");
            if (sourceEventsTable == null)
            {
                Console.WriteLine("Could not obtain the events table from the source database {0}, on path {1}", this.sourceName, this.sourcePath);
                GFILog.LogError("Could not obtain the events table from the source database {0}, on path {1}", this.sourceName, this.sourcePath);
                return;
            }

            DTable destDescriptionsTable = destinationDB.GetTable("descriptions");
            if (destDescriptionsTable == null)
            {
                Console.WriteLine("Could not obtain the description table from the destination database {0}, on path {1}", this.destinationName, this.destinationPath);
                GFILog.LogError("Could not obtain the description table from the destination database {0}, on path {1}", this.destinationName, this.destinationPath);
                return;
            }

            DTable destEventsTable = destinationDB.GetTable("events");
            if (destEventsTable == null)
            {
                Console.WriteLine("Could not obtain the events table from the destination database {0}, on path {1}", this.destinationName, this.destinationPath);
                GFILog.LogError("Could not obtain the events table from the destination database {0}, on path {1}", this.destinationName, this.destinationPath);
                return;
            }

            //Start process
            try
            {
                //Get the following description columns for the equivalency:
                List<string> columnNames = new List<string>(2) { "description id", "os version" };

                Console.WriteLine("Merging descriptions tables...");
                GFILog.LogInfo("Merging descriptions tables...");
                // Progress is shown as step 3 of 6 at 5%. AppendLargeTableData then moves it from
                // 20% up to 100%, and the end of the import shows 100% again.
                DLibMUtils.DisplayProgressInfo(6, 3, 5, "Merge tables!", "");
                MergeSmallTables(sourceDescriptionsTable, destDescriptionsTable, columnNames);
                Console.WriteLine("Descriptions tables merged.");
                GFILog.LogInfo("Descriptions tables merged.");

                Console.WriteLine("Appending to events table...");
                GFILog.LogInfo("Appending to events table...");
                DLibMUtils.DisplayProgressInfo(6, 3, 5, "Append records!", "");
                string importFilterStringID;

                // The filter query stays registered after the append, so its id can be reused
                // below to mark exactly the filtered source rows. That includes the case where the
                // filter matched nothing.
                AppendLargeTableData(sourceEventsTable, destEventsTable, sourceFilter, out importFilterStringID);
                Console.WriteLine("Events table appended.");
                GFILog.LogInfo("Events table appended.");

                if (this.deleteCopiedEvents)
                {
                    // A non-zero code is only logged; the import still counts as done and the
                    // query is still removed.
                    int ecode = sourceEventsTable.MarkDeletedFlag(importFilterStringID, true);
                    if (ecode == 0)
                    {
                        Console.WriteLine("Copied events where marked as deleted in source.");
                        GFILog.LogInfo("Copied events where marked as deleted in source.");
                    }
                    else
                    {
                        Console.WriteLine("Copied events where NOT marked as deleted in source. Error code is {0}.", ecode);
                        GFILog.LogInfo("Copied events where NOT marked as deleted in source. Error code is {0}.", ecode);
                    }
                }

                //Remove queries from tables now that we have finished
                sourceEventsTable.RemoveQuery(importFilterStringID);
                Console.WriteLine("Source filter query removed.");
                GFILog.LogInfo("Source filter query removed.");

                DLibMUtils.DisplayProgressInfo(6, 6, 100, "Copy data finished!", "");
            }
            catch (Exception ex)
            {
                // Any failure in the merge or the append is logged and rethrown with the original
                // text in the message. Steps finished before the failure, such as an earlier
                // description merge, are not undone.
                Console.WriteLine("Import failed with the following exception: " + ex.ToString());
                GFILog.LogInfo("Import failed with the following exception: " + ex.ToString());
                throw new Exception("Import failed with the following exception:" + ex.ToString());
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Reads both tables completely into memory and drops the source rows whose key columns
        /// already appear in the destination. It then copies the rest into new destination rows in
        /// a single Insert call. Fixed columns are read by index from the source and written by
        /// name into the destination. Dynamic columns are copied by name except "is deleted", so
        /// the destination schema needs matching column names.
        /// </summary>
        private void MergeSmallTables(DTable sourceTable, DTable destinationTable, List<string> keyColumnNames)
        {
            List<DRow> sourceRows = GetFullTable(sourceTable);
            List<DRow> destinationRows = GetFullTable(destinationTable);

            // This changes sourceRows in place, so nRows below counts only the rows that are not
            // yet in the destination.
            EliminateSourceDuplicates(sourceRows, sourceTable, destinationRows, destinationTable, keyColumnNames);

            DTableInfo sourceTableInfo = sourceTable.Info;
            // The source's fixed column count drives the copy, while the new rows are built with
            // the destination's count; the loop relies on both tables naming those columns alike.
            int numFixedCols = sourceTableInfo.NumFixedCols;
            int nRows = sourceRows.Count;
            
            List<DRow> insertCollection = Utils.CreateNRows(nRows, 
                destinationTable, destinationTable.Info, destinationTable.NumFixedCols);

            //Fill fixed cols
            int i;
            short j;
            for (i = 0; i < nRows; i++)
            {
                for (j = 0; j < numFixedCols; j++)
                {
                    insertCollection[i].SetValue( sourceTableInfo.Columns[j].Name, sourceRows[i].GetValue(j));
                }
            }
            
            //Fill dynamic cols
            for (int rowId = 0; rowId < nRows; rowId++)
            {
                string colName;
                foreach (var col in sourceRows[rowId].DynValues)
                {
                    colName = sourceTableInfo.Columns[col.Key].Name;
                    if (colName.Equals("is deleted", StringComparison.InvariantCultureIgnoreCase))
                        continue; //we should NOT copy this value here.

                    insertCollection[rowId].SetValue(colName, col.Value);
                }
            }

            if (!destinationTable.Insert(insertCollection))
            {
                throw new Exception("Error when inserting into table " + destinationTable.Name + ". Check dlib logs for details.");
            }
        }

        /// <summary>
        /// Registers an unfiltered query, runs it synchronously and returns every row. It reads the
        /// inclusive range 0..count - 1, or an empty list when the count is 0. A negative count, a
        /// null result or a failure to add the query throws. The query is removed only on the
        /// success path.
        /// </summary>
        private List<DRow> GetFullTable(DTable sourceTable)
        {
            int errorCode;
            string errMessage;
            string queryID = sourceTable.AddQuery(new DQuery(sourceTable, null, null, EvaluationPolicy.hideUnknownResultsEvaluationPolicy, QueryCompileMode.textual), out errorCode, out errMessage);
            if (errorCode == 0)
            {
                sourceTable.RunQuery(queryID, true);
                long descCount = sourceTable.GetResultsCountForQuery(queryID);
                if (descCount < 0)
                {
                    throw new Exception("Error querying table " + sourceTable.DBase.DataPath + "::" + sourceTable.Name + " record count. Error code: " + descCount);
                }

                // GetResultsForQuery takes an inclusive end index, so a table of 5 rows is read as
                // 0..4. The call is skipped for 0 rows because the end index would be -1.
                List<DRow> sourceRows = descCount > 0 ? sourceTable.GetResultsForQuery(queryID, 0, (descCount - 1)) : new List<DRow>();
                if (sourceRows == null)
                {
                    throw new Exception("No records could be fetched for table " + sourceTable.DBase.DataPath + "::" + sourceTable.Name);
                }

                sourceTable.RemoveQuery(queryID);
                Console.WriteLine("Source descriptions query removed.");
                GFILog.LogInfo("Source descriptions query removed.");

                return sourceRows;
            }
            else
            {
                throw new Exception("Error adding query for table " + sourceTable.DBase.DataPath + "::" + sourceTable.Name + ": " + errMessage);
            }
        }

        /// <summary>
        /// Resolves each key column name to its column index and TypeCode. The two output lists are
        /// in the same order as columnNames, which lets source and destination keys be compared
        /// position by position. The first missing column throws.
        /// </summary>
        private void GetMetaForCols(DTableInfo tableInfo, List<string> columnNames, out List<TypeCode> typesList, out List<Int16> indexList)
        {
            typesList = new List<TypeCode>(columnNames.Count);
            indexList = new List<Int16>(columnNames.Count);

            foreach (var name in columnNames)
            {
                if (!tableInfo.HasCol(name))
                {
                    throw new Exception("Column "+name+ " was not found in table "+tableInfo.Name+".");
                }

                short index = tableInfo.GetColNoByName(name);
                indexList.Add(index);
                typesList.Add(tableInfo.Columns[index].Type);
            }
        }

        /// <summary>
        /// Orders keys made of one byte array per key column. A null list sorts first and a list
        /// with fewer parts sorts before a longer one. Otherwise the parts are compared in order
        /// and the first non-zero result decides. SortedSet relies on a result of 0 to treat two
        /// keys as equal.
        /// </summary>
        private class ByteListComparer : IComparer<List<byte[]>>
        {
            private List<ByteArrayComparer> comparersList;
            public ByteListComparer(List<TypeCode> typesList)
            {
                if (typesList == null)
                {
                    this.comparersList = new List<ByteArrayComparer>();
                }
                comparersList = new List<ByteArrayComparer>(typesList.Count);

                foreach (var code in typesList)
                {
                    // String columns get ByteArrayStringComparer and other types get the plain
                    // ByteArrayComparer, so each part is compared according to its column type.
                    comparersList.Add( code == TypeCode.String ? new ByteArrayStringComparer() : new ByteArrayComparer() ); 
                }
            }

            public int Compare(List<byte[]> v1, List<byte[]> v2)
            {
                if (v1 == null)
                {
                    if (v2 == null)
                        return 0;
                    else
                        return -1;
                }

                if (v2 == null)
                    return 1;

                //Check for different length
                int countDiff = v1.Count - v2.Count;
                if (countDiff != 0)
                    return countDiff;

                // Parts beyond the number of comparers are not compared, so a key with more parts
                // than typesList counts as equal once its compared prefix matches.
                int iter = Math.Min(v1.Count, comparersList.Count);
                for (int i = 0; i < iter; i++)
                {
                    int buffDiff = comparersList[i].Compare(v1[i], v2[i]);
                    if (buffDiff != 0)
                        return buffDiff;
                }

                return 0;
            }
        }

        /// <summary>
        /// Builds a sorted set of the destination's key tuples and removes from sourceRows each row
        /// whose tuple is found in it. Only matches against the destination are removed: two source
        /// rows sharing a key that is absent from the destination are both kept. A null or empty
        /// key list leaves sourceRows untouched.
        /// </summary>
        private void EliminateSourceDuplicates(List<DRow> sourceRows, DTable sourceTable, 
            List<DRow> destinationRows, DTable destinationTable, List<string> keyColumnNames)
        {
            if (keyColumnNames == null || keyColumnNames.Count == 0)
            {
                //nothing to do.
                return;
            }

            List<TypeCode> typesList;
            List<Int16> indexList;
            GetMetaForCols(destinationTable.Info, keyColumnNames, out typesList, out indexList);

            // The comparer is built from the destination's column types; the type check further
            // down makes sure the source keys use the same ones.
            SortedSet<List<byte[]>> destKeys = new SortedSet<List<byte[]>>(new ByteListComparer(typesList) );

            foreach (var row in destinationRows)
            {
                List<byte[]> lst = new List<byte[]>(keyColumnNames.Count);
                foreach (var idx in indexList)
                {
                    lst.Add(row.GetValue(idx));
                }

                destKeys.Add(lst);
            }


            List<TypeCode> typesListSrc;
            List<Int16> indexListSrc;
            GetMetaForCols(sourceTable.Info, keyColumnNames, out typesListSrc, out indexListSrc);

            //Check types
            for (int i = 0; i < typesList.Count; i++)
            {
                if (typesList[i] != typesListSrc[i])
                {
                    throw new Exception("Key column types in source and destination do not match.");
                }
            }

            int rows = 0;
            while (rows < sourceRows.Count)
            {
                List<byte[]> lst = new List<byte[]>(keyColumnNames.Count);
                foreach (var idx in indexListSrc)
                {
                    lst.Add(sourceRows[rows].GetValue(idx));
                }

                // Contains uses ByteListComparer, so a match means every key part compared equal,
                // not that the two lists are the same object.
                if (destKeys.Contains(lst))
                {
                    // The index is not advanced after a removal because the next row shifts down
                    // into this position.
                    sourceRows.RemoveAt(rows);
                }
                else
                {
                    ++rows;
                }
            }
        }

        /// <summary>
        /// Adds and runs a query for the source filter and copies its results into the destination
        /// in inclusive windows of up to 1000 rows. Each window is fetched, rebuilt as destination
        /// rows and inserted, and progress is shown from 20% to 100%. The query id is returned
        /// through importFilterStringID and left registered, so the caller must remove it. Negative
        /// result counts and failed fetches or inserts throw.
        /// </summary>
        private void AppendLargeTableData(DTable sourceTable, DTable destinationTable, 
            List<FilteringConfig.FilterLine> sourceFilter, out string importFilterStringID)
        {
            int resErrCode;
            string resErrorMessage;

            //Prepare a query that retrieves the records matching the source filter.
            importFilterStringID = sourceTable.AddQuery( 
                new DQuery(sourceTable, sourceFilter, null, EvaluationPolicy.hideUnknownResultsEvaluationPolicy, QueryCompileMode.textual), 
                out resErrCode, out resErrorMessage);
            if (resErrCode == 0)
            {
                DLibMUtils.DisplayProgressInfo(6, 4, 20, "Append records!", "Executing copy filter query...");
                Console.WriteLine("Executing copy filter query...");
                GFILog.LogInfo("Executing copy filter query...");
                sourceTable.RunQuery(importFilterStringID, true);
                long resRecordsOut = sourceTable.GetResultsCountForQuery(importFilterStringID);

                if (resRecordsOut < 0)
                {
                    // A negative count is an error code; the messages treat -3, -4 and -1 as
                    // progress, missing-query and still-running errors, and any other value as
                    // unknown.
                    switch (resRecordsOut)
                    {
                        case -3:
                            throw new Exception("Unexpected uninitialized progress object error after query finished.");
                        case -4:
                            throw new Exception("Unexpected query not found error on a just added query.");
                        case -1:
                            throw new Exception("Unexpected query execution in progress error on a synchronous query.");
                        default:
                            throw new Exception("Unexpected error code " + resRecordsOut + " on query execution.");
                    }
                }
                Console.WriteLine("Copy filter query executed. Record count for copy is {0}.", resRecordsOut);
                GFILog.LogInfo("Copy filter query executed. Record count for copy is {0}.", resRecordsOut);

                // No rows match the filter, so nothing is inserted; the query stays registered for
                // the caller.
                if (resRecordsOut == 0)
                {
                    return;
                }

                //fill each time no more than 1000 rows
                const long rowsIncr = 1000;
                long start = 0;

                //To print progress as we go:
                double progressPerIter = 0;
                double floatingProgress = 0;

                // Progress for the copy covers 80 points split evenly across batches. With 2500
                // records there are ceil(2.5) = 3 batches of 26.67 points each. The display shows
                // 20 + floor(running total), which is 46, 73 and then 100.
                double iters = ((double)resRecordsOut / (double)rowsIncr);
                iters = Math.Ceiling(iters);
                progressPerIter = 80 / iters;
                int integerProgress = 0;


                DTableInfo sourceTableInfo = sourceTable.Info;
                int numFixedCols = sourceTable.NumFixedCols;

                do
                {
                    //set start & end
                    long localEnd = Math.Min(start + rowsIncr - 1, resRecordsOut - 1);

                    //Request rows from table and just insert to the new one
                    List<DRow> sourceRows = sourceTable.GetResultsForQueryWithoutAnon(importFilterStringID, start, localEnd);
                    // A null or empty fetch throws. nRows below is taken from the requested
                    // window, not from sourceRows.Count, so the loops assume the fetch returned
                    // the whole window.
                    if (sourceRows == null || sourceRows.Count == 0)
                    {
                        throw new Exception("Could not fetch rows of table " + sourceTable.Name +
                            ", from " + start + " to " + localEnd + ". Check DLib log for details.");
                    }

                    //create destination records
                    int nRows = (int)(localEnd - start + 1);
                    
                    List<DRow> insertCollection = Utils.CreateNRows(nRows, destinationTable, 
                        destinationTable.Info, destinationTable.NumFixedCols);

                    //Fill fixed
                    int i;
                    short j;
                    for (i = 0; i < nRows; i++)
                    {
                        for (j = 0; j < numFixedCols; j++)
                        {
                            insertCollection[i].SetValue(sourceTableInfo.Columns[j].Name, sourceRows[i].GetValue(j));
                        }
                    }

                    //fill dynamic
                    for (int rowId = 0; rowId < nRows; rowId++)
                    {
                        if (rowId > 0)
                        {
                            // Every row after the first is given the TableInfo held by the row
                            // before it, so changes its SafeSetValue calls made to that info carry
                            // forward to this row.
                            insertCollection[rowId].UpdateTable(destinationTable, insertCollection[rowId - 1].TableInfo);
                        }

                        string colName;
                        foreach (var col in sourceRows[rowId].DynValues)
                        {
                            colName = sourceTableInfo.Columns[col.Key].Name;
                            // The source's deleted flag is not copied, so copied rows keep
                            // whatever value the destination row was created with.
                            if (colName.Equals("is deleted", StringComparison.InvariantCultureIgnoreCase))
                                continue; //we should NOT import this value here.
                            
                            // Unlike MergeSmallTables, each value is written with the source
                            // column's type, found by looking up the column number from its name.
                            insertCollection[rowId].SafeSetValue(colName, col.Value, sourceTableInfo.GetColumnType(sourceTableInfo.GetColNoByName(colName)));
                        }
                    }

                    for (int rowId = 0; rowId < nRows; rowId++)
                    {
                        // Every row is prepared after all of them are filled and before the single
                        // Insert for the window.
                        insertCollection[rowId].PrepareForInsert();
                    }

                    if (!destinationTable.Insert(insertCollection))
                    {
                        throw new Exception("Could not insert into destination table source rows from " + start + " to " + localEnd + ". Check DLib log for details.");
                    }

                    //Update Progress:
                    floatingProgress += progressPerIter;
                    // Flooring the running double keeps rounding from building up. For example,
                    // 26.67 + 26.67 = 53.33 shows as 53 rather than 26 + 26 = 52.
                    integerProgress = (Int32)Math.Floor(floatingProgress);
                    DLibMUtils.DisplayProgressInfo(6, 5, 20 + integerProgress, "Append records!", string.Format("Appended records from {0} to {1}.", start, localEnd));
                    Console.WriteLine("Appended records from {0} to {1}.", start, localEnd);
                    GFILog.LogInfo("Appending records from {0} to {1}.", start, localEnd);

                    // The next window starts right after this inclusive end, and the loop stops
                    // once start reaches the result count.
                    start = localEnd + 1;
                    

                } while (start < resRecordsOut);
                return;
            }
            else
            {
                throw new Exception("Error adding query for table " + sourceTable.DBase.DataPath + "::" + sourceTable.Name + ": " + resErrorMessage);
            }
        }

        #endregion
    }

}
