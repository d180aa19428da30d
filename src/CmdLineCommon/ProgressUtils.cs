/*
 * Init keeps the trimmed first argument as the command label, and DisplayProgress then prints the
 * current ProgressInfo on one line, or prints nothing while it is null.
 */
using System;

namespace CmdLineCommon
{
    /// <summary>
    /// Prints each progress update of a command as one line
    /// </summary>
    public static class ProgressUtils
    {
        private static string m_command = string.Empty;

        public static ProgressInfo ProgressInfo { get; set; }

        public static void Init(string[] args)
        {
            m_command = args.Length > 0 ? args[0].Trim() : string.Empty;
        }

        public static void DisplayProgress()
        {
            ProgressInfo info = ProgressInfo;
            if (info == null)
                return;

            string secondary = string.IsNullOrEmpty(info.SecondaryOperation) ? string.Empty : " - " + info.SecondaryOperation;
            // With command "scan", 2 of 5 tasks, progress 40 and operation "Reading", this prints
            // "[scan] [2/5] 40% Reading".
            Console.WriteLine("[{0}] [{1}/{2}] {3}% {4}{5}", m_command, info.FinishedTasks, info.TotalTasks, info.ProgressValue, info.Operation, secondary);
        }
    }
}
