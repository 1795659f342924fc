/*
 * Builds CacheFile and DeltaFile objects that share the injected cache and network manager; cache
 * files also get the fingerprint calculator. New files are named after fresh GUIDs inside the
 * account's cache or temp folder. The settings object is captured once in the constructor and read
 * for the folder path on each call.
 */
using System;
using SOS.Client.Core;
using SOS.Client.Core.Domain;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Caching;

internal sealed class CacheFileFactory : ICacheFactory
{
    private readonly ICache cache;

    private readonly INetworkManager networkManager;

    private readonly IFingerprintCalculator fingerprintCalculator;

    private readonly IUserSettings settings;

    /// <summary>
    /// Sixty-four '0' characters, used as a delta file's HashId when none is given.
    /// </summary>
    private readonly String emptyHash = new String('0', 64);

    public CacheFileFactory(ICache cache, INetworkManager networkManager, IFingerprintCalculator fingerprintCalculator, Account account)
    {
        this.cache = cache;
        this.networkManager = networkManager;
        this.fingerprintCalculator = fingerprintCalculator;
        settings = account.Settings;
    }

    public ICacheFile NewCacheFile(DataUnit unit)
    {
        // A new cache file gets a fresh GUID-based name and the ID -1; the overload below instead
        // keeps a known path and id.
        return new CacheFile(cache, networkManager, fingerprintCalculator, unit, System.IO.Path.Combine(settings.FolderCache, Guid.NewGuid().ToString(ResourceStringDecoder.ResolveString(-1705428909))))
        {
            ID = -1L
        };
    }

    public ICacheFile NewCacheFile(DataUnit unit, String path, Int64 id)
    {
        return new CacheFile(cache, networkManager, fingerprintCalculator, unit, path)
        {
            ID = id
        };
    }

    public ICacheFile NewDeltaFile(DataUnit unit, String hashId, Int64 id)
    {
        // The constructor receives hashId as passed, possibly null, and the HashId initializer
        // afterwards replaces a null with emptyHash.
        return new DeltaFile(cache, networkManager, unit, System.IO.Path.Combine(settings.FolderTemp, String.Format(ResourceStringDecoder.ResolveString(-1705428901), Guid.NewGuid().ToString(ResourceStringDecoder.ResolveString(-1705428909)))), hashId)
        {
            HashId = hashId ?? emptyHash
        };
    }
}
