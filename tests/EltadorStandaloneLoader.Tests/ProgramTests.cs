/*
 * Runs the loader end to end as a child Mono process behind the download server, then tests two of
 * its helpers on hand-built input: IsDataExtracted on an index of path|length lines, and
 * DecompressToDirectory on a gzip stream of BinaryWriter records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using DependencyInstaller;
using Xunit;

namespace StandaloneLoader.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void LoaderInstallsRuntimeUnpacksDataAndStartsClient()
        {
            TestEnvironment.SetRuntimeInstalled(false);
            var tempPath = TestEnvironment.NewFolder();
            var server = TestEnvironment.StartDownloadServer(out var proxy);
            try
            {
                var loader = TestEnvironment.NewMonoProcess("EltadorStandaloneLoader.exe", "");
                // Mono takes its temp folder from TMPDIR, so the loader unpacks into a fresh
                // folder, the destPath checked below.
                loader.StartInfo.EnvironmentVariables["TMPDIR"] = tempPath;
                // Routes the loader's downloads through the download server, which serves this
                // test's output folder.
                loader.StartInfo.EnvironmentVariables["http_proxy"] = proxy;
                loader.Start();
                // Reading all output before WaitForExit keeps a full pipe from stalling the child.
                var output = loader.StandardOutput.ReadToEnd();
                loader.WaitForExit();

                var destPath = Path.Combine(tempPath, "EltadorStandalone_EltadorStandaloneLoader");
                Assert.Equal(0, loader.ExitCode);
                // The client prints its base folder, so this shows it ran from the extracted Bin64
                // copy.
                Assert.Contains("EltadorClient started in " + Path.Combine(destPath, "Bin64"), output);
                Assert.True(Program.IsDataExtracted(
                    typeof(Program).Assembly.GetManifestResourceStream(Program.DataIndexResourceName), destPath));
                // The child inherited MONO_REGISTRY_PATH, so the flag written during its run is
                // visible here.
                Assert.True(VisualCppRedistributable2015Installer.IsInstalled());
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void IsDataExtractedWantsEveryListedFileAtItsLength()
        {
            var destPath = TestEnvironment.NewFolder();
            Directory.CreateDirectory(Path.Combine(destPath, "Bin64"));
            File.WriteAllBytes(Path.Combine(destPath, "data.pak"), new byte[3]);
            File.WriteAllBytes(Path.Combine(destPath, "Bin64", "EltadorClient.exe"), new byte[5]);
            Func<string, bool> isDataExtracted = index =>
                Program.IsDataExtracted(new MemoryStream(Encoding.UTF8.GetBytes(index)), destPath);

            // Each index line is a path relative to destPath, a bar and a byte length: both files
            // exist at 3 and 5 bytes, so this passes, while a missing file or a length of 6
            // against 5 fails.
            Assert.True(isDataExtracted("data.pak|3\nBin64/EltadorClient.exe|5\n"));
            Assert.False(isDataExtracted("data.pak|3\nBin64/Missing.dll|5\n"));
            Assert.False(isDataExtracted("data.pak|3\nBin64/EltadorClient.exe|6\n"));
        }

        [Fact]
        public void DecompressToDirectoryRestoresEveryFile()
        {
            var files = new Dictionary<string, byte[]>
            {
                { "Bin64/EltadorClient.exe", new byte[100] },
                { "data.pak", new byte[5 * 1024 * 1024 + 7] }
            };
            var random = new Random(1);
            var standaloneData = new MemoryStream();
            // Each record is a length-prefixed path string, a long byte count, then the bytes;
            // leaveOpen keeps standaloneData usable after disposing the writer flushes the gzip
            // trailer.
            using (var writer = new BinaryWriter(new GZipStream(standaloneData, CompressionMode.Compress, true)))
            {
                foreach (var file in files)
                {
                    random.NextBytes(file.Value);
                    writer.Write(file.Key);
                    writer.Write((long) file.Value.Length);
                    writer.Write(file.Value);
                }
            }
            standaloneData.Position = 0;
            var destPath = TestEnvironment.NewFolder();

            Program.DecompressToDirectory(standaloneData, destPath);

            foreach (var file in files)
                Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(destPath, file.Key)));
        }
    }
}
