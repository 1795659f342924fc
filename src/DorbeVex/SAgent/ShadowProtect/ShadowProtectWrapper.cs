/*
 * Thin wrappers that expose the ShadowProtect API's service, jobs and tasks through plain
 * properties. ShadowProtectWrapper queries the static service, and Job, JobTask and BackupJob read
 * fields of the API's job and task objects.
 */
namespace DorbeVex.SAgent.ShadowProtect.ImportClassWrappers
{
    using System.Collections.Generic;
    using System.Linq;
    using global::ShadowProtect.Api;

    /// <summary>
    /// ShadowProtect's job interface as the observer reads it.
    /// </summary>
    public class ShadowProtectWrapper
    {
        /// <summary>
        /// Whether ShadowProtect is installed here.
        /// </summary>
        public bool IsValid
        {
            get { return ShadowProtectService.Installed; }
        }

        public string GetSerial()
        {
            return ShadowProtectService.Serial;
        }

        public IEnumerable<Job> Jobs
        {
            // Each read queries the service again and fixes the list at that moment; each Job
            // still reads its SpJob's properties when they are asked for.
            get { return ShadowProtectService.Jobs().Select(j => new Job(j)).ToList(); }
        }

        public BackupJob GetBackupJobById(string id)
        {
            // Only a backup job matches; an unknown id, or a job that is not a backup, yields
            // null.
            var job = ShadowProtectService.Jobs().FirstOrDefault(j => j.Id == id && j.IsBackup);
            return job == null ? null : new BackupJob(job);
        }
    }

    public class Job
    {
        private readonly SpJob job;

        public Job(SpJob job)
        {
            this.job = job;
        }

        public string ID
        {
            get { return job.Id; }
        }

        public string Description
        {
            get { return job.Description; }
        }

        public bool IsBackup
        {
            get { return job.IsBackup; }
        }

        public bool IsRunning
        {
            get { return job.IsRunning; }
        }

        public int Status
        {
            get { return job.Status; }
        }

        public IEnumerable<JobTask> Tasks
        {
            // Builds a fresh JobTask list on each read.
            get { return job.Tasks.Select(t => new JobTask(t)).ToList(); }
        }
    }

    public class JobTask
    {
        private readonly SpTask task;

        public JobTask(SpTask task)
        {
            this.task = task;
        }

        public bool IsRunning
        {
            get { return task.IsRunning; }
        }

        public int Progress
        {
            get { return task.Progress; }
        }

        public string ImageName
        {
            get { return task.ImageName; }
        }
    }

    public class BackupJob
    {
        public BackupJob(SpJob job)
        {
            // The volume array is taken when the wrapper is built and not read from the job again.
            Volumes = job.Volumes;
        }

        public string[] Volumes { get; private set; }
    }
}
