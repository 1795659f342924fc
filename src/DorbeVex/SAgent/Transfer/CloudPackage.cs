/*
 * Uploads a set of backup files to an upload server with HTTP PUT requests, then registers them
 * with the backup server. Upload gets an upload path, checks that the upload server answers, and
 * calls DoUpload. DoUpload writes each file through a CloudStream that is given this package; when
 * there is more than one file, the files are wrapped in an uncompressed zip container. When the
 * whole package has been written, a zipped package is extracted and deleted on the server, and the
 * files are sent to Protect in batches. The request builders read the fields name, basedir,
 * encodedBasedir, uploadServerUrl and currentFile, so these must be set by Upload, VerifyServer
 * and DoUpload before any request is built.
 */
namespace DorbeVex.SAgent.Transfer {
	extern alias G;
	extern alias L;
	using Ionic.Zip;
	using JetBrains.Annotations;
	using SOS.Client.Core;
	using SOS.Client.Core.AppServices;
	using SOS.Client.Core.Configuration.Settings;
	using SOS.Client.Core.DB.Entities;
	using SOS.Client.Core.DB.Repositories.Protect;
	using SOS.Client.Core.DB.Repositories.Protect.Interfaces;
	using SOS.Client.Core.DB.Repositories.Protect.Items;
	using SOS.Client.Core.Domain;
	using SOS.Client.Core.EventBus;
	using SOS.Client.Core.Exceptions;
	using SOS.Client.Core.Helpers;
	using SOS.Client.Core.Internet;
	using SOS.Client.Core.Secure;
	using SOS.Client.Core.Upload;
	using SOS.Client.Core.Web;
	using SOS.Client.Core.Web.WS;
	using SOS.Contracts.BackupServer.RDSS;
	using SOS.Operations;
	using SOS.SharedContext.Logging;
	using SOS.SharedEverywhere;
	using L::DorbeVex.Client.Library;
	using L::DorbeVex.Client.Library.Core.Events.Throttling;
	using L::DorbeVex.Client.Library.Core.ImagestreamPolicy;
	using L::DorbeVex.Client.Library.Events;
	using L::DorbeVex.Client.Library.Events.FileFolder;
	using L::DorbeVex.Client.Library.Exceptions;
	using DorbeVex.Common;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.ServiceModel;
	using System.Text;
	using System.Threading;

	public partial class CloudPackage : ILogged, ICloudPackage, ITransferChannel {
		private static readonly ILog log = Context.I.LogManager.GetLog<CloudPackage>();
		/// <summary>
		/// UpdateItems uses this as the number of files sent in each Protect call.
		/// </summary>
		private readonly int batchSize = ApplicationSettings.GetConfirmBatchSize();

		private readonly IReadOnlyCollection<DataUnit> files;
		private readonly IBackupSession session;
		private readonly IBackupServer server;
		/// <summary>
		/// The summed size of all files. It is used to ask the server for an upload path and is
		/// sent as the file-length header of every upload request, including when the data is a zip
		/// package.
		/// </summary>
		private readonly long length;

		/// <summary>
		/// This field and the four after it are set while Upload runs. The name gets a new Guid on
		/// each attempt.
		/// </summary>
		private CloudFile currentFile;
		private string name;
		private string basedir;
		private string encodedBasedir;
		private string uploadServerUrl;

		private readonly string login;
		private readonly string encodedLogin;
		private readonly IEventBus bus;
		private readonly ICancelation cancelation;
		private readonly IProtectRepository repository;
		private readonly IFileReader fileReader;
		private CloudStream cloudStream;
		private bool isValid;

		public CloudPackage([NotNull] string username, [NotNull] IReadOnlyCollection<DataUnit> backupsetFiles, [NotNull] IBackupSession session, [NotNull] IBackupServer backupserver) {
			Guard.AgainstNullOrEmpty(username,"username");
			Guard.AgainstNull(backupsetFiles,"backupsetFiles");
			Guard.AgainstNull(session, "session");
			Guard.AgainstNull(backupserver,"backupserver");

			login = username;
			// The login is sent as Base64 of its UTF-8 bytes in the login header of every request.
			encodedLogin = Convert.ToBase64String(Encoding.UTF8.GetBytes(username));

			files = backupsetFiles;
			this.session = session;
			server = backupserver;
			bus = session.Bus;
			cancelation = session.SessionCancelation;
			repository = session.ProtectRepository;
			fileReader = session.FileReader;
			length = backupsetFiles.Sum(e => e.Size);
		}

