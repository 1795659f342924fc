// Stand-in for StorageCraft ShadowProtect (its job management interface and the SPBackup process
// that runs its backup jobs), which does not exist here. It is installed with a licence serial and
// has no job until one is started; a started backup job runs in a process named SPBackup (a copy
// of the system's sleep program) until it is stopped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ShadowProtect.Api
{
    public class SpTask
    {
        public bool IsRunning { get; set; }

        public int Progress { get; set; }

        public string ImageName { get; set; }
    }

    public class SpJob
    {
        public string Id { get; set; }

        public string Description { get; set; }

        public bool IsBackup { get; set; }

        public bool IsRunning { get; set; }

        /// <summary>
        /// The job's state code (running 4, aborted 6, failed 7, completed 9...).
        /// </summary>
        public int Status { get; set; }

        public string[] Volumes { get; set; }

        public List<SpTask> Tasks { get; set; }
    }

    public static class ShadowProtectService
    {
        public const string ProcessName = "SPBackup";
        private static readonly List<SpJob> JobList = new List<SpJob>();
        private static Process backupProcess;
        private static int jobReads;

        static ShadowProtectService()
        {
            Installed = true;
            Serial = "SP-STANDIN-0001";
        }

        public static bool Installed { get; set; }

        public static string Serial { get; set; }

        /// <summary>
        /// How many times the jobs were read.
        /// </summary>
        public static int JobReads
        {
            get { return jobReads; }
        }

        public static IList<SpJob> Jobs()
        {
            Interlocked.Increment(ref jobReads);
            lock (JobList)
                return JobList.ToList();
        }

        /// <summary>
        /// Starts a backup job of the volumes with one running task, in the SPBackup process.
        /// </summary>
        public static SpJob StartBackupJob(string description, params string[] volumes)
        {
            var job = new SpJob
            {
                Id = Guid.NewGuid().ToString(),
                Description = description,
                IsBackup = true,
                IsRunning = true,
                Status = 4,
                Volumes = volumes,
                Tasks = new List<SpTask> { new SpTask { IsRunning = true, ImageName = description + ".spf" } }
            };
            lock (JobList)
            {
                JobList.Add(job);
                if (backupProcess == null)
                    backupProcess = StartProcess();
            }
            return job;
        }

        /// <summary>
        /// Ends the job with that state code; the SPBackup process ends with the last running job.
        /// </summary>
        public static void StopJob(SpJob job, int status)
        {
            lock (JobList)
            {
                job.IsRunning = false;
                job.Status = status;
                job.Tasks.ForEach(t => t.IsRunning = false);
                if (backupProcess != null && JobList.All(j => !j.IsRunning))
                {
                    backupProcess.Kill();
                    backupProcess.WaitForExit();
                    backupProcess.Dispose();
                    backupProcess = null;
                }
            }
        }

        private static Process StartProcess()
        {
            var sleep = new[] { "/bin/sleep", "/usr/bin/sleep" }.First(File.Exists);
            var folder = Path.Combine(Path.GetTempPath(), "shadowprotect-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var program = Path.Combine(folder, ProcessName);
            File.Copy(sleep, program);
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            return Process.Start(new ProcessStartInfo(program, "3600") { UseShellExecute = false });
        }
    }
}
