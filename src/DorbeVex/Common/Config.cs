using System;
using System.IO;
using System.Xml.Serialization;

namespace DorbeVex.Common
{
    /// <summary>
    /// Values the program keeps between runs, in config.xml in the data folder.
    /// </summary>
    public class Config
    {
        private static Config instance;
        private static string instancePath;

        public Config()
        {
            MaxChunkSize = 4 * 1024 * 1024;
            MaxFailOverOffsetForUploadFile = 16 * 1024 * 1024;
            MaxFailOverWaitForInactiveServerMin = 30;
        }

        /// <summary>
        /// The config of the current data folder, read from its file on first use.
        /// </summary>
        public static Config Instance
        {
            get
            {
                if (instance == null || instancePath != FilePath)
                {
                    instancePath = FilePath;
                    instance = Load();
                }
                return instance;
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(ApplicationSettings.DataFolder, "config.xml"); }
        }

        public Guid InstallationId { get; set; }

        /// <summary>
        /// The largest upload batch, in bytes.
        /// </summary>
        public long MaxChunkSize { get; set; }

        /// <summary>
        /// Up to this many bytes into an upload, a long outage fails the upload rather than waiting.
        /// </summary>
        public long MaxFailOverOffsetForUploadFile { get; set; }

        /// <summary>
        /// How long an upload that stalled is waited for before it is cancelled.
        /// </summary>
        public int MaxFailOverWaitForInactiveServerMin { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(Config)).Serialize(stream, this);
        }

        private static Config Load()
        {
            if (!File.Exists(FilePath))
                return new Config();
            using (var stream = File.OpenRead(FilePath))
                return (Config)new XmlSerializer(typeof(Config)).Deserialize(stream);
        }
    }
}
