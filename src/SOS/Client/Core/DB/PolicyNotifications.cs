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
            var database = DB.ProtectSync();
            using (var connection = database.NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "DELETE FROM policy_notifications WHERE policy = ? AND path = ?";
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var path in paths)
                        database.ExecuteNonQuery(command, policy, path);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// When the user was told of that policy for each file: the earlier date, or now for a file
        /// not told of before.
        /// </summary>
        public static Dictionary<string, DateTime> Notify(string policy, IEnumerable<string> paths)
        {
            var database = DB.ProtectSync();
            var now = DateTime.UtcNow;
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                database.ExecuteNonQuery("INSERT OR IGNORE INTO policy_notifications (path, policy, notified) VALUES (?, ?, ?)", path, policy, now);
                result[path] = database.ExecuteReader("SELECT notified FROM policy_notifications WHERE path = ? AND policy = ?", path, policy)
                    .Select(r => r.As<DateTime>("notified")).First();
            }
            return result;
        }
    }
}
