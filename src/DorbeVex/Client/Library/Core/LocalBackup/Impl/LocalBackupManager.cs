/*
 * Copies backed-up files into a folder per account login under the data folder, mirroring each
 * file's own path there. CreateLocalBackupUploader hands out an Uploader that copies units one by
 * one and raises a progress event for each copied file. It reports unreadable files as failed and
 * keeps locked ones in a list the caller reads afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Common;
using SOS.Client.Core.Domain;
using SOS.Client.Core.Helpers;

namespace DorbeVex.Client.Library.Core.LocalBackup.Impl
{
    /// <summary>
    /// Keeps the local backup of an account in the LocalBackup folder of the data folder, each
    /// file under its own path.
    /// </summary>
    public class LocalBackupManager : ILocalBackupManager
    {
        private readonly Account account;

        public LocalBackupManager(Account account)
        {
            this.account = account;
        }

        public ILocalBackupUploader CreateLocalBackupUploader(IBackupSession session)
        {
            return new Uploader(session, Path.Combine(ApplicationSettings.DataFolder, "LocalBackup", account.Login));
        }

        private sealed class Uploader : ILocalBackupUploader
        {
            private readonly IBackupSession session;
            private readonly string folder;
            private readonly List<DataUnit> locked = new List<DataUnit>();

            public Uploader(IBackupSession session, string folder)
            {
                this.session = session;
                this.folder = folder;
            }

            public void Protect(IEnumerable<DataUnit> units, bool onlyIfMissing)
            {
                foreach (var unit in units)
                {
                    // The drive colon and leading slashes are dropped so the path nests under the
                    // folder: C:\Docs\a.txt becomes C\Docs\a.txt, and \\srv\share\x becomes
                    // srv\share\x.
                    var target = Path.Combine(folder, unit.Path().Replace(":", string.Empty).TrimStart('\\', '/'));
                    var copy = new FileInfo(target);
                    // A copy of equal length and write time counts as current and is skipped.
                    if (onlyIfMissing && copy.Exists && copy.Length == unit.Size && copy.LastWriteTimeUtc == unit.ModificationTimeUtc())
                        continue;
                    try
                    {
                        Directory.CreateDirectory(copy.DirectoryName);
                        using (var source = unit.OpenRead())
                        using (var destination = File.Create(target))
                            source.CopyTo(destination);
                        // The copy takes the source's write time so the onlyIfMissing check
                        // matches it on the next run.
                        File.SetLastWriteTimeUtc(target, unit.ModificationTimeUtc());
                        session.Bus.Event<FileProtectedLocally>().Raise(1, unit.Size);
                    }
                    catch (IOException e) when (e.FileIsLocked())
                    {
                        // Locked files are kept across all Protect calls for GetLockedDataUnits,
                        // and no failure event is raised for them.
                        locked.Add(unit);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        session.Bus.Event<FileFailed>().Raise(new FileArgs(unit.Path(), unit.Size, unit.ModificationTime, e.Message));
                    }
                }
            }

            public void Complete()
            {
            }

            public IEnumerable<DataUnit> GetLockedDataUnits()
            {
                return locked;
            }
        }
    }
}
