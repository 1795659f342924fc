namespace DorbeVex.SAgent.ShadowProtect
{
    using System;
    using System.Collections.Generic;
    using DorbeVex.SAgent.Contracts;

    /// <summary>
    /// A ShadowProtect backup job as the agent reports it: its volumes, the images its tasks
    /// wrote and its last state.
    /// </summary>
    public class ShadowProtectJob
    {
        private readonly List<string> imageNames = new List<string>();

        public ShadowProtectJob(Guid id, string description, string[] volumes)
        {
            Id = id;
            Name = description;
            Volumes = volumes;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public IEnumerable<string> Volumes { get; private set; }

        public IEnumerable<string> ImageNames
        {
            get { return imageNames; }
        }

        public ShadowProtectJobStatus Status { get; set; }

        public BackupType BackupType
        {
            get { return BackupType.DiskImage; }
        }

        /// <summary>
        /// Notes an image the job writes, once.
        /// </summary>
        public void AddImageName(string imageName)
        {
            if (!string.IsNullOrEmpty(imageName) && !imageNames.Contains(imageName))
                imageNames.Add(imageName);
        }
    }
}
