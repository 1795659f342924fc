using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.DB;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.SmartScanner
{
    /// <summary>
    /// What the smart scan looks for: files with the given extensions under the given folders.
    /// </summary>
    public class SmartScannerSettings
    {
        public SmartScannerSettings(bool doNotScan, string[] folders, string[] extensions)
        {
            DoNotScan = doNotScan;
            Folders = folders;
            Extensions = extensions;
            ScannedFiles = new List<DataUnit>();
        }

        public bool DoNotScan { get; private set; }

        public string[] Folders { get; private set; }

        public string[] Extensions { get; private set; }

        public List<DataUnit> ScannedFiles { get; private set; }

        public long SmartScannerFilesCount
        {
            get { return ScannedFiles.Count; }
        }

        /// <summary>
        /// Drops the found files at the path or under it.
        /// </summary>
        public void ExcludeFromResults(string path)
        {
            ScannedFiles.RemoveAll(f => PathUtils.IsAtOrUnder(f.Path(), path));
        }
    }

    /// <summary>
    /// The account's smart scan settings, in the scan_settings table.
    /// </summary>
    public class ScanSettingsRepository
    {
        private readonly Account account;
        private readonly IDatabase database;

        public ScanSettingsRepository(Account account, IDatabase database)
        {
            this.account = account;
            this.database = database;
        }

        /// <summary>
        /// The settings when a scan may run (a run the user started, not under a policy); null
        /// otherwise or when the account has none.
        /// </summary>
        public SmartScannerSettings Load(bool scanAllowed)
        {
            if (!scanAllowed)
                return null;
            var row = database.ExecuteReader("SELECT do_not_scan, folders, extensions FROM scan_settings WHERE login = ?", account.Login).FirstOrDefault();
            return row == null ? null : new SmartScannerSettings(row.As<long>("do_not_scan") != 0, Split(row.As<string>("folders")), Split(row.As<string>("extensions")));
        }

        private static string[] Split(string value)
        {
            return (value ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// Walks the settings' folders in the background for files to add to a backup.
    /// </summary>
    public class SmartScanner
    {
        private Task scan = Task.FromResult(0);

        public SmartScanner(SmartScannerSettings settings)
        {
            SmartScannerSettings = settings;
        }

        public SmartScannerSettings SmartScannerSettings { get; private set; }

        public bool IsScanning
        {
            get { return !scan.IsCompleted; }
        }

        public Task ScanStart()
        {
            scan = Task.Run(() =>
            {
                var extensions = new HashSet<string>(SmartScannerSettings.Extensions.Select(e => "." + e.TrimStart('.')), StringComparer.OrdinalIgnoreCase);
                foreach (var folder in SmartScannerSettings.Folders.Where(Directory.Exists))
                {
                    var found = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                        .Where(f => extensions.Contains(Path.GetExtension(f)))
                        .Select(f => (DataUnit)new BackupsetFile(f));
                    SmartScannerSettings.ScannedFiles.AddRange(found);
                }
            });
            return Task.FromResult(0);
        }
    }
}
