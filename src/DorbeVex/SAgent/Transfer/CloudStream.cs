/*
 * Write-only stream that buffers written bytes in a queue and uploads them packet by packet
 * through a transfer channel, keeping a running offset and CRC32 of what the server has confirmed.
 * Write enqueues data and drains full packets through TryToUpload, and Dispose sends the leftover
 * bytes as the last packet. Each transfer result is checked by UpdateBytesWritten against the
 * server's reported length and CRC before the offset, CRC and queue move on. A failure either
 * resyncs to the remote position or backs off with pings and random delays, and a pause event and
 * cancellation token gate every attempt.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using SOS.Client.Core;
using SOS.Client.Core.Exceptions;
using SOS.Client.Core.Internet;
using SOS.Client.Core.Upload;
using SOS.SharedContext.Logging;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Events;
using DorbeVex.Client.Library.Tools;
using DorbeVex.Common;

namespace DorbeVex.SAgent.Transfer
{
    public class CloudStream : Stream
    {
        #region Public fields

        /// <summary>
        /// True only while the last attempt failed with a communication error and the confirmed
        /// offset is beyond the configured fail-over limit, the range in which CheckWebFailCause
        /// stops counting offline time.
        /// </summary>
        public bool IsStuck
        {
            get { return _uploadFailed && _offset > Config.Instance.MaxFailOverOffsetForUploadFile; }
        }

        public override long Length
        {
            // Confirmed bytes plus bytes still queued, e.g. 3000 uploaded and 700 waiting gives
            // 3700.
            get { return _offset + _queueBytes.Length; }
        }

        public long Crc32Length
        {
            // Only bytes the server has confirmed, which is exactly the span the running CRC
            // covers.
            get { return _offset; }
        }

        public int Crc32
        {
            get { return (int) _crc32Calculator.Crc; }
        }

        /// <summary>
        /// CRC32 string representation
        /// </summary>
        public string Crc32Str
        {
            get { return _crc32Calculator.CrcStr; }
        }

        public int CurrentPacketSize
        {
            // Read from this stream's clone of the session batcher, which Succeed and Failed calls
            // may adjust; Write reads it afresh for every Peek.
            get { return _currentBatcher.PacketSize;}
        }

        /// <summary>
        /// Number of packets, which is possible to create from current buffer
        /// </summary>
        public int PacketsToSend
        {
            get { return _queueBytes.PacketsCount(CurrentPacketSize); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Requires a channel, a session, a non-empty URL and a pause event. The cancellation token
        /// is stored in both _forceCancel and _jobCanceled, and the stream works on a clone of the
        /// session batcher rather than on the session's instance.
        /// </summary>
        public CloudStream(ITransferChannel transferChannel, IBackupSession session, string uploadUrl,
            CancellationToken forceCancel, ManualResetEventSlim pauseUploadEvent)
        {
            if (transferChannel == null) throw new ArgumentNullException("transferChannel");
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(uploadUrl)) throw new ArgumentNullException("uploadUrl");
            if (pauseUploadEvent == null) throw new ArgumentNullException("pauseUploadEvent");

            _transferChannel = transferChannel;
            _session = session;
            _uploadUrl = uploadUrl;
            _uploadPauseEvent = pauseUploadEvent;
            _forceCancel = forceCancel;
            _currentBatcher = session.Batcher.Clone();
            _jobCanceled = forceCancel;
            _uploadFailed = false;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Bytes are queued first so nothing is lost when the upload loop below is skipped.
            _queueBytes.Enqueue(buffer, offset, count);

            // While _writeIsActive is set, data is only queued. That covers a transfer in
            // progress, or one that ended by an exception before UpdateBytesWritten cleared the
            // flag.
            if (_writeIsActive)
                return;
            
            byte[] bytes;
            // Sends one full packet at a time. A failed attempt returns false and leaves the bytes
            // queued, so the same packet is peeked and retried. Bytes short of a full packet stay
            // queued for a later Write or for Dispose.
            while ((bytes = _queueBytes.Peek(_currentBatcher.PacketSize)) != null)
                TryToUpload(bytes, false);
        }

        #endregion

        #region Static fields and constants

        private static readonly ILog Log = Context.I.LogManager.GetLog(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by all instances to draw retry jitter.
        /// </summary>
        private static readonly Random random = new Random();
        #endregion

        #region Private fields

        private bool _disposed;
        private bool _writeIsActive;
        private IBatcher _currentBatcher;
        /// <summary>
        /// Current backoff delay; it grows on failures and is reset to zero after each confirmed
        /// transfer.
        /// </summary>
        private int _retryDelayMs;

        private readonly ITransferChannel _transferChannel;
        private readonly IBackupSession _session;
        /// <summary>
        /// Holds written bytes until the server confirms them; UpdateBytesWritten is the only place
        /// they are dequeued.
        /// </summary>
        private readonly BytesQueue _queueBytes = new BytesQueue(1024*1024);
        /// <summary>
        /// Running CRC over confirmed bytes only; it is replaced, not mutated, once a transfer is
        /// verified.
        /// </summary>
        private CRC32 _crc32Calculator = new CRC32();
        private int _maxRetryDelayMs = 60*1000; //one minute
        private readonly string _uploadUrl;
        
        private volatile bool _uploadFailed;
        private CancellationToken _forceCancel;
        private CancellationToken _jobCanceled;

        private readonly ManualResetEventSlim _uploadPauseEvent;
        /// <summary>
        /// Set on the first offline failure below the fail-over offset. Cleared by a confirmed
        /// non-empty transfer or by a failure with no web cause.
        /// </summary>
        private DateTime? _offlinePeriodStart;

        private TimeSpan _maxOfflinePeriodDuration = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Count of bytes the server has confirmed; it is also the remote offset passed to each
        /// Transfer.
        /// </summary>
        private long _offset;

        #endregion

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Changing position is not supported");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Setting length is not supported");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Changing position is not supported");
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        private long _position;

        public override long Position
        {
            get { return _position; }
            set { _position = value; }
        }
        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            // Skips the final flush when already disposed or while _writeIsActive is still set.
            if (_disposed || _writeIsActive)
                return;

            // Loops until a last-packet transfer succeeds and the queue is empty. A warning that
            // confirmed only part of the bytes returns true but leaves the rest queued, so the
            // remainder is sent again as the last packet.
            if (disposing && _transferChannel.IsValid)
            {
                //NOTE: Flush last piece of bytes in queue, again after a warning that kept part of it
                while (!TryToUpload(_queueBytes.PeekAll(), true) || _queueBytes.Length > 0)
                {
                }
            }
            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Returns true when the server's position was verified and applied, and false when the
        /// caller should retry the same bytes. Blocks while the pause event is reset, and throws if
        /// cancellation was requested before or during that wait.
        /// </summary>
        private bool TryToUpload(byte[] bytes, bool isLast)
        {
            _uploadPauseEvent.Wait(_forceCancel);
            _forceCancel.ThrowIfCancellationRequested();

            // Stays set until UpdateBytesWritten clears it. An attempt that fails or throws
            // therefore keeps Write from starting a new loop and Dispose from flushing.
            _writeIsActive = true;
            try
            {
                var position = _transferChannel.Transfer(bytes, _offset, isLast);
                _uploadFailed = false;

                UpdateBytesWritten(bytes, position);
                if (isLast && Log.IsDebugEnabled)
                    Log.Debug("Last transfered packet. Server response: crc={0} length={1}", position.crc32,
                        position.length);

                return true;
            }
            catch (RestransferWarningException ex)
            {
                Log.Warn("Transfer warning: {0}. Updating position and backing off.", ex.Message);
                _currentBatcher.Failed();

                //NOTE: positions must be equal, CRC32 has to be updated manually if needed
                var position = _transferChannel.GetPosition();
                // Bytes the server holds beyond the confirmed offset. For example, remote length
                // 5500 with _offset 5000 gives 500, which are then treated as written from the
                // head of the queue.
                var bytesIntactLength = position.length - _offset;
                Log.Warn(
                    "Assigning _offset = remote length. length={0} crc32={1} _offset={2} _crc32Calculator.CrcStr={3}",
                    position.length, position.crc32, _offset, _crc32Calculator.CrcStr);

                // Zero means nothing of the failed packet reached the server; returning false
                // makes the caller peek and send the same bytes again.
                if (bytesIntactLength == 0L)
                {
                    Log.Info("Remote file is already completed, skipping failed packet");
                    return false;
                }

                if (bytesIntactLength > 0L)
                {
                    Log.Warn("Creating fake bytes instead of intact ones, {0}", bytesIntactLength);
                    // Peek returns null when fewer bytes are queued. The whole queue is then used,
                    // and UpdateBytesWritten throws unless the lengths still match.
                    var fakeBytes = _queueBytes.Peek((int) bytesIntactLength);
                    if (fakeBytes == null)
                    {
                        Log.Warn("Can't catch intact number of bytes. Catching all bytes instead. ({0}/{1})",
                            bytesIntactLength, _queueBytes.Length);
                        fakeBytes = _queueBytes.PeekAll();
                    }

                    Log.Info("Length: {0}, prevOffset: {1}",
                        fakeBytes.Length,
                        _offset);

                    // The CRC of these queued bytes is checked against the server's CRC, so the
                    // resync succeeds only if the server holds exactly these bytes.
                    UpdateBytesWritten(fakeBytes, position);
                    return true;
                }

                // A remote length below the confirmed offset cannot be resynced.
                throw SizeMismatchException.New(
                    new Position {crc32 = _crc32Calculator.CrcStr, length = _offset},
                    position, _transferChannel.Name, bytes.Length);
            }
            catch (RestransferCommunicationException ex)
            {
                Log.Error("Batcher PacketSize decreases to={0}. Exception: {1} {2}",
                    _currentBatcher.PacketSize, ex.GetType(),
                    ex.Message);

                // May throw once an offline period lasts too long, which ends the retries.
                CheckWebFailCause(ex.InnerException);

                _uploadFailed = true;

                var pingConnection = new PingConnection(_uploadUrl);

                // Backoff grows while the host answers or an offline period is already running.
                // Each failure adds 1000–9999 ms, capped at 60000, e.g. 0 → 4200 → 11800 → … →
                // 60000.
                if (pingConnection.IsEstablished() || _offlinePeriodStart.HasValue)
                {
                    //NOTE: backoff with random timeout
                    _retryDelayMs += random.Next(1000, 10*1000);
                    if (_retryDelayMs > _maxRetryDelayMs)
                        _retryDelayMs = _maxRetryDelayMs;
                }
                else
                {
                    // Otherwise the connection is re-established under the job's token, and a
                    // fresh delay between 1000 and 59999 ms is drawn.
                    pingConnection.Establish(_jobCanceled);

                    _retryDelayMs = random.Next(1000, _maxRetryDelayMs);
                }

                Log.Info("Waiting next connection try: {0} msecs", _retryDelayMs);
                // Sleeps the calling thread; the pause event and cancellation are checked only on
                // the next attempt.
                Thread.Sleep(_retryDelayMs);

                if (Log.IsInfoEnabled)
                    Log.Info("Uploading cited file on packet. Length: {0}", _currentBatcher.PacketSize);

            }
            return false;
        }

        /// <summary>
        /// Decides whether a communication failure is tolerated or rethrown. With no recognised web
        /// cause, the offline timer is cleared and the batcher is told of the failure.
        /// </summary>
        private void CheckWebFailCause(Exception ex)
        {
            var cause = WebCommunicationException.GetWebFailCause(ex, Log);

            if (cause == WebFailCause.None)
            {
                _offlinePeriodStart = null;
                _currentBatcher.Failed();
                return;
            }

            // Beyond the fail-over offset, the failure is only reported to the batcher, with no
            // offline time limit. Below it, offline failures are retried until more than two
            // minutes have passed since the first one; then a WebCommunicationException ends the
            // upload.
            if (_offset > Config.Instance.MaxFailOverOffsetForUploadFile)
            {
                _currentBatcher.Failed();
                return;
            }

            //NOTE: only first offline call leads to file error, we should wait and repeat uploading until we exceed offlime duration
            if (!_offlinePeriodStart.HasValue)
                _offlinePeriodStart = DateTime.UtcNow;

            //NOTE: only if period exceed the defined durations, count this upload als failed
            if ((DateTime.UtcNow - _offlinePeriodStart)>_maxOfflinePeriodDuration)
                throw new WebCommunicationException(ex.Message, ex);
        }

        private void ResetOfflinePeriod()
        {
            _offlinePeriodStart = null;
        }

        /// <summary>
        /// Commits a transfer only when the server agrees. The CRC is continued from the confirmed
        /// value on a copy, so a mismatch leaves offset, CRC and queue untouched. E.g. _offset 2000
        /// and 512 bytes require remote length 2512 and the same CRC string.
        /// </summary>
        private void UpdateBytesWritten(byte[] bytes, Position remotePosition)
        {
            //NOTE: local CRC order matter
            var crc = new CRC32(_crc32Calculator.Crc);
            crc.ContinueCrc(bytes, bytes.Length);

            var local = new Position {crc32 = crc.CrcStr, length = _offset + bytes.Length};

            //NOTE: they must be same to ensure successful upload
            //  if it's not the case we have to repeat the whole upload
            if (local.length != remotePosition.length)
                throw SizeMismatchException.New(local, remotePosition, _transferChannel.Name, bytes.Length);

            if (local.crc32 != remotePosition.crc32)
                throw CheckSumMismatchException.New(local, remotePosition, _transferChannel.Name, bytes.Length);

            _offset += bytes.Length;
            _crc32Calculator = crc;

            // An empty packet, such as a final flush with nothing queued, still clears the flags
            // below but raises no event and dequeues nothing.
            if (bytes.Length != 0)
            {
                ResetOfflinePeriod();

                _currentBatcher.Succeed();

                _session.Bus.Event<BytesUploaded>().Raise(bytes.Length);
                _queueBytes.Dequeue(bytes.Length);
            }

            //NOTE: upload finished
            _writeIsActive = false;
            _retryDelayMs = 0;
        }


      
    }
}
