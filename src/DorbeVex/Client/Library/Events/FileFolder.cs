using System;
using DorbeVex.Common;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Events.FileFolder
{
    /// <summary>
    /// A file and what happened to it.
    /// </summary>
    public class FileArgs
    {
        public FileArgs(string path, long size, DateTime modificationTime, string message)
        {
            Path = path;
            Size = size;
            ModificationTime = modificationTime;
            Message = message;
        }

        public string Path { get; private set; }

        public long Size { get; private set; }

        public DateTime ModificationTime { get; private set; }

        public string Message { get; private set; }

        public static FileArgs FromUnit(DataUnit unit, string message)
        {
            return new FileArgs(unit.Path(), unit.Size, unit.ModificationTime, message);
        }
    }

    /// <summary>
    /// A file the server has: its size, and the bytes that were sent for it.
    /// </summary>
    public class FileUploadedArgs
    {
        public FileUploadedArgs(string path, long size, DateTime modificationTime, long uploaded, bool? isNew)
        {
            Path = path;
            Size = size;
            ModificationTime = modificationTime;
            Uploaded = uploaded;
            IsNew = isNew;
        }

        public string Path { get; private set; }

        public long Size { get; private set; }

        public DateTime ModificationTime { get; private set; }

        public long Uploaded { get; private set; }

        /// <summary>
        /// True for a file new to the backup, false for a new version; null when not known.
        /// </summary>
        public bool? IsNew { get; private set; }
    }

    public class FileStarted : Event<string, long, FileStatus>
    {
    }

    public class FileStatusChanged : Event<string, FileStatus>
    {
    }

    public class FileWarning : Event<FileArgs>
    {
    }

    public class FileFailed : Event<FileArgs>
    {
    }

    public class FileUploaded : Event<FileUploadedArgs>
    {
    }

    /// <summary>
    /// The server could not register an uploaded file.
    /// </summary>
    public class ProtectFileFailed : Event<FileArgs>
    {
    }

    /// <summary>
    /// A file was sent: its path and size.
    /// </summary>
    public class FileProcessed : Event<string, long>
    {
    }

    /// <summary>
    /// Files were dealt with without a full upload: their paths and total size.
    /// </summary>
    public class FilesProcessed : Event<System.Collections.Generic.IEnumerable<string>, long>
    {
    }

    /// <summary>
    /// Bytes of a file were read for upload: its path and the bytes of this chunk.
    /// </summary>
    public class BytesProgress : Event<string, long>
    {
    }

    /// <summary>
    /// A file had not changed: its path, size and modification time.
    /// </summary>
    public class FileUnchanged : Event<string, long, DateTime>
    {
    }

    /// <summary>
    /// Files had not changed: how many, and their size.
    /// </summary>
    public class FilesUnchanged : Event<long, long>
    {
    }

    /// <summary>
    /// Files left out because a retention policy removes them: how many, and their size.
    /// </summary>
    public class FilesUnderRetentionPolicy : Event<long, long>
    {
    }

    /// <summary>
    /// Files were protected in the local backup: how many, and their size.
    /// </summary>
    public class FileProtectedLocally : Event<long, long>
    {
    }

    /// <summary>
    /// A file will be removed by a retention policy: its path, the days left, when the user was
    /// told and the policy.
    /// </summary>
    public class FileToRemoveByRetentionPolicy : Event<string, int, DateTime, DorbeVex.Client.Library.Core.FileFolderPolicy.RetentionPolicyType>
    {
    }

    public class FileDeletedByRetentionPolicy : Event<string, DorbeVex.Client.Library.Core.FileFolderPolicy.FileDeletedByRetentionPolicyLocation>
    {
    }
}
