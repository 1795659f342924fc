using SOS.Client.Core.Web;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// Channels to the provider's services.
    /// </summary>
    public static class WS
    {
        public static WebService<T> Init<T>(int timeoutSeconds = 60)
        {
            return new WebService<T>(timeoutSeconds);
        }
    }
}
