// Part of the stand-in for the backup provider's servers: what the provider keeps for an account
// besides its files (ransomware and Advanced Folder settings, the backup policy), the files it
// asks to have uploaded again, Central Management, which records the events it gets, and the
// remote-control host, which keeps the computers registered for each account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using SOS.Contracts.BackupServer.FMS.BackupDataService;
using SOS.Contracts.CentralManagement.DataContracts;
using SOS.Contracts.CentralManagement.ServiceContracts;
using SOS.Contracts.Infiniscale;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;
using SOS.Contracts.Infiniscale.ImageStream;
using SOS.Contracts.RemoteControl;

namespace CloudServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SettingsService : IInfiniscaleService, IBackupDataService, ICentralManagementService, IRemoteControlHost
    {
        private readonly AccountStore accounts;
        private readonly FileStore files;
        private readonly List<Event> events = new List<Event>();
        private readonly HashSet<string> registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public SettingsService(AccountStore accounts, FileStore files)
        {
            this.accounts = accounts;
            this.files = files;
        }

        /// <summary>
        /// The events Central Management got, oldest first.
        /// </summary>
        public List<Event> Events
        {
            get { lock (events) return events.ToList(); }
        }

        public RansomwareSettings GetRansomwareSettings(string login, string authToken)
        {
            return accounts.CheckSignedIn(login, authToken).Ransomware ?? new RansomwareSettings();
        }

        public ImageStreamSettings GetImageStreamSettings(string login, string authToken)
        {
            return accounts.CheckSignedIn(login, authToken).ImageStream ?? new ImageStreamSettings { ImageStreamFolders = new List<ImageStreamFolder>() };
        }

        public AccountBackupPolicyInfo GetBackupPolicy(string login, string authToken)
        {
            return accounts.CheckSignedIn(login, authToken).Policy;
        }

        public BareMetalSettings GetBareMetalSettings(string login, string authToken)
        {
            return accounts.CheckSignedIn(login, authToken).BareMetal ?? new BareMetalSettings { SourceVolumes = new List<string>() };
        }

        /// <summary>
        /// The account's files whose last version lost its stored data, after the given id.
        /// </summary>
        public GetReuploadFilesResult GetReuploadFiles(GetReuploadFilesRequest request)
        {
            if (accounts.FindSignedIn(request.UserName, request.Token) == null)
                return new GetReuploadFilesResult { Result = GetReuploadFilesResultEnum.InvalidAuthToken };
            var lost = files.Versions(request.UserName)
                .GroupBy(v => Path.Combine(v.ClientFolderPath ?? string.Empty, v.ClientFileName ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .Where(v => v.Id > request.FileId && !File.Exists(files.BlobFile(v.Blob)))
                .Take(request.FilesCount)
                .Select(v => new ReuploadFileInfo { Id = v.Id, FileName = Path.Combine(v.ClientFolderPath, v.ClientFileName) })
                .ToList();
            return new GetReuploadFilesResult { Result = GetReuploadFilesResultEnum.Success, Files = lost };
        }

        /// <summary>
        /// Null for an invalid token.
        /// </summary>
        public Settings GetSettings(string systemName, string login, string authToken)
        {
            var account = accounts.FindSignedIn(login, authToken);
            return account == null ? null : account.CentralManagement ?? new Settings();
        }

        public void LogEvent(Event e, string authToken)
        {
            if (accounts.FindByToken(authToken) == null)
                throw new FaultException("Invalid authentication token.");
            lock (events)
            {
                events.Add(e);
                File.AppendAllText(Path.Combine(accounts.DataFolder, "CentralManagement.log"),
                    string.Format("{0:o} {1} {2} {3} {4}%{5}", e.ClientDate, e.AccountName, e.BackupId, e.EventType, e.Progress, Environment.NewLine));
            }
        }

        /// <summary>
        /// The "login@computer" pairs registered for remote control.
        /// </summary>
        public List<string> Registered
        {
            get { lock (registered) return registered.ToList(); }
        }

        public void Register(string login, string authToken, string systemName)
        {
            accounts.CheckSignedIn(login, authToken);
            lock (registered)
                registered.Add(login + "@" + systemName);
        }

        public void Unregister(string login, string authToken, string systemName)
        {
            accounts.CheckSignedIn(login, authToken);
            lock (registered)
                registered.Remove(login + "@" + systemName);
        }
    }
}
