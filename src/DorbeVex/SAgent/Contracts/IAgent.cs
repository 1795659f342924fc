/*
 * Defines the agent's session-based service and the callback contract through which it reports
 * back to the clients that call it. SessionMode.Required means the binding must carry sessions, as
 * AgentBinding's net.tcp binding does, and each client proxy is its own session with its own
 * callback channel. Every IAgentMonitor operation is one-way, so the agent sends status, progress
 * and messages without waiting for a monitor's reply, and a monitor's exception is not returned to
 * the agent.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace DorbeVex.SAgent.Contracts
{
    /// <summary>
    /// The agent service: clients connect a monitor, ask for backups and control the running one.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAgentMonitor), SessionMode = SessionMode.Required)]
    public interface IAgent
    {
        /// <summary>
        /// The callback channel the agent reaches belongs to this call's session, so a client keeps
        /// that proxy open for as long as it wants IAgentMonitor calls.
        /// </summary>
        [OperationContract]
        void Connect();

        [OperationContract]
        void Disconnect();

        [OperationContract]
        void CleanupCache(CleanupCacheRequest req);

        [OperationContract]
        bool IsIdle();

        /// <summary>
        /// Queues the request; the agent runs its queue after the call has returned.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NewBackupRequest(Request req);

        /// <summary>
        /// Unlike NewBackupRequest, these controls are request-reply: the caller waits until the
        /// agent has returned, and a failure comes back to the caller as a fault.
        /// </summary>
        [OperationContract]
        void CancelBackup();

        [OperationContract]
        void ResumeBackup();

        [OperationContract]
        void PauseBackup();

        [OperationContract]
        Tuple<string, List<string>>[] GetFailedFiles();

        [OperationContract]
        bool ProcessHasWritePermission(ProcessHasWritePermissionRequest request);

        [OperationContract]
        void ReloadThrottlingSettings();

        [OperationContract]
        AgentStatus GetStatus();
    }

    /// <summary>
    /// What the agent tells its connected monitors.
    /// </summary>
    public interface IAgentMonitor
    {
        [OperationContract(IsOneWay = true)]
        void StatusChanged(AgentStatus status);

        [OperationContract(IsOneWay = true)]
        void BackupSessionRunning(BackupType type, string login);

        [OperationContract(IsOneWay = true)]
        void BackupSessionStarted(BackupType type, string login);

        [OperationContract(IsOneWay = true)]
        void BackupSessionCompleted(BackupType type, string login, string errorMessage);

        [OperationContract(IsOneWay = true)]
        void SetBackupSummary(BackupSummary summary);

        [OperationContract(IsOneWay = true)]
        void Notify(MessageType type, string message);

        [OperationContract(IsOneWay = true)]
        void NotifyInstantSpeedChanged(long bytesPerSecond);

        /// <summary>
        /// NotifyBackupStateChanged and Ping both carry a BackupStateCounters snapshot.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyBackupStateChanged(BackupStateCounters counters);

        [OperationContract(IsOneWay = true)]
        void BytesUploaded(long bytes);

        [OperationContract(IsOneWay = true)]
        void Ping(BackupStateCounters counters);

        [OperationContract(IsOneWay = true)]
        void SetBytesToProcess(long bytes);
    }
}
