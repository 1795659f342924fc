/*
 * Reads and writes cache records that link baseline files to cached copies, all through the
 * IDatabase obtained once from DB.Config() in the constructor. Each method runs one query or
 * statement with the login as first parameter, except that DeleteFromCacheDb runs one prepared
 * statement per baseline inside a bulk scope.
 */
using System;
using System.Data;
using System.Linq;
using DorbeVex.Common;
using DorbeVex.Common.DB;

namespace DorbeVex.SAgent
{
    public class CloudRepository
    {
        private readonly IDatabase database;

        public CloudRepository()
        {
            database = DB.Config();
        }

        public virtual void InsertBaselineIntoCache(string login, string originalFilePath, string cachedFilePath, long baselinePk, int accountID)
        {
            string sql = b.ab(-817948933);

            // The fourth value is always 0 for a new entry.
            database.ExecuteNonQuery(sql, login, originalFilePath, cachedFilePath, 0, baselinePk, accountID);
        }

        public string[] GetCachePath(string login, string[] baselines)
        {
            if (baselines.Length == 0) return new string[] { };

            // Builds one placeholder per baseline: for three baselines the string of three '?' is
            // split into three single-character strings and joined with the separator. The login
            // is bound first, then the baselines in order.
            string questionMarks = string.Join(b.ab(-817948804), string.Empty.PadRight(baselines.Length, '?').ToCharArray()
                .Select(c => c.ToString()).ToArray());
            string sql = b.ab(-817948812) + questionMarks + b.ab(-817948797);

            var results = database.ExecuteQuery(sql, new[] { login }.Concat(baselines).ToArray());

            return results.Select(row => row[b.ab(-817947878)].ToString()).ToArray();
        }

        public DatabaseRow GetCache(string login, string baselinePath)
        {
            var results = database.ExecuteQuery(b.ab(-817948773), login, baselinePath);
            // More than one matching row is an error; no row gives null.
            if (results.Count > 1) throw new CloudException(b.ab(-817948705));
            if (results.Count <= 0) return null;
            return results[0];
        }

        public void DeleteFromCacheDb(string login, string[] baselines)
        {
            if (baselines == null || baselines.Length == 0) return;

            // One new connection, bulk scope and command are shared by all deletes and disposed
            // together.
            using (IDbConnection c = database.GetNewConnection())
            using (database.ExecuteInBulk(c))
            using (IDbCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = b.ab(-817949692);
                // Prepared once and then run once per baseline.
                cmd.Prepare();

                foreach (var baseline in baselines)
                {
                    database.ExecuteNonQuery(cmd, login, baseline);
                }
            }
        }

        public int UpdateCacheForDelta(string login, string baselinePath)
        {
            // Returns the count that ExecuteNonQuery reports.
            return database.ExecuteNonQuery(b.ab(-817949626), login, baselinePath);
        }
    }
}
