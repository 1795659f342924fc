using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Core.ImagestreamPolicy
{
    public static class ImageStreamPolicyApplier
    {
        /// <summary>
        /// Files that were just uploaded are no longer up for moving to the cloud.
        /// </summary>
        public static void ResetMoveToCloudNotificationDateForFiles(string[] paths)
        {
            PolicyNotifications.Reset(PolicyNotifications.MoveToCloud, paths);
        }
    }
}
