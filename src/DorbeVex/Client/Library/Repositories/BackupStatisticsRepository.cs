using System;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Repositories
{
    public interface IBackupStatisticsRepository
    {
        /// <summary>
        /// The bytes the login uploaded on the day of the date.
        /// </summary>
        long GetUploads(string login, DateTime date);

        void InsertData(string login, DateTime date, long uploaded);

        void UpdateData(string login, DateTime date, long uploaded);
    }

    /// <summary>
    /// The bytes each login uploaded per day, in the daily_uploads table.
    /// </summary>
    public class BackupStatisticsRepository : IBackupStatisticsRepository
    {
        public long GetUploads(string login, DateTime date)
        {
            return DB.Config().ExecuteScalar<long>("SELECT bytes FROM daily_uploads WHERE login = ? AND day = ?", login, date.Date);
        }

        public void InsertData(string login, DateTime date, long uploaded)
        {
            DB.Config().ExecuteNonQuery("INSERT OR REPLACE INTO daily_uploads (login, day, bytes) VALUES (?, ?, ?)", login, date.Date, uploaded);
        }

        public void UpdateData(string login, DateTime date, long uploaded)
        {
            DB.Config().ExecuteNonQuery("UPDATE daily_uploads SET bytes = ? WHERE login = ? AND day = ?", uploaded, login, date.Date);
        }
    }
}
