using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using Ionic.Zip;
using SOS.Client.Core.Domain;
using SOS.Client.Core.Secure;
using SOS.Client.Core.Web;
using SOS.Contracts.BackupServer.Recovery;

namespace DorbeVex.Client.Library.Core.Recovery
{
    /// <summary>
    /// What to do with a file that is already where a restore would write.
    /// </summary>
    public enum OverrideAction
    {
        /// <summary>
        /// Leave it for the user to decide: the file is not restored and is reported as failed.
        /// </summary>
        WaitForUser,
        Override
    }

    public interface IRecoveryProgress
    {
        long CompletedCount { get; }

        long FailedCount { get; }

        long InProgressCount { get; }

        long TotalCount { get; }

        long CompletedSize { get; }

        long FailedSize { get; }

        long InProgressSize { get; }

        long TotalSize { get; }

        /// <summary>
        /// The files being restored.
        /// </summary>
        IEnumerable<FileState> FileStates { get; }
    }

    /// <summary>
    /// What a restore says of one file.
    /// </summary>
    public class RecoveryBatchProcessorMessage
    {
        public enum MessageTypes
        {
            Error,
            Info
        }

        public MessageTypes MessageType { get; set; }

        public string FilePath { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Restores the context's files on a task of its own: each file's stored data is downloaded,
    /// decrypted with the account's key, unzipped where the file was zipped when it was backed up,
    /// and written to its target. Progress is raised as it goes, Completed always at the end, and
    /// each file's outcome is published on EventAggregator.
    /// </summary>
    public class RecoveryRunner
    {
        private const int ChunkSize = 1024 * 1024;
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);

        private readonly RecoveryContext context;
        private readonly Func<string, OverrideAction> onExistingFile;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly State state;

        /// <param name="passPhrase">The pass phrase of an account whose key lies under one; the
        /// accounts here get their key from the account service, so it is not asked for.</param>
        /// <param name="onExistingFile">Asked, with the target's path, what to do with a file that
        /// is there already.</param>
        public RecoveryRunner(RecoveryContext context, Func<string> passPhrase, Func<string, OverrideAction> onExistingFile)
        {
            this.context = context;
            this.onExistingFile = onExistingFile;
            state = new State(context.Units.Count(u => !u.IsContainer), context.TotalSize);
            EventAggregator = new EventAggregator();
        }

        public IEventAggregator EventAggregator { get; private set; }

        /// <summary>
        /// Why the restore did not restore everything, when it did not; null otherwise.
        /// </summary>
        public string FinalError { get; private set; }

        public event EventHandler<IRecoveryProgress> Progress;

        public event EventHandler<IRecoveryProgress> Completed;

        /// <summary>
        /// Starts the restore and returns.
        /// </summary>
        public void Run()
        {
            Task.Run(() => RunAll());
        }

        public void Cancel()
        {
            cancel.Cancel();
        }

        private void RunAll()
        {
            try
            {
                foreach (var unit in context.Units.Where(u => !u.IsContainer))
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    if (!Restore(unit) && context.StopOnError)
                        break;
                }
                if (state.FailedCount > 0)
                    FinalError = string.Format(Strings.RecoveryRunner_FilesFailed, state.FailedCount, state.TotalCount);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                FinalError = e.Message;
            }
            finally
            {
                Completed?.Invoke(this, state);
            }
        }

        /// <summary>
        /// Restores one file; false when it failed.
        /// </summary>
        private bool Restore(DataUnit unit)
        {
            var target = context.TargetPath(unit);
            var part = target + ".part";
            var file = state.Start(unit);
            Progress?.Invoke(this, state);
            try
            {
                if (File.Exists(target))
                {
                    if (context.SkipExisting)
                    {
                        state.End(file, true);
                        return true;
                    }
                    if (onExistingFile(target) != OverrideAction.Override)
                        throw new IOException(Strings.RecoveryRunner_FileExists);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Download(unit, part, file);
                File.Delete(target);
                File.Move(part, target);
                if (context.RestoreModificationTimes)
                    File.SetLastWriteTime(target, unit.ModificationTime);
                state.End(file, true);
                Publish(RecoveryBatchProcessorMessage.MessageTypes.Info, unit, Strings.RecoveryRunner_Restored);
                return true;
            }
            catch (Exception e)
            {
                if (File.Exists(part))
                    File.Delete(part);
                if (cancel.IsCancellationRequested)
                {
                    state.End(file, null);
                    throw new OperationCanceledException(cancel.Token);
                }
                state.End(file, false);
                Publish(RecoveryBatchProcessorMessage.MessageTypes.Error, unit, e.Message);
                return false;
            }
            finally
            {
                Progress?.Invoke(this, state);
            }
        }

        /// <summary>
        /// Writes the file's content to the path. Zipped data is decrypted into a file beside it
        /// first, since its entry is found from the zip's directory.
        /// </summary>
        private void Download(DataUnit unit, string path, FileState file)
        {
            var account = context.Account;
            using (var data = new VersionStream(account, unit.ID, cancel.Token))
            using (var decryptor = account.GetEncKey().GetDecryptor())
            {
                // Left undisposed: disposing a decrypting CryptoStream that was not read to its end
                // throws (under Mono), which would hide why the reading stopped. Its source and
                // transform are disposed.
                var plain = new CryptoStream(data, decryptor, CryptoStreamMode.Read);
                if (!unit.CanZip)
                {
                    using (var output = File.Create(path))
                        Copy(plain, output, file);
                    return;
                }
                var zipped = path + ".zip";
                try
                {
                    using (var archive = File.Create(zipped))
                        plain.CopyTo(archive);
                    using (var zip = ZipFile.Read(zipped))
                    using (var entry = zip.Entries.Single().OpenReader())
                    using (var output = File.Create(path))
                        Copy(entry, output, file);
                }
                finally
                {
                    File.Delete(zipped);
                }
            }
        }

        private void Copy(Stream content, Stream output, FileState file)
        {
            var buffer = new byte[64 * 1024];
            var watch = Stopwatch.StartNew();
            int read;
            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                state.Advance(file, read);
                if (watch.Elapsed >= ProgressInterval)
                {
                    Progress?.Invoke(this, state);
                    watch.Restart();
                }
            }
        }

