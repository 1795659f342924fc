namespace DorbeVex.Common
{
    /// <summary>
    /// The settings of the agent service itself.
    /// </summary>
    public static partial class ApplicationSettings
    {
        /// <summary>
        /// Minutes between the checks for the accounts' remote policies.
        /// </summary>
        public static int RemotePolicyPollInterval
        {
            get { return int.Parse(Setting("RemotePolicyPollInterval", "60")); }
        }

        /// <summary>
        /// Whether the agent registers its accounts with the remote-control host.
        /// </summary>
        public static bool EnableRC
        {
            get { return bool.Parse(Setting("EnableRC", "false")); }
        }

        public static string UrlRCHost
        {
            get { return Setting("UrlRCHost", "http://127.0.0.1:8734/IRemoteControlHost"); }
        }
    }
}
