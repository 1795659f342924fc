/*
 * Deletes cache files. Local paths are deleted directly, and remote paths are deleted through the
 * network connection that matches them. A failed delete is retried on a background task with
 * growing waits, and errors are only logged, so callers never see a failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.Backup;

namespace DorbeVex.SAgent.Caching
{
    public class CacheFileRemover : IFileRemover
    {
        private static readonly ILog _log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly INetworkManager _networkManager;

        public CacheFileRemover(INetworkManager networkManager)
        {
            if (networkManager == null) throw new ArgumentNullException("networkManager");
            _networkManager = networkManager;
        }

        public void DeleteFile(string path)
        {
            if (_log.IsDebugEnabled)
                _log.Debug("Removing cache file: {0}", path);

            // A non-local path is deleted only through a known connection. Without one, nothing is
            // deleted.
            if (!PathUtils.IsLocal(path))
            {
                var netCon = _networkManager.GetNetConnection(path);

                if (netCon != null)
                {
                    try
                    {
                        _networkManager.OpenNetConnection(netCon);
                    }
                    catch (Exception e)
                    {
                        _log.Warn("Could not open to remove connection {0} for file {1}; Error: {2}", netCon.RemoteName, path, e.Message);
                        // The delete is skipped when the connection can't be opened, and no retry
                        // is scheduled.
                        return; // We cannot continue if unable to open connection to file.
                    }

                    try
                    {
                        File.Delete(netCon.GetRemotePathFrom(path));
                    }
                    catch
                    {
                        // Retry runs in the background on the same remote form used above.
                        Task.Run(() => RemoveFileWithRetries(netCon.GetRemotePathFrom(path)));
                    }
                }
                else
                {
                    // This is unexpected, but we do not want to delete the file because this could
                    // accidentally delete a local file.
                    _log.Warn("Unexpected issue with connection to remove the file: {0}", path);
                    return;
                }
            }
            else
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // The caller is not blocked, and it gets no result from the retries.
                    Task.Run(() => RemoveFileWithRetries(path));
                }
            }
        }

        private void RemoveFileWithRetries(string path)
        {
            const int maxTries = 3;
            // The wait grows with the attempt number: 250 ms before attempt 1 and 500 ms before
            // attempt 2.
            const int sleepInMillis = 250; // 250 * attempt

            // Because the test is attempt < maxTries, only attempts 1 and 2 run. Counting the
            // first delete in DeleteFile, that makes three tries in all.
            for (var attempt = 1; attempt < maxTries; ++attempt)
            {
                try
                {
                    Thread.Sleep(sleepInMillis*attempt);
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    // Logged on every failed attempt. After the last attempt the loop ends and the
                    // file stays.
                    _log.Error(e, "Attempted to remove backup-set file ({0}) {1} times without success.", path, attempt);
                    continue;
                }
                return;
            }
        }
    }
}
