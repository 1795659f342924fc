using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.Paragon;
using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Core.ImagestreamPolicy
{
    /// <summary>
    /// After images were uploaded: the image files the cloud now holds are replicated there, so
    /// they are no longer up for moving to the cloud.
    /// </summary>
    public class ImageStreamReplicatePolicy
    {
        public void Apply(IBackupSession session, IEventBus bus, IProtectRepository protectRepository, List<ParagonStorageUnit> storages)
        {
            using (var reader = protectRepository.OpenFingerprintReader())
            {
                var replicated = storages.SelectMany(s => s.Children())
                    .Where(f => reader.ReadWithCache(f) != null)
                    .Select(f => f.Path())
                    .ToArray();
                ImageStreamPolicyApplier.ResetMoveToCloudNotificationDateForFiles(replicated);
            }
        }
    }
}
