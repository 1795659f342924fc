using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.ServerBackup.Core;

namespace DorbeVex.Client.Library.Core.ServerBackup.SQL
{
    /// <summary>
    /// A database of the SQL Server instance.
    /// </summary>
    public class MsSqlDatabase : ServerDatabase
    {
        public MsSqlDatabase(ServerUnit instance, string name)
            : base(instance, name)
        {
        }
    }

    /// <summary>
    /// The login's SQL Server databases.
    /// </summary>
    public class MsSqlRepository : ServerDatabaseRepository
    {
        public MsSqlRepository(string login)
            : base(login, "Sql")
        {
        }
    }

    /// <summary>
    /// A file of a database backup: a copy in the temp folder, sent to the cloud under the
    /// backup's folder.
    /// </summary>
    public class MSSqlBackupsetFile : BackupsetFile
    {
        private readonly string cloudPath;

        public MSSqlBackupsetFile(string path, string cloudPath)
            : base(path)
        {
            this.cloudPath = cloudPath;
        }

        public override string ProtectPath()
        {
            return cloudPath;
        }
    }
}
