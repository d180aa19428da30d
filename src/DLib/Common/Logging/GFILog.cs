/*
 * A static logger: each public method picks a level and hands the text to Write, which formats it,
 * makes sure the Logs folder under Config.DataFolder exists and appends one timestamped line under
 * a process-wide lock.
 */
using System;
using System.IO;
using selmcrmi;

namespace DLib.Common.Logging
{
    /// <summary>
    /// The logger: appends "time level message" lines to Logs/esmDLibM.log in the data folder
    /// </summary>
    public class GFILog
    {
        private static readonly object m_lock = new object();

        public static void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void LogException(Exception e)
        {
            Write("ERROR", "{0}", new object[] { e });
        }

        public static void LogExceptionEx(string message, Exception e)
        {
            Write("ERROR", "{0}: {1}", new object[] { message, e });
        }

        private static void Write(string level, string format, object[] args)
        {
            // Formatting runs only when arguments are given, so a bare message containing braces
            // is written as is; a bad format throws to the caller because it is outside the try.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            try
            {
                string folder = Path.Combine(Config.DataFolder, "Logs");
                // The lock keeps lines written from threads of this process from interleaving.
                lock (m_lock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "esmDLibM.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
