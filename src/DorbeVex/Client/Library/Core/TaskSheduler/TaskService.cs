/*
 * Creates and deletes the Windows scheduled tasks that start the scheduled backup program for a
 * login. Every task name is built by ScheduledTaskNaming.Name from the embedded application
 * caption, a kind of backup and the login. Every argument string comes from Arguments, which
 * always adds the Scheduled flag. Each operation opens its own Scheduler and disposes it when
 * done. Only the file-and-folder task takes the highest-privileges choice from the caller, while
 * the server, ImageStream and bare metal tasks always pass true.
 */
using System;
using System.Linq;
using DorbeVex.Common;
using DorbeVex.SAgent.Contracts;
using SOS.Integration.Scheduler2;

namespace DorbeVex.Client.Library.Core.TaskSheduler
{
    /// <summary>
    /// The scheduled backup tasks of the logins: each starts the scheduled backup program with the
    /// login and the kind of backup ("/login "name" /type "FileAndFolder, Scheduled"").
    /// </summary>
    public static class TaskService
    {
        public static string GetOnlineBackupTaskName(string login)
        {
            return ScheduledTaskNaming.Name(ApplicationSettings.ApplicationCaptionEmbedded, "Backup", login);
        }

        public static string GetImageStreamTaskName(string login, string folderId)
        {
            // All ImageStream tasks of a login share one prefix ending in " - ". For example,
            // caption X, login bob and folder 7 give "X ImageStream Backup - bob - 7", which lets
            // DeleteImageStreamTasks find them by prefix.
            return ImageStreamTaskPrefix(login) + folderId;
        }

        public static void DeleteTask(string name)
        {
            using (var scheduler = new Scheduler())
                scheduler.DeleteTask(name);
        }

        public static void SaveOnlineBackupTask(string login, TaskTime time, ScheduledTaskIdentity identity, bool highestPrivileges)
        {
            Save(GetOnlineBackupTaskName(login), time, identity, Arguments(login, BackupType.FileAndFolder), highestPrivileges);
        }

        /// <summary>
        /// Server backups need an administrator's rights, so their tasks run with the highest
        /// privileges.
        /// </summary>
        public static void SaveTaskExchange(string login, TaskTime time, ScheduledTaskIdentity identity, bool isFull)
        {
            // Full and incremental tasks get different names, so both kinds can be saved for the
            // same login.
            Save(ScheduledTaskNaming.GetExchangeTaskName(ApplicationSettings.ApplicationCaptionEmbedded, login, isFull), time, identity,
                Arguments(login, BackupType.Exchange | Incremental(isFull)), true);
        }

        public static void SaveTaskMsSql(string login, TaskTime time, ScheduledTaskIdentity identity, bool isFull)
        {
            Save(ScheduledTaskNaming.GetMsSqlTaskName(ApplicationSettings.ApplicationCaptionEmbedded, login, isFull), time, identity,
                Arguments(login, BackupType.SqlServer | Incremental(isFull)), true);
        }

        public static void DeleteImageStreamTasks(string login)
        {
            using (var scheduler = new Scheduler())
            {
                // The prefix match ignores case, and ToList takes the matching names before any
                // task is deleted.
                foreach (var name in scheduler.TaskNames().Where(n => n.StartsWith(ImageStreamTaskPrefix(login), StringComparison.OrdinalIgnoreCase)).ToList())
                    scheduler.DeleteTask(name);
            }
        }

        /// <param name="extraArguments">More arguments for the program, if any.</param>
        public static void SaveImageStreamTask(string login, TaskTime time, ScheduledTaskIdentity identity, int folderId, string extraArguments = null)
        {
            // For login bob and folder 7, this appends " /folder 7" after the login and type
            // arguments. A non-empty extraArguments follows after a single space.
            var arguments = Arguments(login, BackupType.ImageStream) + " /folder " + folderId + (string.IsNullOrEmpty(extraArguments) ? string.Empty : " " + extraArguments);
            Save(GetImageStreamTaskName(login, folderId.ToString()), time, identity, arguments, true);
        }

        public static void DeleteBaremetalTasks(string login)
        {
            using (var scheduler = new Scheduler())
            {
                // Both the full and the incremental name are passed, since either kind may have
                // been saved for the login.
                scheduler.DeleteTask(GetBaremetalTaskName(login, true));
                scheduler.DeleteTask(GetBaremetalTaskName(login, false));
            }
        }

        public static void SaveBaremetalTask(string login, TaskTime time, ScheduledTaskIdentity identity, bool isFull)
        {
            Save(GetBaremetalTaskName(login, isFull), time, identity, Arguments(login, BackupType.BareMetal | Incremental(isFull)), true);
        }

        private static string GetBaremetalTaskName(string login, bool isFull)
        {
            return ScheduledTaskNaming.Name(ApplicationSettings.ApplicationCaptionEmbedded, isFull ? "Bare Metal Full Backup" : "Bare Metal Incremental Backup", login);
        }

        private static string ImageStreamTaskPrefix(string login)
        {
            return ScheduledTaskNaming.Name(ApplicationSettings.ApplicationCaptionEmbedded, "ImageStream Backup", login) + " - ";
        }

        private static BackupType Incremental(bool isFull)
        {
            // A full backup ORs in None, and an incremental one ORs in the Incremental flag
            // alongside its kind.
            return isFull ? BackupType.None : BackupType.Incremental;
        }

        private static string Arguments(string login, BackupType type)
        {
            // Scheduled is OR-ed into every type here. Both the login and the type's string form
            // are wrapped in quotes, so each one stays a single argument.
            return "/login \"" + login + "\" /type \"" + (type | BackupType.Scheduled) + "\"";
        }

        private static void Save(string name, TaskTime time, ScheduledTaskIdentity identity, string arguments, bool highestPrivileges)
        {
            // Every task starts ApplicationSettings.ScheduledBackupProgram. Only the name, time,
            // identity, arguments and privileges differ between tasks.
            using (var scheduler = new Scheduler())
                scheduler.SaveTask(name, time, identity, ApplicationSettings.ScheduledBackupProgram, arguments, highestPrivileges);
        }
    }
}
