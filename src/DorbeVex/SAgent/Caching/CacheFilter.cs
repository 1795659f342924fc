/*
 * Decides whether a unit may be cached. Null units and the Off level always give false. The Full
 * level accepts any allowed extension, and other levels also require the size to lie between the
 * account's floor and ceiling thresholds, inclusive.
 */
using SOS.Client.Core;
using SOS.Client.Core.Domain;
using SOS.SharedEverywhere;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Common;

namespace DorbeVex.SAgent.Caching
{
    public class CacheFilter : ICacheFilter
    {
        private readonly CacheLevel _cacheLevel;

        public CacheFilter(CacheLevel cacheLevel)
        {
            _cacheLevel = cacheLevel;
        }

        public bool CanCache(DataUnit unit)
        {
            if (unit == null) return false;
            if (_cacheLevel == CacheLevel.Off) return false;

            var extensionOk = ApplicationSettings.CanCacheExtension(unit.Extension);
            if (extensionOk && _cacheLevel == CacheLevel.Full) return true;
            
            return extensionOk && IsInBounds(unit.Size);
        }

        private bool IsInBounds(long size)
        {
            Account userAccount = Global.Account; 
            // The thresholds are stored in MB and converted with MB() before comparing. With a
            // floor of 1 and a ceiling of 100, sizes from 1 MB up to 100 MB inclusive pass. The
            // account is read from Global on every call.
            return size >= userAccount.IntlCacheFloorThresholdInMb.MB() && size <= userAccount.IntlCacheCeilingThresholdInMb.MB();
        }
    }
}
