/*
 * Finds, kills and starts the product's processes by name, treating each "service" as a plain
 * process. PROC_TO_SERVICE_MAP links process names (keys) to service names (values). KillService
 * kills the processes with the given name. StartService starts the program, from the application's
 * base directory, of every key whose value matches. StopAllServices walks the keys and
 * StartAllServices walks the values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace selmcrmi
{
    /// <summary>
    /// Works on the product's processes and services by name
    /// </summary>
    public static class ProcessUtils
    {
        /// <summary>
        /// Keys are passed to GetProcessesByName, which expects a name without its extension.
        /// </summary>
        public static Dictionary<string, string> PROC_TO_SERVICE_MAP { get; } = new Dictionary<string, string> { { "esmproc", "esmproc" } };

        public static bool IsProcessRuning(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        public static void KillService(string name)
        {
            KillProcess(name);
        }

        public static void KillProcess(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // WaitForExit makes each process be gone before the next one is handled or the
                    // method returns.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        public static void StartService(string name)
        {
            // A name that matches no value starts nothing, and no error is raised.
            foreach (KeyValuePair<string, string> service in PROC_TO_SERVICE_MAP)
            {
                if (service.Value == name)
                {
                    StartProcess(service.Key, "", false);
                }
            }
        }

        public static void StartProcess(string name, string args, bool wait)
        {
            // For example, "esmproc" resolves to esmproc in the base directory, with no extension
            // added.
            string program = Path.Combine(AppContext.BaseDirectory, name);
            if (!File.Exists(program))
            {
                // A missing program is only logged, so callers get no error.
                DLib.Common.Logging.GFILog.LogWarning("Cannot find the program: {0}", program);
                return;
            }
            // Disposing releases only the Process handle; without wait, the started program keeps
            // running.
            using (Process process = Process.Start(program, args))
            {
                if (wait)
                {
                    process.WaitForExit();
                }
            }
        }

        public static void StopAllServices()
        {
            foreach (string name in PROC_TO_SERVICE_MAP.Keys)
            {
                KillService(name);
            }
        }

        public static void StartAllServices()
        {
            foreach (string name in PROC_TO_SERVICE_MAP.Values)
            {
                StartService(name);
            }
        }
    }
}
