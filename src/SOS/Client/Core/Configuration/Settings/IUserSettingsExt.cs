/*
 * Multiplies the settings' per-second Kb speed limit by 1024 to get bytes per second, so 100 gives
 * 102400.
 */
namespace SOS.Client.Core.Configuration.Settings
{
    public static class IUserSettingsExt
    {
        public static long SpeedThrottlingBytesPerSecond(IUserSettings settings)
        {
            return settings.SpeedThrottlingKbPerSecond * 1024;
        }
    }
}
