// Stand-in for the Paragon imaging engine (bare-metal images of volumes), which does not exist
// here. A volume is a folder of the volumes folder named after its letter ("C:" is "C"); the image
// of a volume is a zip file of that folder, written into a new folder for each backup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Paragon.Imaging
{
    public class ImagingEngine
    {
        public const string ImageExtension = ".pbf";
        private static Version installedVersion = new Version(17, 1);
        private readonly string volumesFolder;

        public ImagingEngine(string volumesFolder)
        {
            this.volumesFolder = volumesFolder;
        }

        public static Version InstalledVersion
        {
            get { return installedVersion; }
        }

        public static void Install(Version version)
        {
            installedVersion = version;
        }

        /// <summary>
        /// Images the volumes into a new folder of the destination, named by the time in UTC; the
        /// folder.
        /// </summary>
        public string Backup(IEnumerable<string> volumes, string destination)
        {
            var folder = Path.Combine(destination, DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            foreach (var volume in volumes)
            {
                var letter = volume.TrimEnd(':', '\\', '/');
                var source = Path.Combine(volumesFolder, letter);
                if (!Directory.Exists(source))
                    throw new IOException("Volume " + volume + " not found.");
                ZipFile.CreateFromDirectory(source, Path.Combine(folder, letter + ImageExtension));
            }
            return folder;
        }

        /// <summary>
        /// The backup folders in the destination, oldest first.
        /// </summary>
        public static IList<string> Backups(string destination)
        {
            return Directory.Exists(destination)
                ? Directory.GetDirectories(destination).OrderBy(d => d, StringComparer.Ordinal).ToList()
                : new List<string>();
        }
    }
}
