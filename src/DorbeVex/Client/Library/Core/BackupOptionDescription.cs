/*
 * Picks a localized description for a backup option by testing flags in a fixed priority: advanced
 * folder, Exchange, SQL, then bare metal. The first flag present wins. A value with none of them,
 * including no flags at all, gets the files-and-folders text. For example, an option with both SQL
 * and BareMetal returns the SQL description.
 */
using SOS.Client.Core.Domain;
using DorbeVex.Common;

namespace DorbeVex.Client.Library.Core
{
    public static class BackupOptionDescription
    {
        public static string Get(BackupOption option)
        {
            if (option.Has(BackupOption.AdvancedFolder))
            {
                return Resources.BackupOptionHelper_Description_Advanced_Folder_Backup;
            }
            if (option.Has(BackupOption.Exchange))
            {
                return Resources.BackupOptionHelper_Description_Microsoft_Exchange;
            }
            if (option.Has(BackupOption.Sql))
            {
                return Resources.BackupOptionHelper_Description_Microsoft_SQL;
            }
            if (option.Has(BackupOption.BareMetal))
            {
                return Resources.BackupOptionHelper_Description_BareMetal;
            }
            return Resources.BackupOptionHelper_Description_Files_and_Folders;
        }
    }
}
