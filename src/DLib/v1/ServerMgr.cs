using System.Diagnostics;

namespace DLib
{
    /// <summary>
    /// Tells whether the product's DLib server (esmdlibsrv) runs on this machine
    /// </summary>
    public class ServerMgr
    {
        public static bool IsServerRunning()
        {
            return Process.GetProcessesByName("esmdlibsrv").Length > 0;
        }
    }
}
