/*
 * Tests /exportToFile and /importFromFiles round trips between two separate TestEnv folders.
 * ExportMain seeds three events dated now, two days ago and thirty days ago with event ids 1 to 3,
 * adds two descriptions, closes the database and runs the export into a freshly created folder.
 * The tests check the .dat file and its .hash companion, deleted marks on the source, the rows
 * that reach the target and the ".imported" file left after import. They also cover an export with
 * no descriptions and an import with the wrong password.
 */
using System;
using System.IO;
using DLib.v2;
using Xunit;

namespace esmDLibM.Tests
{
    public class FileExportTests
    {
        private static string ExportMain(TestEnv env, string folder, params string[] options)
        {
            DBase db = TestEnv.Open(env.MainPath, "main");
            TestEnv.AddEvent(db, DateTime.Now, "windows", "alpha", 1);
            TestEnv.AddEvent(db, DateTime.Now.AddDays(-2), "syslog", "beta", 2);
            TestEnv.AddEvent(db, DateTime.Now.AddDays(-30), "windows", "gamma", 3);
            TestEnv.AddDescription(db, 1, "first");
            TestEnv.AddDescription(db, 2, "second");
            db.ShutDown();
            Directory.CreateDirectory(folder);
            // The command and its path come first; caller options are copied in from index 2.
            string[] args = new string[options.Length + 2];
            args[0] = "/exportToFile";
            args[1] = "/path:" + folder;
            options.CopyTo(args, 2);
            return env.Run(args);
        }

        [Fact]
        public void ExportAndImportRoundTrip()
        {
            using (TestEnv source = new TestEnv())
            using (TestEnv target = new TestEnv())
            {
                string folder = Path.Combine(source.Folder, "out");
                // With /period:l7d, only the events from now and two days ago are exported. The
                // thirty-day-old one falls outside the last seven days.
                ExportMain(source, folder, "/password:secret", "/period:l7d", "/markEventsAsDeleted");

                string file = Assert.Single(Directory.GetFiles(folder, "*.dat"));
                // The hash file holds lower-case hex digests of the expected lengths: 32 for MD5,
                // 40 for SHA1 and 64 for SHA256.
                Assert.Matches("^MD5=[0-9a-f]{32}\\s+SHA1=[0-9a-f]{40}\\s+SHA256=[0-9a-f]{64}\\s*$", File.ReadAllText(file + ".hash"));
                // Only the two exported events are marked deleted; the out-of-period third event
                // stays null.
                Assert.Equal(new[] { "1", "1", null }, TestEnv.Column(source.MainPath, "main", "events", "is deleted"));

                // The import uses the same password as the export.
                target.Run("/importFromFiles", "/path:" + folder, "/password:secret");

                Assert.Equal(new[] { "1", "2" }, TestEnv.Column(target.MainPath, "main", "events", "event id"));
                Assert.Equal(new[] { "alpha", "beta" }, TestEnv.Column(target.MainPath, "main", "events", "monitored machine"));
                Assert.Equal(new[] { "first", "second" }, TestEnv.Column(target.MainPath, "main", "descriptions", "description"));
                // The import leaves a file named after the .dat with ".imported" appended.
                Assert.True(File.Exists(file + ".imported"));
            }
        }

        [Fact]
        public void ImportsAnExportWithNoDescriptions()
        {
            using (TestEnv source = new TestEnv())
            using (TestEnv target = new TestEnv())
            {
                DBase db = TestEnv.Open(source.MainPath, "main");
                TestEnv.AddEvent(db, DateTime.Now, "syslog", "alpha", 1);
                TestEnv.AddEvent(db, DateTime.Now, "syslog", "beta", 2);
                db.ShutDown();
                string folder = Path.Combine(source.Folder, "out");
                Directory.CreateDirectory(folder);
                // No descriptions were added, so the export carries events only.
                source.Run("/exportToFile", "/path:" + folder, "/password:s2");

                target.Run("/importFromFiles", "/path:" + folder, "/password:s2");

                Assert.Equal(new[] { "alpha", "beta" }, TestEnv.Column(target.MainPath, "main", "events", "monitored machine"));
                // The descriptions table stays empty rather than the import failing.
                Assert.Empty(TestEnv.Column(target.MainPath, "main", "descriptions", "description"));
            }
        }

        [Fact]
        public void ImportWithAWrongPasswordImportsNothing()
        {
            using (TestEnv source = new TestEnv())
            using (TestEnv target = new TestEnv())
            {
                string folder = Path.Combine(source.Folder, "out");
                ExportMain(source, folder, "/password:secret");

                string output = target.Run("/importFromFiles", "/path:" + folder, "/password:wrong");

                // A wrong password is reported as an incorrect file version. No event is written
                // and the .dat file stays in the folder.
                Assert.Contains("Version of this file is incorrect", output);
                Assert.Empty(TestEnv.Column(target.MainPath, "main", "events", "event id"));
                Assert.Single(Directory.GetFiles(folder, "*.dat"));
            }
        }
    }
}
