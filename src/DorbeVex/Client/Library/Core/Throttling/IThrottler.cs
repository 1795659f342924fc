using SOS.Client.Core;

namespace DorbeVex.Client.Library.Core.Throttling
{
    /// <summary>
    /// Holds uploads to the user's speed limit.
    /// </summary>
    public interface IThrottler
    {
        bool IsSwitchedOn();

        /// <summary>
        /// Waits as long as sending that many bytes now would go over the limit.
        /// </summary>
        void Throttle(int bytes);

        void ReloadUserSettings(IUserSettings settings);
    }
}
