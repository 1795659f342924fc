/*
 * Turns one local data unit into an encrypted upload and describes the result for the server.
 * Upload reads the file in 8 KB chunks, optionally packs it into a single-entry zip, encrypts it
 * with the key's encryptor and counts the bytes that reach the upload stream. It raises status and
 * progress events along the way and retries once after a network read failure. ProtectInfo then
 * pairs the file's fingerprint with the server-side name, the counted size and a CRC that only a
 * caller can set, so it is meaningful only after a completed Upload and a Crc32 assignment.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using JetBrains.Annotations;
using SOS.Client.Core;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Helpers;
using SOS.Client.Core.Secure;
using SOS.Contracts.BackupServer.RDSS;
using SOS.SharedContext.Logging;
using SOS.SharedEverywhere;
using SOS.Operations;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Events.FileFolder;
using DorbeVex.Common;
using DorbeVex.SAgent.Contracts;
using Ionic.Zip;
using Ionic.Zlib;
using BackupType = SOS.Contracts.BackupServer.RDSS.BackupType;

namespace DorbeVex.SAgent.Transfer
{
    public class CloudFile : ILogged
    {
        static readonly ILog _log = Context.I.LogManager.GetLog(typeof(CloudFile));
        public ILog Log
        {
            get { return _log; }
        }
        readonly string _cloudFolder;
        readonly IEncKey _encKey;
        readonly BackupType _backupType;
        readonly DataUnit _file;
        
        readonly string _name;
        readonly string _nameWithoutExtension;

        /// <summary>
        /// Encrypted byte count from the last Upload that completed; stays zero until then and is
        /// not set on a canceled upload.
        /// </summary>
        long _size;
        /// <summary>
        /// Never computed in this class; holds whatever was last assigned through the Crc32 setter,
        /// zero by default.
        /// </summary>
        int _crc32;

        /// <summary>
        /// Returns false if cancellation is seen after a chunk is read but before it is written;
        /// the final cipher block is then never flushed and Size is left unchanged. Any exception
        /// other than a handled network read failure propagates after the read stream is closed.
        /// </summary>
        public virtual bool Upload([NotNull] Stream uploadStream, [NotNull] IEventBus eventBus, [NotNull] ICancelation cancellation, [NotNull] IFileReader fileReader)
        {
            // Raises the logging level of this operation only when the upload-logging setting is
            // on.
            LogLevel logLevel = Context.I.LogManager.LogSettings.LogUploadingToTargetCloudFile ? ApplicationSettings.LogLevelE : default(LogLevel);
            using (this.Operation(string.Format(OpRes.CloudFile_Compression_of__0_, _name.EscapeCharsForFormatting()), logLevel: logLevel))
            {
                Guard.AgainstNull(uploadStream, "uploadStream");
                Guard.AgainstNull(eventBus, "eventBus");
                Guard.AgainstNull(cancellation, "cancellation");
                Guard.AgainstNull(fileReader, "fileReader");
                Stream readStream = null;
                try
                {
                    readStream = _file.OpenRead();
                    long length = readStream.Length;
                    string path = _file.Path();
                    eventBus.Event<FileStarted>().Raise(_file.Path(), length, FileStatus.Uploading);
                    eventBus.Event<FileStatusChanged>().Raise(_file.Path(), FileStatus.Uploading);
                    eventBus.Event<BytesProgress>().Raise(path, 0);
                    // Writes go through zip, then encryption, then this counter, then the upload
                    // stream, so the counted total is the compressed, encrypted size and not the
                    // source length.
                    using (CountingStream progress = new CountingStream(uploadStream))
                    {
                        using (ICryptoTransform transform = _encKey.GetEncryptor())
                        {
                            using (CryptoStream cs = new CryptoStream(progress, transform, CryptoStreamMode.Write))
                            {
                                // When the unit cannot be zipped, plain file bytes go straight
                                // into the crypto stream.
                                Stream zipStream = _file.CanZip ? ZipStream(cs, length) : null;
                                Stream writeStream = zipStream ?? cs;
                                byte[] buffer = new byte[IntExtensions.KB(8)];

                                // Reset after every successful write, so each failure gets one
                                // retry as long as some progress has been made since the last one.
                                // Two failures in a row with no successful write in between are
                                // rethrown.
                                bool retrying = false;
                                bool end = false;
                                while (!end)
                                {
                                    try
                                    {
                                        int read;
                                        while ((read = readStream.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            if (cancellation.IsCanceled())
                                            {
                                                return false;
                                            }
                                            retrying = false;
                                            writeStream.Write(buffer, 0, read);
                                            eventBus.Event<BytesProgress>().Raise(path, read);
                                        }
                                        end = true;
                                    }
                                    catch (IOException exception)
                                    {
                                        if (!retrying && (exception.NetworkDriveNotAvailable() || exception.NetworkPathNotFound() || exception.UnexpectedNetworkErrorOccurred()))
                                        {
                                            Log.Warn(exception.Message);
                                            // Records the read position before closing so the
                                            // reopened stream resumes there. Chunks already
                                            // written stay in the pipeline and are not sent again.
                                            var filePosition = readStream.Position;
                                            readStream.Close();
                                            eventBus.Event<FileStatusChanged>().Raise(_file.Path(), FileStatus.WaitingForReconnect);
                                            // Reopens through the supplied reader rather than
                                            // OpenRead and replaces readStream, so the finally
                                            // block closes the new stream.
                                            readStream = fileReader.Open(_file);
                                            readStream.Seek(filePosition, SeekOrigin.Begin);
                                            eventBus.Event<FileStatusChanged>().Raise(_file.Path(), FileStatus.Uploading);
                                            retrying = true;
                                            continue;
                                        }
                                        throw;
                                    }
                                }
                                // The zip trailer has to reach the crypto stream before
                                // FlushFinalBlock writes the last padded block; reversing these
                                // two calls would put zip data after the end of the cipher.
                                zipStream?.Dispose();
                                cs.FlushFinalBlock();
                            }
                        }
                        // Read after the crypto stream is disposed, so the final block is included
                        // in the count.
                        _size = progress.GetBytesWritten();
                    }
                }
                finally
                {
                    readStream?.Close();
                }
                return true;
            }
        }

        Stream ZipStream(CryptoStream cs, long length)
        {
            // Zip64 is allowed only above 3 GB. For example, a 2 GB file is written with Never and
            // a 4 GB file with AsNecessary.
            Zip64Option zip64 = length > IntExtensions.GB(3) ? Zip64Option.AsNecessary : Zip64Option.Never;
            // Passing true leaves the crypto stream open when the zip stream is disposed, so
            // Upload can still flush its final block.
            ZipOutputStream zipStream = new ZipOutputStream(cs, true) { EnableZip64 = zip64 };
            // The single entry is named after the server name without the packed extension.
            ZipEntry entry = zipStream.PutNextEntry(NameWithoutExtension);
            entry.CompressionLevel = CompressionLevel.Default;
            DateTime modTime = _file.ModificationTime;
            // An unset modification time is skipped, leaving the library's default entry time.
            if (modTime != default(DateTime))
            {
                entry.ModifiedTime = modTime;
            }
            return zipStream;
        }

        /// <summary>
        /// Returns null when the unit has no fingerprint. Otherwise it combines the client-side
        /// fingerprint with the server-side name, size and CRC held by this object.
        /// </summary>
        public ProtectFileInfo ProtectInfo(string uploadPath)
        {
            Guard.AgainstNullOrEmpty(uploadPath, "uploadPath");

            if (_file.Fingerprint == null)
            {
                return null;
            }
            var fileInfo = new ProtectFileInfo();

            fileInfo.ClientFileHash = _file.Fingerprint.Hash;
            fileInfo.ClientFileMofifyDateUtc = _file.Fingerprint.ModifyDateUtc;
            fileInfo.ClientFileSize = _file.Fingerprint.FileSize;
            fileInfo.ClientFileName = new DataUnitPath(_file.ProtectPath()).Tail;
            fileInfo.ClientFolderPath = _cloudFolder;

            // The baseline ID is copied only when positive, and the baseline hash only when
            // non-empty; otherwise those fields keep their defaults.
            if (_file.ID > 0)
            {
                fileInfo.ServerBaselineId = _file.ID;
            }
            if (!string.IsNullOrEmpty(_file.HashId))
            {
                fileInfo.ClientBaselineFileHash = _file.HashId;
            }

            fileInfo.ServerFileName = _name;
            fileInfo.ServerFileSize = _size;
            fileInfo.ServerFileCrc = Crc32;
            // Appends a backslash, so a path such as "a\b" is reported as "a\b\".
            fileInfo.ServerFolderPath = uploadPath + "\\";
            fileInfo.BackupType = _backupType;

            return fileInfo;
        }

        public long Size
        {
            get { return _size; }
        }
        public int Crc32
        {
            get { return _crc32; }
            set { _crc32 = value; }
        }
        public string Name
        {
            get { return _name; }
        }

        public string NameWithoutExtension
        {
            get { return _nameWithoutExtension; }
        }

        public DataUnit Localfile
        {
            get { return _file; }
        }

        public CloudFile([NotNull] DataUnit localFile, [NotNull] string cloudFolder, [NotNull] IEncKey encKey, BackupType backupType)
        {
            Guard.AgainstNull(localFile, "localFile");
            Guard.AgainstNullOrEmpty(cloudFolder, "cloudFolder");
            Guard.AgainstNull(encKey, "encKey");

            _file = localFile;
            _cloudFolder = cloudFolder;
            _encKey = encKey;
            _backupType = backupType;

            // Without a server name, a random GUID in "N" format (32 hex digits, no hyphens) is
            // used, so each such instance gets a different name.
            _nameWithoutExtension = string.IsNullOrEmpty(localFile.ServerFilenameWithoutExtension) ? Guid.NewGuid().ToString("N") : localFile.ServerFilenameWithoutExtension;
            // The full name is the base name joined to the packed-file extension with a single
            // dot.
            _name = string.Format("{0}.{1}", _nameWithoutExtension, PackedFileName.Extension);
        }
    }
}
