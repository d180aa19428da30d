using System;

namespace selmcrmi.DatabaseMaintenance
{
    /// <summary>
    /// Job statuses in Maintenance/&lt;jobId&gt;.xml of the data folder
    /// </summary>
    public static class MaintenanceSettingsMgr
    {
        public static bool HasStatus(Guid jobId)
        {
            throw new NotImplementedException("issue 11");
        }

        public static JobStatus LoadJobStatus(Guid jobId)
        {
            throw new NotImplementedException("issue 11");
        }

        public static void SaveJobStatus(Guid jobId, JobStatus status)
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
