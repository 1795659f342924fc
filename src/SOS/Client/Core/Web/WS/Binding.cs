using System;
using DorbeVex.Client.Library;
using DorbeVex.Common;

namespace SOS.Client.Core.Web.WS
{
    /// <summary>
    /// Where the provider's services and its upload server are.
    /// </summary>
    public class Binding
    {
        private static readonly Binding current = new Binding();

        public static Binding Current
        {
            get { return current; }
        }

        public string UploadUrl
        {
            get { return ApplicationSettings.UploadUrl; }
        }

        /// <summary>
        /// The name of an uploaded package: the login and a new id.
        /// </summary>
        public string UploadNamingTemplate
        {
            get { return "{0}_{1}.pkg"; }
        }

        public DateTime LastSuccessfulConnection { get; private set; }

        public static IWebService<T> Init<T>(int timeoutSeconds)
        {
            return new WebService<T>(timeoutSeconds);
        }

        /// <summary>
        /// Reads the upload server's address again, for when it could not be reached.
        /// </summary>
        public void TryUpdateUploadServerName()
        {
            ConfigurationManagerRefresh();
        }

        public void MarkConnectionToUploadServerAsSuccess()
        {
            LastSuccessfulConnection = DateTime.UtcNow;
        }

        private static void ConfigurationManagerRefresh()
        {
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
