using System.IO;

namespace DorbeVex.Common
{
    /// <summary>
    /// The settings of the backup runs.
    /// </summary>
    public static partial class ApplicationSettings
    {
        /// <summary>
        /// Whether locked files of Advanced Folder backups are copied from shadow copies.
        /// </summary>
        public static bool EnableVssForImageStream
        {
            get { return bool.Parse(Setting("EnableVssForImageStream", "false")); }
        }

        /// <summary>
        /// How many entries are asked of the server's recovery lists at once.
        /// </summary>
        public static int RecoveryBatchSize
        {
            get { return int.Parse(Setting("RecoveryBatchSize", "1000")); }
        }

        /// <summary>
        /// The name the program shows for itself, in reports and the event log.
        /// </summary>
        public static string ApplicationCaptionBranded
        {
            get { return Setting("ApplicationCaption", "Online Backup"); }
        }

        /// <summary>
        /// The sender of the email reports; none by default.
        /// </summary>
        public static string EmailReportsFromAddress
        {
            get { return Setting("EmailReportsFromAddress", string.Empty); }
        }

        /// <summary>
        /// The address the logo of the email reports links to; none by default.
        /// </summary>
        public static string LogoUrl()
        {
            return Setting("LogoUrl", string.Empty);
        }
    
        /// <summary>
        /// Where the backup set reports of a user's runs are written.
        /// </summary>
        public static string CsvReportsFolderFor(string username)
        {
            return Path.Combine(Setting("CsvReportsFolder", Path.Combine(DataFolder, "Reports")), username);
        }

        /// <summary>
        /// Where the error reports of a user's runs are written.
        /// </summary>
        public static string CsvErrorReportsFolderFor(string username)
        {
            return Path.Combine(Setting("CsvErrorReportsFolder", Path.Combine(DataFolder, "ErrorReports")), username);
        }

        /// <summary>
        /// For how many days the backup set reports are kept.
        /// </summary>
        public static int CsvReportsKeepLast
        {
            get { return int.Parse(Setting("CsvReportsKeepLast", "30")); }
        }
    }
}
