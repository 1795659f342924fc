using System;
using System.Reflection;

namespace DorbeVex.Common
{
    public static partial class ApplicationSettings
    {
        /// <summary>
        /// Whether scheduled files-and-folders backups run with the highest privileges of their
        /// Windows account.
        /// </summary>
        public static bool RunUploadAgentWithHighestPrivileges
        {
            get { return bool.Parse(Setting("RunUploadAgentWithHighestPrivileges", "true")); }
        }

        /// <summary>
        /// The program's name where it is shown to the user, as in the names of its scheduled
        /// tasks.
        /// </summary>
        public static string ApplicationCaptionEmbedded
        {
            get { return Setting("ApplicationCaptionEmbedded", "DorbeVex Backup"); }
        }

        /// <summary>
        /// The program a scheduled backup task starts: the "ScheduledBackupProgram" setting, else
        /// the running program.
        /// </summary>
        public static string ScheduledBackupProgram
        {
            get { return Setting("ScheduledBackupProgram", (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location); }
        }
    }
}
