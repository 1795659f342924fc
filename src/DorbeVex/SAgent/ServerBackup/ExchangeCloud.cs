/*
 * Adapts the cloud upload classes to Exchange backup files. ExchangeCloud creates an
 * ExchangeCloudPackage, which creates an ExchangeCloudFile for each file; these factory overrides
 * link the three classes, and the cloud and its packages share the ServerBackupManager passed in
 * at construction. Exchange files report no status and are never cached as baselines, and a
 * package always reports that it does not hold more than one file.
 */
using DorbeVex.Client.Library.Core.ServerBackup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Common;
using System.Collections.Generic;
using System;

namespace DorbeVex.SAgent.ServerBackup
{
    public class ExchangeCloud : Cloud
    {
        protected readonly ServerBackupManager backupManager;

        public ExchangeCloud(Account account, BackupResultsAccumulator accumulator, ServerBackupManager backupManager) 
            : base(account, accumulator, false) 
        {
            Guard.AgainstNull(backupManager, "backupManager");
            this.backupManager = backupManager;
        }

        protected override CloudPackage GetNewCloudPackage(List<BackupsetFile> filesToProcess)
        {
            return new ExchangeCloudPackage(this, filesToProcess, backupManager);
        }

        protected override string GetStatus(BackupsetFile file)
        {
            return null;
        }

        public override bool ShouldCache(BackupsetFile baseline)
        {
            return false;
        }
    }

    public class ExchangeCloudFile : CloudFile
    {
        public ExchangeCloudFile(CloudPackage parentPackage, Account account, BackupsetFile target)
            : base(parentPackage, account, target)
        {
        }

        protected override string GetActualFilePath()
        {
            // The path is the logical path when the target is an ExchangeBackupsetFile; for any
            // other target type it is empty.
            var file = target as ExchangeBackupsetFile;
            return file != null ? file.LogicalPath : String.Empty;
        }

        protected override bool IsValid()
        {
            var exchangeFile = target as ExchangeBackupsetFile;
            // A target of any other type counts as not existing, which makes IsValid false.
            var fileExists = exchangeFile != null && exchangeFile.Exists();
            if (Log.IsInfoEnabled)
                Log.Info("{0} - exists {1}", Path, fileExists ? "" : "Failed to export to log file.");
            // The base checks and the existence check must both pass.
            return base.IsValid() && fileExists;
        }
    }

    public class ExchangeCloudPackage : CloudPackage
    {
        protected readonly ServerBackupManager backupManager;
        readonly ExchangeCloud parentCloud;

        public ExchangeCloudPackage(Cloud parent, List<BackupsetFile> files, ServerBackupManager backupManager)
            : base(parent, files)
        {
            Guard.AgainstNull(backupManager, "backupManager");
            // The parent must be an ExchangeCloud; any other Cloud type leaves parentCloud null,
            // and that null is what the guard receives.
            parentCloud = parent as ExchangeCloud;
            Guard.AgainstNull(parentCloud, "parentCloud");
            this.backupManager = backupManager;
        }

        protected internal override bool HasMoreThanOneFile
        {
            get { return false; }
        }

        protected override CloudFile GetNewCloudFile(BackupsetFile file)
        {
            return new ExchangeCloudFile(this, account, file);
        }
    }
}
