/*
 * Runs the program's storage commands from the command line against a database that the test
 * builds in its own process, then reads the files back to check the result. Each test creates a
 * TestEnv, fills the "events" table through TestEnv.Open and AddEvent, and shuts the database down
 * before calling env.Run. It then asserts on the text the program prints. Args puts a command in
 * front of a shared argument list.
 */
using System;
using System.IO;
using System.Text;
using DLib.v2;
using Xunit;

namespace esmDLibM.Tests
{
    public class StorageTests
    {
        [Fact]
        public void EncryptAndDecryptDatabase()
        {
            using (TestEnv env = new TestEnv())
            {
                DBase db = TestEnv.Open(env.Folder, "store");
                TestEnv.AddEvent(db, new DateTime(2026, 1, 2, 3, 4, 5), "windows", "HOST-SECRET", 4624);
                // Closes the in-process database so its files are complete before the separate
                // program process opens them.
                db.ShutDown();
                string[] target = { "/dbPath:" + env.Folder, "/dbName:store", "/password:pw" };

                // Failures are reported as printed text. Run also asserts exit code 0, so even the
                // missing "none" database must end with exit code 0.
                Assert.Contains("Database does not exists!", env.Run("/encryptDatabase", "/dbPath:" + env.Folder, "/dbName:none", "/password:pw"));
                Assert.Contains("Database is not encrypted!", env.Run(Args("/decryptDatabase", target)));
                Assert.Contains("Database encrypted successfully.", env.Run(Args("/encryptDatabase", target)));
                // Reads the raw data file as UTF-16 text, which checks that the machine name is
                // not stored there as readable text after encryption.
                string plain = Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(env.Folder, "store", "events.data")));
                Assert.DoesNotContain("HOST-SECRET", plain);
                // Reading with the password "pw" must still return the original value, so the
                // right key reverses the encryption.
                Assert.Equal(new[] { "HOST-SECRET" }, TestEnv.Column(env.Folder, "store", "events", "monitored machine", "pw"));
                Assert.Contains("Database is arleady encrypted!", env.Run(Args("/encryptDatabase", target)));
                // The wrong password is only reported. The database stays encrypted, which is why
                // the next decrypt with "pw" still succeeds.
                Assert.Contains("The password you provided is incorrect!", env.Run("/decryptDatabase", "/dbPath:" + env.Folder, "/dbName:store", "/password:wrong"));

                Assert.Contains("Database decryped successfully.", env.Run(Args("/decryptDatabase", target)));
                Assert.False(DBUtils.IsDbEncrypted(env.Folder, "store"));
                // After decryption the column reads back with no password.
                Assert.Equal(new[] { "HOST-SECRET" }, TestEnv.Column(env.Folder, "store", "events", "monitored machine"));
            }
        }

        [Fact]
        public void RebuildIndexRestoresTheRows()
        {
            using (TestEnv env = new TestEnv())
            {
                DBase db = TestEnv.Open(env.Folder, "store");
                for (int id = 1; id <= 3; id++)
                    TestEnv.AddEvent(db, DateTime.Today, "windows", "HOST", id);
                db.ShutDown();
                string index = Path.Combine(env.Folder, "store", "events.index");
                string[] target = { "/dbPath:" + env.Folder, "/dbName:store", "/table:events" };

                // The unknown table name is echoed back in the message.
                Assert.Contains("Table not found: nothing", env.Run("/rebuildIndex", "/dbPath:" + env.Folder, "/dbName:store", "/table:nothing"));

                // With the index file deleted, the data file is still there but the table reads as
                // empty, so rows are reached only through the index.
                File.Delete(index);
                Assert.Empty(TestEnv.Column(env.Folder, "store", "events", "event id"));
                // The rebuild recreates the index from the data file, and the rows come back in
                // insert order: 1, 2, 3.
                env.Run(Args("/rebuildIndex", target));
                Assert.Equal(new[] { "1", "2", "3" }, TestEnv.Column(env.Folder, "store", "events", "event id"));

                // Overwriting the index with these 16 bytes makes the table show a single row, so
                // the rebuild must also replace a damaged index, not just a missing one.
                File.WriteAllBytes(index, new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255, 255, 255, 255, 127 });
                Assert.Single(TestEnv.Column(env.Folder, "store", "events", "event id"));
                env.Run(Args("/rebuildIndex", target));
                Assert.Equal(new[] { "1", "2", "3" }, TestEnv.Column(env.Folder, "store", "events", "event id"));
            }
        }

        /// <summary>
        /// Builds {command, rest...}. For example, Args("/rebuildIndex", target) gives four
        /// strings, with target copied in from index 1 onward.
        /// </summary>
        internal static string[] Args(string command, string[] rest)
        {
            string[] args = new string[rest.Length + 1];
            args[0] = command;
            rest.CopyTo(args, 1);
            return args;
        }
    }
}
