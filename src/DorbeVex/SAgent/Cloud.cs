/*
 * Backs up a set of files to cloud storage for one account, and defines the exception type used
 * for cloud communication failures. Upload sorts each file as unchanged, rejected or to be sent.
 * Cacheable files that already have a cache entry are swapped for a delta before the package is
 * built. CloudPackage performs the transfer using the shared ChunkInspector. The upload outcome
 * then drives cache updates, per-file error records in the shared BackupResultsAccumulator and a
 * critical notice when any file failed. The remote destination path is requested from a web
 * service the first time Path is read, and kept until ResetPath clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOS.Contracts.BackupServer.RDSS;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;
using DorbeVex.Common.DB;
using DorbeVex.Common.Logging;
using SAgent = DorbeVex.SAgent.Contracts;

namespace DorbeVex.SAgent
{
	/// <summary>
	/// Represents the cloud side of a backup as a container data unit. One instance carries
	/// account, quota total and cancellation state across Upload calls.
	/// </summary>
	public class Cloud : ContainerDataUnit
	{
		private static readonly ILog log = LogManager.GetLog(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private CacheRepository cacheRepository;
		/// <summary>
		/// Running total of bytes counted by this instance, covering unchanged files and files
		/// queued for upload. GetStatus measures remaining quota against it.
		/// </summary>
		private long totalFileSize;
		protected readonly BackupResultsAccumulator ResultsAccumulator;
		private readonly Account account;
		/// <summary>
		/// When true, Upload ignores every status message from GetStatus, including the quota
		/// message, and queues the file anyway.
		/// </summary>
		private readonly bool ignoreUnchanged;
		private bool backupCancelled;
		private ChunkInspector chunkInspector;

		public Cloud(Account account, BackupResultsAccumulator accumulator, bool ignoreUnchanged = false)
			: base("/")
		{
			Guard.AgainstNull(account, "account");
			Guard.AgainstNull(accumulator, "accumulator");
			this.account = account;
			ResultsAccumulator = accumulator;
			this.ignoreUnchanged = ignoreUnchanged;
		}

		public Account Account {
			get { return account; }
		}

		public bool BackupCancelled {
			get { return backupCancelled; }
		}

		private void SetBackupCancelled(bool value)
		{
			backupCancelled = value;
		}

		public bool BackupFailed {
			// A backup counts as failed when it was cancelled or when the attached inspector
			// reports a floor chunk failure. Without an inspector, only cancellation counts.
			get { return BackupCancelled || ChunkInspector != null && ChunkInspector.FloorChunkFailed; }
		}

		internal CacheRepository CacheRepository {
			// Created on first use and reused afterwards.
			get { return cacheRepository ?? (cacheRepository = new CacheRepository(Account)); }
		}

		public override string Path {
			get {
				// The path is fetched from the server once and cached in the base field until
				// ResetPath clears it.
				if (string.IsNullOrEmpty(base.path))
				{
					BuildPath(new StringBuilder());
				}
				return base.path;
			}
		}

		public ChunkInspector ChunkInspector {
			get { return chunkInspector; }
			set { chunkInspector = value; }
		}

		public void ResetPath()
		{
			// Clearing the field makes the next Path read call BuildPath again, which produces a
			// new timestamped server path.
			base.path = null;
		}

		public CloudPackage Upload(IList<DataUnit> backupset, IProgressSubscriber progress)
		{
			if (backupset == null)
			{
				throw new ArgumentNullException("backupset");
			}
			if (progress == null)
			{
				throw new ArgumentNullException("backupset");
			}

			var deltaFilesList = new List<DeltaFile>();

			var fullCacheList = new List<BackupsetFile>();
			var fullList = new List<BackupsetFile>();


			#region Compile list of files and versions

			// Cache lookups here go through a CloudRepository, while deletes and ShouldCache go
			// through the CacheRepository property.
			var cloudRepository = new CloudRepository();
			long unchangedFilesCount = 0;
			// Each file ends up in exactly one of three places: the unchanged tally, the error
			// results, or the upload list.
			foreach (BackupsetFile file in backupset)
			{
				string errorMessage = GetStatus(file);
				// An empty status means the file is eligible for upload.
				if (!string.IsNullOrEmpty(errorMessage) && !ignoreUnchanged)
				{
					if (errorMessage == BackupUnchangedFile)
					{
						unchangedFilesCount++;
						ResultsAccumulator.AddToResult(BackupResultType.UnchangedFileSize, file.Size);
					}
					else
					{
						progress.Progress(file, errorMessage);
						ResultsAccumulator.AddError(file.Path, errorMessage);
						ResultsAccumulator.AddToResult(BackupResultType.ErrorFileSize, file.Size);
					}
				}
				else
				{
					DeltaFile version = null;
					if (file.ReUpload)
					{
						// Clearing the cache entry first means a re-upload cannot find an old
						// entry below, so it is sent whole rather than as a delta.
						CacheRepository.DeleteFromCache(file.Path);
					}
					if (ShouldCache(file))
					{
						fullCacheList.Add(file);
						DatabaseRow cache = cloudRepository.GetCache(Account.Login, file.Path);
						if (cache != null)
						{
							progress.Progress(file, "delta");
							string weakPath = cache["serverPath"].ToString();
							string onlineFileName = cache["onlineFileName"].ToString();
							// The cache row supplies the server path and online name of the
							// previous copy, and the delta is computed against it.
							version = DeltaHelper.GetDelta(file, Account, onlineFileName, weakPath);
							deltaFilesList.Add(version);

						}
					}
					// A delta replaces its source file in the upload list, so the quota total
					// grows by the delta's size, not the full file's size.
					var toProcess = version ?? file;
					totalFileSize += toProcess.Size;
					fullList.Add(toProcess);
				}
			}
			ResultsAccumulator.AddToResult(BackupResultType.FileUnchanged, unchangedFilesCount);
			// FileProcessed counts every input file, including unchanged and rejected ones.
			ResultsAccumulator.AddToResult(BackupResultType.FileProcessed, backupset.Count);

			#endregion

			CloudPackage package = null;
			if (fullList.Count > 0)
			{
				#region Upload files

				package = GetNewCloudPackage(fullList);
				long uploadedSize = 0;
				try
				{
					List<CloudFile> cloudFiles = UploadAndAccumulateResults(package, progress);
					int uploadedFileCount = cloudFiles.Count;
					foreach (CloudFile cloudFile in cloudFiles)
					{
						uploadedSize += cloudFile.Baseline.Size;
					}
					AddFilesToCache(fullCacheList, cloudFiles, progress);

					ResultsAccumulator.AddToResult(BackupResultType.FileUploaded, uploadedFileCount);
					// When the backup failed, uploaded bytes are reported as zero even if some
					// files went through.
					ResultsAccumulator.AddToResult(BackupResultType.UploadedFileSize, BackupFailed ? 0L : uploadedSize);
					if (!BackupFailed && package.HasMoreThanOneFile)
					{
						log.Info("{0} files, {1} uploaded", uploadedFileCount, uploadedSize.ToSizeString());
					}
				}
				finally
				{
					// Temporary delta files are removed whether the upload succeeded or threw.
					DeltaHelper.CleanupDeltas(deltaFilesList);
				}

				#endregion
			}
			return package;
		}

		public virtual bool ShouldCache(BackupsetFile baseline)
		{
			return CacheRepository.ShouldCache(baseline);
		}

		protected virtual CloudPackage GetNewCloudPackage(List<BackupsetFile> filesToProcess)
		{
			return new CloudPackage(this, filesToProcess);
		}

		// Add ToCache or Delete from Cache
		private void AddFilesToCache(List<BackupsetFile> fullCacheList, IEnumerable<CloudFile> cloudFiles,
									  IProgressSubscriber progress)
		{
			// Cacheable files get a cache entry. Other files have any entry under their weak path
			// removed. Either way the local cloud file is deleted afterwards.
			foreach (CloudFile cloudFile in cloudFiles)
			{
				if (fullCacheList.Contains(cloudFile.Baseline as BackupsetFile))
				{
					progress.Progress(cloudFile.Baseline, "Caching");
					CacheRepository.AddToCache(cloudFile);
					progress.Progress(cloudFile.Baseline, "Backing Up");
				}
				else
				{
					CacheRepository.DeleteFromCache(cloudFile.Baseline.WeakPath);
				}
				cloudFile.Delete();
			}
		}

		private List<CloudFile> UploadAndAccumulateResults(CloudPackage package, IProgressSubscriber progress)
		{
			List<CloudFile> uploadedFiles = null;
			int failedFileCount = 0;
			try
			{
				package.ChunkInspector = ChunkInspector;
				uploadedFiles = package.Upload(progress);
			}
			catch (CloudPackageException ex)
			{
				failedFileCount = AccumulateResultsFromException(package, progress, ex);
				// All files are recorded as failed first, then the underlying cause is rethrown to
				// the caller instead of the package wrapper.
				throw ex.InnerException;
			}
			finally
			{
				// On success, or when the exception path counted nothing, failures are gathered
				// from the package's own FailedFiles.
				if (failedFileCount == 0)
				{
					failedFileCount = AccumulateResultsFromException(package, progress, null);
				}
				if (failedFileCount > 0)
				{
					var sb = new StringBuilder();
					// For example, 3 failures in a package of 10 files reads "3/10 files failed to
					// backup."
					sb.AppendFormat("{0}/{1} files failed to backup.", failedFileCount,
						package.UploadFiles.Count()
					);
					progress.Notify(SAgent::MessageType.Critical, sb.ToString(), isUrgent: true);
				}
			}
			return uploadedFiles;
		}

		private int AccumulateResultsFromException(CloudPackage package, IProgressSubscriber progress, CloudPackageException ex)
		{
			string cloudPackageMessage;
			if (ex != null)
			{
				cloudPackageMessage = ex.InnerException.Message;
			}
			else if (BackupFailed && !BackupCancelled)
			{
				// On a non-cancelled failure, every upload file is marked failed with the most
				// recent failure message. If no file failure was recorded, a generic message is
				// used.
				cloudPackageMessage = package.FailedFiles.Count > 0
					? package.FailedFiles.Last().Value.Message
					: "CloudPackge Failed to upload files.";
			}
			else
			{
				// Without a failure or exception, only the files the package listed as failed are
				// recorded, each with its own exception message. This branch also handles
				// cancelled backups.
				foreach (CloudFile cloudFile in package.FailedFiles.Keys)
				{
					DataUnit baseline = cloudFile.Baseline;
					Exception exception = package.FailedFiles[cloudFile];
					ResultsAccumulator.AddError(baseline.Path, exception.Message);
					ResultsAccumulator.AddToResult(BackupResultType.ErrorFileSize, baseline.Size);
					progress.Progress(baseline, "Failed");
				}
				return package.FailedFiles.Count;
			}
			return AccumulateFailedFiles(package.UploadFiles, cloudPackageMessage);
		}

		private int AccumulateFailedFiles(IEnumerable<BackupsetFile> failedFiles, string message)
		{
			var failedFilesCount = 0;
			foreach (DorbeVex.Client.Library.Core.Backup.BackupsetFile file in failedFiles)
			{
				DeltaFile deltaFile = file as DeltaFile;
				// Errors for a delta are reported against the original file's path and size, not
				// the delta's.
				DataUnit dataFile = deltaFile == null ? file : deltaFile.Baseline;
				ResultsAccumulator.AddError(dataFile.Path, message);
				ResultsAccumulator.AddToResult(BackupResultType.ErrorFileSize, dataFile.Size);
				failedFilesCount++;
			}
			return failedFilesCount;
		}

		protected virtual string GetStatus(BackupsetFile file)
		{
			DateTime protectionTime = ProtectRepository.GetProtectionTime(file, account.Hash());
			// A file whose timestamp matches the recorded protection time to the second is
			// unchanged. Its size still counts toward the quota total.
			if (file.Time.IsSameWithinSecond(protectionTime))
			{
				totalFileSize += file.Size;
				return BackupUnchangedFile;
			}
			// Example: with 1000 bytes of quota and 700 already counted, a 400-byte file exceeds
			// the remaining 300 and is rejected, unless it is a re-upload.
			if (file.Size > Account.AccountSpaceInBytes - totalFileSize && !file.ReUpload)
			{
				return BackupsetValidator.AccountSpaceFullMessage;
			}
			return String.Empty;
		}

		internal void SetBackupCanceled()
		{
			SetBackupCancelled(true);
		}

		protected override void BuildPath(StringBuilder builder)
		{
			using (var ws = WS.Init<IParamlist>())
			{
				// The server builds the physical path from the login and a local timestamp. Any
				// trailing separator is trimmed.
				path = ws.Channel.GetPhyPath(Account.Login, DateTime.Now.ToString("yyyy-MM-dd_H-mm-ss"))
					.TrimEnd(System.IO.Path.DirectorySeparatorChar);
			}
			builder.Append(path);
		}

		public override bool Exists()
		{
			throw new NotSupportedException();
		}

		protected override DataUnit Clone(IProgressSubscriber progress)
		{
			// The clone shares the account and accumulator. Its ignoreUnchanged is false, and it
			// starts with no inspector, cache repository or path.
			return new Cloud(Account, ResultsAccumulator);
		}
	}
}


namespace DorbeVex.SAgent
{
	/// <summary>
	/// Exception returned by cloud communications.
	/// </summary>
	public class CloudException : Client.Library.Exceptions.SOSException
	{
		private bool isWarning;
		private bool isIOError;

		public CloudException(string message, Exception innerException) : base(message, innerException) { }
		public CloudException(string message) : base(message) { }

		public static CloudException FromWebResponse(System.Net.WebResponse response)
		{
			// The message header, when present, is Base64-encoded UTF-8 text.
			string message = response.Headers[Common.Constants.HttpMessageHeader];
			if (!string.IsNullOrEmpty(message))
			{
				message = Encoding.UTF8.GetString(Convert.FromBase64String(message));
			}

			string status = response.Headers[Common.Constants.HttpStatusHeader];
			bool isWarning = false;
			bool isIOError = false;
			if (!string.IsNullOrEmpty(status))
			{
				// The status header is decoded the same way and matched case-insensitively, so at
				// most one of the two flags is set.
				isWarning = Encoding.UTF8.GetString(Convert.FromBase64String(status)).Equals("warning", StringComparison.OrdinalIgnoreCase);
				isIOError = Encoding.UTF8.GetString(Convert.FromBase64String(status)).Equals("IOError", StringComparison.OrdinalIgnoreCase);
			}

			if (string.IsNullOrEmpty(message))
			{
				// A response without a message is treated as an authorization failure.
				message = "Not authorized.";
			}

			return new CloudException(message)
			{
				isWarning = isWarning,
				isIOError = isIOError
			};
		}

		public bool IsWarning {
			get { return isWarning; }
		}

		public bool IsIOError {
			get { return isIOError; }
		}

		public static CloudException CheckSumMismatch(string clientCRC, string cloudCRC, long size, string path)
		{
			const string message = "Invalid checksum received from cloud. Needs to upload file again. Size: {0} ({1}), Client CRC: {2} Cloud CRC: {3} for {4}.";
			return new CloudException(string.Format(message, size, size.ToSizeString(), clientCRC, cloudCRC, path));
		}

		public static CloudException SizeMismatch(long clientSize, long cloudSize, string path)
		{
			// The delta is the absolute difference, so client 1000 and server 1200 give 200.
			long delta = Math.Abs(clientSize - cloudSize);

			const string message = "File sizes do not match. Client: {0} ({1}), Server: {2} ({3}). Delta: {4} ({5}) for {6}";
			return new CloudException(string.Format(message, clientSize, clientSize.ToSizeString(), cloudSize, cloudSize.ToSizeString(), delta, delta.ToSizeString(), path));
		}
	}
}
