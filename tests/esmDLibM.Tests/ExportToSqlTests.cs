/*
 * Runs the /exportToSql command against an in-process TDS server stub and reads the resulting
 * table back over SqlClient. The main test seeds three events and one description, then runs two
 * exports into the same table. The first export is filtered by log format and importance, expands
 * descriptions and marks the exported events deleted. The second has no filter and is limited by
 * /tableColumns to a column list, so it adds columns to the existing table. The stub is built with
 * port 0, its Port is read back for every connection string, and it is stopped in finally even
 * when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using DLib.v2;
using SqlServerStub;
using Xunit;

namespace esmDLibM.Tests
{
    public class ExportToSqlTests
    {
        [Fact]
        public void ExportsTheMatchingEventsThenAddsColumnsToTheTable()
        {
            TdsServer server = new TdsServer(0);
            server.Start();
            try
            {
                using (TestEnv env = new TestEnv())
                {
                    DBase db = TestEnv.Open(env.MainPath, "main");
                    // Only this event passes both /log_format:Sql audit and /importance:high in
                    // the first export: the assertions expect "Copied 1 of 1" and a deleted mark
                    // on the first row only.
                    AddEvent(db, "sql", 3, "O'Brien");
                    // Same log format but importance 1, so it is left out of the first export and
                    // only reaches SQL in the second.
                    AddEvent(db, "sql", 1, "low");
                    AddEvent(db, "windows", 3, "win");
                    // The placeholders %1 and %2 are filled from field 00 and field 01 of each
                    // event, which the read-back checks as the expanded description. The
                    // apostrophe in the first event's user value checks that quoted text reaches
                    // SQL intact.
                    TestEnv.AddDescription(db, 7, "User %1 logged in from %2.");
                    // The database is closed before the command runs against the same folder.
                    db.ShutDown();

                    string sqlServer = "/server:127.0.0.1," + server.Port;
                    string output = env.Run("/exportToSql", sqlServer, "/database:esm", "/dbauth:SQL", "/username:u", "/password:p", "/table:events",
                        "/descriptions", "/log_format:Sql audit", "/importance:high", "/markEventsAsDeleted");
                    Assert.Contains("Table does not exists, creating.", output);
                    Assert.Contains("Copied 1 of 1 records ...", output);
                    Assert.Contains("Operation completed successfully!", output);
                    // /markEventsAsDeleted sets "is deleted" to "1" on the exported event only,
                    // and leaves the two filtered-out events null.
                    Assert.Equal(new List<string> { "1", null, null }, TestEnv.Column(env.MainPath, "main", "events", "is deleted"));

                    // /tableColumns takes a List<string> of database column names (with spaces),
                    // XML-serialized, UTF-8 encoded, then Base64 encoded.
                    StringWriter xml = new StringWriter();
                    new XmlSerializer(typeof(List<string>)).Serialize(xml, new List<string> { "event id", "log format", "field 00" });
                    output = env.Run("/exportToSql", sqlServer, "/database:esm", "/dbauth:SQL", "/username:u", "/password:p", "/table:events",
                        "/tableColumns:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.ToString())));
                    // The table was created by the first run, so this run updates it. It copies 2
                    // of 2 because the third event is already marked deleted and is skipped.
                    Assert.Contains("Table exists, updating.", output);
                    Assert.Contains("Copied 2 of 2 records ...", output);

                    using (SqlConnection connection = new SqlConnection("Data Source=127.0.0.1," + server.Port + ";Initial Catalog=esm;User ID=u;Password=p"))
                    using (SqlCommand command = new SqlCommand("SELECT * FROM events", connection))
                    {
                        connection.Open();
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // The first row comes from the first export: SQL column names use
                            // underscores. field_00 only exists from the second run on, so it is
                            // null for this row.
                            Assert.True(reader.Read());
                            Assert.Equal("sql", reader["log_format"]);
                            Assert.Equal(3, reader["importance"]);
                            Assert.Equal(new DateTime(2024, 5, 6), reader["date"]);
                            // The time value keeps its fixed base date when read back from SQL.
                            Assert.Equal(new DateTime(1980, 1, 1, 7, 8, 9), reader["time"]);
                            Assert.Equal("User O'Brien logged in from host1.", reader["description"]);
                            Assert.Equal(DBNull.Value, reader["field_00"]);
                            // The second row is the importance-1 event from the second export. Its
                            // importance is null because that run's column list left importance
                            // out.
                            Assert.True(reader.Read());
                            Assert.Equal("low", reader["field_00"]);
                            Assert.Equal(DBNull.Value, reader["importance"]);
                            // The third row is the windows event. Reading stops after it, so the
                            // two runs inserted exactly three rows.
                            Assert.True(reader.Read());
                            Assert.False(reader.Read());
                        }
                    }
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void MissingDatabaseIsReported()
        {
            using (TestEnv env = new TestEnv())
            {
                // No stub is started. The expected messages are about the missing /database
                // option, which is reported together with the general failure line.
                string output = env.Run("/exportToSql", "/server:127.0.0.1,1", "/dbauth:SQL", "/table:events");
                Assert.Contains("No database specified.", output);
                Assert.Contains("Operation failed, please see logs for details!", output);
            }
        }

        /// <summary>
        /// Inserts one events row with a fixed date and time, description id 7, the user in field
        /// 00 and "host1" in field 01. The assertion fails the test if Insert reports false.
        /// </summary>
        private static void AddEvent(DBase db, string logFormat, int importance, string user)
        {
            DTable events = db.GetTable("events");
            DRow row = events.NewRow();
            row.SetValue("date", new DateTime(2024, 5, 6));
            row.SetValue("time", new DateTime(1980, 1, 1, 7, 8, 9));
            row.SetValue("log format", logFormat);
            row.SetValue("description id", 7);
            row.SetValue("importance", importance);
            row.SetValue("field 00", user);
            row.SetValue("field 01", "host1");
            Assert.True(events.Insert(new List<DRow> { row }));
        }
    }
}
