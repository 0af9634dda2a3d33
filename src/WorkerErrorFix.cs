using System;
using Microsoft.Win32;

namespace CalbeVio
{
    /// Lets .NET programs use the system's TLS versions (TLS 1.2 on Windows 7), for 64- and 32-bit
    /// programs alike.
    public class WorkerErrorFix
    {
        private static readonly string[] Keys =
        {
            @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319",
            @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v4.0.30319"
        };

        private readonly WorkerReport report;

        public WorkerErrorFix(WorkerReport report)
        {
            this.report = report;
        }

        public void Run()
        {
            try
            {
                report(WorkerEventKind.Phase, new WorkerEvent { Text = "Enabling TLS 1.2…", Indeterminate = true });
                // The 64-bit view stops a 32-bit process from being redirected, so each path
                // reaches its own node.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    foreach (string path in Keys)
                    {
                        // Opens the key or creates it; HKLM needs elevation, and a refusal throws
                        // into Fatal.
                        using (RegistryKey key = hklm.CreateSubKey(path))
                        {
                            // Writing the same values on a later run changes nothing.
                            key.SetValue("SchUseStrongCrypto", 1, RegistryValueKind.DWord);
                            key.SetValue("SystemDefaultTlsVersions", 1, RegistryValueKind.DWord);
                        }
                    }
                }
                report(WorkerEventKind.Ready, new WorkerEvent());
            }
            catch (Exception ex)
            {
                report(WorkerEventKind.Fatal, new WorkerEvent { Message = ex.Message });
            }
        }
    }
}
