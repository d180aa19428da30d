/*
 * Tests /importFromSql against the TDS stub loaded with the legacy.sql script from the test
 * output's data folder. The first test passes the connection explicitly and checks descriptions,
 * row order and per-type column mapping by row index. Rows 0 to 7 are windows sources, then
 * oracle, snmp, sql, syslog and text at 8 to 12. The second takes the connection from the
 * settings' MainDatabaseConnection and narrows the import with /logTypes, a filter and
 * anonymization passwords. The last expects a failure message when nothing listens on the port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DLib.v2;
using selmcrmi.FilteringConfig;
using SqlServerStub;
using Xunit;

namespace esmDLibM.Tests
{
    public class ImportFromSqlTests
    {
        private static TdsServer StartLegacyServer()
        {
            TdsServer server = new TdsServer(0);
            // The script is run before Start so the legacy data is loaded before any connection
            // arrives.
            server.RunScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "legacy.sql")));
            server.Start();
            return server;
        }

        /// <summary>
        /// Reads the whole column, then picks the row; an out-of-range row throws.
        /// </summary>
        private static string Col(TestEnv env, string column, int row)
        {
            return TestEnv.Column(env.MainPath, "main", "events", column)[row];
        }

        [Fact]
        public void ImportsEveryLogTypeAndTheNewDescriptions()
        {
            TdsServer server = StartLegacyServer();
            try
            {
                using (TestEnv env = new TestEnv())
                {
                    DBase db = TestEnv.Open(env.MainPath, "main");
                    // Description 4624 already exists, so the legacy text for it is skipped and
                    // only the other new description is appended.
                    TestEnv.AddDescription(db, 4624, "kept");
                    db.ShutDown();

                    string output = env.Run("/importFromSql", "/server:127.0.0.1," + server.Port, "/database:legacy", "/dbauth:SQL", "/username:u", "/password:p");

                    Assert.Contains("Import completed succesfully.", output);
                    Assert.Equal(new[] { "kept", "An account failed to log on." }, TestEnv.Column(env.MainPath, "main", "descriptions", "description"));
                    Assert.Equal(new[] { "windows", "windows", "windows", "windows", "windows", "windows", "windows", "windows", "oracle", "snmp", "sql", "syslog", "text" },
                        TestEnv.Column(env.MainPath, "main", "events", "log format"));
                    // Windows sources map to lower-case log names, oracle, snmp, sql and syslog
                    // rows have none, and the text row is "w3c".
                    Assert.Equal(new[] { "system", "application", "custom logs", "directory", "dns", "security", "security", "file replication", null, null, null, null, "w3c" },
                        TestEnv.Column(env.MainPath, "main", "events", "log name"));
                    Assert.Equal(new[] { "SRV01", "SRV01", "SRV01", "DC01", "DC01", "SRV01", "SRV02", "DC01", "ORA01", "SRV01", "SQL01", "SRV01", "WEB01" },
                        TestEnv.Column(env.MainPath, "main", "events", "monitored machine"));

                    // windows: standard columns, system tags, ext tags (named by their hash and as field NN)
                    Assert.Equal("4624", Col(env, "event id", 5));
                    Assert.Equal("DC01", Col(env, "computer", 4));
                    Assert.Equal("S-1-5-21-1001", Col(env, "user sid", 5));
                    Assert.Equal("C:\\report.txt", Col(env, "object name", 5));
                    // The same ext tag value is expected both as field 01 and as session id.
                    Assert.Equal("4711", Col(env, "field 01", 5));
                    Assert.Equal("4711", Col(env, "session id", 5));
                    // oracle, snmp (trap data in the new form), sql, syslog, text
                    Assert.Equal("LOGON", Col(env, "action", 8));
                    Assert.Equal("1001", Col(env, "session id", 8));
                    // Trap data is stored in the $name:value$ form.
                    Assert.Equal("$sysUpTime:12345$$ifIndex:2$", Col(env, "trap data", 9));
                    Assert.Equal("master", Col(env, "database name", 10));
                    Assert.Equal("SELECT 1", Col(env, "field 01", 10));
                    Assert.Equal("disk full", Col(env, "message", 11));
                    Assert.Equal("u_ex190514.log", Col(env, "file name", 12));
                    Assert.Equal("10.0.0.5", Col(env, "source device", 12));
                    Assert.Equal("200", Col(env, "event id", 12));
                    Assert.Equal("GET", Col(env, "cs-method", 12));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ImportsTheChosenLogTypesThroughTheFilterFromTheMainDatabaseOfTheSettings()
        {
            TdsServer server = StartLegacyServer();
            try
            {
                using (TestEnv env = new TestEnv())
                {
                    string settings = Path.Combine(env.Folder, "settings.xml");
                    // TestEnv's settings.xml is edited in place, inserting the connection block
                    // just before the closing Settings tag.
                    File.WriteAllText(settings, File.ReadAllText(settings).Replace("</Settings>",
                        "<MainDatabaseConnection><Server>127.0.0.1," + server.Port + "</Server><DbName>legacy</DbName><UserName>u</UserName><Password>p</Password></MainDatabaseConnection></Settings>"));
                    // The filter value is lower case while the legacy row holds SRV02. Since the
                    // row is still imported, the string comparison ignores case.
                    string filter = TestEnv.EncodeFilter(TestEnv.Line("monitored machine", FieldType.TYPE_STRING, FieldOperator.EQ, "srv02"));

                    // "(maindb)" with no /server picks the settings connection. Of the Security
                    // and syslog rows, only the security row from SRV02 passes the filter.
                    env.Run("/importFromSql", "/database:(maindb)", "/logTypes:Security,syslog", filter, "/anonpass1:alpha", "/anonpass2:beta");

                    // the anonymized row, decrypted: its standard column, its system tags and its first ext tag
                    Assert.Equal(new[] { "4625" }, TestEnv.Column(env.MainPath, "main", "events", "event id"));
                    Assert.Equal("ws-17", Col(env, "source device", 0));
                    Assert.Equal("WS-17", Col(env, "computer", 0));
                    Assert.Equal("S-1-5-21-500", Col(env, "user sid", 0));
                    Assert.Equal("C:\\secret.txt", Col(env, "field 00", 0));

                    // with no server or database option, the main database connection of the settings
                    env.Run("/importFromSql", "/logTypes:Security,syslog", filter, "/anonpass1:alpha", "/anonpass2:beta");
                    // The second run imports the same row again, so event 4625 now appears twice.
                    Assert.Equal(new[] { "4625", "4625" }, TestEnv.Column(env.MainPath, "main", "events", "event id"));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SaysSoWhenTheServerDoesNotAnswer()
        {
            // The OS picks a free loopback port, and the listener is stopped at once so nothing
            // answers there.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (TestEnv env = new TestEnv())
            {
                string output = env.Run("/importFromSql", "/server:127.0.0.1," + closedPort, "/database:legacy", "/dbauth:SQL", "/username:u", "/password:p");

                Assert.Contains("One or more of the provided parameters are incorrect", output);
                Assert.Contains("Import failed", output);
            }
        }
    }
}
