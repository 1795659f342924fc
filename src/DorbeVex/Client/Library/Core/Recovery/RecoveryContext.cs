using System;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.Recovery
{
    /// <summary>
    /// What a restore does: which files of which account go where, and how.
    /// </summary>
    public class RecoveryContext
    {
        private static readonly char[] Separators = { '\\', '/' };

        /// <param name="includePath">Whether a file keeps its whole backed-up path under the
        /// destination (its root as a folder: "C", "server\share"), rather than its path below the
        /// folder of the item chosen.</param>
        /// <param name="restoreModificationTimes">Whether a restored file gets the modification time
        /// it was backed up with.</param>
        /// <param name="skipExisting">Whether a file already at its target is left as it is without
        /// asking.</param>
        /// <param name="stopOnError">Whether the first file that fails ends the restore.</param>
        public RecoveryContext(DataUnit[] units, Account account, string destination, long totalSize, bool includePath,
            bool restoreModificationTimes, bool skipExisting, bool stopOnError)
        {
            Units = units;
            Account = account;
            Destination = destination;
            TotalSize = totalSize;
            IncludePath = includePath;
            RestoreModificationTimes = restoreModificationTimes;
            SkipExisting = skipExisting;
            StopOnError = stopOnError;
        }

        public DataUnit[] Units { get; private set; }

        public Account Account { get; private set; }

        public string Destination { get; private set; }

        public long TotalSize { get; private set; }

        public bool IncludePath { get; private set; }

        public bool RestoreModificationTimes { get; private set; }

        public bool SkipExisting { get; private set; }

        public bool StopOnError { get; private set; }

        /// <summary>
        /// Where the file is restored to.
        /// </summary>
        public string TargetPath(DataUnit unit)
        {
            var path = unit.Path();
            string relative;
            if (IncludePath)
            {
                var top = RecoveryPaths.Top(path);
                relative = top.Trim('\\', '/', ':') + "/" + path.Substring(top.Length);
            }
            else
            {
                var recoveryUnit = unit as RecoveryUnit;
                relative = path.Substring((recoveryUnit != null && recoveryUnit.SelectionFolder != null ? recoveryUnit.SelectionFolder : RecoveryPaths.Parent(path)).Length);
            }
            return Path.Combine(new[] { Destination }.Concat(relative.Split(Separators, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }
    }
}
