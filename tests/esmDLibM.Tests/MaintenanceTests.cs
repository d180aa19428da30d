/*
 * Tests maintenance commands and the job status they record. TestEnv is given settings fragments
 * that turn anonymization off and set a 1 MB rotation size. A scheduled rotation of an oversized
 * main database moves it aside as main_ plus 14 digits and leaves a fresh empty main. Status reads
 * Maintenance/<job id>.xml as a JobStatus, and the encoded-parameters test resolves its file under
 * the Operational folder.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using DLib.v2;
using selmcrmi.DatabaseMaintenance;
using Xunit;

namespace esmDLibM.Tests
{
    public class MaintenanceTests
    {
        [Fact]
        public void RotationPastTheLimitPutsTheMainDatabaseAside()
        {
            using (TestEnv env = new TestEnv("<AnonymizeData>false</AnonymizeData>", "<RotateSizeMB>1</RotateSizeMB>"))
            {
                DBase db = TestEnv.Open(env.MainPath, "main");
                // A 600,000-character description is what makes this main database exceed the 1 MB
                // limit.
                TestEnv.AddDescription(db, 1, new string('x', 600000));
                db.ShutDown();

                env.Run("/rotateMainDatabase", "/scheduled");

                string[] aside = Directory.GetDirectories(env.MainPath, "main_*");
                Assert.Single(aside);
                // The folder set aside is named main_ followed by 14 digits.
                Assert.Matches(@"main_\d{14}$", aside[0]);
                Assert.False(Directory.Exists(Path.Combine(env.MainPath, "main")));
                Assert.Single(TestEnv.Column(env.MainPath, Path.GetFileName(aside[0]), "descriptions", "description"));
                Assert.Empty(TestEnv.Column(env.MainPath, "main", "descriptions", "description"));
            }
        }

        [Fact]
        public void JobStatusRecordsAFailureThenASuccess()
        {
            using (TestEnv env = new TestEnv("<AnonymizeData>false</AnonymizeData>", "<RotateSizeMB>1</RotateSizeMB>"))
            {
                DBase db = TestEnv.Open(env.MainPath, "main");
                TestEnv.AddEvent(db, new DateTime(2026, 1, 2), "windows", "HOST", 4624);
                db.ShutDown();
                string jobId = "/jobId:" + Guid.NewGuid();

                // /copyData with no source or destination options fails, and its job status
                // records "Wrong syntax!".
                Assert.Contains("Operation failed", env.Run("/copyData", jobId));
                JobStatus failed = Status(env, jobId);
                Assert.False(failed.LastRunSucceded);
                Assert.False(failed.IsRuning);
                Assert.Equal("Wrong syntax!", failed.ErrorMessage);

                // The same job id is reused, so the status file is overwritten by this run.
                env.Run("/rotateMainDatabase", jobId);
                JobStatus succeeded = Status(env, jobId);
                Assert.True(succeeded.LastRunSucceded);
                Assert.False(succeeded.IsRuning);
                Assert.True(succeeded.LastRun > failed.LastRun);
                // The main database here is small, so rotation leaves only the main folder and
                // sets nothing aside.
                Assert.Equal(new[] { Path.Combine(env.MainPath, "main") }, Directory.GetDirectories(env.MainPath));

                // a job that stops early, here on a missing export folder, is not left running nor shown as a success
                Assert.Contains("does not exist", env.Run("/exportToFile", "/path:" + Path.Combine(env.Folder, "missing"), jobId));
                JobStatus stopped = Status(env, jobId);
                Assert.False(stopped.LastRunSucceded);
                Assert.False(stopped.IsRuning);
            }
        }

        [Fact]
        public void EncodedParametersFileRunsTheCommand()
        {
            using (TestEnv env = new TestEnv())
            {
                string jobId = "/jobId:" + Guid.NewGuid();
                Directory.CreateDirectory(Path.Combine(env.Folder, "Operational"));
                // The file holds newline-separated arguments, UTF-8 encoded and then Base64
                // encoded; here they are a rotation plus the job id.
                File.WriteAllText(Path.Combine(env.Folder, "Operational", "params"),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes("/rotateMainDatabase\n" + jobId)));

                // The file name is resolved relative to the Operational folder.
                env.Run("/pathToEncodedFile:params");
                Assert.True(Status(env, jobId).LastRunSucceded);

                env.Run("/pathToEncodedFile:missing", "/rotateMainDatabase");
                // A missing parameters file is logged with its full path to Logs/esmDLibM.log.
                Assert.Contains("Cannot find the file: " + Path.Combine(env.Folder, "Operational", "missing"),
                    File.ReadAllText(Path.Combine(env.Folder, "Logs", "esmDLibM.log")));
            }
        }

        private static JobStatus Status(TestEnv env, string jobIdArg)
        {
            // Substring(7) strips the seven characters of "/jobId:" to leave the GUID used as the
            // file name.
            using (FileStream stream = File.OpenRead(Path.Combine(env.Folder, "Maintenance", jobIdArg.Substring(7) + ".xml")))
            {
                return (JobStatus)new XmlSerializer(typeof(JobStatus)).Deserialize(stream);
            }
        }
    }
}
