/*
 * Decides, one data unit at a time, whether that unit may be cached.
 */
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Caching
{
    public interface ICacheFilter
    {
        bool CanCache(DataUnit unit);
    }
}
