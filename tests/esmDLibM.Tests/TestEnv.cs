/*
 * Gives each test its own temporary data folder with a settings.xml file. It runs the built
 * esmDLibM.dll as a child dotnet process pointed at that folder through ESM_DATA_FOLDER. Static
 * helpers open the same databases inside the test process to add rows and read them back. The
 * usual order is Open, AddEvent or AddDescription, ShutDown, Run, and then Column, which opens and
 * shuts down on its own. The assembly attribute runs tests one at a time, and Dispose deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using DLib.Common;
using DLib.v2;
using DLibConnector;
using selmcrmi.FilteringConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace esmDLibM.Tests
{
    /// <summary>
    /// A fresh data folder with its settings.xml, and the program run in it as a user runs it
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        /// <summary>
        /// encryption is placed as raw XML inside &lt;Encryption&gt;, and mainStorage is appended
        /// as raw XML inside &lt;MainFileStorage&gt; after DbName; neither value is escaped.
        /// MainPath resolves the main storage Path "DLib" against Folder.
        /// </summary>
        public TestEnv(string encryption = "<AnonymizeData>false</AnonymizeData>", string mainStorage = "")
        {
            // The GUID in "N" format gives a 32-hex-digit folder name, so separate runs never
            // share a folder.
            Folder = Path.Combine(Path.GetTempPath(), "esmdlibm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "settings.xml"),
                "<Settings><MainFileStorage><Path>DLib</Path><DbName>main</DbName>" + mainStorage + "</MainFileStorage>" +
                "<LegacyFileStorage><Path>DLibv1</Path><DbName>main</DbName></LegacyFileStorage>" +
                "<Encryption>" + encryption + "</Encryption></Settings>");
        }

        public string Folder { get; private set; }

        public string MainPath
        {
            get { return Path.Combine(Folder, "DLib"); }
        }

        public string Run(params string[] args)
        {
            // Both streams are redirected so the program's messages can be returned. Arguments are
            // added through ArgumentList, so each one reaches the program as a single argument
            // without manual quoting.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "esmDLibM.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["ESM_DATA_FOLDER"] = Folder;
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and stall the child process.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // Waits at most 120000 ms (two minutes). A timeout or a non-zero exit code fails
                // the test. The output is stdout followed by stderr, so a message on either stream
                // can be matched.
                Assert.True(process.WaitForExit(120000), "the program did not end");
                Assert.Equal(0, process.ExitCode);
                return output + error.Result;
            }
        }

        /// <summary>
        /// Opens a database in this process; ShutDown it before the program works on it
        /// </summary>
        public static DBase Open(string path, string name, string password = null)
        {
            // The encrypted flag comes from whether a password is given: null opens the database
            // unencrypted.
            return DLibAPI.OpenDBase(new DConnectionInfo(path, name, password != null, password));
        }

        public static void AddEvent(DBase db, DateTime date, string logFormat, string machine, int eventId, int importance = 1)
        {
            DTable events = db.GetTable("events");
            DRow row = events.NewRow();
            // Splits the timestamp: 2026-01-02 03:04:05 stores date 2026-01-02 00:00:00 and time
            // 1980-01-01 03:04:05.
            row.SetValue("date", date.Date);
            row.SetValue("time", new DateTime(1980, 1, 1).Add(date.TimeOfDay));
            row.SetValue("log format", logFormat);
            row.SetValue("monitored machine", machine);
            row.SetValue("event id", eventId);
            // The description id copies eventId, so an event and a description added with the same
            // number share that id.
            row.SetValue("description id", eventId);
            row.SetValue("importance", importance);
            // Inserts a one-row list; a false return fails the test.
            Assert.True(events.Insert(new List<DRow> { row }));
        }

        public static void AddDescription(DBase db, int descriptionId, string text)
        {
            DTable descriptions = db.GetTable("descriptions");
            DRow row = descriptions.NewRow();
            row.SetValue("description id", descriptionId);
            row.SetValue("event id", descriptionId);
            row.SetValue("description", text);
            row.SetValue("os version", "10");
            Assert.True(descriptions.Insert(new List<DRow> { row }));
        }

        /// <summary>
        /// The values of one column of a table's rows, in row order, as the program left them on disk
        /// </summary>
        public static List<string> Column(string path, string name, string table, string column, string password = null)
        {
            // Opens its own connection, so any database the caller opened must be shut down first.
            // The password is needed for encrypted databases.
            DBase db = Open(path, name, password);
            DTable t = db.GetTable(table);
            List<string> values = new List<string>();
            short colNo = t.Info.GetColNoByName(column);
            foreach (DRow row in t.GetRows(t.GetPseudoRowsByIds(t.GetRowIds(0, t.RowCount))))
            {
                byte[] value = row.GetValue(colNo);
                // A null value stays null. Other values are decoded by the column's type and
                // formatted with the invariant culture, so event id 3 reads as "3" on any machine
                // locale.
                values.Add(value == null ? null : Convert.ToString(ByteConverter.ToObject(value, t.Info.GetColumnType(colNo)), System.Globalization.CultureInfo.InvariantCulture));
            }
            // Releases the files so a later Run or Column call can open them.
            db.ShutDown();
            return values;
        }

        /// <summary>
        /// A /filter: parameter value: Base64 of the XML of the filter lines
        /// </summary>
        public static string EncodeFilter(params FilterLine[] lines)
        {
            StringWriter xml = new StringWriter();
            // The lines are serialized as a List<FilterLine>. The XML is then UTF-8 encoded and
            // converted to Base64, so it passes as one command-line argument with no spaces or
            // quotes.
            new XmlSerializer(typeof(List<FilterLine>)).Serialize(xml, new List<FilterLine>(lines));
            return "/filter:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.ToString()));
        }

        public static FilterLine Line(string field, FieldType type, FieldOperator op, string value, LineLinkOperator link = LineLinkOperator.AND)
        {
            // The link operator defaults to AND when it is not given.
            return new FilterLine { FieldName = field, FieldType = type, FieldOperator = op, StringValue = value, LineLinkOperator = link };
        }

        public void Dispose()
        {
            try
            {
                // An IOException is ignored, so a file still held open does not fail the test; in
                // that case the folder may stay in the temp directory. Other exceptions are not
                // caught.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
