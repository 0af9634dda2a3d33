using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace CalbeVio
{
    internal static class AdminHelper
    {
        public static bool IsRunAsAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Starts this program again with elevation; a refused prompt is ignored.
        public static void RelaunchAsAdmin()
        {
            ProcessStartInfo si = new ProcessStartInfo(Application.ExecutablePath);
            // The runas verb takes effect only through the shell, so UseShellExecute must stay
            // true.
            si.UseShellExecute = true;
            si.Verb = "runas";
            try
            {
                // The current process keeps running either way; exiting is left to the caller.
                Process.Start(si);
            }
            catch
            {
                // 用户取消了 UAC
            }
        }
    }
}
