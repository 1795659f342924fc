using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using SOS.Client.Core.Domain;
using SOS.SharedContext.Logging;
namespace DorbeVex.SAgent.FileFolder
{
    /// <summary>
    /// Workaround for ShadowProtect temporary files.
    /// Excluding *.spf and *.spi directories with files *.sp[fi]_{00000000-0000-0000-0000-000000000000}.tmp inside from backup.
    /// </summary>
    public class ShadowProtectFileFilter
    {
        /// <summary>
        /// Matches .spf_ or .spi_, then 32 hex digits in braces grouped 8-4-4-4-12 with optional
        /// hyphens, then .tmp. The pattern is not anchored, so the match may appear anywhere in the
        /// name.
        /// </summary>
        public const string ShadowProtectTempFilePattern = @"\.sp[fi]_\{[A-Fa-f0-9]{8}([-]?[A-Fa-f0-9]{4}){3}[-]?[A-Fa-f0-9]{12}\}\.tmp";

        private static readonly ILog _log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly HashSet<string> _shadowProtectDirs = new HashSet<string>();

        private readonly Regex _shadowProtextTmpFileFilter = new Regex(ShadowProtectTempFilePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public bool IsShadowProtectTemp(DataUnit fileUnit) {
            if (fileUnit.IsContainer)
            {
                _log.Error("Fail");
                return false;
            }

            var directoryName = Path.GetDirectoryName(fileUnit.Name);
            var fileName = Path.GetFileName(fileUnit.Name);
            // Once a directory is cached, every file in it is excluded, not only the .tmp ones;
            // the set compares paths case-sensitively.
            if (_shadowProtectDirs.Contains(directoryName))
            {
                return true;
            }
            if (_shadowProtextTmpFileFilter.IsMatch(fileName))
            {
                return true;
            }
            // Only positive results are cached, so a directory without such files is scanned again
            // for each file checked in it.
            if (ContainsShadowProtectFiles(directoryName))
            {
                _shadowProtectDirs.Add(directoryName);
                return true;
            }

            return false;
        }

        private bool ContainsShadowProtectFiles(string directory)
        {
            if (Directory.EnumerateFiles(directory,"*.spf",System.IO.SearchOption.TopDirectoryOnly).Any())
            {
                return true;
            }
            if (Directory.EnumerateFiles(directory,"*.spi",System.IO.SearchOption.TopDirectoryOnly).Any())
            {
                return true;
            }
            return false;
        }
    }
}
