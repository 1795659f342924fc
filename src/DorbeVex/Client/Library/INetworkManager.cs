using System;
using System.Collections.Generic;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// The share connections of a backup run.
    /// </summary>
    public interface INetworkManager : IDisposable
    {
        IEnumerable<DataUnit> GetUncMappedUnits(IEnumerable<DataUnit> fromUnits);

        string GetMappedPathFromUnc(string uncFilePath);

        string GetUncFromMappedPath(string path);

        void AddConnection(INetworkConnection connection);

        INetworkConnection GetNetConnection(string path);

        INetworkConnection NewGuestNetConnection(string folderPath);

        void OpenNetConnection(INetworkConnection netcon);

        void OpenConnectionsForNetShareFolders(IEnumerable<string> folders);

        void LogonNetworkService();

        void LogoutNetworkService();

        void DropAllNetworkConnections();

        bool IsAsNetworkService();
    }

    /// <summary>
    /// A connection to a share (\\server\share), possibly mapped to a local drive.
    /// </summary>
    public interface INetworkConnection : IDisposable
    {
        string RemoteName { get; }

        string LocalName { get; }

        string Login { get; }

        string Password { get; }

        bool IsMapped { get; }

        bool IsOpened { get; }

        void Open();

        /// <summary>
        /// The path under the share for a path under the mapped drive; other paths as they are.
        /// </summary>
        string GetRemotePathFrom(string path);
    }

    /// <summary>
    /// The local cache of backed-up files.
    /// </summary>
    public interface ICache : IDisposable
    {
        DataUnit CreateDeltaOrBaseline(DataUnit unit);

        DataUnit CreateBaseline(DataUnit unit);

        void Keep(DataUnit unit, bool force = false);

        void Invalidate(DataUnit unit);

        IEnumerable<string> CachedFilenames { get; }

        void Confirm(DataUnit unit);

        void Map(DataUnit unit, string hash, long id);

        void Cleanup();
    }
}
