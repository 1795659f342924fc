using SOS.Client.Core.Domain;

namespace DorbeVex.Client.Library.Core.Backup
{
    /// <summary>
    /// A file of a backup set, by its full path.
    /// </summary>
    public class BackupsetFile : TerminalDataUnit
    {
        public BackupsetFile(string path)
            : base(path)
        {
        }
    }
}
