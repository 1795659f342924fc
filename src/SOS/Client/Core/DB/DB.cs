using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DorbeVex.Common;
using Mono.Data.Sqlite;

namespace SOS.Client.Core.DB
{
    /// <summary>
    /// The local databases, SQLite files in the data folder: Config holds accounts, settings and
    /// the cache; ProtectSync holds what was protected (fingerprints).
    /// </summary>
    public static class DB
    {
        public static IDatabase Config()
        {
            return Open("config.db", Schema.Config);
        }

        public static IDatabase ProtectSync()
        {
            return Open("protect.db", Schema.Protect);
        }

        private static IDatabase Open(string file, string schema)
        {
            var database = new Database(Path.Combine(ApplicationSettings.DataFolder, file));
            database.EnsureSchema(schema);
            return database;
        }
    }

    public interface IDatabase
    {
        IDbConnection NewConnection();

        /// <summary>
        /// Runs the command with the arguments bound in order to its "?" parameters.
        /// </summary>
        int ExecuteNonQuery(IDbCommand command, params object[] args);

        int ExecuteNonQuery(string sql, params object[] args);

        /// <summary>
        /// The rows of a query, read at once.
        /// </summary>
        IEnumerable<DatabaseRow> ExecuteReader(string sql, params object[] args);

        T ExecuteScalar<T>(string sql, params object[] args);
    }

    /// <summary>
    /// One row of a query result, by column name.
    /// </summary>
    public class DatabaseRow
    {
        private readonly Dictionary<string, object> values;

        public DatabaseRow(Dictionary<string, object> values)
        {
            this.values = values;
        }

        /// <summary>
        /// The column's value as T; NULL gives T's default.
        /// </summary>
        public T As<T>(string column)
        {
            return Database.Convert<T>(values[column]);
        }
    }

    public class Database : IDatabase
    {
        private static readonly object SchemaLock = new object();
        private readonly string connectionString;

        public Database(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            connectionString = "Data Source=" + path + ";Version=3;";
        }

        public IDbConnection NewConnection()
        {
            return new SqliteConnection(connectionString);
        }

        public int ExecuteNonQuery(IDbCommand command, params object[] args)
        {
            Bind(command, args);
            return command.ExecuteNonQuery();
        }

        public int ExecuteNonQuery(string sql, params object[] args)
        {
            using (var connection = NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                return ExecuteNonQuery(command, args);
            }
        }

        public IEnumerable<DatabaseRow> ExecuteReader(string sql, params object[] args)
        {
            var rows = new List<DatabaseRow>();
            using (var connection = NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                Bind(command, args);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (var i = 0; i < reader.FieldCount; i++)
                            values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(new DatabaseRow(values));
                    }
                }
            }
            return rows;
        }

        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            using (var connection = NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                Bind(command, args);
                return Convert<T>(command.ExecuteScalar());
            }
        }

        internal void EnsureSchema(string schema)
        {
            lock (SchemaLock)
                ExecuteNonQuery(schema);
        }

        internal static T Convert<T>(object value)
        {
            if (value == null || value is DBNull)
                return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsInstanceOfType(value))
                return (T)value;
            if (type == typeof(DateTime))
                return (T)(object)new DateTime(System.Convert.ToInt64(value), DateTimeKind.Utc);
            if (type == typeof(bool))
                return (T)(object)(System.Convert.ToInt64(value) != 0);
            if (type.IsEnum)
                return (T)Enum.ToObject(type, System.Convert.ToInt64(value));
            return (T)System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Bind(IDbCommand command, object[] args)
        {
            command.Parameters.Clear();
            foreach (var arg in args ?? new object[0])
            {
                var parameter = command.CreateParameter();
                parameter.Value = arg is DateTime ? ((DateTime)arg).ToUniversalTime().Ticks
                    : arg is Enum ? System.Convert.ToInt64(arg)
                    : arg ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }
    }
}
