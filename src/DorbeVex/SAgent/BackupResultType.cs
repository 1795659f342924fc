/*
 * Lists the kinds of per-file backup results, three counts of files and three byte sizes, each
 * with a fixed integer value.
 */
using DorbeVex.Common;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Common.Logging;
using SOS.Contracts.BackupServer.RDSS;
using SOS.SharedEverywhere;

namespace DorbeVex.SAgent
{
    public enum BackupResultType
    {
        FileUploaded = 0,
        FileUnchanged = 1,
        FileProcessed = 2,
        UploadedFileSize = 3,
        ErrorFileSize = 4,
        UnchangedFileSize = 5
    }
}
