/*
 * Opens share connections with credentials and translates paths between mapped drive letters and
 * share names. A NetworkConnection adds one connection through the system API and cancels it on
 * dispose. NetworkConnectionSet gathers the connections of a run under a lock and finds the one
 * covering a path. It then uses Covers to rewrite paths in either direction or to map data units
 * onto their share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DorbeVex.Client.Library.Core.Backup;
using SOS.Client.Core.Domain;
using Windows.Networking;

namespace DorbeVex.Client.Library.Core
{
    /// <summary>
    /// A connection to a share with its credentials (the guest account when none are known),
    /// opened through the system's share connection API and cancelled on dispose.
    /// </summary>
    public class NetworkConnection : INetworkConnection
    {
        private readonly NetworkCredential credential;

        public NetworkConnection(string remoteName, NetworkCredential credential, string localName = null)
        {
            // Trailing slashes are dropped so Covers and the path rewrites can rely on the next
            // character of a path being its separator.
            RemoteName = remoteName.TrimEnd('\\', '/');
            LocalName = string.IsNullOrEmpty(localName) ? null : localName.TrimEnd('\\', '/');
            this.credential = credential ?? Guest();
        }

        public string RemoteName { get; private set; }

        public string LocalName { get; private set; }

        public string Login
        {
            get { return credential.UserName; }
        }

        public string Password
        {
            get { return credential.Password; }
        }

        public bool IsMapped
        {
            get { return LocalName != null; }
        }

        public bool IsOpened { get; private set; }

        public static NetworkCredential Guest()
        {
            return new NetworkCredential("guest", string.Empty);
        }

        public static INetworkConnection NewGuest(string remoteName, string localName)
        {
            return new NetworkConnection(remoteName, Guest(), localName);
        }

        public static INetworkConnection New(string remoteName, NetworkCredential credential, string localName)
        {
            return new NetworkConnection(remoteName, credential, localName);
        }

        public void Open()
        {
            // A nonzero result becomes a Win32Exception, and IsOpened stays false so Dispose won't
            // try to cancel the connection.
            var result = ShareConnections.AddConnection(RemoteName, LocalName, credential.UserName, credential.Password);
            if (result != 0)
                throw new System.ComponentModel.Win32Exception(result);
            IsOpened = true;
        }

        public string GetRemotePathFrom(string path)
        {
            // With LocalName Z: and RemoteName \\srv\share, Z:\docs\a becomes \\srv\share\docs\a.
            // Paths outside the drive, or any path when unmapped, come back as given.
            return IsMapped && Covers(LocalName, path) ? RemoteName + path.Substring(LocalName.Length) : path;
        }

        public void Dispose()
        {
            // The connection is cancelled by drive letter when mapped, otherwise by share name.
            if (IsOpened)
                ShareConnections.CancelConnection(LocalName ?? RemoteName);
            IsOpened = false;
        }

        internal static bool Covers(string root, string path)
        {
            // A case-insensitive prefix test that must end at a separator or at the path's end:
            // \\srv\share covers \\srv\share and \\srv\share\a but not \\srv\shared. A null root
            // or path never matches.
            return root != null && path != null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (path.Length == root.Length || path[root.Length] == '\\' || path[root.Length] == '/');
        }
    }

    /// <summary>
    /// The share connections of a backup run, found by the share or drive a path lies on.
    /// </summary>
    public class NetworkConnectionSet : IDisposable
    {
        private readonly List<INetworkConnection> connections = new List<INetworkConnection>();

        public void Add(INetworkConnection connection)
        {
            lock (connections)
                connections.Add(connection);
        }

        public INetworkConnection Get(string path)
        {
            // Returns the first match in the order connections were added, by share name or drive
            // letter.
            lock (connections)
                return connections.FirstOrDefault(c => NetworkConnection.Covers(c.RemoteName, path) || NetworkConnection.Covers(c.LocalName, path));
        }

        /// <summary>
        /// The units on mapped drives, each mapped to its share.
        /// </summary>
        public IEnumerable<DataUnit> GetUncMappedUnits(IEnumerable<DataUnit> fromUnits)
        {
            foreach (var unit in fromUnits)
            {
                var connection = Get(unit.Path());
                // Units that matched only through the share name are left out. Each unit yielded
                // is mapped in place, and nothing happens until the result is enumerated.
                if (connection != null && connection.IsMapped && NetworkConnection.Covers(connection.LocalName, unit.Path()))
                {
                    unit.MapTo(connection.LocalName, connection.RemoteName);
                    yield return unit;
                }
            }
        }

        public string GetMappedPathFromUnc(string uncFilePath)
        {
            var connection = Get(uncFilePath);
            // This reverses GetRemotePathFrom: \\srv\share\a becomes Z:\a when the share is mapped
            // to Z:.
            return connection != null && connection.IsMapped && NetworkConnection.Covers(connection.RemoteName, uncFilePath)
                ? connection.LocalName + uncFilePath.Substring(connection.RemoteName.Length)
                : uncFilePath;
        }

        public string GetUncFromMappedPath(string path)
        {
            var connection = Get(path);
            // Returns the path unchanged when no connection covers it.
            return connection == null ? path : connection.GetRemotePathFrom(path);
        }

        public void Dispose()
        {
            // Each connection is disposed and the list emptied, so a later Dispose finds nothing
            // to close.
            lock (connections)
            {
                foreach (var connection in connections)
                    connection.Dispose();
                connections.Clear();
            }
        }
    }
}
