/*
 * Reads and writes a login's settings as XML under the data folder, with defaults for a login that
 * has no file yet. Load fills in a missing cache or temp folder before it returns, and Save writes
 * every public property back, including those filled-in defaults.
 */
using System.IO;
using System.Xml.Serialization;
using DorbeVex.Common;

namespace SOS.Client.Core
{
    /// <summary>
    /// A user's own settings of the agent.
    /// </summary>
    public interface IUserSettings
    {
        string FolderCache { get; }

        string FolderTemp { get; }

        bool BackupOstFiles { get; }

        bool FileFolderRemoveUnchangedEnabled { get; }

        int? RemoveUnchangedFilesAfterDays { get; }

        bool ThrottlingEnabled { get; }

        long ThrottlingMbPerDay { get; }

        bool SpeedThrottlingEnabled { get; }

        long SpeedThrottlingKbPerSecond { get; }

        string[] ExcludedExtensions { get; }

        long MaxFileSizeMb { get; }

        bool ExcludeHiddenFiles { get; }

        bool ExcludeSystemFiles { get; }
    }

    /// <summary>
    /// The settings of one login, kept in Users/&lt;login&gt;.settings.xml in the data folder. The
    /// cache and temporary folders default to folders of the login in the data folder.
    /// </summary>
    public class UserSettings : IUserSettings
    {
        public string Login { get; set; }

        public string FolderCache { get; set; }

        public string FolderTemp { get; set; }

        public bool BackupOstFiles { get; set; }

        public bool FileFolderRemoveUnchangedEnabled { get; set; }

        public int? RemoveUnchangedFilesAfterDays { get; set; }

        public bool ThrottlingEnabled { get; set; }

        public long ThrottlingMbPerDay { get; set; }

        public bool SpeedThrottlingEnabled { get; set; }

        public long SpeedThrottlingKbPerSecond { get; set; }

        public string[] ExcludedExtensions { get; set; }

        public long MaxFileSizeMb { get; set; }

        public bool ExcludeHiddenFiles { get; set; }

        public bool ExcludeSystemFiles { get; set; }

        public static IUserSettings Load(string login)
        {
            // Example: login "user1" gives DataFolder/Users/user1.settings.xml.
            var path = FilePath(login);
            UserSettings settings;
            if (File.Exists(path))
            {
                // XmlSerializer maps the public read-write properties; the Login stored in the
                // file is kept, while the folder paths below use the login argument.
                using (var stream = File.OpenRead(path))
                    settings = (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(stream);
            }
            else
            {
                // A new login gets an empty extension list rather than null; every other value
                // keeps its type default, such as false or 0.
                settings = new UserSettings { Login = login, ExcludedExtensions = new string[0] };
            }
            // Only a null folder is replaced; an empty string read from the file is kept as it is.
            // Example: login user1 with no cache folder gets DataFolder/Cache/user1.
            settings.FolderCache = settings.FolderCache ?? Path.Combine(ApplicationSettings.DataFolder, "Cache", login);
            settings.FolderTemp = settings.FolderTemp ?? Path.Combine(ApplicationSettings.DataFolder, "Temp", login);
            return settings;
        }

        public void Save()
        {
            // Creates the Users folder if it is missing; File.Create then overwrites any earlier
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath(Login)));
            using (var stream = File.Create(FilePath(Login)))
                new XmlSerializer(typeof(UserSettings)).Serialize(stream, this);
        }

        private static string FilePath(string login)
        {
            return Path.Combine(ApplicationSettings.DataFolder, "Users", login + ".settings.xml");
        }
    }
}
