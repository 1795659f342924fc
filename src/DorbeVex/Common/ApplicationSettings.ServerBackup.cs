using System.IO;

namespace DorbeVex.Common
{
    /// <summary>
    /// Where the servers of this machine that the agent backs up keep their data, and where the
    /// agent stages their backups.
    /// </summary>
    public static partial class ApplicationSettings
    {
        private static string exchangeDataFolder;
        private static string sqlServerDataFolder;
        private static string bareMetalVolumesFolder;

        /// <summary>
        /// The folder of Exchange Server's mailbox databases.
        /// </summary>
        public static string ExchangeDataFolder
        {
            get { return exchangeDataFolder ?? Setting("ExchangeDataFolder", Path.Combine(DataFolder, "Exchange")); }
            set { exchangeDataFolder = value; }
        }

        /// <summary>
        /// The folder of SQL Server's databases.
        /// </summary>
        public static string SqlServerDataFolder
        {
            get { return sqlServerDataFolder ?? Setting("SqlServerDataFolder", Path.Combine(DataFolder, "SqlServer")); }
            set { sqlServerDataFolder = value; }
        }

        /// <summary>
        /// The folder the volumes of a bare-metal image are found in, one folder per volume letter.
        /// </summary>
        public static string BareMetalVolumesFolder
        {
            get { return bareMetalVolumesFolder ?? Setting("BareMetalVolumesFolder", Path.GetPathRoot(DataFolder)); }
            set { bareMetalVolumesFolder = value; }
        }

        /// <summary>
        /// The folder a database backup is staged in before it is uploaded, unless the database
        /// names its own.
        /// </summary>
        public static string ServerBackupTempFolder
        {
            get { return Setting("ServerBackupTempFolder", Path.Combine(DataFolder, "ServerBackup")); }
        }
    }
}
