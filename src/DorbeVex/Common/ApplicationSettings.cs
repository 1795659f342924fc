using System;
using System.Configuration;
using System.IO;
using SOS.SharedContext.Logging;

namespace DorbeVex.Common
{
    /// <summary>
    /// The program's settings, read from the appSettings of its config file; folders lie under the
    /// data folder unless the config names them.
    /// </summary>
    public static partial class ApplicationSettings
    {
        private static string dataFolder;

        /// <summary>
        /// The folder the program keeps its data in: the "DataFolder" setting, else "Data" beside the
        /// program.
        /// </summary>
        public static string DataFolder
        {
            get { return dataFolder ?? (dataFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("DataFolder", "Data")))); }
            set { dataFolder = value; }
        }

        public static string LogsFolder
        {
            get { return Setting("LogsFolder", Path.Combine(DataFolder, "Logs")); }
        }

        public static string LogFileName
        {
            get { return Setting("LogFileName", "SAgent.log"); }
        }

        public static LogLevel LogLevelE
        {
            get { return (LogLevel)Enum.Parse(typeof(LogLevel), Setting("LogLevel", "Info"), true); }
        }

        /// <summary>
        /// Whether the program is an SDK client that needs its own channel to the SDK service.
        /// </summary>
        public static bool IsNeedToCreateSDKChannel
        {
            get { return bool.Parse(Setting("IsNeedToCreateSDKChannel", "false")); }
        }

        private static string serverUrl;

        /// <summary>
        /// The address under which the provider's services are found, each at its contract's name.
        /// </summary>
        public static string ServerUrl
        {
            get { return serverUrl ?? Setting("ServerUrl", "http://127.0.0.1:8734/"); }
            set { serverUrl = value; }
        }

        private static string uploadUrl;

        /// <summary>
        /// The upload server's address.
        /// </summary>
        public static string UploadUrl
        {
            get { return uploadUrl ?? Setting("UploadUrl", "http://127.0.0.1:8735/upload/"); }
            set { uploadUrl = value; }
        }

        /// <summary>
        /// Whether files with this extension may be kept in the cache: all but those the
        /// "NoCacheExtensions" setting lists (separated by ';').
        /// </summary>
        public static bool CanCacheExtension(string extension)
        {
            var excluded = Setting("NoCacheExtensions", string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return !Array.Exists(excluded, e => string.Equals(e.Trim(), extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// How many files the server is asked about or told of in one call.
        /// </summary>
        public static int GetConfirmBatchSize()
        {
            return int.Parse(Setting("ConfirmBatchSize", "500"));
        }

        /// <summary>
        /// Whether unchanged files are found from all fingerprints read at once.
        /// </summary>
        public static bool UseCacheOnCloudExclude
        {
            get { return bool.Parse(Setting("UseCacheOnCloudExclude", "true")); }
        }

        /// <summary>
        /// How many files are hashed at once.
        /// </summary>
        public static int HashesThreadLimit
        {
            get { return int.Parse(Setting("HashesThreadLimit", "2")); }
        }

        public static string VersionString
        {
            get { return typeof(ApplicationSettings).Assembly.GetName().Version.ToString(); }
        }

        public static string VersionStringForHttp
        {
            get { return "SAgent/" + VersionString; }
        }

        public static string Setting(string name, string defaultValue)
        {
            return ConfigurationManager.AppSettings[name] ?? defaultValue;
        }
    }

    /// <summary>
    /// What this build of the agent is.
    /// </summary>
    public static class BuildSettings
    {
        /// <summary>
        /// Whether this is the build for the Managed Upload edition, which has no file retention.
        /// </summary>
        public static bool IsPmu
        {
            get { return bool.Parse(ApplicationSettings.Setting("IsPmu", "false")); }
        }

        /// <summary>
        /// Whether the agent checks the accounts' remote backup policies.
        /// </summary>
        public static bool PollRemotePolicy
        {
            get { return bool.Parse(ApplicationSettings.Setting("PollRemotePolicy", "true")); }
        }

        /// <summary>
        /// Whether the agent checks the accounts' Advanced Folder settings for their schedules.
        /// </summary>
        public static bool PollAdvRemoteSettings
        {
            get { return bool.Parse(ApplicationSettings.Setting("PollAdvRemoteSettings", "true")); }
        }

        /// <summary>
        /// Whether accounts that ask for it get an email report of each backup.
        /// </summary>
        public static bool BackupReportsEnabled
        {
            get { return bool.Parse(ApplicationSettings.Setting("BackupReportsEnabled", "true")); }
        }
    }

    public static class LocalizationManager
    {
        /// <summary>
        /// Gives the current thread the culture of the "Culture" setting, else the machine's.
        /// </summary>
        public static void SetAppCultureToCurrentThread()
        {
            var name = ApplicationSettings.Setting("Culture", null);
            if (!string.IsNullOrEmpty(name))
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
        }
    }

    public static class Design
    {
        /// <summary>
        /// True while a designer hosts the code rather than the program itself.
        /// </summary>
        public static bool Mode
        {
            get { return System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime; }
        }
    }
}
