using System;
using System.IO;
using System.Net;
using DorbeVex.Common.Logging;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Tools;
using DorbeVex.Client.Library.Tools.Internet;
using DorbeVex.Common;
using SOS.Contracts.BackupServer.RDSS;
using System.ServiceModel;

namespace DorbeVex.SAgent
{
    /// <summary>
    /// This steam is designed to handle a non-blocking attempt to stream a resumable file to our servers.
    /// All Reads are disabled in this stream.  If a write fails, the data that failed to write is stored and an
    /// attempt is made to resend this when the next Write call is made.
    /// </summary>
    public class CloudStream : Stream
    {
        #region fields

        private readonly ChunkQueue dataQueue;

        private readonly CloudPackage package;
        protected InternetConnection internetConnection;
        private readonly ILog logger;

        /// <summary>
        /// Stores the number of bytes that have currently been written.
        /// </summary>
        private long totalWrittenBytes;
        /// <summary>
        /// Single argument Action delegate for CloudPackage
        /// </summary>
        public Action<string> ProgressMessage;

        private static readonly Action<string> doNothing = s => { };

        #endregion

        #region  construction and desctruction.

        public CloudStream(CloudPackage cloudPackage)
        {
            logger = LogManager.GetLog<CloudStream>();
            // A no-op default lets EstablishConnection call ProgressMessage without a null check
            // when no handler is attached.
            ProgressMessage = doNothing;
            Guard.AgainstNull(cloudPackage, "cloudPackage");
            package = cloudPackage;
            internetConnection = new PingConnection(cloudPackage);
            // The queue is built with a 512 KiB chunk size, matching the inspector's starting
            // size, so chunks start at 512 KiB and the inspector can vary them between 512 KiB and
            // 8 MiB.
            dataQueue = new ChunkQueue(524288);
            // Setting the inspector hooks it to the queue, so the queue must exist before this
            // call.
            SetChunkInspector(new ChunkInspector(524288, 8388608, 524288));
        }

        #endregion

        #region fields and properties

        private CRC32 Crc { get; set; }


        private ChunkInspector chunkInspector;
        private CloudException lastException;
        private bool isCancelled;
        private long position;

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>
        /// Length counts bytes confirmed by the server plus bytes still queued, so it can exceed
        /// what the server holds.
        /// </summary>
        public override long Length { get { return totalWrittenBytes + dataQueue.Size; } }

        public override long Position
        {
            get { return position; }
            set { position = value; }
        }

        /// <summary>
        /// The CRC is started lazily and then only extended, so it always covers exactly the bytes
        /// counted in totalWrittenBytes.
        /// </summary>
        CRC32 GetCrc()
        {
            if (Crc == null)
            {
                Crc = new CRC32();
                Crc.BeginCrc(null, 0);
            }
            return Crc;
        }

        /// <summary>
        /// A null inspector is ignored so the current one stays in place; a new one re-inspects the
        /// existing queue.
        /// </summary>
        public void SetChunkInspector(ChunkInspector inspector)
        {
            if (inspector == null)
                return;
            chunkInspector = inspector;
            chunkInspector.Inspect(dataQueue);
        }
        #endregion

        #region overrided methods

        /// <summary>
        /// We don't do this type of stream.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// On dispose, the tail of the queue is sent, retrying until it succeeds, the job is
        /// cancelled, the inspector reports failure, or an error is judged fatal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Finalizer-path disposal does no network work; only an explicit dispose flushes the
            // tail.
            if (!disposing)
            {
                return;
            }

            // check the last exception if full fidelity get an error. One way is to ThrowLastError to the caller
            ThrowIfRecordedError();

            // terminate attempt, job is canceled or the last chunkInspector return false for the publish
            if (isCancelled || chunkInspector.FloorChunkFailed)
                return;

            // when stream is about finish, publish the last chunkInspector
            byte[] lastBuffer = dataQueue.Tail;
            if (lastBuffer == null)
                return;

