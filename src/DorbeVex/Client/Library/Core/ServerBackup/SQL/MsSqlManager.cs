using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Core.ShadowCopy;
using DorbeVex.Common;
using Microsoft.SqlServer;

namespace DorbeVex.Client.Library.Core.ServerBackup.SQL
{
    /// <summary>
    /// The databases of this machine's SQL Server, as the login backs them up.
    /// </summary>
    public class MsSqlManager : IDisposable
    {
        private IList<ServerDatabase> databases;

        /// <summary>
        /// The server is reached with the SQL Server login's credentials, or as the agent's own
        /// Windows account when none are given.
        /// </summary>
        public MsSqlManager(IVssBackup vss, MsSqlRepository repository, WindowsCredentials credentials)
        {
            Vss = vss;
            Repository = repository;
            Credentials = credentials;
            Server = new SqlServerInstance(ApplicationSettings.SqlServerDataFolder);
        }

        public IVssBackup Vss { get; private set; }

        public MsSqlRepository Repository { get; private set; }

        public WindowsCredentials Credentials { get; private set; }

        public SqlServerInstance Server { get; private set; }

        /// <summary>
        /// The databases the login chose, online or not.
        /// </summary>
        public IEnumerable<ServerDatabase> LoadDatabasesForBackup()
        {
            return GetKnownDatabases().Where(d => d.SelectedForBackup).ToList();
        }

        /// <summary>
        /// Every database of the server, read once.
        /// </summary>
        public IList<ServerDatabase> GetKnownDatabases()
        {
            return databases ?? (databases = Server.GetDatabases().Select(ToDatabase).ToList());
        }

        public void Dispose()
        {
        }

        private ServerDatabase ToDatabase(SqlDatabase sqlDatabase)
        {
            var files = sqlDatabase.Files().ToList();
            var database = new MsSqlDatabase(new ServerUnit(sqlDatabase.Instance), sqlDatabase.Name)
            {
                DatabaseID = sqlDatabase.Instance + "\\" + sqlDatabase.Name,
                DatabaseFile = files.FirstOrDefault(),
                Offline = !sqlDatabase.Online,
                Size = files.Sum(f => new FileInfo(f).Length)
            };
            database.ModificationTime = files.Count == 0 ? DateTime.Now : files.Max(f => File.GetLastWriteTime(f));
            Repository.Load(database);
            return database;
        }
    }
}
