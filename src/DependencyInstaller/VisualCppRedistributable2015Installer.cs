/*
 * Ensures the 64-bit Visual C++ 2015 runtime is present. Run checks a registry flag, and only if
 * the flag is missing does it download the redistributable to the temp folder and run it
 * passively, blocking until it exits. A failed download surfaces as
 * DependencyDownloadFailedException and an unaccepted exit code as
 * DependencyInstallFailedException, so callers can tell the two apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace DependencyInstaller
{
    public static class VisualCppRedistributable2015Installer
    {
        private const string DownloadUrl = "http://download.microsoft.com/download/9/3/F/93FCF1E7-E6A4-478B-96E7-D4B285925B00/vc_redist.x64.exe";
        private const string ExeFileName = "vc_redist.x64.exe";
        private const int NewerVersionExitCode = 1638;
        private const int RestartRequiredExitCode = 3010;

        public static void Run()
        {
            if(IsInstalled())
                return;

            Install();
        }

        public static bool IsInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (key == null)
                    return false;

                // A missing value, or one of a non-integer registry type, gives null, and null > 0
                // is false, so it counts as not installed.
                int? installed = key.GetValue("Installed") as int?;
                if (installed > 0)
                    return true;
            }

            return false;
        }

        private static void Install()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(DownloadUrl, Path.Combine(Path.GetTempPath(), ExeFileName));
                }
            }
            catch (Exception e)
            {
                throw new DependencyDownloadFailedException(
                    $"Error downloading {DownloadUrl}", e);
            }

            
            var process = 
                Process.Start(Path.Combine(Path.GetTempPath(), ExeFileName), "/install /passive");

            process.WaitForExit();

            // Zero and the two named codes count as success, so an already newer runtime or a
            // pending reboot does not fail startup; any other code throws.
            if (process.ExitCode != 0 && process.ExitCode != NewerVersionExitCode && process.ExitCode != RestartRequiredExitCode)
            {
                throw new DependencyInstallFailedException(
                    $"{nameof(VisualCppRedistributable2015Installer)}: Installer ExitCode: {process.ExitCode}", null);
            }
        }
    }
}
