/*
 * Starts the client from a self-extracting bundle. Main takes a named mutex so only one instance
 * runs at a time. It then compares an embedded index of relative paths and sizes against a
 * per-application temp folder, and unpacks the embedded gzip archive there when any file differs.
 * Next it runs the dependency installer, and either launches the extracted client from Bin64 or
 * deletes the folder after a failure. Progress and errors are appended to a log file in the temp
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace StandaloneLoader
{
    class Program
    {
        /// <summary>
        /// The mutex is named after the assembly, so every process with the same assembly name in
        /// the session shares it; it is created unowned, and Main takes ownership with a zero
        /// timeout.
        /// </summary>
        private static readonly Mutex _singleInstanceMutex = new Mutex(false, Assembly.GetExecutingAssembly().GetName().Name);
        private const string TargetName = "EltadorStandalone";
        private const string EltadorClientName = "EltadorClient.exe";

        /// <summary>
        /// Manifest resource names of the gzip archive and its size index; both must be embedded in
        /// this assembly.
        /// </summary>
        internal const string StandaloneDataResourceName = "EltadorLoader.Resources.StandaloneData";
        internal const string DataIndexResourceName = "EltadorLoader.Resources.DataIndex";

        /// <summary>
        /// Reads entries until DecompressFile reports the end of the archive; leaveOpen is true, so
        /// the caller still owns and disposes the source stream.
        /// </summary>
        internal static void DecompressToDirectory(Stream standaloneDataStream, string sDir)
        {
            using (var gzipStream = new GZipStream(standaloneDataStream, CompressionMode.Decompress, true))
            using (BinaryReader reader = new BinaryReader(gzipStream))
            {
                while (DecompressFile(sDir, reader))
                {
                } 
            }
        }

        /// <summary>
        /// Each entry is a BinaryReader length-prefixed path, an Int64 byte count, then that many
        /// raw bytes. It returns false only when reading the name hits end of stream, which marks a
        /// clean end of the archive; an end of stream while reading the length propagates.
        /// </summary>
        private static bool DecompressFile(string sDir, BinaryReader reader)
        {
            string fileName;
            try
            {
                fileName = reader.ReadString();
            }
            catch (EndOfStreamException)
            {
                return false;
            }

            var fileLength = reader.ReadInt64();
            // The path may contain subfolders, so the parent directory is created first;
            // FileMode.Create truncates any existing file of that name.
            FileInfo fi = new FileInfo(Path.Combine(sDir, fileName));

            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }

            using (FileStream fileStream = new FileStream(fi.FullName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                long bytesLeft = fileLength;
                while (bytesLeft > 0)
                {
                    // Always try to read 2MB per read iteration.
                    var segmentSize = (int) Math.Min(bytesLeft, (2L * 1024L * 1024L));
                    var segment = reader.ReadBytes(segmentSize);
                    bytesLeft -= segmentSize;
                    fileStream.Write(segment, 0, segmentSize);
                }
            }
            
          
            return true;
        }

        /// <summary>
        /// Opens, appends one timestamped line and closes the file on each call, so nothing stays
        /// buffered between calls.
        /// </summary>
        private static void Log(string msg)
        {
            using (StreamWriter sw = File.AppendText(Path.Combine(Path.GetTempPath(), "EltadorStandaloneLoader.log")))
            {
                sw.WriteLine(DateTime.Now + ": " + msg);
            }
        }

        /// <summary>
        /// Per ConditionalAttribute, calls to this method are kept only in builds that define
        /// DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugLog(string msg)
        {
            Log(msg);
        }

        /// <summary>
        /// Deletes the whole extracted folder so the next start extracts again; deletion errors,
        /// such as locked files, are swallowed so that cleanup does not replace the original
        /// failure with a new one.
        /// </summary>
        private static void CleanupAfterFailedStart(string destPath)
        {
            if(Directory.Exists(destPath))
                try
                {
                    Directory.Delete(destPath, true);
                }
                catch (Exception)
                {
                    
                }
        }

        private static void ExtractData(string destPath)
        {
            using (var standaloneDataStream = Assembly
                .GetExecutingAssembly().GetManifestResourceStream(StandaloneDataResourceName))
            {
                Log("Extracting data to " + destPath);
                Log("Starting decompression");
                DecompressToDirectory(standaloneDataStream, destPath);
                Log("Finished");
            }
        }

        /// <summary>
        /// Each index line has the form relative path|byte length. It returns false at the first
        /// file that is absent or has a different size, so a line "a.dll|1024" against a 1000-byte
        /// file forces re-extraction; contents are not compared. Disposing the reader also closes
        /// the index stream.
        /// </summary>
        internal static bool IsDataExtracted(Stream dataIndexStream, string destPath)
        {
            using (var dataIndexReader = new StreamReader(dataIndexStream, Encoding.UTF8))
            {
                while (!dataIndexReader.EndOfStream)
                {
                    string[] parts = dataIndexReader.ReadLine().Split('|');
                    FileInfo fi = new FileInfo(Path.Combine(destPath, parts[0]));
                    if(!fi.Exists || fi.Length != long.Parse(parts[1]))
                        return false;
                }
                return true;
            }

        }

        static void Main(string[] args)
        {
            // Using the application's name to create a unique directory for <USERTEMP>\EnscapeStandalone_<APP_NAME>
            var destPath = Path.Combine(Path.GetTempPath(), TargetName + "_" + Assembly.GetExecutingAssembly().GetName().Name);
            // ownsMutex gates ReleaseMutex in finally, because releasing a mutex this thread does
            // not own throws.
            bool ownsMutex = false;
            try
            {
                ownsMutex = _singleInstanceMutex.WaitOne(0);
                if (!ownsMutex)
                {
                    // If we can't aquire the mutex, another instance of this process is already 
                    // running. Simply exit then.
                    Log("Another instance of " + Assembly.GetExecutingAssembly().GetName().Name +
                        " is already running. Exiting...");
                    return;
                }


                // Extraction runs only when the index check fails, so an intact folder from an
                // earlier run is reused as is.
                if (!IsDataExtracted(Assembly.GetExecutingAssembly().GetManifestResourceStream(DataIndexResourceName),
                    destPath))
                {
                    ExtractData(destPath);
                }

            
                var exePath = Path.Combine(destPath, "Bin64", EltadorClientName);

                Log("Running DependencyInstaller...");
                // Handled installer failures have already been shown to the user and only clear
                // this flag; the client is launched only when it stays true.
                bool succeeded = true;
                try
                {
                    DependencyInstaller.Runner.Run();
                    Log("DependencyInstaller ran successfully.");
                }
                catch (DependencyInstaller.DependencyDownloadFailedException dddfe)
                {
                    Log("DependencyInstaller threw a DependencyDownloadFailedException: " + dddfe);
                    MessageBox.Show(
                        $"There was a problem downloading necessary components for Eltador.\n\n" +
                        $"You might want to check your internet connection and try again, or contact support@product.example.\n\n" +
                        $"\nAdditional Error information:\n{dddfe.Message}",
                        $"Eltador startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    succeeded = false;
                }
                catch (DependencyInstaller.DependencyInstallFailedException difex)
                {
                    Log("DependencyInstaller threw a DependencyInstallFailedException: " + difex);
                    MessageBox.Show(
                        $"There was a problem installing necessary components for Eltador.\n\n" +
                        $"You might want to contact support@product.example.\n\n" +
                        $"\nAdditional Error information:\n{difex.Message}",
                        $"Eltador startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    succeeded = false;
                }
                catch (Exception dex)
                {
                    // Any other error is logged and rethrown to the outer handler, which shows the
                    // full exception and cleans up.
                    Log("DependencyInstaller threw an Exception: " + dex.Message);
                    throw;
                }

                if (succeeded)
                {
                    Log($"Starting {EltadorClientName} ({exePath})");
                    // Process.Start does not wait for the client, so the loader exits right away
                    // and releases the mutex in finally.
                    Process.Start(exePath);
                }
                else
                {
                    CleanupAfterFailedStart(destPath);
                }
            }
            catch (Exception e)
            {
                Log(e.ToString());
                MessageBox.Show($"Unfortunately, Eltador was unable to start. Here is some more information about the error: \n\n{e}", 
                    $"Eltador startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Any failure, including one during extraction, deletes the folder so the next
                // start unpacks from scratch.
                CleanupAfterFailedStart(destPath);
            }
            finally
            {
                if (ownsMutex)
                    _singleInstanceMutex.ReleaseMutex();
            }
        }
    }
}
