namespace DorbeVex.Client.Library.Core.TaskSheduler
{
    /// <summary>
    /// The names of the scheduled backup tasks: the program's caption, the kind of backup, and the
    /// login they back up.
    /// </summary>
    public static class ScheduledTaskNaming
    {
        public static string GetExchangeTaskName(string caption, string login, bool isFull)
        {
            return Name(caption, isFull ? "Exchange Full Backup" : "Exchange Incremental Backup", login);
        }

        public static string GetMsSqlTaskName(string caption, string login, bool isFull)
        {
            return Name(caption, isFull ? "SQL Server Full Backup" : "SQL Server Incremental Backup", login);
        }

        internal static string Name(string caption, string kind, string login)
        {
            return caption + " " + kind + " - " + login;
        }
    }
}
