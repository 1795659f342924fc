using System;
using DorbeVex.Client.Library.Core.User;

namespace DorbeVex.SAgent.Contracts
{
    /// <summary>
    /// A request for one backup run.
    /// </summary>
    public class Request
    {
        public Guid BackupSessionId { get; set; }

        /// <summary>
        /// The backup set to run where a type has several (an Advanced Folder, say).
        /// </summary>
        public string Id { get; set; }

        public BackupType Type { get; set; }

        public ScheduleTypes ScheduleType { get; set; }

        public Credentials Credo { get; set; }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// The end of the backup window; a run still going at that time is cancelled.
        /// </summary>
        public DateTime EndTime { get; set; }

        public bool IgnorePolicy { get; set; }

        public NetShare[] NetShares { get; set; }

        public string WindowsUser { get; set; }

        public string CallingProcessName { get; set; }
    }

    public class CleanupCacheRequest
    {
        public Credentials Credo { get; set; }

        public string WindowsUser { get; set; }

        public string CallingProcessName { get; set; }
    }

    public class ProcessHasWritePermissionRequest
    {
        public int ProcessId { get; set; }

        public string DirectoryPath { get; set; }
    }

    public class NetShare
    {
        public string RemoteName { get; set; }

        public string LocalName { get; set; }

        public Credentials Credo { get; set; }
    }

    public enum AgentStatus
    {
        None,
        Running,
        Suspended,
        Cancelling
    }

    public enum MessageType
    {
        Info,
        Warn,
        Error
    }

    public enum ScheduleTypes
    {
        Legacy,
        OnceOnly
    }
}
