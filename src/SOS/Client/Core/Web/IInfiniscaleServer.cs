/*
 * Reads the provider's settings for an account's backups. Each method takes a function that
 * returns the current auth token and an action that renews it, so an implementation can call again
 * with a fresh token. Only the bare-metal read cannot be cancelled.
 */
using System;
using System.Threading;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;
using SOS.Contracts.Infiniscale.ImageStream;

namespace SOS.Client.Core.Web
{
    /// <summary>
    /// The account's settings service: the settings the provider keeps for a backup.
    /// </summary>
    public interface IInfiniscaleServer
    {
        RansomwareSettings GetRansomwareSettings(Func<string> authToken, Action renewToken, CancellationToken token);

        ImageStreamSettings GetImageStreamSettings(Func<string> authToken, Action renewToken, CancellationToken token);

        AccountBackupPolicyInfo GetBackupPolicy(Func<string> authToken, Action renewToken, CancellationToken token);

        BareMetalSettings GetBareMetalSettings(Func<string> authToken, Action renewToken);
    }
}
