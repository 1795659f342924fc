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
}
