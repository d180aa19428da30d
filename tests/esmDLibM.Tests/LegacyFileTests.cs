/*
 * Tests /importFromLegacyFile on .exp files written by ExpWriter. Each table is passed as an array
 * holding its name, a pipe-separated header, then pipe-separated rows. The first test writes one
 * password-protected file with several tables and imports only the chosen log types, decrypting
 * anonymized values. The second imports three plain files one after another to check that
 * description ids and events are stored once. The third expects a message for a folder with no
 * .exp files.
 */
using System.IO;
using Xunit;

namespace esmDLibM.Tests
{
    public class LegacyFileTests
    {
        [Fact]
        public void ImportsTheChosenLogTypesOfAnEncryptedFile()
        {
            using (TestEnv env = new TestEnv())
            {
                string file = Path.Combine(env.Folder, "old.exp");
                // "filepw" is the file password passed to the import below.
                ExpWriter.Write(file, "filepw",
                    new[] { "descriptions", "description_id|event_id|description", "4624|4624|An account logged on" },
                    new[] { "events", "date|time|event_id|user_sid|anon_fields|ext_tags|sys_tags",
                        "2020-05-06|10:11:12|4624|S-1-5-18||%@a1@alice~a1~%%@b2@bob~b2~%|%@00@PC1~00~%",
                        "2020-05-06|10:11:13|4625|" + ExpWriter.Anonymize("S-1-5-21", "p1p2") + "|513|%@a1@" + ExpWriter.Anonymize("carol", "p1p2")
                            + "~a1~%|%@00@" + ExpWriter.Anonymize("PC2", "p1p2") + "~00~%" },
                    new[] { "syslog_messages", "date|time|severity|facility|message", "2020-05-06|10:11:14|3|4|disk full" },
                    new[] { "snmp_traps", "date|time|trap_data", "2020-05-06|10:11:15|@sysUpTime@42~sysUpTime~" },
                    new[] { "w3celfs", "w3celf_id|version|software|file_name", "7|1.0|IIS 10|C:\\logs\\u_ex.log" },
                    new[] { "w3celf_extra_fields", "field_id|field_name", "3|cs-uri-stem", "4|computer" },
                    new[] { "w3celf_entries", "w3celf_id|date|time|extra_fields", "7|2020-05-06|10:11:16|%3@/index.htm~3~%4@WEB1~4~" },
                    new[] { "application_events", "date|time|event_id", "2020-05-06|10:11:17|1000" });

                string output = env.Run("/importFromLegacyFile", "/path:" + env.Folder, "/logTypes:security,syslog,snmp,text",
                    "/password:filepw", "/anonpass1:p1", "/anonpass2:p2");

                // The command output is the failure message if the marker file is missing.
                Assert.True(File.Exists(file + ".imported"), output);
                Assert.Equal(new[] { "An account logged on" }, TestEnv.Column(env.MainPath, "main", "descriptions", "description"));
                Assert.Equal(new[] { "windows", "windows", "syslog", "snmp", "text" }, TestEnv.Column(env.MainPath, "main", "events", "log format"));
                Assert.Equal(new[] { "security", "security", null, null, "w3c" }, TestEnv.Column(env.MainPath, "main", "events", "log name"));
                Assert.Equal(new[] { "4624", "4625", null, null, null }, TestEnv.Column(env.MainPath, "main", "events", "event id"));
                Assert.Equal(new[] { "PC1", "PC2", null, null, null }, TestEnv.Column(env.MainPath, "main", "events", "computer"));
                Assert.Equal(new[] { "S-1-5-18", "S-1-5-21", null, null, null }, TestEnv.Column(env.MainPath, "main", "events", "user sid"));
                Assert.Equal(new[] { "alice", "carol", null, null, null }, TestEnv.Column(env.MainPath, "main", "events", "field 00"));
                Assert.Equal(new[] { "bob", null, null, null, null }, TestEnv.Column(env.MainPath, "main", "events", "field 01"));
                Assert.Equal("3", TestEnv.Column(env.MainPath, "main", "events", "severity")[2]);
                Assert.Equal("disk full", TestEnv.Column(env.MainPath, "main", "events", "message")[2]);
                Assert.Equal("$sysUpTime:42$", TestEnv.Column(env.MainPath, "main", "events", "trap data")[3]);
                Assert.Equal("C:\\logs\\u_ex.log", TestEnv.Column(env.MainPath, "main", "events", "file name")[4]);
                Assert.Equal("IIS 10", TestEnv.Column(env.MainPath, "main", "events", "software")[4]);
                Assert.Equal("/index.htm", TestEnv.Column(env.MainPath, "main", "events", "cs-uri-stem")[4]);
                Assert.Equal("WEB1", TestEnv.Column(env.MainPath, "main", "events", "source device")[4]);
            }
        }

        [Fact]
        public void StoresEachDescriptionIdOnce()
        {
            using (TestEnv env = new TestEnv())
            {
                string[] ids = { "1000|11707", "1000|2000|2000", "3000|11707" };
                for (int i = 0; i < ids.Length; i++)
                {
                    string file = Path.Combine(env.Folder, i + ".exp");
                    // Splitting gives the table name, the header, then one description id per row.
                    // For example, "descriptions|description_id|1000|11707" splits into two rows,
                    // 1000 and 11707.
                    string[] descriptions = ("descriptions|description_id|" + ids[i]).Split('|');
                    // Each file is unencrypted (null password) and holds one event whose id is the
                    // loop index, at seconds 10 to 12.
                    ExpWriter.Write(file, null, descriptions, new[] { "events", "date|time|event_id", "2020-05-06|10:11:1" + i + "|" + i });
                    // Each run covers the whole folder, so earlier files must not be imported
                    // again.
                    string output = env.Run("/importFromLegacyFile", "/path:" + env.Folder);
                    Assert.True(File.Exists(file + ".imported"), output);
                }

                // Repeated ids such as 1000, 11707 and 2000 are stored once each, in first-seen
                // order.
                Assert.Equal(new[] { "1000", "11707", "2000", "3000" }, TestEnv.Column(env.MainPath, "main", "descriptions", "description id"));
                // One event per file, each stored once, confirms that files marked imported are
                // skipped by later runs.
                Assert.Equal(new[] { "0", "1", "2" }, TestEnv.Column(env.MainPath, "main", "events", "event id"));
            }
        }

        [Fact]
        public void SaysSoWhenTheFolderHasNoLegacyFiles()
        {
            using (TestEnv env = new TestEnv())
            {
                Assert.Contains("There are no legacy files", env.Run("/importFromLegacyFile", "/path:" + env.Folder));
            }
        }
    }
}
