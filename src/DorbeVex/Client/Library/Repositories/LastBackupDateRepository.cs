using System;
using DorbeVex.SAgent.Contracts;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Repositories
{
    /// <summary>
    /// When each kind of backup of a login last ran, in the last_backups table.
    /// </summary>
    public class LastBackupDateRepository
    {
        public void Save(string login, BackupType type)
        {
            DB.Config().ExecuteNonQuery("INSERT OR REPLACE INTO last_backups (login, type, date) VALUES (?, ?, ?)", login, type.FinalBackupType(), DateTime.UtcNow);
        }
    }
}
