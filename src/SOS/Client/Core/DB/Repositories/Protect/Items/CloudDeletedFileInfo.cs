using System;

namespace SOS.Client.Core.DB.Repositories.Protect.Items
{
    /// <summary>
    /// How far the removals the cloud reported have been applied: the last one's id and date.
    /// </summary>
    public class CloudDeletedFileInfo
    {
        public long CloudDeletedLastId { get; set; }

        public DateTime CloudDeletedLastDate { get; set; }
    }
}