        private void Publish(RecoveryBatchProcessorMessage.MessageTypes type, DataUnit unit, string message)
        {
            EventAggregator.Publish(new RecoveryBatchProcessorMessage { MessageType = type, FilePath = unit.Path(), Message = message });
        }

        /// <summary>
        /// The counts of a restore; the runner's task changes them, handlers read them.
        /// </summary>
        private sealed class State : IRecoveryProgress
        {
            private readonly List<FileState> inProgress = new List<FileState>();

            public State(long totalCount, long totalSize)
            {
                TotalCount = totalCount;
                TotalSize = totalSize;
            }

            public long CompletedCount { get; private set; }

            public long FailedCount { get; private set; }

            public long InProgressCount
            {
                get { lock (inProgress) return inProgress.Count; }
            }

            public long TotalCount { get; private set; }

            public long CompletedSize { get; private set; }

            public long FailedSize { get; private set; }

            public long InProgressSize
            {
                get { lock (inProgress) return inProgress.Sum(f => f.Progress); }
            }

            public long TotalSize { get; private set; }

            public IEnumerable<FileState> FileStates
            {
                get { lock (inProgress) return inProgress.Select(f => new FileState { Name = f.Name, Size = f.Size, Progress = f.Progress, Status = f.Status }).ToArray(); }
            }

            public FileState Start(DataUnit unit)
            {
                var file = new FileState { Name = unit.Path(), Size = unit.Size, Status = "Restoring" };
                lock (inProgress)
                    inProgress.Add(file);
                return file;
            }

            public void Advance(FileState file, long bytes)
            {
                lock (inProgress)
                    file.Progress += bytes;
            }

            /// <summary>
            /// The file is done: restored (true), failed (false) or given up (null).
            /// </summary>
            public void End(FileState file, bool? restored)
            {
                lock (inProgress)
                {
                    inProgress.Remove(file);
                    if (restored == true)
                    {
                        CompletedCount++;
                        CompletedSize += file.Size;
                    }
                    else if (restored == false)
                    {
                        FailedCount++;
                        FailedSize += file.Size;
                    }
                }
            }
        }

        /// <summary>
        /// A version's stored data, read from the backup server a chunk at a time.
        /// </summary>
        private sealed class VersionStream : Stream
        {
            private readonly Account account;
            private readonly long versionId;
            private readonly CancellationToken token;
            private readonly WebService<IRecoveryService> service = WS.Init<IRecoveryService>(600);
            private readonly CancellationTokenRegistration registration;
            private byte[] chunk = new byte[0];
            private int position;
            private long offset;
            private bool end;

            public VersionStream(Account account, long versionId, CancellationToken token)
            {
                this.account = account;
                this.versionId = versionId;
                this.token = token;
                registration = token.Register(service.Abort);
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { return offset - chunk.Length + position; }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int index, int count)
            {
                if (position == chunk.Length)
                {
                    if (end)
                        return 0;
                    token.ThrowIfCancellationRequested();
                    chunk = AuthHelper.CallWithTokenRenew(c => AuthHelper.ThrowIfTokenRefused(() => service.Channel.GetVersionData(c.Login, c.AuthToken, versionId, offset, ChunkSize)),
                        account, token, "Get version data");
                    offset += chunk.Length;
                    position = 0;
                    end = chunk.Length < ChunkSize;
                }
                var read = Math.Min(count, chunk.Length - position);
                Array.Copy(chunk, position, buffer, index, read);
                position += read;
                return read;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int index, int count)
            {
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    registration.Dispose();
                    service.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
