using System.Diagnostics;

namespace Titanium.Web.Proxy.Helpers
{
    internal static class ProcessHelper
    {
        /// <summary>
        /// The executable path of a running process; throws when no such process runs.
        /// </summary>
        internal static string GetProcessPath(int pid)
        {
            using (Process process = Process.GetProcessById(pid))
            {
                return process.MainModule.FileName;
            }
        }
    }
}
