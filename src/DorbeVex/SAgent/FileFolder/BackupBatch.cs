using System.Collections.Generic;
using System.Linq;
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.FileFolder
{
    /// <summary>
    /// Files gathered for one upload: the slice being analyzed now, and what all slices so far
    /// have left to upload.
    /// </summary>
    public class BackupBatch
    {
        private readonly List<DataUnit> itemsToAnalyze = new List<DataUnit>();

        public BackupBatch()
        {
            BatchCurrent = new Part();
            BatchAccumulated = new Part();
        }

        public sealed class Part
        {
            private readonly List<DataUnit> toUpload = new List<DataUnit>();

            public IEnumerable<DataUnit> ToUpload
            {
                get { return toUpload; }
            }

            internal List<DataUnit> Items
            {
                get { return toUpload; }
            }
        }

        /// <summary>
        /// The last batch of a walk: it is uploaded whatever its size.
        /// </summary>
        public bool IsLast { get; set; }

        public bool IsEmpty
        {
            get { return itemsToAnalyze.Count == 0 && BatchAccumulated.Items.Count == 0; }
        }

        public IReadOnlyCollection<DataUnit> ItemsToAnalyze
        {
            get { return itemsToAnalyze; }
        }

        public Part BatchCurrent { get; private set; }

        public Part BatchAccumulated { get; private set; }

        public void Add(IEnumerable<DataUnit> units)
        {
            itemsToAnalyze.AddRange(units);
        }

        public void AddToUpload(IEnumerable<DataUnit> units)
        {
            var list = units.ToList();
            BatchCurrent.Items.AddRange(list);
            BatchAccumulated.Items.AddRange(list);
        }

        /// <summary>
        /// Whether enough is gathered: the given number of files, or a packet's worth of bytes for
        /// each upload thread, or the last batch.
        /// </summary>
        public bool IsTimeToBackup(int uploadBatchCount, int threadsCount, int packetSize)
        {
            var toUpload = BatchAccumulated.Items;
            return IsLast || toUpload.Count >= uploadBatchCount
                || toUpload.Sum(e => e.Size) >= (long)threadsCount * packetSize;
        }

        /// <summary>
        /// Starts the next slice; what is left to upload stays.
        /// </summary>
        public void ClearCurrent()
        {
            itemsToAnalyze.Clear();
            BatchCurrent.Items.Clear();
        }
    }
}
