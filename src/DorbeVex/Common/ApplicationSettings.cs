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
    public static class ApplicationSettings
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

        /// <summary>
        /// Whether files with this extension may be kept in the cache: all but those the
        /// "NoCacheExtensions" setting lists (separated by ';').
        /// </summary>
        public static bool CanCacheExtension(string extension)
        {
            var excluded = Setting("NoCacheExtensions", string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return !Array.Exists(excluded, e => string.Equals(e.Trim(), extension, StringComparison.OrdinalIgnoreCase));
        }

        public static string Setting(string name, string defaultValue)
        {
            return ConfigurationManager.AppSettings[name] ?? defaultValue;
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
