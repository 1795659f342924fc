/*
 * Reads an account's Advanced Folder settings from the provider and turns their folders into
 * folder units. Load reads the settings only when none are passed, then keeps every folder or only
 * the one with the given backup set id. GetSettings uses the injected server, or else the
 * account's own. When a log was given, a failure is logged and GetSettings returns null, which
 * Load treats as no folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Web;
using SOS.Contracts.Infiniscale.ImageStream;
using SOS.SharedContext.Logging;

namespace DorbeVex.Client.Library.Repositories
{
    public interface IImageStreamRepository
    {
        List<ImageStreamFolderUnit> Load(Account account, ImageStreamSettings settings, string id);
    }

    /// <summary>
    /// The account's Advanced Folder backups, as the provider keeps them.
    /// </summary>
    public class ImageStreamRepository : IImageStreamRepository
    {
        private readonly IInfiniscaleServer server;
        private readonly ILog log;

        public ImageStreamRepository(IInfiniscaleServer server = null, ILog log = null)
        {
            this.server = server;
            this.log = log;
        }

        public ImageStreamSettings GetSettings(Account account)
        {
            // The exception is caught only when a log was given; without one it reaches the
            // caller.
            try
            {
                // The token and the refresh are passed as delegates, not values, so the server
                // call decides when to read the token or refresh the account; the call cannot be
                // canceled.
                return (server ?? account.InfiniscaleServer).GetImageStreamSettings(() => account.AuthToken, () => account.RefreshInformation(true), CancellationToken.None);
            }
            catch (Exception e) when (log != null)
            {
                log.Error(e, "Cannot read the Advanced Folder settings of {0}", account.Login);
                return null;
            }
        }

        /// <summary>
        /// The login's folders in its settings.
        /// </summary>
        public List<ImageStreamFolder> GetFolders(string login, ImageStreamSettings settings)
        {
            return settings == null || settings.ImageStreamFolders == null ? new List<ImageStreamFolder>() : settings.ImageStreamFolders;
        }

        /// <summary>
        /// The folders of the settings (read from the provider when none are given), or only the
        /// one whose backup set is id.
        /// </summary>
        public List<ImageStreamFolderUnit> Load(Account account, ImageStreamSettings settings, string id)
        {
            settings = settings ?? GetSettings(account);
            // A null or empty id keeps every folder; any other id keeps only folders whose
            // PathHashId equals it, so an unknown id gives an empty list.
            return (settings == null || settings.ImageStreamFolders == null ? Enumerable.Empty<ImageStreamFolder>() : settings.ImageStreamFolders)
                .Where(f => string.IsNullOrEmpty(id) || f.PathHashId == id)
                .Select(f => new ImageStreamFolderUnit(f))
                .ToList();
        }
    }
}
