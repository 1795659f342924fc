using System;
using DorbeVex.Common.Logging;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core;
using DorbeVex.Common;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace DorbeVex.SAgent
{
    public class DeltaFile : BackupsetFile
    {
        private DataUnit baseline;

        public DeltaFile(string path, DataUnit baseline) : base(path, false)
        {
            Guard.AgainstNull(baseline, "baseline");
            SetBaseline(baseline);
        }

        public DataUnit Baseline
        {
            get { return baseline; }
        }

        void SetBaseline(DataUnit value)
        {
            baseline = value;
        }
    }

    public static class DeltaHelper
    {
        private static readonly ILog log = LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        public static DeltaFile GetDelta(DataUnit target, Client.Library.Core.User.Account account, string cachedBaselinePath, string cachePK)
        {

            var baselineFile = new FileInfo(cachedBaselinePath);
            bool bBaselineFileExists = baselineFile.Exists;
            long lBaselineFileSize = 0;
            if (bBaselineFileExists)
                lBaselineFileSize = baselineFile.Length;
            
            // Make sure baseline is at least half the size of the target file.
            bool passesBaselineSizeLowerLimit =  (lBaselineFileSize >= (target.Size / 2));
            
            // Make sure baseline is at most twice the size of the target file.
            bool passesBaselineSizeUpperLimit = (lBaselineFileSize <= (target.Size * 2));

            if (!bBaselineFileExists || !passesBaselineSizeLowerLimit || !passesBaselineSizeUpperLimit)
            {
                return null;
            }
            
            // Each call makes a folder under its own new GUID, which CleanupDeltas later deletes
            // as a whole; when no delta is made, the finally below deletes it.
            string engine = GetEngine(account);
                    
            // target for the delta program
            string deltaPath = System.IO.Path.Combine(engine, Guid.NewGuid().ToString("N"));

            // The engine reads the copy rather than the live file when that file is locked.
            string baselinePath = CreateUnlockedCopy(target, engine);

            var p = new System.Diagnostics.Process
                {
                    StartInfo =
                        {
                            CreateNoWindow = true,
                            Arguments =
                                string.Format("\"{0}\" \"{1}\" \"{2}\" 2> nul", cachedBaselinePath, baselinePath, deltaPath)
                        }
                };
            var fileName = System.IO.Path.Combine(ApplicationSettings.ApplicationFolder, "deltaengine.exe");
            p.StartInfo.FileName = fileName;
            p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            bool bDeltaCreated = false;
            try
            {
                var startTime = DateTime.Now;
                
                p.Start();

                // Waits with no timeout, so a hung engine blocks this thread.
                p.WaitForExit();

                if (log.IsInfoEnabled)
                    log.Info("Calculated duration: [{0}]ms", (DateTime.Now - startTime).TotalMilliseconds);

                if (p.ExitCode != 0)
                {
                    log.Error("Failed to generate delta for source file [{0}]. Exit code [{1}].", target.Path, p.ExitCode);
                    return null;
                }

                // A zero exit code alone is not trusted; the delta file must also exist.
                if (!System.IO.File.Exists(deltaPath))
                {
                    log.Error("Failed to find generated delta for source file [{0}].", target.Path);
                    return null;
                }

                var deltaFile = new DeltaFile(deltaPath, target);
                // cachePK must be a numeric string or this throws, which the catch below turns
                // into a null result.
                deltaFile.ID = long.Parse(cachePK);
                bDeltaCreated = true;
                return deltaFile;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error while generating delta for source file [{0}].", target.Path);
                return null;
            }
            finally
            {
                p.Dispose();
                // No caller gets a DeltaFile to clean up, so the GUID folder (engine folder,
                // unlocked copy, any partial delta) goes here.
                if (!bDeltaCreated)
                {
                    try
                    {
                        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(engine), true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Creates an unlocked copy of a source file, if possible
        /// This is done if the source file is locked, such as an open file.
        /// This allows the engine (deltaengine.exe) in a new process to be able to create a full delta for the source file as it is,
        /// even when the original is opened for reading/writing and has an active handle
        /// </summary>
        /// <param name="source">original source file</param>
        /// <param name="engine">this is where the source will be copied to (the same location where deltaengine.exe is run)</param>
        /// <returns></returns>
        private static string CreateUnlockedCopy(DataUnit source, string engine)
        {
            string copyPath = source.Path;
            // If the copy fails, the original path is returned and the engine tries the locked
            // file.
            if (FileIsLocked(source.Path))
            {
                try
                {
                    //Copy file to the local engine, so that deltaengine has full length access
                    string unlockedCopy = System.IO.Path.Combine(engine, Guid.NewGuid().ToString("N"));

                    using (Stream sourceFileStream = source.OpenStream())
                    {
                        // An empty stream is not copied, and the original path is kept.
                        if ((sourceFileStream != null) && (sourceFileStream != Stream.Null))
                        {
                            using (var unlockedFileStream = new FileStream(unlockedCopy, FileMode.Create, FileAccess.Write))
                            {
                                const int size = 1024 * 1024; //1MB chunks
                                var buffer = new byte[size];
                                int numRead;
                                while ((numRead = sourceFileStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    unlockedFileStream.Write(buffer, 0, numRead);
                                }
                            }
                            copyPath = unlockedCopy;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Could not create unlocked copy of file.");
                }
            }

            return copyPath;
        }

        /// <summary>
        /// Any IOException on open counts as locked, including sharing violations.
        /// </summary>
        private static bool FileIsLocked(string filePath)
        {
            try
            {
                using (File.OpenRead(filePath))
                {
                }
                //file not locked
                return false;
            }
            catch (IOException)
            {
                //file is locked
                return true;
            }
        }

        private static string GetEngine(Client.Library.Core.User.Account account)
        {
            string tempFolder =
                    System.IO.Path.Combine(
                        UserSettings.Load(account.Login).FolderTemp,
                        Guid.NewGuid().ToString());

            string engine = System.IO.Path.Combine(tempFolder, "deltaengine");
            if (!System.IO.Directory.Exists(engine))
            {
                System.IO.Directory.CreateDirectory(engine);
            }
            return engine;
        }

        /// <summary>
        /// Deletes each delta and the GUID folder two levels up that GetEngine made. Errors are
        /// ignored so one failure does not stop the rest.
        /// </summary>
        public static void CleanupDeltas(IEnumerable<DeltaFile> deltas)
        {

            foreach (DeltaFile deltaFile in deltas)
            {
                try
                {
                    System.IO.File.Delete(deltaFile.Path);

                    // delete engine temp folder
                    var engineFolder = System.IO.Path.GetDirectoryName(deltaFile.Path);
                    var tempFolder = System.IO.Path.GetDirectoryName(engineFolder);
                    System.IO.Directory.Delete(tempFolder, true);
                }
                catch { }
            }
        }
    }
}
