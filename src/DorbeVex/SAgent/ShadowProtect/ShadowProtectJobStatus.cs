/*
 * Job lifecycle states with explicit numeric values; Unknown is 0, so a default-initialized value
 * reads as Unknown.
 */
namespace DorbeVex.SAgent.ShadowProtect
{
    public enum ShadowProtectJobStatus
    {
        Unknown = 0,
        Init = 1,
        Initialized = 2,
        Queued = 3,
        Running = 4,
        Aborting = 5,
        Aborted = 6,
        Failed = 7,
        Failedqueued = 8,
        Completed = 9,
        Completedqueued = 10,
        Deleted = 11,
        Expired = 12,
        Disabled = 13
    }
}
