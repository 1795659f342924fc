/*
 * Holds the two table scripts that Database.EnsureSchema runs whole on each open. Every statement
 * uses IF NOT EXISTS, so reruns keep existing tables and data. NOCASE on logins, paths and names
 * makes those keys case-insensitive for ASCII letters. INTEGER columns holding dates take the UTC
 * ticks that Database binds for DateTime.
 */
namespace SOS.Client.Core.DB
{
    /// <summary>
    /// The tables of the local databases, created when a database is opened.
    /// </summary>
    internal static class Schema
    {
        /// <summary>
        /// Config tables are keyed by login or owner, so each account keeps its own rows;
        /// cached_files, for example, is unique per owner and path.
        /// </summary>
        public const string Config = @"
CREATE TABLE IF NOT EXISTS accounts (login TEXT PRIMARY KEY COLLATE NOCASE, password TEXT, auth_token TEXT, info TEXT, last_backup_time INTEGER);
CREATE TABLE IF NOT EXISTS cached_files (owner TEXT NOT NULL, path TEXT NOT NULL COLLATE NOCASE, cached_file TEXT, file_id INTEGER, hash TEXT, PRIMARY KEY (owner, path));
CREATE TABLE IF NOT EXISTS backupset_items (id INTEGER PRIMARY KEY AUTOINCREMENT, login TEXT NOT NULL COLLATE NOCASE, option INTEGER NOT NULL, kind TEXT NOT NULL, path TEXT NOT NULL, policy INTEGER);
CREATE TABLE IF NOT EXISTS server_databases (login TEXT NOT NULL COLLATE NOCASE, kind TEXT NOT NULL, server TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL COLLATE NOCASE, selected INTEGER, temp_folder TEXT, schedule INTEGER, retention_days INTEGER, keep_latest INTEGER, keep_local INTEGER, last_full INTEGER, last_incremental INTEGER, last_backup INTEGER, pending_folder TEXT, last_full_folder TEXT, PRIMARY KEY (login, kind, server, name));
CREATE TABLE IF NOT EXISTS files (account TEXT NOT NULL, originalPath TEXT NOT NULL COLLATE NOCASE, path TEXT, newCache INTEGER, sha256 TEXT, backupsetId INTEGER, PRIMARY KEY (account, originalPath));
CREATE TABLE IF NOT EXISTS daily_uploads (login TEXT NOT NULL COLLATE NOCASE, day INTEGER NOT NULL, bytes INTEGER, PRIMARY KEY (login, day));
CREATE TABLE IF NOT EXISTS last_backups (login TEXT NOT NULL COLLATE NOCASE, type INTEGER NOT NULL, date INTEGER, PRIMARY KEY (login, type));
CREATE TABLE IF NOT EXISTS os_user (sid TEXT, personal_folders TEXT);
CREATE TABLE IF NOT EXISTS scan_settings (login TEXT PRIMARY KEY COLLATE NOCASE, do_not_scan INTEGER, folders TEXT, extensions TEXT);
CREATE TABLE IF NOT EXISTS recovery_items (login TEXT NOT NULL COLLATE NOCASE, folder TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL COLLATE NOCASE, size INTEGER, modified INTEGER, version_id INTEGER, PRIMARY KEY (login, folder, name));
CREATE TABLE IF NOT EXISTS network_connections (login TEXT NOT NULL COLLATE NOCASE, type INTEGER NOT NULL, remote_name TEXT NOT NULL COLLATE NOCASE, user TEXT, password TEXT, PRIMARY KEY (login, type, remote_name));
";

        /// <summary>
        /// fingerprints has one row per path. policy_notifications has one row per path and policy,
        /// so INSERT OR IGNORE keeps the first notified time. cloud_deleted is meant to hold only
        /// the id 1 row.
        /// </summary>
        public const string Protect = @"
CREATE TABLE IF NOT EXISTS fingerprints (path TEXT PRIMARY KEY COLLATE NOCASE, size INTEGER, hash TEXT, modified INTEGER);
CREATE TABLE IF NOT EXISTS policy_notifications (path TEXT NOT NULL COLLATE NOCASE, policy TEXT NOT NULL, notified INTEGER, PRIMARY KEY (path, policy));
CREATE TABLE IF NOT EXISTS cloud_deleted (id INTEGER PRIMARY KEY, last_id INTEGER, last_date INTEGER);
";
    }
}
