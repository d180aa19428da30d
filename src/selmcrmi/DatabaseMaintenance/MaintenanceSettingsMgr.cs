/*
 * Stores one XML-serialized JobStatus per job in a Maintenance subfolder of Config.DataFolder, in
 * a file named after the job's Guid. StatusFile builds that path for all three methods. HasStatus
 * tells whether LoadJobStatus will find a file. SaveJobStatus creates the folder if needed and
 * then writes the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace selmcrmi.DatabaseMaintenance
{
    /// <summary>
    /// Job statuses in Maintenance/&lt;jobId&gt;.xml of the data folder
    /// </summary>
    public static class MaintenanceSettingsMgr
    {
        public static bool HasStatus(Guid jobId)
        {
            return File.Exists(StatusFile(jobId));
        }

        public static JobStatus LoadJobStatus(Guid jobId)
        {
            // File.OpenRead throws if no status was ever saved for this job, so callers should
            // check HasStatus first.
            using (FileStream stream = File.OpenRead(StatusFile(jobId)))
            {
                return (JobStatus)new XmlSerializer(typeof(JobStatus)).Deserialize(stream);
            }
        }

        public static void SaveJobStatus(Guid jobId, JobStatus status)
        {
            Directory.CreateDirectory(Path.Combine(Config.DataFolder, "Maintenance"));
            // File.Create truncates an existing file, so each save fully replaces the job's
            // earlier status.
            using (FileStream stream = File.Create(StatusFile(jobId)))
            {
                new XmlSerializer(typeof(JobStatus)).Serialize(stream, status);
            }
        }

        private static string StatusFile(Guid jobId)
        {
            return Path.Combine(Config.DataFolder, "Maintenance", jobId + ".xml");
        }
    }
}
