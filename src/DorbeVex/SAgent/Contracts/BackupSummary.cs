using System;

namespace DorbeVex.SAgent.Contracts
{
    /// <summary>
    /// What a run is about to do and has done so far. The counts start at zero, so a summary
    /// raised before the files are counted carries zeros.
    /// </summary>
    public class BackupSummary
    {
        public BackupSummary()
        {
            FilesTotal = new CountSize();
            FilesUnchanged = new CountSize();
            FilesProtected = new CountSize();
            FilesFailed = new CountSize();
        }

        public string AccountName { get; set; }

        public BackupType BackupType { get; set; }

        public string BackupTypeDescription { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public CountSize FilesTotal { get; set; }

        public CountSize FilesUnchanged { get; set; }

        public CountSize FilesProtected { get; set; }

        public CountSize FilesFailed { get; set; }

        public int ProgressPercent { get; set; }

        public bool IsProgressPercent { get; set; }
    }

    public class CountSize
    {
        public long Count { get; set; }

        public long Size { get; set; }
    }
}
