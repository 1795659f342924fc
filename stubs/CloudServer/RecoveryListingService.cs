// Part of the stand-in for the backup provider's servers: recovery, i.e. the listing of an
// account's file versions and the download of a version's stored data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using SOS.Contracts.BackupServer.Recovery;

namespace CloudServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RecoveryListingService : IRecoveryService
    {
        private readonly AccountStore accounts;
        private readonly FileStore files;

        public RecoveryListingService(AccountStore accounts, FileStore files)
        {
            this.accounts = accounts;
            this.files = files;
        }

        public List<FileVersionInfo> GetFileVersions(string login, string authToken)
        {
            accounts.CheckSignedIn(login, authToken);
            return files.Versions(login).Select(v => new FileVersionInfo
            {
                Id = v.Id, ClientFolderPath = v.ClientFolderPath, ClientFileName = v.ClientFileName, Size = v.Size,
                ModifyDateUtc = v.ModifyDateUtc, ProtectedUtc = v.ProtectedUtc
            }).ToList();
        }

        public byte[] GetVersionData(string login, string authToken, long versionId, long offset, int count)
        {
            accounts.CheckSignedIn(login, authToken);
            var version = files.Versions(login).FirstOrDefault(v => v.Id == versionId);
            if (version == null)
                throw new FaultException("No version " + versionId + " of " + login + ".");
            using (var stream = File.OpenRead(files.BlobFile(version.Blob)))
            {
                stream.Position = Math.Min(offset, stream.Length);
                var buffer = new byte[Math.Min(count, stream.Length - stream.Position)];
                var read = 0;
                while (read < buffer.Length)
                    read += stream.Read(buffer, read, buffer.Length - read);
                return buffer;
            }
        }
    }
}
