/*
 * Sends the transfer code's requests to the backup server service, each one on a fresh channel
 * opened by Call. Every request passes the account's login and token, read from the account when
 * the call is made, so a renewed token is used from the next call on. Call reports a cancellation
 * during a request as an OperationCanceledException. ExtractFile and Protect turn a failed result
 * into the matching transfer exception.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Exceptions;
using SOS.Contracts.BackupServer.RDSS;

namespace SOS.Client.Core.Web
{
    /// <summary>
    /// The backup server as the transfer code uses it.
    /// </summary>
    public interface IBackupServer
    {
        string ServerName { get; }

        string GetUploadPath(long length, CancellationToken token);

        void ExtractFile(string packageName, long length, CancellationToken token);

        void DeleteFile(string path, CancellationToken token);

        IReadOnlyCollection<ProtectFileInfoResult> Protect(IReadOnlyCollection<ProtectFileInfo> files, CancellationToken token);

        IReadOnlyCollection<ProtectByHashFileInfoResult> ProtectByHash(List<ProtectByHashFileInfo> files, CancellationToken token);

        /// <summary>
        /// Deletes every version of the account's file at the path, or of the files in the folder
        /// at the path and below it.
        /// </summary>
        void DeleteVersions(string clientPath, CancellationToken token);
    }

    /// <summary>
    /// The backup server of an account, called with the account's login and token.
    /// </summary>
    public class BackupServer : IBackupServer
    {
        private readonly Account account;

        public BackupServer(Account account)
        {
            this.account = account;
        }

        public string ServerName
        {
            // Asks the server on every read, and the request cannot be cancelled.
            get { return Call(s => s.GetServerName(), CancellationToken.None); }
        }

        public string GetUploadPath(long length, CancellationToken token)
        {
            return Call(s => s.GetUploadPath(account.Login, account.AuthToken, length), token);
        }

        public void ExtractFile(string packageName, long length, CancellationToken token)
        {
            // The service answers with a flag; false becomes a PackageExtractionFailedException
            // naming the package.
            if (!Call(s => s.ExtractFile(account.Login, account.AuthToken, packageName, length), token))
                throw new PackageExtractionFailedException(packageName);
        }

        public void DeleteFile(string path, CancellationToken token)
        {
            // Call needs a result, so the call is wrapped to return true, and that value is
            // dropped.
            Call(s => { s.DeleteFile(account.Login, account.AuthToken, path); return true; }, token);
        }

        public IReadOnlyCollection<ProtectFileInfoResult> Protect(IReadOnlyCollection<ProtectFileInfo> files, CancellationToken token)
        {
            try
            {
                // The service takes a List, so the read-only collection is copied into one.
                return Call(s => s.Protect(account.Login, account.AuthToken, new List<ProtectFileInfo>(files)), token);
            }
            catch (FaultException<ProtectFault> fault)
            {
                // Only a ProtectFault is translated; other faults pass through unchanged.
                throw new ProtectionFailedException(fault.Detail.Result);
            }
        }

        public IReadOnlyCollection<ProtectByHashFileInfoResult> ProtectByHash(List<ProtectByHashFileInfo> files, CancellationToken token)
        {
            return Call(s => s.ProtectByHash(account.Login, account.AuthToken, files), token);
        }

        public void DeleteVersions(string clientPath, CancellationToken token)
        {
            Call(s => s.DeleteVersions(account.Login, account.AuthToken, clientPath), token);
        }

        /// <summary>
        /// One call on a new channel; cancelling the token aborts it.
        /// </summary>
        private static T Call<T>(System.Func<IRdssService, T> call, CancellationToken token)
        {
            // A token that is already cancelled stops the call here, before any channel is opened.
            token.ThrowIfCancellationRequested();
            // Registering Abort on the token means a cancellation during the call aborts the
            // channel; a CommunicationException raised while the token is cancelled is reported as
            // an OperationCanceledException carrying the token.
            using (var service = new WebService<IRdssService>(600))
            using (token.Register(service.Abort))
            {
                try
                {
                    // A CommunicationException raised while the token is not cancelled is not
                    // caught, and it reaches the caller unchanged.
                    return call(service.Channel);
                }
                catch (CommunicationException) when (token.IsCancellationRequested)
                {
                    throw new System.OperationCanceledException(token);
                }
            }
        }
    }
}
