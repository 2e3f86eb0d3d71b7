/*
 * Checks Runner.Run against three states of the Visual C++ 2015 x64 registry flag: set, where the
 * test passes only if Run returns; unset with nothing behind the proxy, where a download error is
 * expected and the flag stays clear; and unset with the download server running but its installer
 * unable to write the registry, where an install error ending in the exit code is expected.
 */
using System;
using System.IO;
using System.Net;
using DependencyInstaller;
using Xunit;

namespace StandaloneLoader.Tests
{
    public class DependencyInstallerTests
    {
        [Fact]
        public void RunDownloadsNothingWhenRuntimeIsInstalled()
        {
            TestEnvironment.SetRuntimeInstalled(true);
            // Nothing listens on this port, so the test passes only if Run returns without trying
            // it.
            WebRequest.DefaultWebProxy = new WebProxy(TestEnvironment.UnusedProxy());

            Runner.Run();
        }

        [Fact]
        public void RunThrowsDownloadFailedWhenDownloadFails()
        {
            TestEnvironment.SetRuntimeInstalled(false);
            WebRequest.DefaultWebProxy = new WebProxy(TestEnvironment.UnusedProxy());

            Assert.Throws<DependencyDownloadFailedException>(() => Runner.Run());
            Assert.False(VisualCppRedistributable2015Installer.IsInstalled());
        }

        [Fact]
        public void RunThrowsInstallFailedWithExitCodeWhenInstallerFails()
        {
            TestEnvironment.SetRuntimeInstalled(false);
            var server = TestEnvironment.StartDownloadServer(out var proxy);
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            // The installer's registry lies below a file, where no folder can be made.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(typeof(Runner).Assembly.Location, "registry"));
            try
            {
                var exception = Assert.Throws<DependencyInstallFailedException>(() => Runner.Run());
                Assert.EndsWith("Installer ExitCode: 1", exception.Message);
            }
            finally
            {
                // Restores the per-run registry folder so child processes started by later tests
                // write where IsInstalled reads.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TestEnvironment.RegistryPath);
                server.Kill();
            }
        }
    }
}
