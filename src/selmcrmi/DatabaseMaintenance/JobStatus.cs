using System;

namespace selmcrmi.DatabaseMaintenance
{
    /// <summary>
    /// The status of a maintenance job
    /// </summary>
    public class JobStatus
    {
        public DateTime LastRun { get; set; }
        public int PID { get; set; }
        public bool LastRunSucceded { get; set; }
        public bool IsRuning { get; set; }
        public string ErrorMessage { get; set; }
    }
}
