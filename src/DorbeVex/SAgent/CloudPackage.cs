/*
 * Uploads a list of backup set files to the cloud upload endpoint as one stream, then has the
 * server protect each file. Upload writes each file through a CloudStream, wrapped in an
 * uncompressed ZIP stream when there is more than one file. PostUpload then checks the server
 * (multi-file only), prepares packaged files, protects each file and removes server copies of
 * failed ones. currentCloudFile, failedFiles, the cached metadata and the upload-path-changed flag
 * are shared by these steps. A change of the parent's upload path restarts the whole upload, and
 * Delete runs its cleanup only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using Ionic.Zip;
using Ionic.Zlib;
using SOS.Contracts.BackupServer.FMS.ProtectService;
using SOS.Contracts.BackupServer.RDSS;
using SOS.Contracts.Shared;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Client.Library.Tools;
using DorbeVex.Client.Library.Tools.Internet;
using DorbeVex.Common;
using DorbeVex.Common.Logging;
using DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// Represents a package of backup set files that is uploaded to the cloud as one stream.
    /// When it holds more than one file, the files are written into one ZIP stream.
    /// <para>The server is then told to handle the upload as a package.</para>
    /// </summary>
    public class CloudPackage : ContainerDataUnit, IPing
    {
        protected readonly ILog log = LogManager.GetLog<CloudPackage>();

        /// <summary>
        /// The caller's list, kept as given. Its count decides ZIP versus plain stream, metadata
        /// source, server checks and server-side deletion.
        /// </summary>
        private readonly List<BackupsetFile> files;
        /// <summary>
        /// Filled by write errors in Upload and protect errors in ProtectFiles; PostUpload drops
        /// these keys from the result and deletes their server copies.
        /// </summary>
        private readonly Dictionary<CloudFile, Exception> failedFiles = new Dictionary<CloudFile, Exception>();

        protected Account account;

        /// <summary>
        /// Null until CheckServer runs; then the server's CRC header, or an empty string when the
        /// upload isn't on the server.
        /// </summary>
        private string crc = null;
        /// <summary>
        /// The file being written or protected. In single-file mode it also supplies request
        /// metadata and the upload name, so it must be set before those are built.
        /// </summary>
        protected CloudFile currentCloudFile;
        /// <summary>
        /// Makes Delete(bool) do its work only on the first call.
        /// </summary>
        private bool deleted = false;
        private bool existsOnServer = false;
        /// <summary>
        /// Built lazily by GetMetadata and cleared by RestartUpload so a new path yields new
        /// metadata.
        /// </summary>
        private CloudUnitMetadata metadata;
        private ChunkInspector chunkInspector;
        /// <summary>
        /// Set by UploadPathHasChanged; Upload and ProtectFiles stop their loops when it is true.
        /// </summary>
        private bool uploadPathChanged;

        /// <summary>
        /// The name joins the account login, a separator and a new Guid, so each package gets a
        /// distinct name even for the same account.
        /// </summary>
        public CloudPackage(Cloud parent, List<BackupsetFile> files)
            : base(parent.Account.Login + b.ab(-817949823) + Guid.NewGuid().ToString(b.ab(-817947164)))
        {
            Guard.AgainstNull(parent, b.ab(-817949799));
            Guard.AgainstNull(files, b.ab(-817949802));

            this.parent = parent;
            this.account = parent.Account;
            this.files = files;

            if (log.IsInfoEnabled)
                log.Info(b.ab(-817949726), this.files.Count, Name);
        }

        private CloudUnitMetadata GetMetadata()
        {
            return metadata ?? (metadata = new CloudUnitMetadata(account, this));
        }

        /// <summary>
        /// The <see cref="ChunkInspector"/>
        /// </summary>
        public ChunkInspector ChunkInspector
        {
            get { return chunkInspector; }
            set { chunkInspector = value; }
        }

        /// <summary>
        /// Recomputes the parent's path and compares it case-insensitively with the old one. On a
        /// change, whatever was already uploaded under the old path is removed: the package name
        /// for several files, the current file's name for one file, or nothing when no file has
        /// started yet.
        /// </summary>
        protected internal virtual bool UploadPathHasChanged()
        {
            string oldPath = Parent.Path;
            Parent.ResetPath();
            SetUploadPathChanged(!oldPath.Equals(Parent.Path, StringComparison.InvariantCultureIgnoreCase));

            if (IsUploadPathChanged())
            {
                string oldName = GetUploadName();
                if (!String.IsNullOrEmpty(oldName))
                    DeleteFromServer(System.IO.Path.Combine(oldPath, oldName));
            }

            return IsUploadPathChanged();
        }

        public Cloud Parent
        {
            get { return base.Parent as Cloud; }
        }

        public IEnumerable<BackupsetFile> UploadFiles
        {
            get { return files; }
        }

        public Dictionary<CloudFile, Exception> FailedFiles
        {
            get { return failedFiles; }
        }

        /// <summary>
        /// Two or more files make this a package: ZIP stream, CheckServer, PreparePackagedFiles and
        /// server deletion in Delete all depend on it.
        /// </summary>
        protected internal virtual bool HasMoreThanOneFile
        {
            get { return files.Count > 1; }
        }

        internal bool IsUploadPathChanged()
        {
            return uploadPathChanged;
        }

        private void SetUploadPathChanged(bool value)
        {
            uploadPathChanged = value;
        }

        public bool BackupFailed
        {
            get { return Parent.BackupFailed; }
        }

        /// <summary>
        /// Returns null for an empty file list, but an empty list when the backup failed. A failure
        /// writing one file is recorded in failedFiles and the loop moves on to the next file.
        /// </summary>
        public List<CloudFile> Upload(IProgressSubscriber progress)
        {
            if (files.Count == 0) return null;

            if (log.IsInfoEnabled)
                log.Info(b.ab(-817950688), files.Count, Name);

            var cloudFiles = new List<CloudFile>();
            DataUnit currentDataUnit = null;

            // Set once RestartUpload runs; the nested Upload cleans up after its own failure, so
            // the outer catch skips Delete.
            bool retry = false;
            try
            {
                var cloudStream = GetCloudStream();
                cloudStream.SetChunkInspector(this.ChunkInspector);
                // Messages are attributed to the file's baseline while a file is written, and to
                // the package otherwise.
                cloudStream.ProgressMessage = message => progress.Progress(GetCurrentDataUnit(), message);

                Stream stream;
                if (HasMoreThanOneFile)
                {
                    // DotNetZip's leaveOpen=false means disposing the ZIP stream also closes the
                    // cloud stream; files are stored without compression.
                    var zipStream = new ZipOutputStream(cloudStream, false);
                    zipStream.CompressionLevel = CompressionLevel.None;
                    stream = zipStream;
                }
                else
                {
                    stream = cloudStream;
                }

                using (stream)
                {
                    foreach (BackupsetFile file in files)
                    {
                        // Checked before each file, so a path change or backup failure during one
                        // file skips all remaining files.
                        if (IsUploadPathChanged() || BackupFailed) break;

                        currentCloudFile = GetNewCloudFile(file);
                        currentDataUnit = GetCurrentDataUnit();

                        try
                        {
                            // A false result leaves the file out of the result without recording
                            // it as failed.
                            if (currentCloudFile.WriteTo(stream, progress))
                                cloudFiles.Add(currentCloudFile);
                        }
                        catch (Exception e)
                        {
                            failedFiles.Add(currentCloudFile, e);
                            log.Error(e, b.ab(-817950689), currentCloudFile.Name);
                        }
                    }

                    currentDataUnit = null;
                } // using

                // A failed backup discards the partial upload: the package is deleted and no files
                // are reported.
                if (BackupFailed)
                {
                    if (currentCloudFile != null && currentCloudFile.Baseline != null)
                        progress.Progress(currentCloudFile.Baseline, b.ab(-817947631));
                    Delete();
                    return new List<CloudFile>();
                }

                // Files written in this pass are dropped; the restarted Upload writes them all
                // again under the new path.
                if (IsUploadPathChanged())
                {
                    retry = true;
                    return RestartUpload(progress);
                }

                PostUpload(cloudFiles, progress);

                return cloudFiles;
            }
            catch (Exception e)
            {
                if (!retry) Delete();

                // Files already written are also marked failed, overwriting any earlier entry with
                // this exception.
                foreach (CloudFile file in cloudFiles)
                    failedFiles[file] = e;

                // Reports the unit in progress: the file being written if the loop was
                // interrupted, else what GetCurrentDataUnit gives.
                throw new CloudPackageException(e, currentDataUnit ?? GetCurrentDataUnit());
            }
        }

        protected virtual List<CloudFile> RestartUpload(IProgressSubscriber progress)
        {
            // Need to clear the metadata because there's caching in GetMetadata()
            metadata = null;
            // Clears the stored path so it is derived again for the new upload location.
            path = null; // reset path for retry.
            SetUploadPathChanged(false);
            return Upload(progress);
        }

        protected virtual CloudStream GetCloudStream()
        {
            return new CloudStream(this);
        }

        /// <summary>
        /// Example: during the loop, file A's baseline; before any file is assigned, the package
        /// itself.
        /// </summary>
        private DataUnit GetCurrentDataUnit()
        {
            if (currentCloudFile == null) // when we're not in the middle of doing per-cloud file stuff.
                return this;

            return currentCloudFile.Baseline;
        }

        /// <summary>
        /// A single file is uploaded under its own name, a package under the package Name; with one
        /// file and no current file there is no name yet.
        /// </summary>
        private string GetUploadName()
        {
            if (!HasMoreThanOneFile)
            {
                if (currentCloudFile != null)
                    return currentCloudFile.Name;
                else
                    return null;
            }

            return Name;
        }

        protected virtual void PostUpload(List<CloudFile> cloudFiles, IProgressSubscriber progress)
        {
            // CheckServer must run before PreparePackagedFiles because it fills Size from the
            // server's length header, and that Size is passed on.
            log.Info(b.ab(-817950599), Name);

            if (HasMoreThanOneFile) // contains more than one file? then it's a package
                CheckServer();

            // update the metadata on the server and all underlying logic
            // to note the change in "flags" of all underlying files to packaged
            PreparePackagedFiles(Size);

            ProtectFiles(cloudFiles, progress);
            // Files whose protection failed are returned as failed, not as uploaded.
            cloudFiles.RemoveAll(failedFiles.ContainsKey);

            // Covers files that failed while writing as well as while being protected.
            foreach (CloudFile cloudFile in failedFiles.Keys)
                DeleteFromServer(System.IO.Path.Combine(Parent.Path, cloudFile.Name));
        }

        /// <summary>
        /// Extension point for the unit tests.
        /// </summary>
        protected virtual CloudFile GetNewCloudFile(BackupsetFile file)
        {
            return new CloudFile(this, account, file);
        }

        /// <summary>
        /// Update the meta-data on the server and all underlying logic
        /// to note the change in "flags" of all underlying files to packaged.
        /// </summary>
        /// <param name="size"></param>
        private void PreparePackagedFiles(long size)
        {
            log.Info(b.ab(-817950628), Name);
            // A single file is not a package, so the protect service call is skipped.
            if (!HasMoreThanOneFile)
                return; // no more files, no packaging needed

            try
            {
                using (var ws = global::DorbeVex.Client.Library.WS.Init<IProtectService>())
                {
                    ResultCode result = ws.Channel.PreparePackagedFilesForProtection(account.Login, account.Password, Path, size);
                    // Any result other than the default ResultCode value counts as failure and
                    // becomes an SOSException with its description.
                    if (result != default(ResultCode))
                    {
                        throw new SOSException(result.Description());
                    }
                }
            }
            catch
            {
                // Runs only on failure: the package is deleted and released, and once Delete has
                // run, later calls do nothing. After success the caller deletes it once its files
                // are protected and cached.
                Delete();
                throw;
            }
        }

        /// <summary>
        /// Protects each uploaded file of the package, re-establishing the
        /// internet connection and retrying a file once when it fails.
        /// </summary>
        /// <param name="files"></param>
        private void ProtectFiles(IEnumerable<CloudFile> files, IProgressSubscriber progress)
        {
            log.Info(b.ab(-817950541), Name);

            // Stops at the first file seen after an upload path change; files not reached are
            // neither protected nor recorded as failed.
            foreach (CloudFile file in files)
            {
                currentCloudFile = file;

                try
                {
                    if (IsUploadPathChanged()) break;

                    file.SetProtected(progress);
                }
                catch (Exception e)
                {
                    log.Error(b.ab(-817950564), file.Path, e.Message);

                    // A failure is retried only when connectivity was lost; if the connection is
                    // up, the file is recorded as failed.
                    var internetConnection = new PingConnection(this);
                    if (!internetConnection.IsEstablished())
                    {
                        progress.Notify(MessageType.Internet, b.ab(-817950477), true);
                        internetConnection.Establish();
                        progress.Notify(MessageType.Connect, b.ab(-817950420), true);
                        // The retry isn't guarded: if it throws, the exception leaves ProtectFiles
                        // and aborts PostUpload.
                        file.SetProtected(progress);
                    }
                    else
                    {
                        failedFiles.Add(file, e);
                    }
                }
            }
        }

        #region IPing Members

        /// <summary>
        /// Lets PingConnection probe connectivity with a request to the same upload endpoint.
        /// </summary>
        WebRequest IPing.PingRequest()
        {
            return CreateWebRequest();
        }

        #endregion

        /// <summary>
        /// Same endpoint and headers as an upload request, but with different fixed values in place
        /// of the length and offset, and no offset header; sent over HTTP/1.0 without keep-alive
        /// and with a one-hour timeout.
        /// </summary>
        private HttpWebRequest BuildCheckRequest()
        {
            var metadata = HasMoreThanOneFile ? GetMetadata() : currentCloudFile.CloudMetadata;

            HttpWebRequest request = CreateWebRequest();
            request.Proxy = InternetSettings.Instance.WebProxy();
            request.Headers[b.ab(-817950462)] = b.ab(-817950433);
            request.Headers[b.ab(-817950441)] = metadata.Name64;
            request.Headers[b.ab(-817950362)] = metadata.Login64;
            request.Headers[b.ab(-817950347)] = metadata.ParentPath64;
            request.Headers[b.ab(-817950375)] = b.ab(-817950433);
            request.Headers[b.ab(-817950293)] = ApplicationSettings.VersionString;
            request.Timeout = 3600000; // 1 hour
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            return request;
        }

        /// <summary>
        /// Rejects a negative length. length sets both ContentLength and a header, and the offset
        /// goes in its own header as invariant-culture text, e.g. 1048576.
        /// </summary>
        protected internal virtual HttpWebRequest BuildUploadRequest(int length, long offset)
        {
            if (length < 0) throw new ArgumentException(b.ab(-817950279));

            var metadata = HasMoreThanOneFile ? GetMetadata() : currentCloudFile.CloudMetadata;

            var request = CreateWebRequest();
            request.Method = b.ab(-817950311);

            request.ContentLength = length;
            // Without a proxy the body is not buffered, so exactly length bytes must be written to
            // the request stream.
            request.AllowWriteStreamBuffering = false;
            request.Proxy = InternetSettings.Instance.WebProxy();

            // Need to tell .NET about the proxy credentials before we write data to the RequestStream
            if (request.Proxy != null)
            {
                request.Credentials = request.Proxy.Credentials;
                // With a proxy, the proxy credentials are copied and buffering is turned on before
                // any data is written.
                request.AllowWriteStreamBuffering = true;
            }

            request.Headers[b.ab(-817950462)] = b.ab(-817950316);
            request.Headers[b.ab(-817950441)] = metadata.Name64;
            request.Headers[b.ab(-817950362)] = metadata.Login64;
            request.Headers[b.ab(-817950347)] = metadata.ParentPath64;
            request.Headers[b.ab(-817950375)] = length.ToString(CultureInfo.InvariantCulture);
            request.Headers[b.ab(-817950228)] = offset.ToString(CultureInfo.InvariantCulture);
            request.Headers[b.ab(-817950293)] = ApplicationSettings.VersionString;
            request.Timeout = 3600000; // 1 hour
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            return request;
        }

        protected virtual HttpWebRequest CreateWebRequest()
        {
            return (HttpWebRequest)WebRequest.Create(WS.UploadUrl);
        }

        /// <summary>
        /// Asks the server whether the upload exists, and reads its size and CRC.
        /// </summary>
        private void CheckServer()
        {
            // Only used as a label in the debug log.
            string type = HasMoreThanOneFile ? b.ab(-817950264) : b.ab(-817950211);

            if (log.IsDebugEnabled)
                log.Debug(b.ab(-817950266), type);

            using (WebResponse response = BuildCheckRequest().GetResponse())
            {
                if (!response.IsSuccessfull())
                    throw CloudException.FromWebResponse(response);

                int ret;
                // A missing or unparsable count header leaves ret at 0, which means the upload is
                // not on the server.
                int.TryParse(response.Headers[b.ab(-817949128)], out ret);
                existsOnServer = ret > 0;

                if (existsOnServer)
                {
                    long fileLength;
                    // A missing length header leaves Size at 0 even when the upload exists.
                    long.TryParse(response.Headers[b.ab(-817949131)], out fileLength);
                    Size = fileLength;
                    crc = response.Headers[b.ab(-817949184)];
                }
                else
                {
                    Size = 0;
                    crc = String.Empty;
                }
            }

            if (log.IsDebugEnabled)
                log.Debug(b.ab(-817949153), type, existsOnServer, crc, Size);
        }

        /// <summary>
        /// Each call sends a new check request; nothing is cached between calls.
        /// </summary>
        public override bool Exists()
        {
            CheckServer();
            return existsOnServer;
        }

        /// <summary>
        /// Like Exists, each call queries the server before returning the CRC.
        /// </summary>
        public override string Crc32()
        {
            CheckServer();
            return crc;
        }

        public override void Delete(bool recursive)
        {
            if (deleted) return;
            // Only a package has its own server object to delete here; a single file's upload is
            // left in place.
            if (HasMoreThanOneFile)
            {
                // Prefers the parent path joined with the upload name; if either is empty, falls
                // back to this unit's Path.
                string deletePath = !String.IsNullOrEmpty(parent.Path) && !String.IsNullOrEmpty(GetUploadName()) ? System.IO.Path.Combine(parent.Path, GetUploadName()) : this.Path;
                DeleteFromServer(deletePath);
            }

            // Dropping these references happens even when the server delete failed, since
            // DeleteFromServer only logs errors.
            parent = null;
            account = null;
            path = null;

            deleted = true;
        }

        protected virtual void DeleteFromServer(string deletePath)
        {
            if (log.IsInfoEnabled)
                log.Info(b.ab(-817949104), deletePath);

            // Server errors are logged as warnings and swallowed, so callers carry on whether or
            // not the delete succeeded; the service's output text is discarded.
            try
            {
                using (var ws = global::DorbeVex.Client.Library.WS.Init<IBulkWebMethods>())
                {
                    string ignored;
                    ws.Channel.deletePackageFile(account.Login, account.Password, deletePath,
                                                 out ignored);
                }
            }
            catch (Exception e)
            {
                log.Warn(b.ab(-817948995), deletePath, e.Message);
                return;
            }

            if (log.IsInfoEnabled)
                log.Info(b.ab(-817949033), deletePath);
        }
    }
}
