using System;
using System.Collections.Generic;
using System.Linq;

namespace SOS.Client.Core.DB
{
    /// <summary>
    /// When the user was told that a policy will act on a file, by file and policy, in the
    /// protect database.
    /// </summary>
    public static class PolicyNotifications
    {
        public const string RemoveUnchanged = "RemoveUnchanged";
        public const string MoveToCloud = "MoveToCloud";

        /// <summary>
        /// Forgets the notifications of that policy for the files.
        /// </summary>
        public static void Reset(string policy, IEnumerable<string> paths)
        {
            ForEach(DB.ProtectSync(), "DELETE FROM policy_notifications WHERE policy = ? AND path = ?", paths.Select(p => new object[] { policy, p }));
        }

        /// <summary>
        /// When the user was told of that policy for each file: the earlier date, or now for a file
        /// not told of before.
        /// </summary>
        public static Dictionary<string, DateTime> Notify(string policy, IEnumerable<string> paths)
        {
            var database = DB.ProtectSync();
            var now = DateTime.UtcNow;
            var list = paths.ToList();
            ForEach(database, "INSERT OR IGNORE INTO policy_notifications (path, policy, notified) VALUES (?, ?, ?)", list.Select(p => new object[] { p, policy, now }));
            var dates = database.ExecuteReader("SELECT path, notified FROM policy_notifications WHERE policy = ?", policy)
                .ToDictionary(r => r.As<string>("path"), r => r.As<DateTime>("notified"), StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in list)
                result[path] = dates[path];
            return result;
        }

        /// <summary>
        /// Runs the statement once for each set of arguments, in one transaction.
        /// </summary>
        private static void ForEach(IDatabase database, string sql, IEnumerable<object[]> rows)
        {
            using (var connection = database.NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var args in rows)
                        database.ExecuteNonQuery(command, args);
                    transaction.Commit();
                }
            }
        }
    }
}
