/*
 * Runs one or more storage maintenance operations from the command line: deleting marked events,
 * importing, copying, exporting, encrypting and re-indexing. Main builds a Params object from the
 * arguments and may replace it with one decoded from a file. When a job id is given it saves a
 * running job status first. It then tests each operation switch in a fixed order, so one call can
 * run several blocks one after another, and every block shares the same locals, including
 * filterLines. Filter lines come from the period, XML filter and console options and are built by
 * the static FilterLine helpers. Progress reporting goes through one shared ProgressInfo object,
 * and the job status is saved again on normal completion, on an exception and in the finally
 * block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Diagnostics;
using selmcrmi;
using selmcrmi.FilteringConfig;
using selmcrmi.DatabaseMaintenance;
using DbConnections = selmcrmi.DbConnections;
using ImportExportSettings = selmcrmi.ImportExportSettings;
using DLib.v2;
using CmdLineCommon;


using DLibConnector;

using DLibM;

using System.Security.Cryptography;
using DLib;
using Microsoft.Win32;

namespace DLibM
{
	using GFILog = DLib.Common.Logging.GFILog;

	class Program
	{
		/// <summary>
		/// One shared instance, because Random objects created in quick succession on .NET
		/// Framework can get the same time-based seed and then produce identical sequences.
		/// </summary>
		private static readonly Random Rnd = new Random();
		/// <summary>
		/// Builds a string of size uppercase ASCII letters: Next(26) returns 0 to 25, and adding 65
		/// maps that onto 'A' to 'Z'. For example, draws 16, 23, 1 give "QXB". A size of zero or
		/// less skips the loop and returns an empty string.
		/// </summary>
		private static string RandomString(int size)
		{
			StringBuilder result = new StringBuilder();

			for (int i = 0; i < size; i++)
			{
				char ch = (char)(Rnd.Next(26) + 65);
				result.Append(ch);
			}

			return result.ToString();
		}

		/// <summary>
		/// Single object reused by every DisplayProgressInfo call; each call overwrites all five of
		/// its values before handing it to ProgressUtils.
		/// </summary>
		static ProgressInfo progressInfo = new ProgressInfo();

		/// <summary>
		/// Only prints the usage text and does not stop execution; the caller decides whether to
		/// return. The copyData and importFromSql paths carry on after printing it.
		/// </summary>
		private static void IncorrectCall()
		{
			Console.WriteLine(
				"\n Syntax:\n" +
				" esmDLibM.exe /importFromSql - Import data from a SQL Server database created \n" +
				"\t\t\t with an older version of the product. \n" +
				"\t\t [/logTypes:<application, custom, directory, security, dns, \n" +
				"\t\t\t filereplication, syslog, system, snmp, oracle, sql, \n" +
				"\t\t\t text>] \n" +
				"\t\t [/server:<serverName>] \n" +
				"\t\t [/database:<(maindb)|(backupdb)|databaseName>] \n" +
				"\t\t [/dbauth:<SQL|WIN>] \n" +
				"\t\t [/username:<username>] \n" +
				"\t\t [/password:<password>] \n" +
				"\t\t [/anonpass1:<password>] \n" +
				"\t\t [/anonpass2:<password>] \n" +
				"\n" +
				"\t      /importFromDlib - Import data from an older file storage. \n" +
				"\t\t /path:<path> \n" +
				"\t\t /name:<name> \n" +
				"\t\t [/anonpass1:<password>] \n" +
				"\t\t [/anonpass2:<password>] \n" +
				"\n" +
				"\t      /copyData - Copy data to another storage. \n" +
				"\t\t /destinationPath:<destinationPath> \n" +
				"\t\t /destinationName:<destinationName> \n" +
				"\t\t [/destinationEncPass:<password>] \n" +
				"\t\t /sourcePath:<sourcePath> \n" +
				"\t\t /sourceName:<sourceName> \n" +
				"\t\t [/sourceEncPass:<sourceEncPass>] \n" +
				"\t\t [/anonpass1:<password> \n" +
				"\t\t /anonpass2:<password>] \n" +
				"\t\t /period:<type><number><unit>] \n" +
				"\t\t [/markEventsAsDeleted] \n" +
				"\n" +
				"\t      /importFromLegacyFile - Import data from files created with an \n" +
				"\t\t\t older version of the product. \n" +
				"\t\t /path:<path> \n" +
				"\t\t [/logTypes:<application, custom, directory, security, dns, \n" +
				"\t\t\t filereplication, syslog, system, snmp, oracle, sql, \n" +
				"\t\t\t text>] \n" +
				"\t\t [/password:<password>] \n" +
				"\t\t [/anonpass1:<password>] \n" +
				"\t\t [/anonpass2:<password>] \n" +
				"\n" +
				"\t      /exportToFile - Export data from this instance to files, in order \n" +
				"\t\t\t to import them to another location as part of the data \n" +
				"\t\t\t centralization process. You can also burn the exported \t\t\t files for safekeeping. \n" +
				"\t\t /path:<path> \n" +
				"\t\t /password:<password> \n" +
				"\t\t [/anonpass1:<password>] \n" +
				"\t\t [/anonpass2:<password>] \n" +
				"\t\t /period:<type><number><unit>] \n" +
				"\t\t [/markEventsAsDeleted] \n" +
				"\n" +
				"\t      /importFromFiles - Import data as part of the data centralization \n" +
				"\t\t\t process. The file to import from needs to be created \n" +
				"\t\t\t by the \"Export to file\" job. \n" +
				"\t\t /path:<path> \n" +
				"\t\t /password:<password> \n" +
				"\n" +
				"\t      /commitDeletedRecords - Physically delete events that are marked \n" +
				"\t\t\t as deleted. \n" +
				"\t\t [/dbPath:<dbPath>] \n" +
				"\t\t [/dbName:<dbName>] \n" +
				"\t\t [/password:<password>] \n" +
				"\t\t [/anonpass1:<password> \n" +
				"\t\t /anonpass2:<password>] \n" +
				"\t      /exportToSQL - Exports specified events to Sql Server \n" +
				"\t\t [/server:<serverName>] \n" +
				"\t\t [/database:<databaseName>] \n" +
				"\t\t [/dbauth:<SQL|WIN>] \n" +
				"\t\t [/username:<username>] \n" +
				"\t\t [/password:<password>] \n" +
				"\t\t [/table:<table>] \n" +
				"\t\t [/period:<type><number><unit>] \n" +
				"\t\t [/descriptions] \n" +
				"\t\t [/sourceEncPass:<sourceEncPass>] \n" +
				"\t\t [/anonpass1:<password>] \n" +
				"\t\t [/anonpass2:<password>] \n");
		}

		/// <summary>
		/// Appends to the list it is given and returns that same list. A period line is added
		/// first, then either the decoded XML filter or the console options. If the XML filter is
		/// combined with any console option, only a message is printed and the list comes back with
		/// just the period line. An invalid log_format, importance or occurred value ends the whole
		/// process with exit code 0.
		/// </summary>
		public static List<FilterLine> GetFilter(List<FilterLine> filterLines, Params p)
		{
			string filter_value = "";
			string filter = string.Empty;
			int isValid = 1;
			DisplayProgressInfo(6, 0, 5, "Start copy data procedure!", "");
			// A null from GetDatePattern means the period text could not be parsed (the error is
			// logged there), so nothing is added.
			if (p.HasParameter("period") && !string.IsNullOrEmpty(p.FetchParamValue("period")))
			{
				FilterLine f = GetDatePattern(p.FetchParamValue("period").Trim());
				if (f != null)
				{
					filterLines.Add(f);
				}
			}
			if (p.HasParameter("filter") && (p.HasParameter("log_format") || p.HasParameter("machine") || p.HasParameter("importance") || p.HasParameter("occurred")))
			{
				Console.WriteLine("Can't have both filter types (xml and console) at the same time!");
				return filterLines;
			}

			if (p.HasParameter("filter"))
			{
				// The filter value arrives encoded; DecodeParam turns it into XML text, which is
				// deserialized into FilterLine objects and appended after any period line.
				filter = p.DecodeParam(p.FetchParamValue("filter"));
				filterLines.AddRange(Utils.ObjectFromXMLStr<List<FilterLine>>(filter));
			}
			else
			{
				if (p.HasParameter("log_format"))
				{
					filter_value = p.FetchParamValue("log_format");
					// Only exact title-case or all-lowercase spellings pass, for example "Text
					// logs" or "text logs" but not "TEXT LOGS".
					if (filter_value != "Windows" && filter_value != "Sql audit" && filter_value != "Oracle audit" && filter_value != "Text logs" && filter_value != "Syslog messages" && filter_value != "Snmp traps" && filter_value != "Monitoring" && filter_value != "windows" && filter_value != "sql audit" && filter_value != "oracle audit" && filter_value != "text logs" && filter_value != "syslog messages" && filter_value != "snmp traps" && filter_value != "monitoring")
					{
						Console.WriteLine("\tInvalid filter value for log_format!. \n\t\t Must choose: \"windows\" \"sql audit\" \"oracle audit\" \"text logs\" \"syslog messages\" \"snmp traps\" \"monitoring\".");
						isValid = 0;
						// Environment.Exit ends the process here, so the isValid test below is
						// only ever reached with an accepted value.
						Environment.Exit(0);
					}
					if (isValid == 1)
					{
						filterLines.Add(LogFormatFilter(filter_value));
					}

				}
				// Reset before the next key so each option is judged on its own value.
				isValid = 1;
				if (p.HasParameter("machine"))
				{
					filter_value = p.FetchParamValue("machine");
					// The machine name is not checked against any list; the raw text becomes the
					// filter value.
					filterLines.Add(MachineFilter(filter_value));

				}
				if (p.HasParameter("importance"))
				{
					filter_value = p.FetchParamValue("importance");
					if (filter_value != "Unclassified" && filter_value != "Low" && filter_value != "Medium" && filter_value != "High" && filter_value != "Critical" && filter_value != "Noise" && filter_value != "unclassified" && filter_value != "low" && filter_value != "medium" && filter_value != "high" && filter_value != "critical" && filter_value != "noise")
					{
						Console.WriteLine("\tInvalid filter value for importance!. \n\t\t Must choose: \"Unclassified\" \"Low\" \"Medium\" \"High\" \"Critical\" \"Noise\".");
						Environment.Exit(0);
						isValid = 0;
					}
					if (isValid == 1)
					{
						filterLines.Add(ImportanceFilter(filter_value));
					}
				}
				isValid = 1;
				if (p.HasParameter("occurred"))
				{
					filter_value = p.FetchParamValue("occurred");
					if (filter_value != "Today" && filter_value != "Yesterday" && filter_value != "Last 7 days" && filter_value != "Last 30 days" && filter_value != "This month" && filter_value != "Last month" && filter_value != "today" && filter_value != "yesterday" && filter_value != "last 7 days" && filter_value != "last 30 days" && filter_value != "this month" && filter_value != "last month")
					{
						Console.WriteLine("\tInvalid filter value for occurred!. \n\t\t Must choose: \"Today\" \"Yesterday\" \"Last 7 days\" \"Last 30 days\" \"This month\" \"Last month\".");
						Environment.Exit(0);
						isValid = 0;
					}
					if (isValid == 1)
					{
						filterLines.Add(OccurredFilter(filter_value));
					}
				}
			}
			return filterLines;
		}

		/// <summary>
		/// Builds a single bracketed line joined with AND that tests "log format" for equality.
		/// Only the first word of the value is compared: "Sql audit" becomes "Sql" and "text logs"
		/// becomes "text". Unlike the machine filter, DisplayValue stays empty.
		/// </summary>
		public static FilterLine LogFormatFilter(string filter_value)
		{
			FilterLine firstLine = new FilterLine();
			firstLine.OpenedBracketsCount = 1;
			firstLine.ClosedBracketsCount = 1;

			firstLine.NegateResult = false;
			firstLine.LineLinkOperator = LineLinkOperator.AND;
			firstLine.DisplayValue = "";


			firstLine.FieldName = "log format";
			firstLine.DisplayName = "";
			firstLine.SubFieldName = "";
			firstLine.SubFieldType = SubFieldType.NULL;
			firstLine.FieldOperator = FieldOperator.EQ;
			firstLine.FieldType = FieldType.TYPE_STRING;
			firstLine.IntervalValue = TimeInterval.NEUTRAL;
			firstLine.ListValue = null;
			firstLine.StringValue = filter_value.Split(' ')[0];
			// What is returned is the FilterLine produced by the constructor that takes the line
			// built above.
			firstLine = new FilterLine(firstLine);
			return firstLine;
		}
		/// <summary>
		/// Equality test on "monitored machine" that uses the raw value both as the compared value
		/// and as the display value.
		/// </summary>
		public static FilterLine MachineFilter(string filter_value)
		{
			FilterLine firstLine = new FilterLine();
			firstLine.OpenedBracketsCount = 1;
			firstLine.ClosedBracketsCount = 1;

			firstLine.NegateResult = false;
			firstLine.LineLinkOperator = LineLinkOperator.AND;
			firstLine.DisplayValue = filter_value;


			firstLine.FieldName = "monitored machine";
			firstLine.DisplayName = "";
			firstLine.SubFieldName = "";
			firstLine.SubFieldType = SubFieldType.NULL;
			firstLine.FieldOperator = FieldOperator.EQ;
			firstLine.FieldType = FieldType.TYPE_STRING;
			firstLine.IntervalValue = TimeInterval.NEUTRAL;
			firstLine.ListValue = null;
			firstLine.StringValue = filter_value;
			firstLine = new FilterLine(firstLine);
			return firstLine;
		}

		/// <summary>
		/// Numeric equality test on "importance". The accepted names map to codes 0 to 5 in the
		/// order Unclassified, Low, Medium, High, Critical, Noise.
		/// </summary>
		public static FilterLine ImportanceFilter(string filter_value)
		{
			FilterLine firstLine = new FilterLine();
			firstLine.OpenedBracketsCount = 1;
			firstLine.ClosedBracketsCount = 1;

			firstLine.NegateResult = false;
			firstLine.LineLinkOperator = LineLinkOperator.AND;
			firstLine.DisplayValue = filter_value;
			firstLine.FieldName = "importance";
			firstLine.DisplayName = "";
			firstLine.SubFieldName = "";
			firstLine.SubFieldType = SubFieldType.NULL;
			firstLine.FieldOperator = FieldOperator.EQ;
			firstLine.FieldType = FieldType.TYPE_NUMBER;
			firstLine.IntervalValue = TimeInterval.NEUTRAL;
			firstLine.ListValue = null;
			// Only the first letter is uppercased, so "low" becomes "Low" and matches. Text such
			// as "LOW" stays "LOW", matches no case and leaves StringValue unset. An empty string
			// throws at index 0.
			switch (char.ToUpper(filter_value[0]) + filter_value.Substring(1))
			{
				case "Unclassified":
					firstLine.StringValue = "0";
					break;
				case "Low":
					firstLine.StringValue = "1";
					break;
				case "Medium":
					firstLine.StringValue = "2";
					break;
				case "High":
					firstLine.StringValue = "3";
					break;
				case "Critical":
					firstLine.StringValue = "4";
					break;
				case "Noise":
					firstLine.StringValue = "5";
					break;
			}
			firstLine = new FilterLine(firstLine);
			return firstLine;
		}
		/// <summary>
		/// Builds a "date" line with operator LINT and a named TimeInterval; both title-case and
		/// lowercase spellings map to the same interval. The value and display value are the
		/// current local time.
		/// </summary>
		public static FilterLine OccurredFilter(string filter_value)
		{
			FilterLine firstLine = new FilterLine();
			firstLine.OpenedBracketsCount = 1;
			firstLine.ClosedBracketsCount = 1;
			firstLine.NegateResult = false;
			firstLine.LineLinkOperator = LineLinkOperator.AND;
			firstLine.FieldName = "date";
			firstLine.DisplayName = "";
			firstLine.SubFieldName = "";
			firstLine.SubFieldType = SubFieldType.NULL;
			firstLine.FieldOperator = FieldOperator.LINT;
			firstLine.FieldType = FieldType.TYPE_TIME;
			// A value that matches no case leaves IntervalValue at its default.
			switch (filter_value)
			{
				case "Today":
					firstLine.IntervalValue = TimeInterval.TODAY;
					break;
				case "Yesterday":
					firstLine.IntervalValue = TimeInterval.YESTERDAY;
					break;
				case "Last 7 days":
					firstLine.IntervalValue = TimeInterval.LAST_SEVEN_DAYS;
					break;
				case "Last 30 days":
					firstLine.IntervalValue = TimeInterval.LAST_30_DAYS;
					break;
				case "This month":
					firstLine.IntervalValue = TimeInterval.THIS_MONTH;
					break;
				case "Last month":
					firstLine.IntervalValue = TimeInterval.LAST_MONTH;
					break;
				case "today":
					firstLine.IntervalValue = TimeInterval.TODAY;
					break;
				case "yesterday":
					firstLine.IntervalValue = TimeInterval.YESTERDAY;
					break;
				case "last 7 days":
					firstLine.IntervalValue = TimeInterval.LAST_SEVEN_DAYS;
					break;
				case "last 30 days":
					firstLine.IntervalValue = TimeInterval.LAST_30_DAYS;
					break;
				case "this month":
					firstLine.IntervalValue = TimeInterval.THIS_MONTH;
					break;
				case "last month":
					firstLine.IntervalValue = TimeInterval.LAST_MONTH;
					break;
			}
			firstLine.ListValue = null;
			// The quoted separators force '/' and ':' no matter what separators the current
			// culture uses, giving a fixed yyyy/MM/dd HH:mm:ss layout.
			firstLine.StringValue = DateTime.Now.ToString("yyyy'/'MM'/'dd' 'HH':'mm':'ss");
			firstLine.DisplayValue = DateTime.Now.ToString("yyyy'/'MM'/'dd' 'HH':'mm':'ss");
			firstLine = new FilterLine(firstLine);
			return firstLine;
		}

		/// <summary>
		/// Arguments are the total task count, the number of finished tasks and a 0 to 100
		/// percentage, followed by the main and secondary status texts. The shared progressInfo is
		/// published to ProgressUtils before DisplayProgress runs.
		/// </summary>
		public static void DisplayProgressInfo(int totalTasks, int finishedTasks, int progressValue, string operation, string secondaryOperation)
		{
			progressInfo.TotalTasks = totalTasks;
			progressInfo.FinishedTasks = finishedTasks;
			progressInfo.ProgressValue = progressValue;
			progressInfo.Operation = operation;
			progressInfo.SecondaryOperation = secondaryOperation;
			ProgressUtils.ProgressInfo = progressInfo;
			ProgressUtils.DisplayProgress();
		}

		static void Main(string[] args)
		{
			bool res = false;
			// Default status used when no job id is given or no status has been stored for the id.
			JobStatus status = new JobStatus() { LastRun = DateTime.Now };
			Params p = new Params(args);

			bool hasJobId = false;
			Guid jobId = Guid.Empty;

			// The named file is looked up relative to the operational data folder, and its decoded
			// text replaces the command line. A missing, empty or undecodable file is only logged
			// as a warning, and the original parameters stay in force.
			if (p.HasParameter("pathToEncodedFile"))
			{

#region decode file
				
				string decodedParameters = string.Empty;
				string fileData = string.Empty;

				string filePath = p.FetchParamValue("pathToEncodedFile");
				filePath = Path.Combine(Config.DataFolder_Operational, filePath);

				if (File.Exists(filePath))
				{
					using (StreamReader sr = new StreamReader(filePath))
					{
						fileData = sr.ReadToEnd();
						sr.Close();
					}

					if (string.IsNullOrEmpty(fileData) == false)
					{
						decodedParameters = p.DecodeParam(fileData);

						if (!string.IsNullOrEmpty(decodedParameters))
						{
							// Each '\n'-separated line becomes one argument; any '\r' stays at the
							// end of its line. Reassigning args matters because ProgressUtils.Init
							// and the empty-argument check below both use it.
							args = decodedParameters.Split('\n');
							p = new Params(args);
						}
						else
						{
							GFILog.LogWarning("Cannot decode file: {0}", new object[] { filePath });
						}
					}
					else
					{
						GFILog.LogWarning("File: {0} is empty", new object[] { filePath });
					}
				}
				else
				{
					GFILog.LogWarning("Cannot find the file: {0}", new object[] { filePath });
				}
#endregion decode file
			}


			if (p.HasParameter("jobId"))
			{
				// A jobId that is not a valid GUID turns off status tracking entirely instead of
				// failing.
				hasJobId = Guid.TryParse(p.FetchParamValue("jobId"), out jobId);
				if (hasJobId)
				{
					// Fields that are not overwritten below keep the values from the stored
					// record.
					if (MaintenanceSettingsMgr.HasStatus(jobId))
						status = MaintenanceSettingsMgr.LoadJobStatus(jobId);
					// LastRunSucceded starts as true; later only the exportToSql failures, the
					// catch block and the finally block set it to false.
					status.PID = Process.GetCurrentProcess().Id;
					status.LastRunSucceded = true;
				}
			}

			try
			{
				if (hasJobId)
				{
					// IsRuning is saved as true before any work, and the finally block uses it to
					// spot runs that returned early.
					status.IsRuning = true;
					MaintenanceSettingsMgr.SaveJobStatus(jobId, status);
				}

				ProgressUtils.Init(args);

				// After decoding from a file this cannot be empty, because Split always yields at
				// least one element.
				if (args.Length == 0)
				{
					IncorrectCall();
					return;
				}

				// These locals are shared by all the operation blocks below, so a block that
				// appends to filterLines starts from whatever earlier blocks left there.
				string dbPath = string.Empty;
				string destEncPass = string.Empty;
				string filter = string.Empty;
				string anonPass1 = string.Empty;
				string anonPass2 = string.Empty;
				bool anonymizeData = false;
				List<FilterLine> filterLines = new List<FilterLine>();
				
				// Runs before, and independently of, the other switches, and only when DLibAPI
				// reports that rotation is due. The processing service is stopped, and the UI
				// process is killed, before RotateMainDBase. The service is always restarted
				// afterwards; the UI restarts only if it was running and the run is not scheduled.
				if (p.HasSimpleParam("rotateMainDatabase") && DLibAPI.ShouldRotateMainDBase())
				{
					bool isUiRuning = ProcessUtils.IsProcessRuning("esmui");
					ProcessUtils.KillService("esmproc");
					ProcessUtils.KillProcess("esmui");

					DLibAPI.RotateMainDBase();

					ProcessUtils.StartService(ProcessUtils.PROC_TO_SERVICE_MAP["esmproc"]);
					if (isUiRuning && !p.HasSimpleParam("scheduled"))
					{
						ProcessUtils.StartProcess("esmui", "", false);
					}
				}

				#region commitDeletedRecords
				// Removes marked events by copying the database into a temporary one beside it.
				// The services and UI are then stopped, the two are synced, the original is
				// deleted and the copy is renamed to the original name.
				if (p.HasSimpleParam("commitDeletedRecords"))
				{
					DisplayProgressInfo(6, 0, 5, "Start commit deletion!", "");
					Console.WriteLine("Starting commit deleted records operation.");
					GFILog.LogInfo("Starting commit deleted records operation.");
					// The configured main storage is used only when neither dbPath nor dbName is
					// given. Supplying just one of them fills the other from the main storage
					// settings, but the database is then opened as a non-main one with the
					// password parameter.
					bool isMain = !p.HasParameter("dbPath") && !p.HasParameter("dbName");

					string dbPathTemp = p.HasParameter("dbPath") ? p.FetchParamValue("dbPath") : DbConnections.DbConnsMgr.MainFileStorage.Path;
					string dbNameMain = p.HasParameter("dbName") ? p.FetchParamValue("dbName") : DbConnections.DbConnsMgr.MainFileStorage.DbName;
					// The temporary name is the main name followed by the absolute value of its
					// hash code in parentheses, for example "events(12345)". If the hash equals
					// int.MinValue, Math.Abs throws an OverflowException.
					string dbNameTemp = dbNameMain + "(" + Math.Abs(dbNameMain.GetHashCode()) + ")";
					bool isUiRuning = ProcessUtils.IsProcessRuning("esmui");
					if (isUiRuning)
					{
						GFILog.LogInfo("UI Is running");
					}

					string passToDb = string.Empty;

					if (p.HasParameter("password"))
					{
						passToDb = p.FetchParamValue("password");
					}

					DLib.v2.DTable eventsTable = null;
					if (isMain)
					{
						eventsTable = DLibAPI.GetMainDBaseTable("events");
					}
					else
					{
						DLib.v2.DBase db = null;
						DLibMUtils.OpenDLibv2(dbPathTemp, dbNameMain, passToDb, out db, false);
						eventsTable = db.GetTable("events");
					}

					
					// When deletion is not enabled on the events table, the else branch only
					// reports that nothing is marked as deleted.
					if (eventsTable.IsDeletionEnabled())
					{
						DisplayProgressInfo(6, 1, 10, "Perform recovery!", "");
						// This is the state left when the final step below has deleted the main
						// database but not yet renamed the temporary one. Finishing the rename is
						// all that remains to do.
						if (DLibAPI.ExistsDBase(dbPathTemp, dbNameTemp) && !DLibAPI.ExistsDBase(dbPathTemp, dbNameMain))
						{
							// Unusual situation, we need to just rename the local database and leave.
							Console.WriteLine("Only temporary database exists, stopping services and renaming");
							GFILog.LogWarning("Only temporary database exists, stopping services and renaming");
							ProcessUtils.StopAllServices();
							ProcessUtils.KillProcess("esmui");
							DLibAPI.CloseDBase(dbPathTemp, dbNameTemp);
							DLibAPI.RenameDBase(dbPathTemp, dbNameTemp, dbNameMain);
							ProcessUtils.StartAllServices();
							if (isUiRuning && !p.HasSimpleParam("scheduled"))
							{
								GFILog.LogInfo("Attempting to start UI.");
								ProcessUtils.StartProcess("esmui", "", false);
							}

							res = true;
							Console.WriteLine("Operation completed.");
							GFILog.LogInfo("Operation completed.");
						}
						else
						{
							// A temporary database left by an earlier run is reused: the initial
							// copy is skipped and only SyncDbs runs against it.
							bool tempExist = DLibAPI.ExistsDBase(dbPathTemp, dbNameTemp);

							// The arguments are built as if /copyData had been typed, with source
							// and destination in the same folder, so the importer's own parsing
							// and checks apply.
							List<string> copyDataArgs = new List<string>
							{
								"/copyData",
								string.Format("/destinationPath:{0}", dbPathTemp),
								string.Format("/destinationName:{0}", dbNameTemp),
								string.Format("/sourcePath:{0}", dbPathTemp),
								string.Format("/sourceName:{0}", dbNameMain)
							};

							// For the main storage, the anonymization passwords and encryption
							// password come from the configured settings. For any other database
							// they come from this call's parameters, and the same encryption
							// password is used for both sides.
							if (isMain)
							{
								if (EncryptionSettings.AnonymizeData)
								{
									copyDataArgs.Add(string.Format("/anonpass1:{0}", EncryptionSettings.Password1));
									copyDataArgs.Add(string.Format("/anonpass2:{0}", EncryptionSettings.Password2));
								}

								if (DbConnections.DbConnsMgr.MainFileStorage.EncryptDb)
								{
									copyDataArgs.Add(string.Format("/destinationEncPass:{0}", DbConnections.DbConnsMgr.MainFileStorage.EncryptionPassword));
									copyDataArgs.Add(string.Format("/sourceEncPass:{0}", DbConnections.DbConnsMgr.MainFileStorage.EncryptionPassword));
								}
							}
							else
							{
								if (p.HasParameter("anonpass1"))
								{
									copyDataArgs.Add(string.Format("/anonpass1:{0}", p.FetchParamValue("anonpass1")));
								}

								if (p.HasParameter("anonpass2"))
								{
									copyDataArgs.Add(string.Format("/anonpass2:{0}", p.FetchParamValue("anonpass2")));
								}

								if (p.HasParameter("password"))
								{
									copyDataArgs.Add(string.Format("/destinationEncPass:{0}", p.FetchParamValue("password")));
									copyDataArgs.Add(string.Format("/sourceEncPass:{0}", p.FetchParamValue("password")));
								}
							}

							Params copyDataParams = new Params(copyDataArgs.ToArray());
							DLibv2ToDLibv2Importer importer = new DLibv2ToDLibv2Importer(copyDataParams);
							if (importer.SemanticOK)
							{
								if (tempExist)
								{
									Console.WriteLine("Skipping initial copy.");
									GFILog.LogInfo("Skipping initial copy.");
								}
								else
								{
									Console.WriteLine("Performing initial copy.");
									GFILog.LogInfo("Performing initial copy.");
									// Perform initial copy with minimal lock in EM.
									importer.Import(new List<FilterLine>());
								}

								Console.WriteLine("Stopping services and ui.");
								GFILog.LogInfo("Stopping services and ui.");
								DisplayProgressInfo(6, 2, 20, "Stop service and UI!", "");
								// Everything is stopped only after the potentially long initial
								// copy, so the services are down just for the sync and the switch.
								ProcessUtils.StopAllServices();
								ProcessUtils.KillProcess("esmui");

								Console.WriteLine("Performing final sync.");
								GFILog.LogInfo("Performing final sync.");
								DisplayProgressInfo(6, 3, 30, "Move records to other database!", "Check if main database has other records that need moving!");
								// Perform sync after service and ui are stopped, thus avoiding synchronization problems.
								importer.SyncDbs();
								Console.WriteLine("Switching databases.");
								GFILog.LogInfo("Switching databases.");
								DisplayProgressInfo(6, 4, 40, "Delete main database!", "Delete main database and rename the temp database!");
								// Both databases are closed before the delete and the rename. If
								// the process stops between DeleteDBase and RenameDBase, the
								// recovery branch above completes the rename on the next run.
								DLibAPI.CloseDBase(dbPathTemp, dbNameMain);
								DLibAPI.CloseDBase(dbPathTemp, dbNameTemp);
								DLibAPI.DeleteDBase(dbPathTemp, dbNameMain);
								DLibAPI.RenameDBase(dbPathTemp, dbNameTemp, dbNameMain);
								Console.WriteLine("Starting services.");
								GFILog.LogInfo("Starting services.");
								
								DisplayProgressInfo(6, 5, 90, "Start EventsManager Console!", "");
								
								ProcessUtils.StartAllServices();
								if (isUiRuning && !p.HasSimpleParam("scheduled"))
								{
									GFILog.LogInfo("Attempting to start UI");
									ProcessUtils.StartProcess("esmui", "", false);
								}
								DisplayProgressInfo(6, 6, 100, "Commit deletion finished!", "");
								Console.WriteLine("Commit deletion finished!");

								GFILog.LogInfo("Commit deletion finished!");
								res = true;
							}
							else
							{
								Console.WriteLine("Invalid parameters, aborting operation.");
								GFILog.LogError("Invalid parameters, aborting operation.");
								// The outer catch logs this and records the failure in the job
								// status.
								throw new Exception("Invalid parameters, aborting operation.");
							}
						}

						if (res == false)
							throw new Exception("Commit deletion failed!");

					}
					else
					{
						DisplayProgressInfo(1, 1, 100, "Commit deletion stopped!", "There are no events to delete.");
						Console.WriteLine("Database at \" {0} \" with name \" {1} \" has no events marked as deleted!", dbPathTemp, dbNameMain);
					}
				}
				#endregion // commitDeletedRecords

				#region importFromDlib
				// The Processor is built with the current filterLines, but the lines actually used
				// are the ones passed to ImportFromDlib, which a filter parameter replaces.
				// Without both path and name, the parameterless ImportFromDlib runs.
				if (p.HasSimpleParam("importFromDlib"))
				{
					DisplayProgressInfo(9, 0, 5, "Import from DLib...", "");
					Processor proc = new Processor(filterLines);
					string name = null;

					if (p.HasSimpleParam("path"))
						dbPath = p.FetchParamValue("path");
					if (p.HasSimpleParam("name"))
						name = p.FetchParamValue("name");

					// Anonymization is turned on when either password is non-empty.
					if (p.HasParameter("anonpass1"))
					{
						anonPass1 = p.FetchParamValue("anonpass1");
						if (!string.IsNullOrEmpty(anonPass1))
							anonymizeData = true;
					}
					if (p.HasParameter("anonpass2"))
					{
						anonPass2 = p.FetchParamValue("anonpass2");
						if (!string.IsNullOrEmpty(anonPass2))
							anonymizeData = true;
					}
					if (p.HasParameter("filter"))
					{
						filter = p.DecodeParam(p.FetchParamValue("filter"));
						filterLines = Utils.ObjectFromXMLStr<List<FilterLine>>(filter);
					}
					if (!string.IsNullOrEmpty(dbPath) && !string.IsNullOrEmpty(name))
					{
						// A missing directory only prints a message; no exception is thrown, so a
						// job is not marked failed by this.
						if (Directory.Exists(dbPath))
						{
							proc.ImportFromDlib(anonymizeData, anonPass1, anonPass2, dbPath, name, filterLines);
						}
						else
						{
							Console.WriteLine("\n Invalid directory.");
						}
					}
					else
					{
						proc.ImportFromDlib();
					}
					DisplayProgressInfo(9, 9, 100, "Connection closed!", "");
				}
				#endregion importFromDlib

				#region copyData
				// The period line and any decoded XML filter are appended to the shared
				// filterLines. The importer reads its own options from the full parameter set.
				if (p.HasSimpleParam("copyData"))
				{
					DisplayProgressInfo(6, 0, 5, "Start copy data procedure!", "");
					if (p.HasParameter("period") && !string.IsNullOrEmpty(p.FetchParamValue("period")))
					{
						FilterLine f = GetDatePattern(p.FetchParamValue("period").Trim());
						if (f != null)
						{
							filterLines.Add(f);
						}
					}

					if (p.HasParameter("filter"))
					{
						filter = p.DecodeParam(p.FetchParamValue("filter"));
						filterLines.AddRange(Utils.ObjectFromXMLStr<List<FilterLine>>(filter));
					}
					DisplayProgressInfo(6, 0, 5, "Start copy data procedure!", "Verify syntax");

					DLibv2ToDLibv2Importer importer = new DLibv2ToDLibv2Importer(p);
					if (importer.SyntaxOK)
					{
						if (importer.SemanticOK)
						{
							importer.Import(filterLines);
							res = true;
							Console.WriteLine("Import done.");
						}
					}
					else
					{
						IncorrectCall();
					}

					// Failure reasons are tested in the order syntax, connection, anonymization
					// password, and the first one found is thrown.
					if (!res)
					{
						if (!importer.SyntaxOK)
						{
							throw new Exception("Wrong syntax!");
						}
						else if (!importer.ConnectionsOK)
						{
							throw new Exception("Cannot establish connection to database!");
						}
						else if (!importer.AnonPassOK)
						{
							throw new Exception("Incorrect anonymization password!");
						}
					}
				}
				#endregion copyData

				#region importFromSql
				// Connection values start from the configured main SQL database and are then
				// overridden by the server, database and dbauth options. The special names
				// "(maindb)" and "(backupdb)" replace all five values with a configured
				// connection, which discards any server or credentials given on the command line.
				if (p.HasSimpleParam("importFromSql"))
				{
					string logTypeStr = string.Empty;
					string dbAuth = string.Empty;
					List<string> logTypeList = new List<string>();

					string serverName = DbConnections.DbConnsMgr.MainDatabaseConnection.Server;
					string databaseName = DbConnections.DbConnsMgr.MainDatabaseConnection.DbName;
					
					bool DbUseWinAuth = DbConnections.DbConnsMgr.MainDatabaseConnection.UseWinAuth;
					string DbUser = DbConnections.DbConnsMgr.MainDatabaseConnection.UserName;
					string DbPassword = DbConnections.DbConnsMgr.MainDatabaseConnection.Password;

					if (p.HasParameter("server"))
					{
						serverName = p.FetchParamValue("server");

					}
					if (p.HasParameter("database"))
					{
						databaseName = p.FetchParamValue("database");
					}
					if (p.HasParameter("dbauth"))
					{
						dbAuth = p.FetchParamValue("dbauth");
					}

					// dbauth is compared without case. An empty or unrecognized dbauth keeps the
					// configured authentication mode.
					if (string.Compare(dbAuth, "win", true) == 0)
					{
						DbUseWinAuth = true;
					}
					else if (string.Compare(dbAuth, "sql", true) == 0)
					{
						DbUseWinAuth = false;

						if (p.HasParameter("username") && p.HasParameter("password"))
						{
							DbUser = p.FetchParamValue("username");
							DbPassword = p.FetchParamValue("password");
						}
						else
						{
							// The usage text is printed and the import continues with the
							// configured user name and password.
							IncorrectCall();
						}
					}

					if (p.HasParameter("logTypes"))
					{
						logTypeStr = p.FetchParamValue("logTypes");
						if (!string.IsNullOrEmpty(logTypeStr))
						{
							// Entries are lowercased but not trimmed, so "a, b" yields "a" and "
							// b".
							string[] logTypes = logTypeStr.Split(',');

							foreach (string type in logTypes)
							{
								logTypeList.Add(type.ToLowerInvariant());
							}
						}
						else
						{
							// An empty or missing logTypes option selects all twelve types.
							logTypeList = PopulateLogTypeList();
						}
					}
					else
					{
						logTypeList = PopulateLogTypeList();
					}

					if (p.HasParameter("anonpass1"))
					{
						anonPass1 = p.FetchParamValue("anonpass1");

						if (!string.IsNullOrEmpty(anonPass1))
							anonymizeData = true;
					}
					if (p.HasParameter("anonpass2"))
					{
						anonPass2 = p.FetchParamValue("anonpass2");

						if (!string.IsNullOrEmpty(anonPass2))
							anonymizeData = true;
					}

					if (p.HasParameter("filter"))
					{
						filter = p.DecodeParam(p.FetchParamValue("filter"));
						filterLines = Utils.ObjectFromXMLStr<List<FilterLine>>(filter);
					}

					if (databaseName.Equals("(maindb)"))
					{
						serverName = DbConnections.DbConnsMgr.MainDatabaseConnection.Server;
						databaseName = DbConnections.DbConnsMgr.MainDatabaseConnection.DbName;
						DbUseWinAuth = DbConnections.DbConnsMgr.MainDatabaseConnection.UseWinAuth;
						DbUser = DbConnections.DbConnsMgr.MainDatabaseConnection.UserName;
						DbPassword = DbConnections.DbConnsMgr.MainDatabaseConnection.Password;
					}
					else if (databaseName.Equals("(backupdb)"))
					{
						serverName = DbConnections.DbConnsMgr.BackupDatabaseConnection.Server;
						databaseName = DbConnections.DbConnsMgr.BackupDatabaseConnection.DbName;
						DbUseWinAuth = DbConnections.DbConnsMgr.BackupDatabaseConnection.UseWinAuth;
						DbUser = DbConnections.DbConnsMgr.BackupDatabaseConnection.UserName;
						DbPassword = DbConnections.DbConnsMgr.BackupDatabaseConnection.Password;
					}

					DisplayProgressInfo(15, 0, 5, "Connecting to SQL...", "Establishing SQL connection");
					Console.WriteLine("Connecting to SQL server: {0}", serverName);

					SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();
					// The null coalescing matters because SqlConnectionStringBuilder property
					// setters reject null. When IntegratedSecurity is true, the SQL client ignores
					// the user and password.
					connBuilder.DataSource = serverName ?? string.Empty;
					connBuilder.InitialCatalog = databaseName ?? string.Empty;
					connBuilder.IntegratedSecurity = DbUseWinAuth;
					connBuilder.UserID = DbUser ?? string.Empty;
					connBuilder.Password = DbPassword ?? string.Empty;
					// The connection is only constructed here, not opened, and is handed to the
					// Processor along with the filter lines.
					SqlConnection dbConn = new SqlConnection(connBuilder.ConnectionString);

					Processor proc = new Processor(dbConn, filterLines);
					proc.ImportFromSql(anonymizeData, anonPass1, anonPass2, logTypeList, filterLines);

					DisplayProgressInfo(15, 15, 100, "Connection closed!", "");
				}
				#endregion

				#region importFromLegacyFile
				if (p.HasSimpleParam("importFromLegacyFile"))
				{
					selmcrmi.ResStrings strings = new ResStrings();
					strings.SetModule("maintenance");

					string logTypeStr = string.Empty;
					List<string> logTypeList = new List<string>();

					// All options for the legacy import are carried on this job object; the path
					// is required, and without it the block prints usage and returns.
					ImportExportSettings.ImpExpJob job = new ImportExportSettings.ImpExpJob();

					job.JobType = ImportExportSettings.JobType.Import;

					if (p.HasParameter("path"))
					{
						job.SourceLocation.LocationName = p.FetchParamValue("path");
					}
					else
					{
						IncorrectCall();
						return;
					}

					if (p.HasParameter("password"))
					{
						job.Password = p.FetchParamValue("password");
					}
					if (p.HasParameter("anonpass1"))
					{
						job.Password1 = p.FetchParamValue("anonpass1");

						// Decryption of anonymized data is requested when either anonymization
						// password is non-empty.
						if (!string.IsNullOrEmpty(job.Password1))
							job.DecryptAnonymizedData = true;
					}
					if (p.HasParameter("anonpass2"))
					{
						job.Password2 = p.FetchParamValue("anonpass2");

						if (!string.IsNullOrEmpty(job.Password2))
							job.DecryptAnonymizedData = true;
					}
					if (p.HasParameter("logTypes"))
					{
						logTypeStr = p.FetchParamValue("logTypes");
						if (!string.IsNullOrEmpty(logTypeStr))
						{
							string[] logTypes = logTypeStr.Split(',');

							foreach (string type in logTypes)
							{
								logTypeList.Add(type.ToLowerInvariant());
							}
						}
						else
						{
							logTypeList = PopulateLogTypeList();
						}
					}
					else
					{
						logTypeList = PopulateLogTypeList();
					}

					if (p.HasParameter("filter"))
					{
						filter = p.DecodeParam(p.FetchParamValue("filter"));
						filterLines = Utils.ObjectFromXMLStr<List<FilterLine>>(filter);
					}

					Processor proc = new Processor(filterLines);
					proc.ImportFromLegacyFiles(job, logTypeList, filterLines);

				}
				#endregion importFromLegacyFile

				#region exportToFile
				// Exports the main file storage to a new .dat file in the given folder. It first
				// checks the folder, the source password and the anonymization passwords; each
				// failed check prints a message and returns without an exception.
				if (p.HasSimpleParam("exportToFile"))
				{
					string path = string.Empty;
					string fileName = string.Empty;
					bool anon = false;
					string sourceEncPass = string.Empty;
					bool sourceEncrypted = false;

					if (p.HasSimpleParam("path"))
					{
						path = p.FetchParamValue("path");

						DateTime now = DateTime.Now;
						// Components are not zero-padded: month 1, day 3 at 9:05:07 gives the year
						// followed by "13957.dat".
						fileName = now.Year + "" + now.Month + "" + now.Day + "" + now.Hour + "" + now.Minute + "" + now.Second + ".dat";

						if (path.Trim().EndsWith("\\"))
						{
							path += fileName;
						}
						else
						{
							path = Path.Combine(path, fileName);
						}

						// Returning inside try leaves IsRuning true, so with a job id the finally
						// block records this run as failed.
						if (!Directory.Exists(Path.GetDirectoryName(path)))
						{
							Console.WriteLine("This specific path {0} does not exist!", path);
							return;
						}

						if (File.Exists(path))
						{
							Console.WriteLine("File {0} exist change the name of the file!", fileName);
							return;
						}
					}
					else
					{
						IncorrectCall();
						return;
					}

					string mainName = DbConnections.DbConnsMgr.GetDbName(DbConnections.DbConnsMgr.MainFileStorage.DbName);

					// An encrypted main storage needs sourceEncPass, and the password is verified
					// before any export starts.
					if (DLib.v2.DBUtils.IsDbEncrypted(DbConnections.DbConnsMgr.MainFileStorage.Path, mainName))
					{
						if (!p.HasParameter("sourceEncPass"))
						{
							Console.WriteLine("Database is encrypted. The decryption password was not provided!");
							return;
						}
						else
						{
							sourceEncPass = p.FetchParamValue("sourceEncPass");
						    if (!DLib.v2.DBUtils.IsPasswordOK(DbConnections.DbConnsMgr.MainFileStorage.Path, mainName, sourceEncPass))
						    {
							   Console.WriteLine("The decryption password is incorrect!");
							   return;
						    }
						    sourceEncrypted = true;
						}
					}

					if (p.HasParameter("destinationEncPass") || p.HasParameter("password"))
					{
						// If both are given, "password" wins over "destinationEncPass".
						destEncPass = p.FetchParamValue(p.HasParameter("password") ? "password" : "destinationEncPass");
					}

					// anonpass1 without anonpass2 returns silently without exporting.
					if (p.HasParameter("anonpass1"))
					{
						anonPass1 = p.FetchParamValue("anonpass1");

						if (p.HasParameter("anonpass2") == false)
							return;
						else
						{
							anonPass2 = p.FetchParamValue("anonpass2");
						}

						anon = true;
					}

					// When anonymization is configured, both passwords must equal the configured
					// ones. When it is not configured, supplied passwords are ignored. When it is
					// configured but no passwords are supplied, the export stops.
					if (anon)
					{
						if (EncryptionSettings.AnonymizeData)
						{
							if (anonPass1 != EncryptionSettings.Password1)
							{
								Console.WriteLine("Anonymization password is incorrect. No export will be performed.");
								GFILog.LogError("Anonymization password is incorrect. No export will be performed.");
								return;
							}

							if (anonPass2 != EncryptionSettings.Password2)
							{
								Console.WriteLine("Anonymization passwords are incorrect. No export will be performed.");
								GFILog.LogError("Anonymization passwords are incorrect. No export will be performed.");
								return;
							}
						}
						else
						{
							Console.WriteLine("Anonymization does not apply. Corresponding parameters will be ignored.");
							GFILog.LogInfo("Anonymization does not apply. Corresponding parameters will be ignored.");
							anon = false;
						}
					}
					else if (EncryptionSettings.AnonymizeData)
					{
						Console.WriteLine("No anonymization passwords were supplied, but anonymization applies.");
						GFILog.LogError("No anonymization passwords were supplied, but anonymization applies.");
						return;
					}

					if (p.HasParameter("period") && !string.IsNullOrEmpty(p.FetchParamValue("period")))
					{
						FilterLine f = GetDatePattern(p.FetchParamValue("period").Trim());
						if (f != null)
						{
							filterLines.Add(f);
						}
					}

					if (p.HasParameter("filter"))
					{
						filter = p.DecodeParam(p.FetchParamValue("filter"));
						filterLines.AddRange(Utils.ObjectFromXMLStr<List<FilterLine>>(filter));
					}

					Processor proc = new Processor(filterLines);
					// The markEventsAsDeleted switch is passed through as a flag to ExportToFile.
					proc.ExportToFile(path, sourceEncPass, destEncPass, sourceEncrypted, anon, filterLines, p.HasSimpleParam("markEventsAsDeleted"));
				}
				#endregion exportToFile

				#region exportToSQL
				// Reports four steps: initialize, query, copy and shutdown. A failing step shuts
				// the exporter down and sets LastRunSucceded to false without throwing, and each
				// later step runs only while IsInstanceValid holds. The status is then saved by
				// the normal completion code.
				if (p.HasSimpleParam("exportToSql"))
				{
					DisplayProgressInfo(4, 1, 1, "Initializing ...", string.Empty);
					System.Console.WriteLine("Initializing ...");
					GFILog.LogInfo("Creating exporter.");
					DLibv2ToSQLServerExporter exporter = new DLibv2ToSQLServerExporter(p);
					GFILog.LogInfo("Initializing exporter.");
					if (!exporter.Initialize())
					{
						DisplayProgressInfo(4, 4, 100, "Export failed!", string.Empty);
						System.Console.WriteLine("Operation failed, please see logs for details!");
						exporter.Shutdown();
						status.LastRunSucceded = false;
					}

					GFILog.LogInfo("Executing query.");
					if (exporter.IsInstanceValid)
					{
						DisplayProgressInfo(4, 2, 10, "Executing query ...", string.Empty);
						if (!exporter.ExecuteQuery())
						{
							DisplayProgressInfo(4, 4, 100, "Export failed!", string.Empty);
							System.Console.WriteLine("Operation failed, please see logs for details!");
							exporter.Shutdown();
							status.LastRunSucceded = false;
						}
					}

					GFILog.LogInfo("Copy data.");
					if (exporter.IsInstanceValid && exporter.RecordCount > 0)
					{
						string msg = string.Format("Copied {0} of {1} records ...", 0, exporter.RecordCount);
						DisplayProgressInfo(4, 3, 25, "Copying data ...", msg);
						System.Console.WriteLine(msg);
						// CopyData gets the same step numbers and the 25 to 95 percent range to
						// report its own progress.
						if (!exporter.CopyData(4, 3, 25, 95))
						{
							DisplayProgressInfo(4, 4, 100, "Export failed!", string.Empty);
							System.Console.WriteLine("Operation failed, please see logs for details!");
							exporter.Shutdown();
							status.LastRunSucceded = false;
						}
					}

					GFILog.LogInfo("Shutdown exporter.");
					if (exporter.IsInstanceValid)
					{
						exporter.Shutdown();
						DisplayProgressInfo(4, 4, 100, "Export finished!", string.Empty);
						System.Console.WriteLine("Operation completed successfully!");
					}
				}
				#endregion exportToSQL

				#region importFromFiles
				if (p.HasSimpleParam("importFromFiles"))
				{
					if (p.HasSimpleParam("path"))
					{
						dbPath = p.FetchParamValue("path");

						// The path names a file, so only its containing directory must exist.
						if (!Directory.Exists(Path.GetDirectoryName(dbPath)))
						{
							Console.WriteLine("This specific path {0} does not exist!", dbPath);
							return;
						}
					}
					else
					{
						IncorrectCall();
						return;
					}

					if (p.HasParameter("password"))
					{
						// The "password" option is stored in destEncPass and passed on to
						// ImportFromFile.
						destEncPass = p.FetchParamValue("password");
					}

					if (p.HasParameter("filter"))
					{
						filter = p.DecodeParam(p.FetchParamValue("filter"));
						filterLines = Utils.ObjectFromXMLStr<List<FilterLine>>(filter);
					}

					Processor proc = new Processor(filterLines);
					proc.ImportFromFile(dbPath, destEncPass, filterLines);
				}
				#endregion importFromFiles

				//Encrypts or decrypts a database
				if (p.HasSimpleParam("encryptDatabase") || p.HasSimpleParam("decryptDatabase"))
				{
					// All three options are required; without them usage is printed and nothing
					// happens.
					if (!p.HasParameter("dbName") || !p.HasParameter("dbPath") || !p.HasParameter("password"))
					{
						IncorrectCall();
						return;
					}

					string dbName = p.FetchParamValue("dbName");
					dbPath = p.FetchParamValue("dbPath");
					string pw = p.FetchParamValue("password");

					if (!DLib.v2.DBUtils.DoesDbExists(dbPath, dbName))
					{
						Console.WriteLine("Database does not exists!");
						return;
					}

					// If both switches are given, decryption wins. Decryption requires an
					// encrypted database and a verified password; encryption requires a database
					// that is not yet encrypted.
					if (p.HasSimpleParam("decryptDatabase"))
					{
						if (!DLib.v2.DBUtils.IsDbEncrypted(dbPath, dbName))
						{
							Console.WriteLine("Database is not encrypted!");
							return;
						}

						if (!DLib.v2.DBUtils.IsPasswordOK(dbPath, dbName, pw))
						{
							Console.WriteLine("The password you provided is incorrect!");
							return;
						}

						if (DLib.v2.DBUtils.DecryptDatabase(dbPath, dbName, pw))
						{
							Console.WriteLine("Database decryped successfully.");
						}
					}
					else
					{
						if (DLib.v2.DBUtils.IsDbEncrypted(dbPath, dbName))
						{
							Console.WriteLine("Database is arleady encrypted!");
							return;
						}

						if (DLib.v2.DBUtils.EncryptDatabase(dbPath, dbName, pw))
						{
							Console.WriteLine("Database encrypted successfully.");
						}
					}
				}

				// Opens the named database, rebuilds the index of one table if it exists, and
				// shuts the database down either way.
				if (p.HasSimpleParam("rebuildIndex"))
				{
					if (!p.HasParameter("dbName") || !p.HasParameter("dbPath") || !p.HasParameter("table"))
					{
						IncorrectCall();
						return;
					}

					string dbName = p.FetchParamValue("dbName");
					dbPath = p.FetchParamValue("dbPath");
					string table = p.FetchParamValue("table");
					DLib.v2.DBase db = DLibAPI.OpenDBase(new DLib.v2.DConnectionInfo(dbPath, dbName, false, ""));
					if (db.HasTable(table))
					{
						DLib.v2.DTable dbTable = db.GetTable(table);
						dbTable.RebuildIndex();
					}
					else
					{
						Console.WriteLine("Table not found: {0}", table);
					}
					db.ShutDown();
				}

				// LastRunSucceded keeps its earlier value here, so an exportToSql failure is still
				// recorded as a failed run.
				if (hasJobId)
				{
					status.IsRuning = false;
					status.LastRun = DateTime.Now;
					MaintenanceSettingsMgr.SaveJobStatus(jobId, status);
				}
			}
			catch (Exception e)
			{
				// The exception message is stored so the job status shows why the run failed.
				if (hasJobId)
				{
					status.IsRuning = false;
					status.LastRunSucceded = false;
					status.ErrorMessage = e.Message;
					status.LastRun = DateTime.Now;
					MaintenanceSettingsMgr.SaveJobStatus(jobId, status);
				}

				GFILog.LogException(e);
				Console.WriteLine("Operation failed, please see debug logs for details.");
			}
			finally
			{
				// a job that ended early did not run to its end
				if (hasJobId && status.IsRuning)
				{
					// Reached after an early return inside try, such as a missing export path or
					// wrong anonymization passwords, because those returns skip the save at the
					// end of the try block.
					status.IsRuning = false;
					status.LastRunSucceded = false;
					status.LastRun = DateTime.Now;
					MaintenanceSettingsMgr.SaveJobStatus(jobId, status);
				}
			}
		}

#region Helper methods
		/// <summary>
		/// Returns a new list on each call, so callers can change it freely; it lists the twelve
		/// log types named in the usage text.
		/// </summary>
		public static List<string> PopulateLogTypeList()
		{
			List<string> logTypeList = new List<string>
			{
				"application", 
				"custom", 
				"directory", 
				"dns", 
				"security", 
				"filereplication", 
				"oracle", 
				"snmp", 
				"sql", 
				"syslog", 
				"system", 
				"text"
			};
			return logTypeList;
		}

		/// <summary>
		/// Removes only the last character, and only when the trimmed path ends with a backslash.
		/// For "C:\data\ " this removes the trailing space, not the backslash. A null path throws.
		/// </summary>
		public static string SanitizePath(string path)
		{
			if (path.Trim().EndsWith("\\"))
			{
				path = path.Remove(path.Length - 1, 1);
			}

			return path;
		}
#endregion Helper methods

		/// <summary>
		/// Parses a period of the form type, number, unit. An "o" first letter gives OLDER and an
		/// "l" first letter gives NEWER, without regard to case. For example, "l2w" gives NEWER
		/// with a date fourteen days before today, and "o3d" gives OLDER three days back. Any other
		/// first letter keeps the default operator, and an unparsable number counts as zero days,
		/// which gives today. Text too short to slice throws, and that is caught, logged and
		/// returned as null.
		/// </summary>
		private static FilterLine GetDatePattern(string period)
		{
			var filterLine = new FilterLine();
			try
			{
				string fieldName = "date";
				int numberOfDays = 0;
				filterLine.OpenedBracketsCount = 1;
				filterLine.FieldName = fieldName;

				filterLine.FieldType = FieldType.TYPE_DATE;

				int periodRange;
				if (period.Substring(0, 1).ToLowerInvariant() == "o")
				{
					filterLine.FieldOperator = FieldOperator.OLDER;

					// The middle characters are the number: "o10d" yields "10", and the last
					// character "d" is the unit.
					if (Int32.TryParse(period.Substring(1, period.Length - 2), out periodRange))
					{
						numberOfDays = GetNumberOfDays(period.Substring(period.Length - 1, 1), periodRange);
					}
				}
				else if (period.Substring(0, 1).ToLowerInvariant() == "l")
				{
					filterLine.FieldOperator = FieldOperator.NEWER;

					if (Int32.TryParse(period.Substring(1, period.Length - 2), out periodRange))
					{
						numberOfDays = GetNumberOfDays(period.Substring(period.Length - 1, 1), periodRange);
					}
				}

				DateTime now = DateTime.Now;
				DateTime past = now.AddDays(-numberOfDays);
				// Only the date part matters here, formatted with FormatUtils.DateFormatShort.
				filterLine.StringValue = past.ToString(FormatUtils.DateFormatShort);
				filterLine.LineLinkOperator = LineLinkOperator.AND;
				filterLine.ClosedBracketsCount = 1;
			}
			catch (Exception e)
			{
				GFILog.LogError("Failed to get date period filter: {0}", new object[] { e.Message });
				return null;
			}
			return filterLine;
		}

		/// <summary>
		/// Converts a count and a unit letter to days: "d" returns the count, and "w" returns the
		/// count times seven. "m" returns the calendar days between now and the same moment that
		/// many months later; one month from the 15th of a 31-day month gives 31. Unit letters are
		/// case-sensitive, and any other letter gives zero.
		/// </summary>
		public static int GetNumberOfDays(string pattern, int periodRange)
		{
			int daysPast = 0;

			if (pattern == "d")
			{
				return periodRange;
			}
			else if (pattern == "w")
			{
				return periodRange * 7;
			}
			else if (pattern == "m")
			{
				DateTime firstDate = DateTime.Now;
				DateTime lastDate = firstDate.AddMonths(periodRange);

				// Both dates share the same time of day, so the tick difference is a whole number
				// of days and Days loses nothing.
				long ticks = lastDate.Ticks - firstDate.Ticks;
				TimeSpan elapsedSpan = new TimeSpan(ticks);

				return elapsedSpan.Days;
			}
			return daysPast;
		}

		/// <summary>
		/// Orders byte arrays by comparing their hyphenated hex text, for example "0A-FF". Each
		/// byte becomes exactly two hex digits, so arrays of equal length compare byte by byte, and
		/// an array that is a prefix of another sorts first. A null array throws inside
		/// BitConverter.ToString.
		/// </summary>
		public class ByteArrayComparer : IComparer<byte[]>
		{
			public int Compare(byte[] first, byte[] second)
			{
				return BitConverter.ToString(first).CompareTo(BitConverter.ToString(second));
			}
		}
	}
}
