using System;
using System.Linq;
using System.Threading;
using SOS.Client.Core.DB.Repositories.Protect;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.Delete
{
    public class DeleteFinishedEventArgs : EventArgs
    {
        public DeleteFinishedEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Why the deletion failed; null when it succeeded.
        /// </summary>
        public string ErrorMessage { get; private set; }
    }

    /// <summary>
    /// Deletes backed-up files or folders of a system from the cloud (every version of a file, of
    /// every file in a folder and below), and forgets their fingerprints, so they would be sent
    /// again. Calls the server as the account signed in last.
    /// </summary>
    public class DeleteProcessor
    {
        private readonly DataUnit[] units;
        private readonly ProtectRepository protectRepository;

        public DeleteProcessor(string systemName, DataUnit[] units, ProtectRepository protectRepository)
        {
            SystemName = systemName;
            this.units = units;
            this.protectRepository = protectRepository;
        }

        /// <summary>
        /// The system the units were backed up from.
        /// </summary>
        public string SystemName { get; private set; }

        /// <summary>
        /// Raised when the deletion has ended, failed or not.
        /// </summary>
        public event EventHandler<DeleteFinishedEventArgs> Finish;

        public void Delete()
        {
            string error = null;
            try
            {
                var server = Global.Account.BackupServer;
                foreach (var unit in units)
                    server.DeleteVersions(unit.Path(), CancellationToken.None);
                using (var cleaner = protectRepository.OpenCleaner())
                {
                    cleaner.DeleteFiles(units.Where(u => !u.IsContainer).Select(u => u.Path()).ToList(), true);
                    cleaner.DeleteFilesInsideFolders(units.Where(u => u.IsContainer).Select(u => u.Path()).ToList(), true);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            var finish = Finish;
            if (finish != null)
                finish(this, new DeleteFinishedEventArgs(error));
        }
    }
}
