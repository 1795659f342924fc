using System;
using System.IO;
using System.Linq;
using SOS.Client.Core.DB;

namespace DorbeVex.Client.Library.Core.User
{
    /// <summary>
    /// The Windows user a backup is for: their SID and personal folders.
    /// </summary>
    public class OsUserInfo
    {
        public string Sid { get; set; }

        public string[] PersonalFolders { get; set; }
    }

    /// <summary>
    /// The Windows user kept for when the agent runs as a system account, in the os_user table.
    /// </summary>
    public class OsUserRepository
    {
        private readonly IDatabase database;

        public OsUserRepository(IDatabase database)
        {
            this.database = database;
        }

        public OsUserInfo Load()
        {
            var row = database.ExecuteReader("SELECT sid, personal_folders FROM os_user").FirstOrDefault();
            return row == null ? null : new OsUserInfo
            {
                Sid = row.As<string>("sid"),
                PersonalFolders = (row.As<string>("personal_folders") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
            };
        }
    }

    public static class FolderHelper
    {
        /// <summary>
        /// The current user's documents, desktop, pictures, music, videos and favorites that exist.
        /// </summary>
        public static string[] GetPersonalFolders()
        {
            return new[]
                {
                    Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyPictures,
                    Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.Favorites
                }
                .Select(Environment.GetFolderPath)
                .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
                .Distinct()
                .ToArray();
        }
    }
}