		public ILog Log {
			get { return log; }
		}

		public string Name {
			get { return name; }
		}

		public string BackupServer {
			get { return server.ServerName; }
		}

		public bool IsStuck {
			// This stays false until DoUpload has created the stream.
			get { return cloudStream != null && cloudStream.IsStuck; }
		}

		Position ITransferChannel.GetPosition() {
			if (Log.IsDebugEnabled) {
				Log.Debug("GetPosition {0}", name);
			}

			// Each failure aborts the request, waits 6 seconds and, if the connection is down,
			// waits for it to come back. The counter is incremented before the test, so failures 1
			// to 9 log a warning and the tenth logs an error and rethrows.
			int attempt = 0;
			while(true) {
				var request = NewPositionRequest();
				try {
					using(var responce = request.GetResponse()) {
						Position position;
						// The response stream is disposed before the response is closed and the
						// parsed position is returned.
						using(responce.GetResponseStream()) {
							position = CheckPositionResponce(responce);
						}
						responce.Close();
						return position;
					}
				} catch(Exception exception) {
					request.Abort();
					if(++attempt == 10) {
						Log.Error(exception);
						throw;
					} else {
						Log.Warn("Error while determining transfer position: {0}. Attempt {1}", exception.Message, attempt);
						Thread.Sleep(6000);
						if(!InternetService.IsUp) {
							InternetService.Wait(session.BackupTerminationToken);
						}
					}
				}
			}
		}

		Position ITransferChannel.Transfer(byte[] data, long end, bool lastChunk) {
			// The CRC32 covers the whole chunk and is sent in a header. The body is then written
			// in slices.
			var checksum = CRC32.Calc(data);
			var request = NewUploadRequest(data.Length, end, lastChunk, checksum);
			try {
				using(var requestStream = request.GetRequestStream()) {
					// The slice size is read again after every slice, so a change in throttling
					// takes effect inside a chunk. For example, with 300000 bytes and 131072-byte
					// slices, the loop writes 131072 and 131072 bytes, and the tail writes the
					// remaining 37856.
					var actualLength = GetWriteSliceSize();
					if(Context.I.LogManager.LogSettings.LogCloudPackageTransfering) {
						Log.Debug("Going to send {0} bytes in chunks of {1} bytes", data.Length, actualLength);
					}
					int offset = 0;
					while(offset+actualLength < data.Length) {
						WriteChunk(offset, actualLength, data, requestStream);
						offset += actualLength;
						actualLength = GetWriteSliceSize();
					}
					if(offset < data.Length) {
						WriteChunk(offset, data.Length - offset, data, requestStream);
					}
				}

				using(var response = request.GetResponse()) {
					using(response.GetResponseStream()) {
						return CheckPositionResponce(response);
					}
				}
			} catch(RestransferException exception) {
				Log.Warn(exception.Message);
				request.Abort();
				throw;
			} catch(OperationCanceledException exception) {
				Log.Warn(exception.Message);
				request.Abort();
				throw;
			} catch(Exception exception) {
				request.Abort();
				var failcause = WebCommunicationException.GetWebFailCause(exception, Log);
				Log.Warn("Got {0}:{1} while sending the data: {2}.", exception.GetType(), failcause, exception.Message);
				if(!InternetService.IsUp) {
					InternetService.Wait(session.BackupTerminationToken);
				}
				throw new RestransferCommunicationException(exception.Message, exception);
			}
		}

		/// <summary>
		/// Cancellation is checked before every slice, and the throttler is charged for the slice's
		/// length before it is written and flushed.
		/// </summary>
		private void WriteChunk(int offset, int actualLength, byte[] data, Stream outstream) {
			session.BackupTerminationToken.ThrowIfCancellationRequested();
			session.Throttler.Throttle(actualLength);
			outstream.Write(data, offset, actualLength);
			outstream.Flush();
		}

		public bool IsValid { get { return isValid; }}

		private void SetValid(bool valid) {
			isValid = valid;
		}

