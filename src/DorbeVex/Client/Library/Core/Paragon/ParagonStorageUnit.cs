using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Core.Backup;
using SOS.Client.Core.Domain;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;

namespace DorbeVex.Client.Library.Core.Paragon
{
    /// <summary>
    /// The folder the bare-metal images are kept in: a folder per backup, holding the images of
    /// the volumes.
    /// </summary>
    public class ParagonStorageUnit : ContainerDataUnit
    {
        public ParagonStorageUnit(BareMetalSettings settings)
            : base(settings.DestinationPath)
        {
            Settings = settings;
        }

        public BareMetalSettings Settings { get; private set; }

        /// <summary>
        /// The files of all backups.
        /// </summary>
        public override IEnumerable<DataUnit> Children(bool recursive = false)
        {
            return Files(true).ToList();
        }

        /// <summary>
        /// The files of all backups with that name (any case), in the backup folders themselves
        /// or also below them.
        /// </summary>
        public DataUnit[] Children(bool recursive, string name)
        {
            return Files(recursive).Where(f => string.Equals(Path.GetFileName(f.Path()), name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private IEnumerable<DataUnit> Files(bool recursive)
        {
            var root = this.Path();
            if (!Directory.Exists(root))
                return Enumerable.Empty<DataUnit>();
            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)
                .SelectMany(d => Directory.GetFiles(d, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.Ordinal))
                .Select(f => (DataUnit)new BackupsetFile(f));
        }
    }
}
