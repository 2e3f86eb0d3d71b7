/*
 * Shared helpers for the tests: a fresh registry folder per run, handed to Mono through
 * MONO_REGISTRY_PATH, random temp folders, setting or clearing the Visual C++ runtime flag, a free
 * local port, and child Mono processes with redirected output, including the download server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

// Tests here change environment variables, start processes and share one registry: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandaloneLoader.Tests
{
    static class TestEnvironment
    {
        /// <summary>
        /// The same key the VcRedist program writes.
        /// </summary>
        private const string RuntimeKey = @"Software\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

        // Mono reads MONO_REGISTRY_PATH once, at the first registry call; every test touches this class before that.
        internal static readonly string RegistryPath = NewFolder();

        /// <summary>
        /// The field initializer runs before this body, so RegistryPath already exists when it is
        /// published.
        /// </summary>
        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        internal static void SetRuntimeInstalled(bool installed)
        {
            // Passing false makes deleting an absent key a no-op, so clearing twice is harmless.
            Registry.LocalMachine.DeleteSubKeyTree(RuntimeKey, false);
            if (installed)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RuntimeKey))
                {
                    key.SetValue("Installed", 1, RegistryValueKind.DWord);
                }
        }

        internal static string UnusedProxy()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once, leaving a
            // URL nothing answers until a server is started on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        internal static Process NewMonoProcess(string exeName, string arguments)
        {
            var process = new Process();
            process.StartInfo.FileName = "mono";
            process.StartInfo.Arguments = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName) + " " + arguments;
            // Redirecting output requires shell execution to be off.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.EnvironmentVariables.Remove("DISPLAY");
            return process;
        }

        // Starts the download server stand-in on this test's output folder, which holds vc_redist.x64.exe.
        internal static Process StartDownloadServer(out string proxy)
        {
            proxy = UnusedProxy();
            var server = NewMonoProcess("DownloadServer.exe", AppDomain.CurrentDomain.BaseDirectory + " " + new Uri(proxy).Port);
            server.Start();
            // Blocks until the server prints its Serving line, so its listener is up before any
            // request uses the proxy.
            server.StandardOutput.ReadLine();
            return server;
        }
    }
}
