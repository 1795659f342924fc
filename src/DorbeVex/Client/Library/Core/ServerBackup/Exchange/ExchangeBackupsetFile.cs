using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.ShadowCopy;

namespace DorbeVex.Client.Library.Core.ServerBackup.Exchange
{
    /// <summary>
    /// A file of a database backup: a copy in the temp folder, sent to the cloud under the
    /// backup's folder.
    /// </summary>
    public class ExchangeBackupsetFile : BackupsetFile
    {
        private readonly string cloudPath;

        public ExchangeBackupsetFile(string sourceFile, string cloudPath, IVssBackup vss)
            : base(sourceFile)
        {
            this.cloudPath = cloudPath;
            Vss = vss;
        }

        /// <summary>
        /// The shadow copy the file was taken from.
        /// </summary>
        public IVssBackup Vss { get; private set; }

        public override string ProtectPath()
        {
            return cloudPath;
        }
    }
}