		/// <summary>
		/// The path is requested only once and replaced only after a RestransferIoException. If the
		/// server returns the same path again, the exception is rethrown so the loop cannot repeat
		/// forever. Every attempt gets a fresh package name.
		/// </summary>
		public void Upload(IEncKey encKey, CancellationToken forceCancel, ManualResetEventSlim pauseUploadEvent) {
			Guard.AgainstNull(encKey, "encKey");

			string path = null;
			while(true) {
				try {
					VerifyServer(forceCancel);
					if(path == null) {
						path = server.GetUploadPath(length, session.BackupTerminationToken);
					}
					name = string.Format(WS.Binding.UploadNamingTemplate, login, Guid.NewGuid());

					DoUpload(path, encKey, forceCancel, pauseUploadEvent);
					break;
				} catch(RestransferIoException) {
					var newpath = server.GetUploadPath(length, session.BackupTerminationToken);
					if(newpath.Equals(path, StringComparison.OrdinalIgnoreCase)) {
						Log.Warn("Upload failed: toralid path was not acquired by BMS {0}. Nonsense is going on", newpath);
						throw;
					}
					path = newpath;
					Log.Info("New ReST path was acquired: {0}", newpath);
				} catch(ServerTooBusyException exception) {
					Log.Error(exception);
					ReportFilesAsFailed(Resources.FailedToUpload_InternetConnectionLost);
					throw;
				} catch(CommunicationException exception) {
					Log.Error(exception);
					ReportFilesAsFailed(Resources.FailedToUpload_InternetConnectionLost);
					throw;
				} catch(PackageExtractionFailedException exception) {
					Log.Error(exception);
					ReportFilesAsFailed(Resources.FailedToUpload_ServerError);
					throw;
				} catch(Exception exception) {
					Log.Error(exception);
					throw;
				}
			}
		}

		private void VerifyServer(CancellationToken forceCancel) {
			var uploadUri = WS.Binding.UploadUrl;

			// When the ping fails, the handler refreshes the upload server name and passes the new
			// URI back. It also updates the captured uploadUri, so the URL stored at the end is
			// the one that was last tried.
			EventHandler<ConnectionIsNotEstablishedArgs> handler = (sender, e) => {
				WS.Binding.TryUpdateUploadServerName();
				uploadUri = WS.Binding.UploadUrl;
				e.NewUri = uploadUri;
			};

			var pingConnection = new PingConnection(uploadUri);
			pingConnection.IsNotEstablished += handler;
			try {
				pingConnection.Establish(forceCancel);
			}
			finally {
				// The handler is detached even when Establish throws.
				pingConnection.IsNotEstablished -= handler;
			}
			
			// Cancellation is checked after the connection is established and before the server is
			// marked as working.
			forceCancel.ThrowIfCancellationRequested();
			WS.Binding.MarkConnectionToUploadServerAsSuccess();
			uploadServerUrl = uploadUri;
		}

		private void ReportFilesAsFailed(string reason) {
			foreach(var dataUnit in files) {
				bus.Event<FileFailed>().Raise(Args.FileFailed(dataUnit, reason));
			}
		}

