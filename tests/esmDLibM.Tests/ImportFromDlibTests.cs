/*
 * Tests /importFromDlib, which reads v1 tables written by DLib1Writer and merges them into the v2
 * main database. The first test writes one row per log table. Its events-column indexes rely on
 * the import order syslog, w3c, snmp, oracle, evt, sql, which maps to rows 0 to 5. Another test
 * decrypts anonymized values, and the last covers a filter and a missing folder. Anon encrypts
 * with the two anonymization passwords joined, as the command receives them through /anonpass1 and
 * /anonpass2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using selmcrmi.FilteringConfig;
using Xunit;

namespace esmDLibM.Tests
{
    public class ImportFromDlibTests
    {
        /// <summary>
        /// One fixed day is used for both date and time columns of the v1 rows.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 3, 5);

        [Fact]
        public void ImportsEveryTableOfTheMainV1Database()
        {
            using (TestEnv env = new TestEnv())
            {
                // Default v1 location: the command below runs with no /path or /name and still
                // finds this folder.
                string v1 = Path.Combine(env.Folder, "DLibv1", "main");
                DLib1Writer.Write(v1, "syslog", new[] { "date", "log name", "severity", "facility" }, new object[] { Day, "syslog", (byte)3, (byte)4 });
                DLib1Writer.Write(v1, "w3c fields", new[] { "field name", "field hash" }, new object[] { "cs-uri-stem", "a1" });
                // The ext tag refers to field hash a1, which the "w3c fields" table names
                // cs-uri-stem. The assertions expect the value under that column.
                DLib1Writer.Write(v1, "w3c", new[] { "date", "time", "log name", "monitored machine", "computer", "source device", "event id", "description id", "os version", "user sid", "action", "ext tags" },
                    new object[] { Day, Day, "W3SVC1", "WEB1", "10.0.0.9", null, 200, 200, null, null, "GET", "%a1@/index.html~a1~" });
                // Trap data is written in the @name@value~name~ form and is expected back as
                // $name:value$.
                DLib1Writer.Write(v1, "snmp traps", new[] { "log name", "snmp version", "trap data" }, new object[] { "snmp", (byte)2, "@sysName@r1~sysName~@ifIndex@5~ifIndex~" });
                DLib1Writer.Write(v1, "oracle", new[] { "log name", "action", "session id" }, new object[] { "oracle", 100, 77 });
                DLib1Writer.Write(v1, "evt", new[] { "log name", "monitored machine", "event id", "importance", "isadmin", "ext tags", "sys tags" },
                    new object[] { "Application", "PC1", 4624, (byte)2, "yes", "%@20@report.doc~20~%%@21@0x3e7~21~%", "%@00@WS7~00~%%@01@S-1-5-18~01~%" });
                DLib1Writer.Write(v1, "sql", new[] { "log name", "computer", "duration", "ext tags" }, new object[] { "sql", "DB1", 12, "%@30@master~30~%" });
                // Description 5 already exists in v2 as "kept", so its older v1 text must not
                // replace it; only 4624 is added.
                DLib1Writer.Write(v1, "descriptions", new[] { "description id", "event id", "description" },
                    new object[] { 5, 5, "older text" }, new object[] { 4624, 4624, "An account logged on" });
                DLib.v2.DBase db = TestEnv.Open(env.MainPath, "main");
                TestEnv.AddDescription(db, 5, "kept");
                db.ShutDown();

                string output = env.Run("/importFromDlib");

                Assert.Contains("Dlib(v1) descriptions have finished being imported.", output);
                // The v1 table decides the log format: w3c becomes text and evt becomes windows.
                Assert.Equal(new[] { "syslog", "text", "snmp", "oracle", "windows", "sql" }, Column(env, "log format"));
                Assert.Equal(new[] { "syslog", "w3c", "snmp", "oracle", "Application", "sql" }, Column(env, "log name"));
                Assert.Equal("3", Column(env, "severity")[0]);
                Assert.Equal("/index.html", Column(env, "cs-uri-stem")[1]);
                Assert.Equal("$sysName:r1$$ifIndex:5$", Column(env, "trap data")[2]);
                // At index 4, 999 is the decimal value of the 0x3e7 in the evt row's ext tag 21,
                // which also lands in field 01. Index 3 is the oracle row's own session id.
                Assert.Equal(new[] { null, null, null, "77", "999", null }, Column(env, "session id"));
                Assert.Equal("100", Column(env, "action")[3]);
                Assert.Equal(new[] { "PC1", "2", "1", "report.doc", "0x3e7", "WS7", "S-1-5-18" },
                    new[] { "monitored machine", "importance", "isadmin", "object name", "field 01", "computer", "user sid" }.Select(c => Column(env, c)[4]));
                Assert.Equal(new[] { "DB1", "12", "master" }, new[] { "computer", "duration", "database name" }.Select(c => Column(env, c)[5]));
                // The existing description comes first and the imported one is appended after it.
                Assert.Equal(new[] { "kept", "An account logged on" }, TestEnv.Column(env.MainPath, "main", "descriptions", "description"));
            }
        }

        [Fact]
        public void DecryptsAnonymizedFieldsWithThePasswords()
        {
            using (TestEnv env = new TestEnv())
            {
                string v1 = Path.Combine(env.Folder, "old", "anon");
                DLib1Writer.Write(v1, "evt", new[] { "log name", "source device", "ext tags", "sys tags", "anon fields" },
                    new object[] { "Security", Anon("10.1.1.1"), "%@20@" + Anon("secret.doc") + "~20~%", "%@00@" + Anon("WS7") + "~00~%%@01@" + Anon("S-1-5-21") + "~01~%", 1L << 9 });
                DLib1Writer.Write(v1, "oracle", new[] { "log name", "user sid", "anon fields" }, new object[] { "oracle", Anon("SCOTT"), 0L });
                DLib1Writer.Write(v1, "sql", new[] { "log name", "user sid", "anon fields" }, new object[] { "sql", Anon("sa"), 0L });

                // /path and /name point at the v1 database outside the default folder, and the two
                // passwords match the key Anon uses.
                env.Run("/importFromDlib", "/path:" + Path.Combine(env.Folder, "old"), "/name:anon", "/anonpass1:p1", "/anonpass2:p2");

                Assert.Equal(new[] { "10.1.1.1", "secret.doc", "WS7", "S-1-5-21" },
                    new[] { "source device", "object name", "computer", "user sid" }.Select(c => Column(env, c)[1]));
                // Rows come out in table order oracle, evt, sql whatever order they were written
                // in, which is why the evt row sits at index 1.
                Assert.Equal(new[] { "SCOTT", "S-1-5-21", "sa" }, Column(env, "user sid"));
            }
        }

        [Fact]
        public void FilterLeavesOutEventsAndAMissingFolderIsInvalid()
        {
            using (TestEnv env = new TestEnv())
            {
                string v1 = Path.Combine(env.Folder, "old", "v1");
                DLib1Writer.Write(v1, "syslog", new[] { "log name" }, new object[] { "syslog" });
                DLib1Writer.Write(v1, "snmp traps", new[] { "log name" }, new object[] { "snmp" });

                // The filter compares the v2 log format, so the syslog row is dropped and only the
                // snmp row is imported.
                env.Run("/importFromDlib", "/path:" + Path.Combine(env.Folder, "old"), "/name:v1",
                    TestEnv.EncodeFilter(TestEnv.Line("log format", FieldType.TYPE_STRING, FieldOperator.EQ, "snmp")));

                Assert.Equal(new[] { "snmp" }, Column(env, "log name"));
                // A /path that does not exist is rejected with a message.
                Assert.Contains("Invalid directory.", env.Run("/importFromDlib", "/path:" + Path.Combine(env.Folder, "none"), "/name:v1"));
            }
        }

        private static string Anon(string text)
        {
            return ExpWriter.Anonymize(text, "p1p2");
        }

        /// <summary>
        /// Reads one column of the main events table of this test's environment.
        /// </summary>
        private static List<string> Column(TestEnv env, string column)
        {
            return TestEnv.Column(env.MainPath, "main", "events", column);
        }
    }
}
