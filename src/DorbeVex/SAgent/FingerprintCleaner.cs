/*
 * Removes local property records for files and folders that the recovery service reports as
 * deleted. CleanDeletedFiles logs on as the session's OS user, then CleanDeletedFilesMain opens a
 * service channel and a repository cleaner and pages through the server's deleted-items list. Each
 * page starts after a stored date/id checkpoint, and the checkpoint moves forward as pages are
 * processed. When the local repository holds no files, the run only records the server's current
 * maximum deleted id and date, so the next run starts from that point instead of walking the whole
 * history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using JetBrains.Annotations;
using SOS.Client.Core.DB;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.DB.Repositories.Protect.Items;
using SOS.Client.Core.Secure;
using SOS.Client.Core.Web.WS;
using SOS.Contracts.BackupServer.RDSS;
using SOS.Contracts.Shared;
using SOS.Operations;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.Impersonation;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Common;
namespace DorbeVex.SAgent
{
    public class FingerprintCleaner : Logged
    {
        private readonly IBackupSession _backupSession;

        /// <summary>
        /// Built per instance over DB.ProtectSync(); supplies the file count, the cleaner writer
        /// and the stored checkpoint.
        /// </summary>
        private readonly IProtectRepository _repository;

        /// <summary>
        /// Passed to AuthHelper so calls to the service can obtain login and token credentials.
        /// </summary>
        private readonly ICredentialsProvider _credentialsProvider;

        public FingerprintCleaner([NotNull] IBackupSession backupSession)
        {
            _backupSession = backupSession;
            _repository = new ProtectRepository(DB.ProtectSync());
            _credentialsProvider = new CredentialsProvider(backupSession.Account);
        }

        public void CleanDeletedFiles()
        {
            // The context is disposed when the using block ends, whether the cleaning returns or
            // throws; Logon is called before any cleaning work starts.
            using (IWindowsUserContext currentContext = WindowsUserContext.GetMultipleImpersonationContext(_backupSession.CurrentOSUser, _backupSession.CallingProcessName))
            {
                currentContext.Logon();

                CleanDeletedFilesMain();
            }
        }

        private void CleanDeletedFilesMain()
        {
            using (Operation operation = this.Operation(0L,"Main method of cleaning deleted files",ReportLogModes.Default,LogLevel.Debug,base.Log))
            {
                using (var service = Binding.Init<IRecover>(20))
                {
                    // A session termination calls service.Abort, which can stop a call that is
                    // still running; the registration is released together with the cleaner.
                    using(_backupSession.BackupTerminationToken.Register(service.Abort))
                    using (var propertiesWriter = _repository.OpenCleaner())
                    {
                        // checking is it first run.
                        // we need it for to spare server time
                        if (EmptyFingerprintForFirstTime(service))
                        {
                            // The checkpoint has already been saved inside
                            // EmptyFingerprintForFirstTime, so returning here skips paging for
                            // this run.
                            return;
                        }

                        // get last cleaned item
                        CloudDeletedFileInfo fileInfo = GetLastCleanedFileInfo();

                        // Each request is built from fileInfo, which is updated after every page,
                        // so the next request continues after the last item returned.
                        GetDeletedFilesListPagedResult resultFileList;
                        var totalDeletedCount = 0;
                        var throttler = new ExecutionThrottler(TimeSpan.FromSeconds(5));
                        do
                        {
                            resultFileList = operation.Operation(@"Get delete file list",() => GetDeletedFilesPage(service, fileInfo),0,ReportLogModes.Default,LogLevel.Debug,null,false);

                            var pathsWithFileNames = new List<string>();
                            var pathsWithoutFileNames = new List<string>();
                            resultFileList.DelitedFiles.ForEach(deleted =>
                            {
                                // Folder paths on mapped drives are converted to UNC form through
                                // the session's network manager before they are used for deletion.
                                var folderPath = PathUtils.IsMapped(deleted.FolderPath)
                                    ? _backupSession.NetworkManager.GetUncFromMappedPath(deleted.FolderPath)
                                    : deleted.FolderPath;

                                // An entry with no file name stands for a whole folder, and
                                // everything recorded inside it is removed.
                                if (deleted.FileName.IsNullOrEmpty())
                                {
                                    pathsWithoutFileNames.Add(folderPath);
                                }
                                else
                                {
                                    pathsWithFileNames.Add(Path.Combine(folderPath,deleted.FileName));
                                }
                            });

                            operation.Info("Found {0} folders to remove and {1} files to remove",pathsWithoutFileNames.Count,pathsWithFileNames.Count);

                            if (pathsWithoutFileNames.Any())
                            {
                                operation.Operation(@"Remove properties from deleted folders",() => propertiesWriter.DeleteFilesInsideFolders(pathsWithoutFileNames, true),pathsWithoutFileNames.Count);
                            }

                            if (pathsWithFileNames.Any())
                            {
                                // Only file deletions are added to totalDeletedCount; folder
                                // removals are not counted in the logged total.
                                totalDeletedCount += operation.Operation(@"Remove properties from deleted files",() => propertiesWriter.DeleteFiles(pathsWithFileNames, true),pathsWithFileNames.Count);
                            }

                            fileInfo.CloudDeletedLastDate = resultFileList.LastDeletedDate;
                            fileInfo.CloudDeletedLastId = resultFileList.LastIid;

                            // Checkpoint saves inside the loop go through a throttler built with a
                            // 5-second interval, and the save after the loop stores the final
                            // position.
                            throttler.Execute(() => SaveCurrentFileInfo(fileInfo));
                        }
                        while (resultFileList.IsLastPage == false);

                        operation.Info("Removed fingerprint count = {0}", totalDeletedCount);

                        // Save current progress to DB Settings.
                        SaveCurrentFileInfo(fileInfo);
                    }
                }
            }
        }

        private bool EmptyFingerprintForFirstTime([NotNull] IWebService<IRecover> service)
        {
            // An empty repository is treated as the first run, since there is nothing local to
            // clean yet.
            if (_repository.GetFilesCount() == 0)
            {
                var maxDeletedRequest = new GetMaxDeletedFileIdRequest();

                // Credentials are written into the request inside the lambda, so every attempt the
                // helper makes uses the credentials it passes in.
                var result = AuthHelper.CallWithTokenRenew(credentials =>
                                                   {
                                                       maxDeletedRequest.UserName = credentials.Login;
                                                       maxDeletedRequest.Token = credentials.AuthToken;

                                                       GetMaxDeletedFileIdResult maxDeletedResult = service.Channel.GetMaxDeletedFileId(maxDeletedRequest);

                                                       ResultCodeExtensions.ThrowIfInvalidToken(maxDeletedResult.Result);

                                                       return maxDeletedResult;
                                                   }, _credentialsProvider, CancellationToken.None, "Get max deleted file id");

                CloudDeletedFileInfo fileInfo = new CloudDeletedFileInfo();

                fileInfo.CloudDeletedLastDate = result.LastDeletedDate;
                fileInfo.CloudDeletedLastId = result.MaxDeletedFileId;

                SaveCurrentFileInfo(fileInfo);

                return true;
            }
            return false;
        }

        private CloudDeletedFileInfo GetLastCleanedFileInfo()
        {
            CloudDeletedFileInfo fileInfo = _repository.LoadProtectedDbConfig();
            // DateTime.MinValue means no date has been stored yet, so a date 100 years before now
            // is used as the lower bound for the first request.
            if (fileInfo.CloudDeletedLastDate == DateTime.MinValue)
            {
                fileInfo.CloudDeletedLastDate = DateTime.Now.AddYears(-100);
            }
            return fileInfo;
        }

        private void SaveCurrentFileInfo(CloudDeletedFileInfo fileInfo)
        {
            _repository.StoreProtectedDbConfig(fileInfo);
        }

        private GetDeletedFilesListPagedResult GetDeletedFilesPage([NotNull] IWebService<IRecover> service, CloudDeletedFileInfo fileInfo)
        {
            // The page size comes from ApplicationSettings.RecoveryBatchSize. The account login
            // set here is replaced inside the lambda by the login from the supplied credentials,
            // which are sent together with a token.
            var request = new GetDeletedFilesListPagedRequest() { PageSize = ApplicationSettings.RecoveryBatchSize };
            request.Password = _backupSession.Account.Password;
            request.UserName = _backupSession.Account.Login;
            request.SystemName = Computer.GetComputerName();
            request.LastIid = fileInfo.CloudDeletedLastId;
            request.LastDeletedDate = fileInfo.CloudDeletedLastDate;
            Log.Info("Getting file list to be removed.");
            
            return AuthHelper.CallWithTokenRenew(credentials => 
                                         {
                                             request.UserName = credentials.Login;
                                             request.Token = credentials.AuthToken;

                                             var result = service.Channel.GetDeletedFilesListPaged(request);
                                             ResultCodeExtensions.ThrowIfInvalidToken(result.Result);
                                             return result;
                                         }, _credentialsProvider, "Get deleted files list");
        }
    }
}
