/*
 * Represents one source file or delta inside a CloudPackage and writes it into the package stream.
 * WriteTo sends the target's bytes through a zip entry (Level6) inside an encrypting CryptoStream,
 * over a counting stream that records the encrypted length and CRC into Size and packageCrc when
 * it is closed. If a network share drops mid-read, the target is reopened once at the same offset,
 * waiting and reconnecting as needed. After the package is uploaded, SetProtected registers the
 * file through protect2 with sizes derived from Size and records the protection locally. Delete
 * cascades to the package, target and baseline.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Ionic.Zip;
using Ionic.Zlib;
using SOS.Contracts.BackupServer.RDSS;
using SOS.Contracts.Shared;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.AppServices;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Client.Library.Tools;
using DorbeVex.Client.Library.Tools.Internet;
using DorbeVex.Common;
using DorbeVex.Common.Logging;
using Resources = DorbeVex.Common.Resources;

namespace DorbeVex.SAgent
{
	/// <summary>
	/// Represents a file with it's basic parameters.
	/// This class encapsulates the service calls necessary
	/// to backup the source files to the server.
	/// </summary>
	public class CloudFile : TerminalDataUnit, IPing
	{
		/// <summary>
		/// True when the target is a plain file rather than a DeltaFile.
		/// </summary>
		private readonly bool isBaseline;
		private Account account;
		private DataUnit baseline;
		private string packageCrc;
		private bool deleted;
		private CloudUnitMetadata metadata;
		protected CloudPackage parentPackage;
		protected DataUnit target;
		private long size;

		/// <summary>
		/// The name is a fresh GUID between a fixed prefix and suffix, so every entry in a package
		/// is unique; the parent is borrowed from the package.
		/// </summary>
		public CloudFile(CloudPackage parentPackage, Account account, BackupsetFile target) :
			base(ProtectConstants.ZippingPrefix + Guid.NewGuid().ToString("N") + ProtectConstants.ZippingSuffix)
		{
			Guard.AgainstNull(parentPackage, "parentPackage");
			Guard.AgainstNull(account, "account");
			Guard.AgainstNull(target, "target");

			parent = parentPackage.Parent;
			this.parentPackage = parentPackage;
			this.account = account;
			this.target = target;

			DeltaFile delta = target as DeltaFile;
			isBaseline = delta == null;
			baseline = delta == null ? target : delta.Baseline;
		}

		#region -- Properties --

		/// <summary>
		/// Holds the encrypted output length that WriteTo sets; it stays 0 until WriteTo has closed
		/// its streams.
		/// </summary>
		public override long Size
		{
			get { return this.size; }
			set { this.size = value; }
		}

		public override int VersionsCount {
			get { return 0; }
		}

		public override DataUnitVersion Version {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override DataUnitVersion[] Versions {
			get { throw new NotSupportedException(); }
		}

		public string NameWithoutExtension {
			// Used as the inner zip entry name, so the encrypted payload names the entry without
			// the suffix.
			get { return name.Replace(ProtectConstants.ZippingSuffix, string.Empty); }
		}

		public bool IsBaseline {
			get { return isBaseline; }
		}

		public DataUnit Baseline {
			get { return baseline; }
		}

		internal CloudUnitMetadata CloudMetadata {
			get { return metadata ?? (metadata = new CloudUnitMetadata(account, this)); }
		}

		protected ILog Log {
			get { return LogManager.GetLog<CloudFile>(); }
		}
		#endregion

		WebRequest IPing.PingRequest()
		{
			return ((IPing)parentPackage).PingRequest();
		}

		/// <summary>
		/// Reports the package's CRC, not the per-file packageCrc.
		/// </summary>
		public override string Crc32()
		{
			return parentPackage.Crc32();
		}

		#region -- Operations --

		/// <summary>
		/// This method does nothing as the cloud files should not 
		/// be backed up some other plce and therefore does not need this method.
		/// The relevant part of code that should use this method
		/// is Copy.cs, DataUnit can not be made abstract because of this.
		/// </summary>
		/// <returns></returns>
		public override Stream OpenStream() { return null; }

		/// <summary>
		/// Idempotent. Clears references and deletes the package, target and baseline, after which
		/// IsValid is false and WriteTo returns false.
		/// </summary>
		public override void Delete(bool recursive)
		{
			if (deleted)
			{
				return;
			}

			parent = null;
			account = null;
			if (parentPackage != null)
			{
				parentPackage.Delete();
			}
			parentPackage = null;
			if (target != null)
			{
				target.Delete();
			}
			target = null;
			if (baseline != null)
			{
				baseline.Delete();
			}
			baseline = null;

			deleted = true;
		}

		protected override DataUnit Clone(IProgressSubscriber progress = null)
		{
			throw new NotSupportedException();
		}

		public override bool Exists()
		{
			return parentPackage != null && parentPackage.Exists();
		}

		/// <summary>
		/// Returns false for a deleted file and throws ConnectionException when the target cannot
		/// be opened (Stream.Null).
		/// </summary>
		public virtual bool WriteTo(Stream packageStream, IProgressSubscriber progress)
		{
			if (!IsValid())
			{
				return false;
			}
			Guard.AgainstNull(packageStream, "packageStream");
			Guard.AgainstNull(progress, "progress");

			Stream targetStream = target.OpenStream();
			if (ReferenceEquals(targetStream, Stream.Null))
			{
				throw new ConnectionException(string.Format("Disconnected from network location '{0}'.", target.Path));
			}
			try
			{
				var zipStream = packageStream as ZipOutputStream;
				// The content is already compressed inside, so the outer entry is stored
				// uncompressed.
				if (zipStream != null) // don't compress the full package
				{
					zipStream.PutNextEntry(Name).CompressionLevel = CompressionLevel.None; // internal encryption
				}
				long fileSize = target.Size;
				if(fileSize ==0) // when File.Copy has not been called and just represents a file path and name
					fileSize = targetStream.Length;
				int bufferSize = fileSize.EffectiveBufferSize();
				// Zip64 is enabled only above UInt32.MaxValue bytes, e.g. a 5,000,000,000-byte
				// file gets AsNecessary.
				Zip64Option zip64 = fileSize > UInt32.MaxValue ? Zip64Option.AsNecessary : Zip64Option.Never;

				// Data flows from the zip stream to the cipher, then to the counter, then to the
				// package stream, so the recorded length and CRC cover encrypted bytes. The
				// consumer fires when the counter closes, after the cipher writes its final block.
				using (var cryptoProxy = new CrcCountingStream(packageStream))
				{
					cryptoProxy.FinalPositionConsumer = (length, crc) =>
					{
						Size = length;
						packageCrc = crc;
					};
					using (var cryptoStream = new CryptoStream(cryptoProxy,
						new CryptoService(account.EncKey).CreateEncryptor(), CryptoStreamMode.Write))
					{
						var compressOutStream = new ZipOutputStream(cryptoStream, leaveOpen: true)
						{
							EnableZip64 = zip64
						};
						using (compressOutStream)
						{
							compressOutStream.PutNextEntry(NameWithoutExtension).CompressionLevel = CompressionLevel.Level6;
							long totalBytesWritten = 0;
							var buffer = new byte[bufferSize];
							bool hasRetried = false;

							bool streamWrittenSuccessfully = false;
							while (!streamWrittenSuccessfully)
							{
								try
								{
									int bytesRead;
									while ((bytesRead = targetStream.Read(buffer, 0, buffer.Length)) > 0)
									{
										// Cancellation or package failure stops reading, but the
										// entry is still closed and WriteTo returns true.
										if (parentPackage.IsUploadCancelled || parentPackage.BackupFailed)
										{
											break;
										}

										// Resetting after each good chunk allows one reopen per
										// interruption rather than one per file.
										hasRetried = false;
										compressOutStream.Write(buffer, 0, bytesRead);
										totalBytesWritten += bytesRead;
										progress.Progress(Baseline, totalBytesWritten, fileSize);
									}
									streamWrittenSuccessfully = true;
								}
								catch (IOException e)
								{
									var hresult = Marshal.GetHRForException(e);

									// Only the first failure after progress, and only for these
									// two network errors, is retried; anything else is rethrown.
									if (!hasRetried && (
										hresult == -2147024832 || // winerror.h - ERROR_NETNAME_DELETED
										hresult == -2147024843) /* winerror.h - ERROR_BAD_NETPATH */)
									{
										long position = targetStream.Position;
										targetStream.Close();
										targetStream = GetDataInNewStreamAfterWaitingForNetwork(position, progress);
										hasRetried = true;
										// Restarts the outer loop, continuing from the reopened
										// stream.
										continue;
									}
									throw;
								}
							}
						}
					}
				}
			}
			finally
			{
				// Closes whichever stream is current, including a reopened one.
				targetStream.Close();
			}
			return true;
		}

		protected virtual bool IsValid()
		{
			return !deleted;
		}

		/// <summary>
		/// Makes up to 10 open attempts. After each failed one it sleeps 25, 50 and so on up to
		/// 12800 ms (about 25.6 s in all), and if the internet is down it notifies, waits for a
		/// ping and reconnects network drives. Success seeks the new stream to the saved offset.
		/// </summary>
		private Stream GetDataInNewStreamAfterWaitingForNetwork(long position, IProgressSubscriber progress)
		{
			Stream stream = Stream.Null;
			int retryDelayMilliseconds = 25; // milliseconds
			for (int retryCount = 0; retryCount < 10; retryCount++)
			{
				stream = target.OpenStream();

				if (!ReferenceEquals(stream, Stream.Null))
				{
					break;
				}

				Thread.Sleep(retryDelayMilliseconds);
				retryDelayMilliseconds *= 2;

				if (!InternetConnection.IsConnected())
				{
					progress.Progress(Baseline, Resources.RecoveyProgress_WaitingForInternetConnection);
					progress.Notify(SAgent.Contracts.MessageType.Critical, Resources.RecoveyProgress_WaitingForInternetConnection, false);
					new PingConnection(this).Establish();
					new Net(Log).ReConnectNetworkDrives();
				}
				progress.Progress(Baseline, "Waiting for data");
			}
			if (ReferenceEquals(stream, Stream.Null))
			{
				throw new ConnectionException("Can't open (null) connection to file after serveral retries.");
			}
			stream.Seek(position, SeekOrigin.Begin);
			return stream;
		}

		internal void SetProtected(IProgressSubscriber progress)
		{
			if (Log.IsInfoEnabled) Log.Info("Moving {0} to {1}", target.Path, Path);

			var parameter = GetProtect2RequestBody();

			using (var svc = WS.Init<IProtectSvc>())
			{
				var protect2Response = svc.Channel.protect2(new protect2Request(parameter));
				if (protect2Response.Body.protect2Result != ReturnCode.Success)
				{
					// Deleting here cascades to the package, target and baseline before the error
					// is raised.
					Delete();
					throw new CloudException(string.Format("Cannot Protect file. ReturnCode:({0}), Message:({1})",
							protect2Response.Body.protect2Result.ToString(), protect2Response.Body.argStrOutErrorDesc));
				}
				// Stores the server-assigned baseline key in ID.
				ID = protect2Response.Body.argLngBaselinePkInserted;
			}

			// This saved protection time is what Cloud.GetStatus compares against the file time to
			// detect unchanged files.
			ProtectRepository.SaveAsProtected(Baseline, account.Hash());
			progress.Progress(Baseline, "Backing Up");
		}

		protected protect2RequestBody GetProtect2RequestBody()
		{
			string baselineName = System.IO.Path.GetFileName(target.Name);
			string clientZipFilePath = GetActualFilePath();
			if (!string.IsNullOrEmpty(clientZipFilePath))
			{
				clientZipFilePath = clientZipFilePath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
			}
			// Kilobytes by integer division, e.g. 1,536,000 bytes gives 1500.
			int baselineSize = (int)(Baseline.Size / 1024);
			string targetName = name;
			long compressedSize = Size;
			int targetSize = (int)(compressedSize / 1024);
			int baselineClientFlags = 0;
			int localBaselineFlags = 1;
			// -1 marks a full upload; a delta sends its target's ID.
			long realBaselinePk = IsBaseline ? -1 : target.ID;
			string lastUpdate = DateTime.Now.ToString(CultureInfo.InvariantCulture);
			// This value is a random GUID, not a checksum of the content.
			string baselineCrc = Guid.NewGuid().ToString("N");
			string serverPath = parent.Path + "/";

			if (Log.IsDebugEnabled) Log.Debug("Sizes(Kb): Baseline={0} Target={1}({2}) RealPK={3}", baselineSize, compressedSize, targetSize, realBaselinePk);

			return new protect2RequestBody(
				account.Login,
				account.Password,
				baselineName,
				clientZipFilePath,
				baselineSize,
				targetName,
				targetSize,
				serverPath,
				lastUpdate,
				IsBaseline ? baselineClientFlags : localBaselineFlags,
				Environment.MachineName,
				baselineSize,
				baselineCrc,
				localBaselineFlags,
				compressedSize,
				realBaselinePk);
		}

		protected virtual string GetActualFilePath()
		{
			return System.IO.Path.GetDirectoryName(target.Path);
		}
		#endregion

		/// <summary>
		/// Write-only pass-through that counts bytes and updates a running CRC; Position is not
		/// advanced by Write.
		/// </summary>
		private sealed class CrcCountingStream : Stream
		{
			private readonly Stream innerStream;
			public Action<long, string> FinalPositionConsumer = (length, crc) => { };
			private long length;
			private CRC32 crc;
			private long position;

			public CrcCountingStream(Stream innerStream)
			{
				this.innerStream = innerStream;
			}

			/// <summary>
			/// Started on first use, so closing without any writes still reports the CRC of empty
			/// input.
			/// </summary>
			private CRC32 Crc
			{
				get
				{
					if (crc == null)
					{
						crc = new CRC32();
						crc.BeginCrc(null, 0);
					}
					return crc;
				}
			}

			public override bool CanRead {
				get { return true; }
			}

			public override bool CanSeek {
				get { return false; }
			}

			public override bool CanWrite {
				get { return true; }
			}

			public override long Length {
				get { return length; }
			}

			public override long Position {
				get { return position; }
				set { position = value; }
			}

			/// <summary>
			/// The consumer runs on every Close call, reporting the byte count and CRC gathered so
			/// far.
			/// </summary>
			public override void Close()
			{
				base.Close();
				FinalPositionConsumer(Length, Crc.CurrentCrc);
			}

			public override void Flush()
			{
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				return innerStream.Read(buffer, offset, count);
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				length += count;
				innerStream.Write(buffer, offset, count);
				Crc.ContinueCrc(buffer, count);
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}
		}
	}
}