            // The previous error is cleared so a warning left from an earlier write does not end
            // this flush early.
            lastException = null;
            while (!PublishBuffer(lastBuffer))
            {
                if (isCancelled || chunkInspector.FloorChunkFailed)
                    return; // the chunkInspector return false, 

                // failed to send the last chunk raw. reconnect internet and try to send again
                EstablishConnection();
                new Net(logger).ReConnectNetworkDrives();
                // Checking the server's size and CRC can find that the chunk already arrived and
                // count it, which ends the flush; otherwise a null result lets the loop resend.
                long sent = totalWrittenBytes;
                lastException = CreateCloudException(lastBuffer);
                if (!ContinueOnException(lastException) || totalWrittenBytes != sent)
                    return;
            }
        }

        /// <summary>
        /// Each call queues the data, then sends whole chunks in order; a chunk leaves the queue
        /// only after the server confirms size and CRC, so an unsent chunk is retried on the next
        /// Write.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // when data hit the stream; first check if previous chunkInspector has return error condition 
            ThrowIfRecordedError();

            // terminate attempt, job is canceled or the last chunkInspector return false for the publish
            if (isCancelled || chunkInspector.FloorChunkFailed)
                return;

            // the chunkInspector queue the input stream buffer
            dataQueue.Enqueue(buffer, offset, count);

