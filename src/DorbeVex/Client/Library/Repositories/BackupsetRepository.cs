/*
 * Keeps each login's backup selection per BackupOption as rows of kind dir, file or exclude. Load
 * rebuilds a Fileset from the rows in id order. LoadUnits turns its included folders and files
 * into data units and leaves the exclusions only in the out fileset. Save replaces the whole
 * selection in one transaction and marks every row with whether a policy set it, and IsSetByPolicy
 * checks that mark. OnlineBackupRepository applies the same calls to the Files option of a
 * ProtectManager.
 */
using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.FileSet;
using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Repositories
{
    public interface IBackupsetRepository
    {
        /// <summary>
        /// The folders and files of the login's backup set of that kind, and its selection.
        /// </summary>
        IEnumerable<DataUnit> LoadUnits(string login, BackupOption option, out Fileset fileset);
    }

    /// <summary>
    /// The backup selections of the logins, in the backupset_items table: one row per included
    /// folder, included file or exclusion.
    /// </summary>
    public class BackupsetRepository : IBackupsetRepository
    {
        private const string Dir = "dir";
        private const string File = "file";
        private const string Exclude = "exclude";

        public IEnumerable<DataUnit> LoadUnits(string login, BackupOption option, out Fileset fileset)
        {
            fileset = Load(login, option);
            // Folders come before files in the list; the cast lets both sequences Concat as
            // DataUnit.
            return fileset.IncludedDirs.Select(d => (DataUnit)new BackupsetFolder(d))
                .Concat(fileset.IncludedFiles.Select(f => new BackupsetFile(f)))
                .ToList();
        }

        public static Fileset Load(string login, BackupOption option)
        {
            var fileset = new Fileset();
            foreach (var row in DB.Config().ExecuteReader("SELECT kind, path FROM backupset_items WHERE login = ? AND option = ? ORDER BY id", login, option))
            {
                var kind = row.As<string>("kind");
                (kind == Dir ? fileset.IncludedDirs : kind == File ? fileset.IncludedFiles : fileset.Exclusions).Add(row.As<string>("path"));
            }
            return fileset;
        }

        /// <summary>
        /// Whether the login's selection of that kind was set by a policy.
        /// </summary>
        public static bool IsSetByPolicy(string login, BackupOption option)
        {
            // Save writes the same flag on every row of a selection, so one flagged row means the
            // last Save had fromPolicy set; an empty selection reads as false.
            return DB.Config().ExecuteScalar<long>("SELECT COUNT(*) FROM backupset_items WHERE login = ? AND option = ? AND policy = ?", login, option, true) > 0;
        }

        public static void Save(string login, BackupOption option, Fileset fileset, bool fromPolicy)
        {
            var database = DB.Config();
            using (var connection = database.NewConnection())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The delete and the inserts run inside one transaction that is committed only
                // after the last insert; disposing it uncommitted, as when an insert throws, rolls
                // it back.
                using (var transaction = connection.BeginTransaction())
                {
                    command.CommandText = "DELETE FROM backupset_items WHERE login = ? AND option = ?";
                    database.ExecuteNonQuery(command, login, option);
                    // The command is reused: only its text changes, and each insert passes its own
                    // arguments.
                    command.CommandText = "INSERT INTO backupset_items (login, option, kind, path, policy) VALUES (?, ?, ?, ?, ?)";
                    foreach (var item in fileset.IncludedDirs.Select(p => new[] { Dir, p })
                        .Concat(fileset.IncludedFiles.Select(p => new[] { File, p }))
                        .Concat(fileset.Exclusions.Select(p => new[] { Exclude, p })))
                        database.ExecuteNonQuery(command, login, option, item[0], item[1], fromPolicy);
                    transaction.Commit();
                }
            }
        }
    }

    /// <summary>
    /// The files-and-folders selection of a login.
    /// </summary>
    public static class OnlineBackupRepository
    {
        public static void Save(string login, ProtectManager protect, bool fromPolicy)
        {
            BackupsetRepository.Save(login, BackupOption.Files, protect.Fileset, fromPolicy);
        }

        public static void Load(string login, ProtectManager protect)
        {
            var fileset = BackupsetRepository.Load(login, BackupOption.Files);
            foreach (var dir in fileset.IncludedDirs)
                protect.AddProtectDir(dir, false);
            foreach (var file in fileset.IncludedFiles)
                protect.AddProtectFile(file, false);
            // Exclusions are removed last, after every included folder and file has been added.
            foreach (var exclusion in fileset.Exclusions)
                protect.RemoveProtectItem(exclusion);
        }
    }
}
