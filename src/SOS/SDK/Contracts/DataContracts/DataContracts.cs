/*
 * Data shapes exchanged with the SDK service. They cover the session identity, sign-in
 * credentials, account information, user settings, the online backup selection and the items
 * listed for recovery, plus the enums these use. Every type is a plain property bag except
 * IdentityContract, whose matching Equals and GetHashCode let it serve as a dictionary key.
 */
using System;
using SOS.SDK.Contracts.DataContracts.Enums;

namespace SOS.SDK.Contracts.DataContracts
{
    /// <summary>
    /// The token of a signed-in SDK session; two identities with the same token are the same session.
    /// </summary>
    public class IdentityContract
    {
        public string SdkToken { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as IdentityContract;
            // Tokens compare ordinally, so case matters; two identities whose tokens are both null
            // are equal.
            return other != null && string.Equals(other.SdkToken, SdkToken, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            // Agrees with Equals: equal tokens give equal hashes, and null tokens both hash to 0.
            return SdkToken == null ? 0 : SdkToken.GetHashCode();
        }
    }

    /// <summary>
    /// Holds a login and password, a server token, or both; it is sent in SignInRequest and with
    /// each network share.
    /// </summary>
    public class CredentialsContract
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public string ServerAuthToken { get; set; }
    }

    public class AccountInfoContract
    {
        public string Login { get; set; }

        public string Email { get; set; }

        public long AccountSize { get; set; }

        /// <summary>
        /// Left unset, this is Off, the enum's first value.
        /// </summary>
        public CacheLevelContract CacheLevel { get; set; }

        public bool IsBackupBlockedDueToAccountOverQuota { get; set; }
    }

    public class UserSettingsContract
    {
        public string FolderCache { get; set; }

        public string FolderTemp { get; set; }

        public ExclusionFilesSettingsContract ExclusionFilesSettings { get; set; }

        public OnlineBackupFilterContract OnlineBackupFilter { get; set; }

        public ThrottlingSettingsContract ThrottlingSettings { get; set; }
    }

    public class ExclusionFilesSettingsContract
    {
        public string[] ExcludedExtensions { get; set; }
    }

    public class OnlineBackupFilterContract
    {
        public long MaxFileSizeMb { get; set; }

        public bool ExcludeHiddenFiles { get; set; }

        public bool ExcludeSystemFiles { get; set; }
    }

    /// <summary>
    /// Each limit comes with its own flag that switches it on.
    /// </summary>
    public class ThrottlingSettingsContract
    {
        public bool ThrottlingEnabled { get; set; }

        public long ThrottlingMbPerDay { get; set; }

        public bool SpeedThrottlingEnabled { get; set; }

        public long SpeedThrottlingKbPerSecond { get; set; }
    }

    public class ServerAuthTokenExpiredContract
    {
        public string AccountLogin { get; set; }
    }

    /// <summary>
    /// A number of files and their total size in bytes; every progress bucket of the jobs uses this
    /// shape.
    /// </summary>
    public class CountAndSizeContract
    {
        public long Count { get; set; }

        public long SizeBytes { get; set; }
    }

    public class FileStateContract
    {
        public string Name { get; set; }

        public long CompletedSizeBytes { get; set; }

        public long TotalSizeBytes { get; set; }

        public string Status { get; set; }
    }

    public class OnlineBackupSettingsContract
    {
        /// <summary>
        /// The folders and files to include and the paths to exclude.
        /// </summary>
        public FilesetContract ProtectFileset { get; set; }

        public NetShareContract[] NetShares { get; set; }
    }

    public class FilesetContract
    {
        public FilesetDirContract[] IncludedDirs { get; set; }

        public FilesetFileContract[] IncludedFiles { get; set; }

        public FilesetExcludeItemContract[] Excludes { get; set; }
    }

    public class FilesetDirContract
    {
        public string DirectoryPath { get; set; }
    }

    public class FilesetFileContract
    {
        public string FilePath { get; set; }
    }

    public class FilesetExcludeItemContract
    {
        public string ExcludePath { get; set; }
    }

    /// <summary>
    /// A network share in the backup selection, with the credentials used to reach it.
    /// </summary>
    public class NetShareContract
    {
        public string RemoteName { get; set; }

        public CredentialsContract Credentials { get; set; }
    }

    /// <summary>
    /// A file or folder of the account's backup, as listed for recovery.
    /// </summary>
    public class RecoveryItemContract
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public bool IsFolder { get; set; }

        public long SizeBytes { get; set; }

        public DateTime ModifiedUtc { get; set; }
    }
}

namespace SOS.SDK.Contracts.DataContracts.Enums
{
    /// <summary>
    /// Enum values follow declaration order from 0, so a session whose State was never set reads
    /// Scheduled. Inserting a member renumbers every member after it.
    /// </summary>
    public enum SessionStateContract
    {
        Scheduled,
        Running,
        Canceled,
        Error,
        Success
    }

    public enum MessageTypeContract
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Left unset, a recovery request's ConflictResolution is Error, the first value.
    /// </summary>
    public enum ConflictResolutionContract
    {
        Error,
        Override
    }

    public enum SecurityTypeContract
    {
        Standard,
        PrivateKey
    }

    public enum CacheLevelContract
    {
        Off,
        Full,
        Bounded
    }

    public enum BackupStatesContract
    {
        Inactive,
        RunningIndex,
        RunningSchedered,
        RunningManual
    }

    /// <summary>
    /// None is the value of an unset FaultReason.
    /// </summary>
    public enum BackupFaultReasonResultContract
    {
        None,
        OverQuota,
        Other
    }
}
