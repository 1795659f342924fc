/*
 * Picks the backup runs of one database that retention allows removing and passes them to a delete
 * processor. ApplyRetentionPolicy is the entry point: it checks CanRetent, raises an info event,
 * runs the internal pass, and turns any exception into an error event. The internal pass refreshes
 * the account, finds this machine's system by machine name, then finds the backup set by database
 * name, going one level deeper through the server unit for SQL. It then picks one of the two
 * GetExpiredData overloads by RetentionPolicyKeepLatest. Both overloads judge runs by a timestamp
 * parsed from each child's name and return null on any failure, which skips deletion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SOS.Client.Core.AppServices;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.Domain;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.Delete;
using DorbeVex.Client.Library.Core.Recovery;
using DorbeVex.Client.Library.Core.ServerBackup.Core;
using DorbeVex.Client.Library.Events.Notifications;
using DorbeVex.Common;

namespace DorbeVex.SAgent
{
    public class RetentionPolicyManager
    {
        private static readonly ILog log = Context.I.LogManager.GetLog(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns children older than a cutoff, never including the newest child. If today is day
        /// D and retentionDays is 30, the cutoff is midnight at the start of D-30, so a run at
        /// 23:59 on D-31 is a candidate and a run at 00:00 on D-30 is not.
        /// </summary>
        public IList<DataUnit> GetExpiredData(DataUnit database, long retentionDays)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            try
            {
                var earliestDate = DateTime.Now;
                earliestDate = earliestDate.AddDays(-retentionDays);
                // Truncating to Date keeps the whole cutoff day rather than a rolling 24-hour
                // window.
                var limitDate = earliestDate.Date;
                var executions = database.Children()
                    .ToList();

                var dataUnits = new List<DataUnit>();
                DataUnit latestRun = null;
                // The default DateTime is the minimum value, so the first parsed child always
                // becomes the latest run.
                var latestDateTime = new DateTime();
                for (var i = 0; i < executions.Count; i++)
                {
                    var child = executions[i];
                    var runDate = ParseName(child.Name);
                    // Strict comparison means that among equal timestamps the first child seen
                    // stays the latest.
                    if (runDate > latestDateTime)
                    {
                        latestRun = child;
                        latestDateTime = runDate;
                    }

                    if (runDate >= limitDate)
                    {
                        continue;
                    }

                    // A run older than the cutoff is kept if any of its own runs (the children named
                    // as runs, not its files) is newer than the cutoff. A run with no runs passes All
                    // and is treated as expired.
                    if (child
                        .Children()
                        .Where(e => BackupFolderNames.IsRun(e.Name))
                        .All(e => ParseName(e.Name) < limitDate))
                    {
                        dataUnits.Add(child);
                    }
                }

                // This keeps the newest run even when every run is past the cutoff. Remove does
                // nothing when latestRun is null (no children) or was never added because it was
                // recent.
                dataUnits.Remove(latestRun);

                return dataUnits;
            }
            catch (Exception e)
            {
                log.Error(e,
                    "Failed to read expired data");
                return null;
            }
        }


        /// <summary>
        /// Keep-latest mode sorts children newest first by parsed name, skips one and returns the
        /// rest. No children gives an empty list, and one child gives an empty list too.
        /// </summary>
        public IList<DataUnit> GetExpiredData(DataUnit database)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            try
            {
                var executions = database.Children()
                    .OrderByDescending(e => ParseName(e.Name))
                    .Skip(1);
                // The sort is deferred until ToList, so a name that fails to parse throws here,
                // inside the try, and the method returns null.
                return executions.ToList();
            }
            catch (Exception e)
            {
                log.Error(e,
                    "Failed to read expired data");
                return null;
            }
        }

        /// <summary>
        /// Reads the first 19 characters as a dashed timestamp. If that fails with a format error,
        /// it removes the MACHINE__ and __T markers and reads what remains as 14 compact digits. A
        /// name shorter than 19 characters throws ArgumentOutOfRangeException, which this handler
        /// does not catch.
        /// </summary>
        private static DateTime ParseName(string name)
        {
            try
            {
                return DateTime.ParseExact(name.Substring(0, 19),
                    "yyyy-MM-ddTHH:mm:ss",
                    CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return DateTime.ParseExact(name.Replace("MACHINE__", string.Empty)
                    .Replace("__T", string.Empty),
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture);
            }
        }

        private static void ApplyRetentionPolicyInternal(ServerDatabase database,
            IBackupSession session)
        {
            // The loop exists only to retry after lost connectivity. Success, a not-found return
            // or a rethrow all leave it.
            while (true)
            {
                try
                {
                    RecoveryService.TryRefresh(session.Account,
                        TimeSpan.FromSeconds(10),
                        3);

                    var deviceId = Environment.MachineName;

                    // Systems are matched to this machine by name, ignoring case, and the first
                    // match wins.
                    var asset = new RecoveryStore()
                        .GetSystems()
                        .FirstOrDefault(e => e.Name.Equals(deviceId, StringComparison.OrdinalIgnoreCase));

                    if (asset == null)
                    {
                        log.Warn("Asset not found for name {0}",
                            deviceId);
                        return;
                    }

                    DataUnit backupset = null;

                    // Backup options other than Exchange and Sql leave backupset null, so they log
                    // a warning and return.
                    switch (session.BackupOption)
                    {
                        case BackupOption.Exchange:
                            backupset = asset.Children()
                                .FirstOrDefault(e => e.Name.Equals(database.Name,
                                    StringComparison.OrdinalIgnoreCase));


                            break;
                        // SQL backups nest databases under a server unit node, so two lookups are
                        // needed.
                        case BackupOption.Sql:
                            var serverUnitBackupset = asset.Children()
                                .FirstOrDefault(e => e.Name.Equals(database.ServerUnit.Name,
                                    StringComparison.OrdinalIgnoreCase));

                            if (serverUnitBackupset != null)
                            {
                                backupset = serverUnitBackupset.Children()
                                    .FirstOrDefault(e => e.Name.Equals(database.Name,
                                        StringComparison.OrdinalIgnoreCase));
                            }

                            break;
                    }

                    if (backupset == null)
                    {
                        log.Warn("Backupset not found for name {0} {1} {2}",
                            database.ServerUnit.Name, database.Name, deviceId);
                        return;
                    }

                    var executions = database.RetentionPolicyKeepLatest
                        ? new RetentionPolicyManager().GetExpiredData(backupset)
                        : new RetentionPolicyManager().GetExpiredData(backupset, database.RetentionPolicyDays);

                    // Null means reading the runs failed, so nothing is deleted.
                    if (executions != null)
                    {
                        new DeleteProcessor(Environment.MachineName,
                            executions.ToArray(),
                            new ProtectRepository(DB.ProtectSync()))
                            .Delete();
                    }
                }
                catch (System.ServiceModel.CommunicationException)
                {
                    // With the internet up, the failure is not a connectivity loss, so it
                    // propagates and becomes an error event in ApplyRetentionPolicy.
                    if (InternetService.IsUp)
                    {
                        throw;
                    }

                    log.Debug("In progress | Internet/Network Connectivity is interrupted. | {0}");
                    // Waits on connectivity with the session's termination token, then the loop
                    // repeats the whole pass, including the refresh and lookups.
                    InternetService.Wait(session.BackupTerminationToken);
                    log.Debug("In progress | Internet/Network Connectivity is Resumed. System is reconnecting with the backup account");
                    // retry
                    continue;
                }

                break;
            }
        }

        public static void ApplyRetentionPolicy(ServerDatabase database,
            IBackupSession session)
        {
            // Databases that cannot be retained return silently, with no event raised.
            if (!database.CanRetent())
            {
                return;
            }

            session.Bus.Event<Info>()
                .Raise(Resources.RetentionPolicyManager_ApplyRetentionPolicy_Applying_retention_policy___);

            try
            {
                ApplyRetentionPolicyInternal(database, session);
            }
            catch (Exception e)
            {
                // Failures are reported on the session bus with their message rather than
                // rethrown, so callers never see the exception.
                session.Bus.Event<Error>()
                    .Raise(string.Format(
                        Resources
                            .RetentionPolicyManager_ApplyRetentionPolicy_Failed_to_apply_retention_policy___0_,
                        e.Message));
            }
        }
    }
}
