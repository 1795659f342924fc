// Part of the stand-in for the backup provider's servers: the backup server's operations
// (upload folders, protect by hash, registration of uploaded files, package extraction).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Ionic.Zip;
using SOS.Contracts.BackupServer.RDSS;

namespace CloudServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RdssService : IRdssService, IRecover
    {
        private readonly AccountStore accounts;
        private readonly FileStore files;

        public RdssService(AccountStore accounts, FileStore files)
        {
            this.accounts = accounts;
            this.files = files;
        }

        public string GetServerName()
        {
            return "rdss-" + Environment.MachineName;
        }

        public string GetUploadPath(string login, string authToken, long length)
        {
            Check(login, authToken);
            return login + "\\" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Content the account holds already is not uploaded again: Protected when this file
        /// has it already, Uploaded (a new version sharing the data) when another file has it.
        /// </summary>
        public List<ProtectByHashFileInfoResult> ProtectByHash(string login, string authToken, List<ProtectByHashFileInfo> infos)
        {
            Check(login, authToken);
            var results = new List<ProtectByHashFileInfoResult>();
            foreach (var info in infos)
            {
                var versions = files.Versions(login);
                var same = versions.LastOrDefault(v => v.Hash == info.ClientFileHash);
                if (same == null || string.IsNullOrEmpty(info.ClientFileHash))
                {
                    results.Add(new ProtectByHashFileInfoResult { Index = info.Index, Status = ProtectByHashFileStatus.SaControllerFailed });
                    continue;
                }
                var current = versions.LastOrDefault(v => SamePath(v, info.ClientFolderPath, info.ClientFileName));
                var status = ProtectByHashFileStatus.Protected;
                if (current == null || current.Hash != info.ClientFileHash)
                {
                    files.Add(new FileVersion
                    {
                        Login = login, ClientFolderPath = info.ClientFolderPath, ClientFileName = info.ClientFileName, Hash = info.ClientFileHash,
                        Size = info.ClientFileSize, ModifyDateUtc = info.ClientFileMofifyDateUtc, BackupType = info.BackupType, Blob = same.Blob, BaselineId = same.BaselineId
                    });
                    status = ProtectByHashFileStatus.Uploaded;
                }
                results.Add(new ProtectByHashFileInfoResult { Index = info.Index, Status = status, BaselineId = same.Id, BaselineHash = same.Hash });
            }
            return results;
        }

        /// <summary>
        /// Registers each uploaded file whose stored data has the length and CRC the client
        /// gave.
        /// </summary>
        public List<ProtectFileInfoResult> Protect(string login, string authToken, List<ProtectFileInfo> infos)
        {
            Check(login, authToken);
            var results = new List<ProtectFileInfoResult>();
            foreach (var info in infos)
            {
                var blob = (info.ServerFolderPath ?? string.Empty).Replace('\\', '/').TrimEnd('/') + "/" + info.ServerFileName;
                var file = files.BlobFile(blob);
                string error = null;
                if (!File.Exists(file))
                    error = "No uploaded data at " + blob;
                else if (new FileInfo(file).Length != info.ServerFileSize)
                    error = string.Format(CultureInfo.InvariantCulture, "Stored {0} bytes, expected {1}", new FileInfo(file).Length, info.ServerFileSize);
                else if (FileStore.Crc(file) != ((uint)info.ServerFileCrc).ToString("X8", CultureInfo.InvariantCulture))
                    error = "CRC mismatch for " + blob;
                if (error != null)
                {
                    results.Add(new ProtectFileInfoResult { Index = info.Index, Status = ProtectFileStatus.Failed, ErrorMessage = error });
                    continue;
                }
                var version = files.Add(new FileVersion
                {
                    Login = login, ClientFolderPath = info.ClientFolderPath, ClientFileName = info.ClientFileName, Hash = info.ClientFileHash,
                    Size = info.ClientFileSize, ModifyDateUtc = info.ClientFileMofifyDateUtc, BackupType = info.BackupType, Blob = blob, BaselineId = info.ServerBaselineId
                });
                results.Add(new ProtectFileInfoResult { Index = info.Index, Status = ProtectFileStatus.Ok, BaselineId = version.Id });
            }
            return results;
        }

        /// <summary>
        /// Unpacks a package (a zip of the files' data) into its folder, once it holds all its
        /// bytes.
        /// </summary>
        public bool ExtractFile(string login, string authToken, string packageName, long length)
        {
            Check(login, authToken);
            var package = files.BlobFile(packageName);
            if (!File.Exists(package) || new FileInfo(package).Length != length)
                return false;
            try
            {
                using (var zip = ZipFile.Read(package))
                {
                    foreach (var entry in zip)
                        entry.Extract(Path.GetDirectoryName(package), ExtractExistingFileAction.OverwriteSilently);
                }
                return true;
            }
            catch (ZipException)
            {
                return false;
            }
        }

        public void DeleteFile(string login, string authToken, string path)
        {
            Check(login, authToken);
            File.Delete(files.BlobFile(path));
        }

        public int DeleteVersions(string login, string authToken, string clientPath)
        {
            Check(login, authToken);
            var path = Normalized(clientPath);
            var removed = files.Versions(login).Where(v => Normalized(v.ClientFolderPath) == path || Normalized(v.ClientFolderPath).StartsWith(path + "/", StringComparison.Ordinal)
                || Normalized(v.ClientFolderPath + "/" + v.ClientFileName) == path).ToList();
            files.Remove(removed);
            return removed.Count;
        }

        public GetMaxDeletedFileIdResult GetMaxDeletedFileId(GetMaxDeletedFileIdRequest request)
        {
            if (!Valid(request.UserName, request.Token))
                return new GetMaxDeletedFileIdResult { Result = SOS.Contracts.Shared.ResultCode.AuthenticationFailed };
            var last = files.Deleted(request.UserName).LastOrDefault();
            return new GetMaxDeletedFileIdResult { MaxDeletedFileId = last == null ? 0 : last.Id, LastDeletedDate = last == null ? DateTime.MinValue : last.DeletedUtc };
        }

        /// <summary>
        /// The files removed after the given one, a page at a time.
        /// </summary>
        public GetDeletedFilesListPagedResult GetDeletedFilesListPaged(GetDeletedFilesListPagedRequest request)
        {
            if (!Valid(request.UserName, request.Token))
                return new GetDeletedFilesListPagedResult { Result = SOS.Contracts.Shared.ResultCode.AuthenticationFailed, DelitedFiles = new List<DeletedFileInfo>() };
            var after = files.Deleted(request.UserName).Where(d => d.Id > request.LastIid).ToList();
            var page = after.Take(request.PageSize).ToList();
            var last = page.LastOrDefault();
            return new GetDeletedFilesListPagedResult
            {
                DelitedFiles = page.Select(d => new DeletedFileInfo { FolderPath = d.FolderPath, FileName = d.FileName }).ToList(),
                LastIid = last == null ? request.LastIid : last.Id,
                LastDeletedDate = last == null ? request.LastDeletedDate : last.DeletedUtc,
                IsLastPage = after.Count <= page.Count
            };
        }

        private bool Valid(string login, string authToken)
        {
            return accounts.FindSignedIn(login, authToken) != null;
        }

        private void Check(string login, string authToken)
        {
            if (!Valid(login, authToken))
                throw new FaultException("Invalid authentication token.");
        }

        private static string Normalized(string folder)
        {
            return (folder ?? string.Empty).Replace('\\', '/').TrimEnd('/').ToUpperInvariant();
        }

        private static bool SamePath(FileVersion version, string folder, string name)
        {
            return string.Equals(version.ClientFolderPath, folder, StringComparison.OrdinalIgnoreCase)
                && string.Equals(version.ClientFileName, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
