/*
 * A cache file with a path, size and SHA-256; builds a cancelable cache unit, or a delta unit
 * against another cache file.
 */
using SOS.Client.Core;
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Caching
{
    public interface ICacheFile
    {
        string Path { get; }

        string GetSha256();

        long Size { get; }

        DataUnit CreateCache(ICancelation cancelation);

        DataUnit CreateDelta(ICacheFile original);
    }
}
