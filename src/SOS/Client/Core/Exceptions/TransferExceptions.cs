/*
 * Turns upload failures into exceptions that the transfer code can tell apart.
 * RestransferException.FromWebResponse reads the upload server's base64 status and message headers
 * and picks a warning, an I/O or a plain transfer exception. SizeMismatchException,
 * CheckSumMismatchException and AccountSpaceExceededException build their messages through New
 * from the numbers they are given. GetWebFailCause walks an exception's inner chain to tell a
 * network failure from any other. The remaining types carry what failed: the data units not
 * registered, the package not unpacked, or the server's protect result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorbeVex.Client.Library;
using SOS.Client.Core.Domain;
using SOS.Client.Core.Upload;
using SOS.SharedContext.Logging;

namespace SOS.Client.Core.Exceptions
{
    public partial class RestransferException
    {
        /// <summary>
        /// The error the upload server answered with: its status header names the kind, its
        /// message header the text (both base64).
        /// </summary>
        public static Exception FromWebResponse(WebResponse response)
        {
            var status = Decode(response.Headers[WS.StatusHeader]);
            // A missing or empty message header gives the fixed text; a header that is present but
            // not valid base64 makes Convert.FromBase64String throw a FormatException here.
            var message = Decode(response.Headers[WS.MessageHeader]) ?? "The upload server refused the request.";
            // A missing status header decodes to null and matches neither known status, so it ends
            // in a plain RestransferException, as any unknown status does.
            if (status == WS.Status.Warning)
                return new RestransferWarningException(message);
            if (status == WS.Status.IoError)
                return new RestransferIoException(message);
            return new RestransferException(message);
        }

        private static string Decode(string header)
        {
            // Decodes the base64 to bytes, then reads those bytes as UTF-8 text.
            return string.IsNullOrEmpty(header) ? null : Encoding.UTF8.GetString(Convert.FromBase64String(header));
        }
    }

    /// <summary>
    /// The upload server cannot write where it was told to; another upload path may work.
    /// </summary>
    public class RestransferIoException : RestransferException
    {
        public RestransferIoException(string message)
            : base(message)
        {
        }
    }

    public class SizeMismatchException : RestransferException
    {
        private SizeMismatchException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The constructor is private, so the message is always built here from both positions.
        /// Example: 4096 bytes sent, 2048 held and a last chunk of 1024 give "...4096 bytes sent,
        /// the server holds 2048 (last chunk 1024 bytes)."
        /// </summary>
        public static Exception New(Position local, Position remote, string name, int chunkLength)
        {
            return new SizeMismatchException(string.Format("Upload of {0} is out of step: {1} bytes sent, the server holds {2} (last chunk {3} bytes).", name, local.length, remote.length, chunkLength));
        }
    }

    public class CheckSumMismatchException : RestransferException
    {
        private CheckSumMismatchException(string message)
            : base(message)
        {
        }

        public static Exception New(Position local, Position remote, string name, int chunkLength)
        {
            // The length in the message is the server's, not the local one; both CRCs are printed
            // as the Position strings hold them.
            return new CheckSumMismatchException(string.Format("Upload of {0} is damaged: CRC {1} sent, the server holds {2} at {3} bytes (last chunk {4} bytes).", name, local.crc32, remote.crc32, remote.length, chunkLength));
        }
    }

    public enum WebFailCause
    {
        None,
        ConnectFailure,
        NameResolutionFailure,
        ConnectionLost,
        Timeout
    }

    /// <summary>
    /// The upload server could not be reached for longer than an upload may wait.
    /// </summary>
    public class WebCommunicationException : Exception
    {
        public WebCommunicationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Whether the failure means the network is down, and how; None for anything else.
        /// </summary>
        public static WebFailCause GetWebFailCause(Exception exception, ILog log)
        {
            // Looks at the exception first and then at each inner one; the first WebException with
            // a listed status, or the first SocketException, decides the result.
            for (var e = exception; e != null; e = e.InnerException)
            {
                var web = e as WebException;
                if (web != null)
                {
                    // A WebException with any other status, such as a protocol error, decides
                    // nothing, and the search goes on to its inner exception.
                    switch (web.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                            return WebFailCause.ConnectFailure;
                        case WebExceptionStatus.NameResolutionFailure:
                            return WebFailCause.NameResolutionFailure;
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                            return WebFailCause.ConnectionLost;
                        case WebExceptionStatus.Timeout:
                            return WebFailCause.Timeout;
                    }
                }
                // Any SocketException counts as a connect failure, whatever its error code.
                // Example: an IOException wrapping a SocketException yields ConnectFailure.
                if (e is SocketException)
                    return WebFailCause.ConnectFailure;
            }
            // Logged only when nothing in the chain matched and debug logging is on; a null
            // exception returns None without a log entry.
            if (exception != null && log != null && log.IsDebugEnabled)
                log.Debug("Not a network failure: {0}", exception.Message);
            return WebFailCause.None;
        }
    }

    /// <summary>
    /// Files the server could not register as uploaded; they are to be sent again whole.
    /// </summary>
    public class NotProperlyUploadedException : Exception
    {
        /// <summary>
        /// failed.Count is read before the constructor body runs, so a null list throws
        /// NullReferenceException instead of building the exception.
        /// </summary>
        public NotProperlyUploadedException(List<DataUnit> failed)
            : base(string.Format("{0} file(s) were not properly uploaded.", failed.Count))
        {
            FailedUnits = failed;
        }

        public List<DataUnit> FailedUnits { get; private set; }

        public List<Fingerprint> FailedFingerprints
        {
            // Builds a new list on each read, in the order of FailedUnits.
            get { return FailedUnits.Select(u => u.Fingerprint).ToList(); }
        }
    }

    public class PackageExtractionFailedException : Exception
    {
        public PackageExtractionFailedException(string packageName)
            : base("The server could not unpack " + packageName + ".")
        {
        }
    }

    public class ProtectionFailedException : Exception
    {
        public ProtectionFailedException(string result)
            : base("The server could not register the files: " + result)
        {
            // Keeps the server's result text apart from the message, so callers need not parse it
            // out.
            Result = result;
        }

        public string Result { get; private set; }
    }

    /// <summary>
    /// The data key does not match the key the account's data was encrypted with.
    /// </summary>
    public class InvalidEncryptionKeyHashException : Exception
    {
        public InvalidEncryptionKeyHashException(string message)
            : base(message)
        {
        }
    }

    public class AccountSpaceExceededException : Exception
    {
        private AccountSpaceExceededException(string message)
            : base(message)
        {
        }

        public static Exception New(long accountSize, long usedSize, long exceededSize)
        {
            // Example: New(10000, 9000, 2500) reads "The account's storage space of 10000 bytes is
            // exceeded: 9000 bytes are used and 2500 bytes more were to be uploaded."
            return new AccountSpaceExceededException(string.Format(
                "The account's storage space of {0} bytes is exceeded: {1} bytes are used and {2} bytes more were to be uploaded.", accountSize, usedSize, exceededSize));
        }
    }
}
