/*
 * Manages the process's connections to network shares and the mapping between UNC paths and mapped
 * local paths. Connections live in one set that is built lazily from the shares given at
 * construction. Path lookups, adds and opens all go through that set. When a share cannot be
 * reached, the code can log on as the network service account before opening the connection.
 * Disposing drops the set and then ends that logon.
 */
namespace DorbeVex.SAgent
{
    using System;
    using System.Collections.Generic;
    using global::System.IO;
    using global::System.Net;
    using SOS.Client.Core.Domain;
    using SOS.SharedContext.Logging;
    using DorbeVex.Client.Library;
    using DorbeVex.Client.Library.Core;
    using DorbeVex.Client.Library.Core.Backup;
    using DorbeVex.Client.Library.Core.Impersonation;
    using DorbeVex.SAgent.Contracts;

    public class NetworkManager : INetworkManager, IDisposable
    {
        private NetworkConnectionSet _networkConnectionSet;
        private ILog _logger = Context.I.LogManager.NullLog;
        private IWindowsUserContext _networkServiceContext;

        /// <summary>
        /// Share definitions used only to seed the connection set each time it is rebuilt.
        /// </summary>
        private readonly NetShare[] _netShares;

        public NetworkManager(NetShare[] netShares = null)
        {
            // A null argument becomes an empty array, so the seeding loop in NetConnectionSet
            // needs no null check.
            _netShares = netShares ?? new NetShare[0];
        }

        public IEnumerable<DataUnit> GetUncMappedUnits(IEnumerable<DataUnit> fromUnits)
        {
            return NetConnectionSet.GetUncMappedUnits(fromUnits);
        }

        public string GetMappedPathFromUnc(string uncFilePath)
        {
            return NetConnectionSet.GetMappedPathFromUnc(uncFilePath);
        }

        public string GetUncFromMappedPath(string path)
        {
            return NetConnectionSet.GetUncFromMappedPath(path);
        }

        /// <summary>
        /// Adds connection into local net connection set
        /// </summary>
        public void AddConnection(INetworkConnection connection)
        {
            // The connection joins the current set only. A later DropAllNetworkConnections
            // discards it, and the rebuilt set holds only the constructor's shares.
            NetConnectionSet.Add(connection);
        }

        /// <summary>
        /// Returns existed connection from the server or NULL
        /// </summary>
        /// <param name="path">UNC-path for the network folder</param>
        public INetworkConnection GetNetConnection(string path)
        {
            return NetConnectionSet.Get(path);
        }

        public INetworkConnection NewGuestNetConnection(string folderPath)
        {
            // Empty or whitespace paths fail before the UNC check, so callers get
            // ArgumentNullException rather than ArgumentException for them.
            if (string.IsNullOrWhiteSpace(folderPath))
                throw new ArgumentNullException(Strings.FolderPathParameterMustNotBeNull);
            if (!PathUtils.IsUnc(folderPath))
                throw new ArgumentException(Strings.WrongUncFilePath);

            var connection = new NetworkConnection(folderPath, DorbeVex.Client.Library.Core.NetworkConnection.Guest(), null);
            // Registering the connection lets GetNetConnection find it later and stops
            // OpenConnectionsForNetShareFolders from creating a duplicate.
            NetConnectionSet.Add(connection);
            return connection;
        }

        /// <summary>
        /// Opens connection to the network folder if it can not be accessed
        /// </summary>
        /// <param name="netcon">Connection to the network folder</param>
        public void OpenNetConnection(INetworkConnection netcon)
        {
            if (netcon == null)
                throw new ArgumentNullException(Strings.PathParameterMustNotBeNull);

            // An already reachable folder needs no logon and no open, so nothing further is done.
            if (PathUtils.CanAccessFolder(netcon.RemoteName))
                return;

            // If even system accounts didn't success with mapping the
            // connection to be accesible, try as network service
            _logger.Warn("Can not access {@RemoteName}", netcon.RemoteName);

            // The logon happens only when running as local system or network service and no
            // network service context is held yet, so repeated calls do not log on again.
            if ((WindowsUserContext.AmILocalSystem() || WindowsUserContext.AmINetworkService()) && !IsAsNetworkService())
            {
                LogonNetworkService();
            }

            // Open runs after any logon, so the connection is opened under that context.
            if (!netcon.IsOpened)
                netcon.Open();
        }

        /// <summary>
        /// Opens connections to each UNC folder from the set
        /// </summary>
        /// <param name="folders">Folder paths</param>
        public void OpenConnectionsForNetShareFolders(IEnumerable<string> folders)
        {
            if (folders == null)
                throw new ArgumentNullException(Strings.FoldersParameterMustNotBeNull);

            foreach (string f in folders)
            {
                // Paths that are not UNC are skipped silently.
                if (f.IsUnc())
                {
                    // An existing connection for the path is reused; otherwise a guest connection
                    // is created and registered.
                    INetworkConnection netcon = GetNetConnection(f) ?? NewGuestNetConnection(f);
                    OpenNetConnection(netcon);
                }
            }
        }

        public void LogonNetworkService()
        {
            _networkServiceContext = WindowsUserContext.LogonAsNetworkService();
        }

        public void LogoutNetworkService()
        {
            if (_networkServiceContext != null)
            {
                // Connections are dropped before the context is disposed, so none outlive the
                // logon they may have been opened under.
                DropAllNetworkConnections();
                _networkServiceContext.Dispose();
                _networkServiceContext = null;
            }
        }

        public void DropAllNetworkConnections()
        {
            if (_networkConnectionSet != null)
            {
                _networkConnectionSet.Dispose();
                _networkConnectionSet = null;
            }
        }

        public NetworkConnectionSet NetConnectionSet
        {
            get
            {
                // The set is built on first access and again after each drop.
                if (_networkConnectionSet == null)
                {
                    _networkConnectionSet = new NetworkConnectionSet();
                    foreach (NetShare s in _netShares)
                    {
                        // Shares with an empty remote name are skipped.
                        if (!string.IsNullOrEmpty(s.RemoteName))
                        {
                            try
                            {
                                INetworkConnection nc = null;
                                // A share without credentials gets a guest connection; otherwise
                                // its login and password become a NetworkCredential.
                                if (s.Credo == null)
                                    nc = DorbeVex.Client.Library.Core.NetworkConnection.NewGuest(s.RemoteName, s.LocalName);
                                else
                                {
                                    NetworkCredential credential = new NetworkCredential(s.Credo.Login, s.Credo.Password);
                                    nc = DorbeVex.Client.Library.Core.NetworkConnection.New(s.RemoteName, credential, s.LocalName);
                                }
                                _networkConnectionSet.Add(nc);
                            }
                            catch(Exception ex)
                            {
                                // A failing share is logged and left out, so one bad entry does
                                // not stop the others from loading.
                                _logger.Error(ex, Strings.CanNotConnectToSharedFolder, s.RemoteName);
                            }
                        }
                    }
                }
                return _networkConnectionSet;
            }
        }

        public bool IsAsNetworkService()
        {
            // True from LogonNetworkService until LogoutNetworkService clears the context.
            return _networkServiceContext != null;
        }

        public void Dispose()
        {
            // Dropping first leaves the set null, so the drop inside LogoutNetworkService does
            // nothing; that call then only disposes the context.
            DropAllNetworkConnections();
            LogoutNetworkService();
        }
    }
}
