using DorbeVex.Common;

namespace DorbeVex.Client.Library.BuildLoader
{
    /// <summary>
    /// The parts this build of the agent has.
    /// </summary>
    public static class Build
    {
        /// <summary>
        /// Whether the agent works with the antivirus library.
        /// </summary>
        public static bool UseExternalLibraryCommunicator
        {
            get { return bool.Parse(ApplicationSettings.Setting("UseExternalLibraryCommunicator", "false")); }
        }
    }
}