		private void DoUpload(string path, IEncKey encKey, CancellationToken forceCancel, ManualResetEventSlim pauseUploadEvent) {
			// An empty file set returns before basedir or the stream are set, so no request is
			// ever made for it.
			using(var operation = this.Operation(string.Format("Package upload: {0} to {1}", length.ToSizeString(), path), files.Count)) {
				Guard.AgainstNullOrEmpty(path, "path");
				if(files.Count == 0) {
					operation.Info("Invalid upload, no files to upload!");
					return;
				}
				basedir = path;
				// An "@" is appended to the path before it is Base64-encoded for the base-dir
				// header.
				encodedBasedir = Convert.ToBase64String(Encoding.UTF8.GetBytes(basedir + "@"));

				var toUpdate = new List<CloudFile>();

				cloudStream = new CloudStream(this, session, uploadServerUrl, forceCancel, pauseUploadEvent);

				Stream cloudCompressingStream = cloudStream;
				var zipEntries = new Dictionary<CloudFile, ZipEntry>();
				if(UseCompression) {
					// The second argument leaves the CloudStream unopened after use, so disposing
					// the zip stream at the end of the using block also closes the CloudStream.
					// Entries are stored without compression.
					cloudCompressingStream = new ZipOutputStream(cloudStream, false) {
						CompressionLevel = Ionic.Zlib.CompressionLevel.None
					};
				}
				using(cloudCompressingStream) {
					
					foreach(var item in files) {
						try {
							// IsValid stays false until the CloudFile for the current item has
							// been built.
							SetValid(false);
							if(cancelation.IsCanceled()) {
								break;
							}

							string folder = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(item.IsMapped ? item.MappedPath : item.ProtectPath());
							currentFile = new CloudFile(item, folder, encKey, session.BackupType.ToRDSSBackupType());
							SetValid(true);

							item.BeginBackup();
							
							if(UseCompression) {
								var entry = ((ZipOutputStream) cloudCompressingStream).PutNextEntry(currentFile.Name);
								entry.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
								zipEntries[currentFile] = entry;
							}
							// Only files whose Upload returns true are sent on to Protect.
							if(currentFile.Upload(cloudCompressingStream, bus, cancelation, fileReader)) {
								bus.Event<FileProcessed>().Raise(item.Path(), item.Size);
								toUpdate.Add(currentFile);
							}
						} catch(InvalidEncryptionKeyHashException) {
							throw;
						} catch(RestransferIoException exception) {
							operation.Error(exception);
							throw;
						} catch(CheckSumMismatchException exception) {
							operation.Error(exception, "Processing {0} ({1}) failed", item.Path(), currentFile == null ? string.Empty : currentFile.Name);
							bus.Event<FileFailed>().Raise(Args.FileFailed(item, exception.Message));
							throw;
						} catch(OperationCanceledException exception) {
							operation.Warn(exception, "Processing {0} ({1}) was cancelled", item.Path(), currentFile == null ? string.Empty : currentFile.Name);
						} catch(WebCommunicationException) {
							throw;
						} catch(Exception exception) {
							operation.Error(exception, "Processing {0} ({1}) failed", item.Path(), currentFile == null ? string.Empty : currentFile.Name);
							bus.Event<FileFailed>().Raise(Args.FileFailed(item, exception.Message));
						}
					}
				}
				// If no file was uploaded, extraction and Protect are skipped.
				if(toUpdate.Count == 0) {
					if(UseCompression) {
						operation.Warn("All files are empty or are not ready for update. Extraction for {0} won't be called", name);
					}
					return;
				}

				if(!UseCompression) {
					try {
						// Without a zip there is a single file and no zip entry, so its CRC is
						// taken from the stream.
						currentFile.Crc32 = cloudStream.Crc32;
					} catch (Exception ex) {
						operation.Error(ex, "Failed update currentFile.Crc32 in non-compression mode (logic of RemoteServer is not aware of it)");
					}
				}

				// This runs when the user has not cancelled. It also runs when the app cancelation
				// is set, even if the user has cancelled.
				if(!session.UserCancelation.IsCanceled() || session.AppCancelation.IsCanceled()) {
					if(UseCompression) {
						var packageName = Path.Combine(basedir, name);
						// The position request here uses the package name, so it returns the
						// length of the whole zip. That length is passed to ExtractFile, which is
						// tried up to 3 times before the package file is deleted.
						Position position = ((ITransferChannel) this).GetPosition();

						if (Context.I.LogManager.LogSettings.LogCloudPackageFinalCRC) {
							operation.Debug("GetPosition for all package don`t impact Compression: '{0}', {1}, size {2}", name, position.crc32, position.length);
						}
	
						ExecuteWithRetry<PackageExtractionFailedException>(() => server.ExtractFile(packageName, position.length, session.BackupTerminationToken), 3);
	
						server.DeleteFile(packageName, session.BackupTerminationToken);
					}
					UpdateItems(toUpdate, zipEntries, batchSize);
				}
			}
		}

		public long Size {
			get { return length; }
		}

		public IEnumerable<DataUnit> Files {
			get { return files; }
		}

		private Position CheckPositionResponce(WebResponse response) {
			var headers = response.Headers;

			int code;
			// A missing or unparsable code header parses as 0 and is turned into a
			// RestransferException.
			int.TryParse(headers[WS.ResponseCodeHeader], out code);
			if (code == 0) {
				throw RestransferException.FromWebResponse(response);
			}

			var length = headers[WS.ResponseLengthHeader];
			var crc32 = headers[WS.ResponseCrcHeader];

			long position;
			// The length header is parsed with the invariant culture. An empty CRC header is
			// rejected as well.
			if (!long.TryParse(length, NumberStyles.Integer, CultureInfo.InvariantCulture, out position)) {
				throw new InvalidHeaderException(string.Format("Invalid value of header \"{0}\"",length));
			}

			if (string.IsNullOrEmpty(crc32)) {
				throw new InvalidHeaderException("Position checksum not specified");
			}
			return new Position(position, crc32);
		}

