using System;
using System.Collections.Generic;

namespace DorbeVex.Client.Library.Core.FileFolderPolicy
{
    /// <summary>
    /// Why a file is to be removed from the backup.
    /// </summary>
    public enum RetentionPolicyType
    {
        /// <summary>
        /// It was deleted on the computer and its backup is kept only for a while.
        /// </summary>
        DeletedFiles,

        /// <summary>
        /// It has not changed for longer than the backup keeps unchanged files.
        /// </summary>
        RemoveUnchanged
    }

    public enum FileDeletedByRetentionPolicyLocation
    {
        Archive,
        BackupLocations
    }

    /// <summary>
    /// A file a retention policy will remove, and when.
    /// </summary>
    public class FileRetentionPolicyInfo
    {
        public FileRetentionPolicyInfo(string fullName, int daysToDeletion, DateTime notificationSentOn, RetentionPolicyType policyType)
        {
            FullName = fullName;
            DaysToDeletion = daysToDeletion;
            NotificationSentOn = notificationSentOn;
            PolicyType = policyType;
        }

        public string FullName { get; private set; }

        public int DaysToDeletion { get; private set; }

        public DateTime NotificationSentOn { get; private set; }

        public RetentionPolicyType PolicyType { get; private set; }

        /// <summary>
        /// Orders by the date of deletion: the soonest first, or the latest first.
        /// </summary>
        public static IComparer<FileRetentionPolicyInfo> GetDateComparer(bool soonestFirst)
        {
            return Comparer<FileRetentionPolicyInfo>.Create((a, b) =>
                (soonestFirst ? 1 : -1) * a.NotificationSentOn.AddDays(a.DaysToDeletion).CompareTo(b.NotificationSentOn.AddDays(b.DaysToDeletion)));
        }
    }

    public static class FileFolderRetentionPolicyTypeHelper
    {
        public static string ToLocalizableString(RetentionPolicyType type)
        {
            return type == RetentionPolicyType.DeletedFiles ? "Deleted files" : "Unchanged files";
        }
    }
}