            // loop each chunkInspector 
            while (dataQueue.Count > 0)
            {
                byte[] data = dataQueue.Peek();

                if (logger.IsDebugEnabled)
                    logger.Debug("From the queue, first chunkInspector: length=[{0}]", data.Length);

                // if successfully sent the chunk, remove it from the queue and move on.
                if (PublishBuffer(data))
                {
                    // The chunk is dequeued only after success, so a failed chunk stays at the
                    // head and is sent again with the same offset.
                    dataQueue.Dequeue();
                    chunkInspector.Succeed();
                }
                else
                {
                    // After a cancel the chunk stays queued and nothing else is sent.
                    if (isCancelled)
                        break;
                    EstablishConnection();
                    new Net(logger).ReConnectNetworkDrives();
                    lastException = CreateCloudException(data);

                    if (!ContinueOnException(lastException))
                        break; // sent raw chunk failed for good, bailout the process

                    // the failed chunkInspector will be resent, adjust the chunksize
                    int newSize = chunkInspector.Failed();
                    if (logger.IsDebugEnabled)
                        logger.Debug("Resent the raw chunk, adjust chunk size to [{0}]", newSize);
                }
            }
        }

        /// <summary>
        /// Warnings and cancelled jobs never throw here; only a recorded non-warning error does.
        /// </summary>
        void ThrowIfRecordedError()
        {
            if (lastException != null && !lastException.IsWarning && !isCancelled)
                throw new CloudException("Unrecoverable network connection problem",lastException);
        }

        /// <summary>
        /// the publish method was called at the close of stream fully received, at this
        /// point the closing of http request, getResonse will complete uploading, and commit
        /// the file at the http server side.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        bool PublishBuffer(byte[] buffer)
        {
            try
            {
                // The request carries the chunk length and the offset already on the server, so
                // the server can place the chunk at the right position.
                var request = package.BuildUploadRequest(buffer.Length, totalWrittenBytes);

                using (Stream userRequestStream = request.GetRequestStream())
                {
                    userRequestStream.Write(buffer, 0, buffer.Length);
                }

                using (WebResponse userResponse = request.GetResponse())
                {
                    if (userResponse.IsSuccessfull())
                    {
                        long remoteFileSize;
                        // A missing or non-numeric position header parses as 0, which then shows
                        // up as a size mismatch.
                        long.TryParse(userResponse.Headers["position"], out remoteFileSize);
                        // On success this also moves totalWrittenBytes and the CRC forward, so it
                        // must run only once per accepted chunk.
                        lastException = GetException(buffer, userResponse.Headers["getheader"], remoteFileSize);
                    }
                    else
                    {
                        lastException = CloudException.FromWebResponse(userResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Publish stream error {0}", ex.Message);
                return false;
            } 

            // A warning is logged, but the server did not store the chunk: false sends it again.
            return ContinueOnException(lastException) && lastException == null;
        }

        /// <summary>
        /// Returns true for no error or a warning. Returns false and cancels the job when an IO
        /// error comes with a changed upload path. Throws in every other case.
        /// </summary>
        bool ContinueOnException(CloudException ex)
        {
            if (ex == null)
                return true;

            // is this IOException warning? I think we should repeat indefinitely until connection restored
            if (ex.IsWarning)
            {
                logger.Warn("Trying to resubmit; WS respond with {0}", ex.Message);
                return true;
            }

            // fatal openning and closing file handle at client site
            if (ex.IsIOError)
            {
                logger.Warn("Update file handle at Client; WS respond with {0}", ex.Message);
                if (package.UploadPathHasChanged())
                {
                    isCancelled = true;
                    if (logger.IsInfoEnabled)
                        logger.Info("CloudPackage's UploadStream has changed due to snap shot file handling");
                    return false;
                }
            }

            // Non-warning errors other than the handled path change reach the caller as
            // exceptions.
            throw ex;
        }

        CloudException CreateCloudException(byte[] buffer)
        {
            var crc = "";
            var resend = true;

            if (logger.IsInfoEnabled)
                logger.Info("Resending raw chunk: length=[{0}], position=[{1}]", buffer.Length, totalWrittenBytes);

            // Retries until the server CRC can be read, reconnecting between attempts, so this can
            // block for as long as the network is down.
            while (resend)
            {
                try
                {
                    crc = package.Crc32();
                    resend = false;
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to get Crc - network failure {0}", ex.Message);
                    EstablishConnection();
                }
            }

            var remoteFileSize = package.Size;

            if (logger.IsDebugEnabled)
                logger.Debug("From IO: Remote=[{0}], Crc=[{1}] Source=[{2}], Crc=[{3}]",
                    remoteFileSize, crc, totalWrittenBytes, GetCrc().CurrentCrc);

            // normal simple case, no gap or overlap, last update interrupted at the same offset
            if (totalWrittenBytes == remoteFileSize)
            {
                logger.Info("Continuing because file size and stream position are equal");
                return null;
            }

            // bytes in file system is greater than our previous bytes written position,
            // overlap local stream position from the remote file sizes
            if (remoteFileSize > totalWrittenBytes)
            {
                logger.Warn("Overlap stream, expected {0}, server was {1} - skipping end of buffer", totalWrittenBytes, remoteFileSize);
                var exception = GetException(buffer, crc, remoteFileSize);
                if (exception == null)
                    dataQueue.Dequeue();
                return exception;
            }
            // A server size below the local total cannot be resumed from here.
            return CloudException.SizeMismatch(totalWrittenBytes, remoteFileSize, package.Path);
        }

        /// <summary>
        /// Blocks in Establish until connected and tells the UI first; it always returns true.
        /// </summary>
        bool EstablishConnection()
        {
            if (internetConnection.IsEstablished())
                return true;

            if (logger.IsDebugEnabled)
                logger.Debug("Internet connection is not established. Attempting to establish connection.");
            ProgressMessage(SBackupTask.TimeoutMessage);

            internetConnection.Establish();

            if (logger.IsDebugEnabled)
                logger.Debug("Connection established, continuing.");
            ProgressMessage(SBackupTask.ProgressMessageFiles);

            return true;
        }

        /// <summary>
        /// Adds the buffer to the running CRC and total before comparing. Example: total 1,048,576
        /// plus a 524,288 chunk must equal a server position of 1,572,864.
        /// </summary>
        CloudException GetException(byte[] buffer, string remoteFileCrc, long remoteFileSize)
        {
            if (logger.IsDebugEnabled)
                logger.Debug("Continue raw checksum, buffer lenght={0}", buffer.Length);
            GetCrc().ContinueCrc(buffer, buffer.Length);
            totalWrittenBytes += buffer.Length;

            if (totalWrittenBytes != remoteFileSize)
            {
                return CloudException.SizeMismatch(totalWrittenBytes, remoteFileSize, package.Path);
            }

            if (GetCrc().CurrentCrc != remoteFileCrc)
            {
                // remote file is partially uploaded, due to network failure
                return CloudException.CheckSumMismatch(GetCrc().CurrentCrc, remoteFileCrc, totalWrittenBytes, package.Path);
            }

            return null;
        }

        /// <summary>
        /// We don't support this method in this class at all. it will throw an error if we attempt to use it.
        /// </summary>
        /// <param name="value"></param>
        public override void SetLength(long value)
        {
            throw new NotSupportedException("You can only write to this kind of stream");
        }

        /// <summary>
        /// We don't support seeking in this stream. it will throw an error if we attempt to use it.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="origin"></param>
        /// <returns></returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("You can only write to this kind of stream");
        }
    }

    #endregion
}
