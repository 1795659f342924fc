/*
 * Creates cache files for a data unit, optionally with a path and pk, or delta files from a
 * SHA-256 string and pk.
 */
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Caching
{
    public interface ICacheFactory
    {
        ICacheFile NewCacheFile(DataUnit target, string path, long pk);

        ICacheFile NewCacheFile(DataUnit target);

        ICacheFile NewDeltaFile(DataUnit target, string sha256, long pk);
    }
}
