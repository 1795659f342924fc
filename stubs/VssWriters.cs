// Stand-in for the VSS writers of the servers the agent backs up (Exchange, SQL Server), which
// do not exist here: a writer is always stable and notes when a backup told it it completed.
using System;
using System.Collections.Generic;

namespace Vss
{
    public enum WriterState
    {
        Stable,
        Failed
    }

    public sealed class VssWriter
    {
        private static readonly Dictionary<Guid, string> Names = new Dictionary<Guid, string>
        {
            { new Guid("76fe1ac4-15f7-4bcd-987e-8e1acb462fb7"), "Microsoft Exchange Writer" },
            { new Guid("a65faa63-5ea8-4ebc-9dbd-a0c4db26912a"), "SqlServerWriter" }
        };

        public VssWriter(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }

        public string Name
        {
            get
            {
                string name;
                return Names.TryGetValue(Id, out name) ? name : Id.ToString();
            }
        }

        public WriterState State
        {
            get { return WriterState.Stable; }
        }

        /// <summary>
        /// Whether a backup told the writer it completed.
        /// </summary>
        public bool BackupCompleted { get; private set; }

        public void BackupComplete()
        {
            BackupCompleted = true;
        }
    }
}
