using System;
using System.Collections.Generic;

namespace selmcrmi
{
    /// <summary>
    /// Works on the product's processes and services by name
    /// </summary>
    public static class ProcessUtils
    {
        public static Dictionary<string, string> PROC_TO_SERVICE_MAP { get; } = new Dictionary<string, string> { { "esmproc", "esmproc" } };

        public static bool IsProcessRuning(string name) { throw new NotImplementedException("issue 4"); }
        public static void KillService(string name) { throw new NotImplementedException("issue 4"); }
        public static void KillProcess(string name) { throw new NotImplementedException("issue 4"); }
        public static void StartService(string name) { throw new NotImplementedException("issue 4"); }
        public static void StartProcess(string name, string args, bool wait) { throw new NotImplementedException("issue 4"); }
        public static void StopAllServices() { throw new NotImplementedException("issue 4"); }
        public static void StartAllServices() { throw new NotImplementedException("issue 4"); }
    }
}