		private HttpWebRequest NewPositionRequest() {
			// A zip package is addressed by its package name, and a single file by its CloudFile
			// name.
			var fileName = UseCompression ? name : currentFile.Name;
			var encodedname = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName));
			var request = NewWebRequest();
			request.Headers[WS.ClientMethodHeader] = WS.Method.Position;
			request.Headers[WS.FileNameHeader] = encodedname;
			request.Headers[WS.LoginHeader] = encodedLogin;
			request.Headers[WS.BaseDirHeader] = encodedBasedir;
			request.Headers[WS.ContentLengthHeader] = WS.Method.Position;
			return request;
		}

		/// <summary>
		/// Transfer passes the end of the chunk as offset, which goes into the start-position
		/// header. Only the last chunk carries the upload-complete header.
		/// </summary>
		protected virtual HttpWebRequest NewUploadRequest(int length, long offset, bool isLast, string crc) {
			if(length < 0) throw new ArgumentException();

			var fileName = UseCompression ? name : currentFile.Name;
			var encodedname = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName));
			var request = NewWebRequest();
			request.Method = WebRequestMethods.Http.Put;
			request.ContentLength = length;
			// The body is streamed unbuffered with a fixed ContentLength. When a proxy is set,
			// buffering is turned on and the proxy's credentials are used.
			request.AllowWriteStreamBuffering = false;
			try {
				// Platforms that throw NotImplementedException for these ServicePoint settings are
				// ignored.
				request.ServicePoint.MaxIdleTime = 5000;
				request.ServicePoint.ConnectionLeaseTimeout = 5000;
			} catch(NotImplementedException) {
			}
			if(request.Proxy != null) {
				request.Credentials = request.Proxy.Credentials;
				request.AllowWriteStreamBuffering = true;
			}
			request.Headers[WS.ClientMethodHeader] = WS.Method.Upload;
			request.Headers[WS.FileNameHeader] = encodedname;
			request.Headers[WS.LoginHeader] = encodedLogin;
			request.Headers[WS.BaseDirHeader] = encodedBasedir;
			request.Headers[WS.ContentLengthHeader] = length.ToString(CultureInfo.InvariantCulture);
			request.Headers[WS.StartPositionHeader] = offset.ToString(CultureInfo.InvariantCulture);
			request.Headers[WS.FileLengthHeader] = this.length.ToString(CultureInfo.InvariantCulture);
			request.Headers[WS.CrcHeader] = crc;
			if(isLast) {
				request.Headers[WS.UploadComplete] = true.ToString(CultureInfo.InvariantCulture);
			}
			return request;
		}

		protected virtual HttpWebRequest NewWebRequest() {
			// Every request is created new, with a 10-minute timeout and HTTP/1.0.
			var request = (HttpWebRequest) WebRequest.Create(uploadServerUrl);
			request.UserAgent = ApplicationSettings.VersionStringForHttp;
			request.Proxy = WebRequest.DefaultWebProxy;
			request.Timeout = 600000;
			request.KeepAlive = false;//совсем не лочим соединения http
			request.ProtocolVersion = HttpVersion.Version10;
			return request;
		}

		/// <summary>
		/// When a zip was used, each file's CRC is replaced by its zip entry's CRC. A
		/// ProtectFileInfo is indexed by its position in the current batch, so results can be
		/// mapped back to files. For example, with a batch size of 100 and 250 files, Protect is
		/// called with 100, 100 and 50 items.
		/// </summary>
		private void UpdateItems(IEnumerable<CloudFile> processed, Dictionary<CloudFile, ZipEntry> zipentries, int chuncksize) {
			var failed = new List<DataUnit>();
			var infos = new List<ProtectFileInfo>();
			var infosMap = new Dictionary<int, CloudFile>();
			foreach(var cloudfile in processed) {
				ZipEntry zipEntry;
				if (zipentries.TryGetValue(cloudfile, out zipEntry)) {
					cloudfile.Crc32 = zipEntry.Crc;
				}
				var info = cloudfile.ProtectInfo(basedir);
				if(info != null) {
					info.Index = infos.Count;
					infos.Add(info);
					infosMap[info.Index] = cloudfile;
				}
				// Cancellation is checked only before a full batch is sent. If it is set, the
				// method returns without sending or throwing. The remainder after the loop is sent
				// without that check.
				if(infos.Count != chuncksize) continue;
				if(cancelation.IsCanceled()) {
					return;
				}
				UpdateBatch(infos, infosMap, failed);
				infos.Clear();
				infosMap.Clear();
			}
			if(infos.Count > 0) {
				UpdateBatch(infos, infosMap, failed);
			}
			// Files with path-length or case errors are collected from all batches and reported
			// together in one exception.
			if(failed.Count > 0) {
				throw new NotProperlyUploadedException(failed);
			}
		}

		private void UpdateBatch(IReadOnlyCollection<ProtectFileInfo> infos, Dictionary<int, CloudFile> map, List<DataUnit> failed) {
			IReadOnlyCollection<ProtectFileInfoResult> results;
			try { 
				// If the Protect call fails, every file in the batch raises ProtectFileFailed.
				// None of them is added to failed, so this batch does not cause the exception in
				// UpdateItems.
				results = server.Protect(infos, session.BackupTerminationToken);
			} catch(Exception exception) {
				Log.Error(exception);
				var protectionFailed = exception as ProtectionFailedException;
				var message = protectionFailed == null
					? exception.Message
					: string.Format(Resources.BackupServer_Protect_, protectionFailed.Result);
				foreach(CloudFile cloudFile in map.Values) {
					bus.Event<ProtectFileFailed>().Raise(Args.FileFailed(cloudFile.Localfile, message));
				}
				return;
			}
			var protectedFiles = new List<Fingerprint>();
			foreach(var result in results) {
				// The dictionary indexer throws if the server returns an index that was not sent.
				var cloudFile = map[result.Index];
				var dataUnit = cloudFile.Localfile;

				switch(result.Status) {
				case ProtectFileStatus.Ok:
					// The server's baseline id replaces the file's ID when present. Only files
					// with a fingerprint count as uploaded.
					var baselineId = result.BaselineId;
					if(baselineId.HasValue) {
						dataUnit.ID = baselineId.Value;
					}
					dataUnit.EndBackup();
					if(dataUnit.Fingerprint == null) {
						Log.Error("server had returned 0 and file was failed to upload, but dataUnit.Fingerprint == null");
						bus.Event<FileFailed>().Raise(Args.FileFailed(dataUnit, "Cannot update RDSS server: fingerprint was null"));
					} else {
						protectedFiles.Add(dataUnit.Fingerprint);
						var fileUploadedArgs = new FileUploadedArgs(dataUnit.Path(), dataUnit.Size, dataUnit.ModificationTime, cloudFile.Size, dataUnit.IsNew);
						bus.Event<FileUploaded>().Raise(fileUploadedArgs);
					}

					break;
				case ProtectFileStatus.Failed:
					Log.Error("Protect {0} failed: {3}: {1}, {2}",
							dataUnit.Path(),
							dataUnit.Size,
							dataUnit.ModificationTime,
							result.ErrorMessage);
					bus.Event<FileFailed>().Raise(Args.FileFailed(dataUnit, @"see log for details"));
					break;
				case ProtectFileStatus.PathLengthExceeded:
				case ProtectFileStatus.CaseMissMatch:
					if(Log.IsWarnEnabled) {
						Log.Warn("RDSS update returned error: {0}, {1} for file with path {2}", result.Status, result.ErrorMessage, dataUnit.Path());
					}
					// Other statuses are ignored for this file.
					failed.Add(dataUnit);
					break;
				}
			}
			if(protectedFiles.Count>0) {
				// Fingerprints of the protected files are written to the repository in one call,
				// and their notification date is reset.
				repository.Write(protectedFiles);
				ImageStreamPolicyApplier.ResetMoveToCloudNotificationDateForFiles(protectedFiles.Select(x=>x.Path).ToArray());
			}
		}

		private bool UseCompression { 
			// Only a set of more than one file is packed into a zip. A single file is uploaded raw
			// under its own name.
			get { return files.Count > 1; }
		}

		private int GetWriteSliceSize() {//default 131072 =  128 * 1024
			// When throttling is on, a slice is one sixty-fourth of the allowed bytes per second.
			// For example, 6400000 B/s gives slices of 100000 bytes.
			return session.Throttler.IsSwitchedOn() ? (int) (IUserSettingsExt.SpeedThrottlingBytesPerSecond(session.Account.Settings) / 64) : 131072;
		}
	}
}
