// Part of the stand-in for the backup provider's servers: the HTTP upload server. A PUT appends a
// chunk at the position the client names and answers the stored length and the CRC-32 of the
// whole file; a position request answers the same without appending. Any other request is a ping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DorbeVex.Client.Library;
using SOS.Client.Core.Upload;

namespace CloudServer
{
    public sealed class UploadEndpoint : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly FileStore files;
        private readonly Dictionary<string, CRC32> crcs = new Dictionary<string, CRC32>(StringComparer.Ordinal);
        private int warningsToGive;

        public UploadEndpoint(string prefix, FileStore files)
        {
            this.files = files;
            listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// The next upload request is refused with a warning, as when a chunk arrives out of step.
        /// </summary>
        public void WarnOnNextUpload()
        {
            Interlocked.Increment(ref warningsToGive);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Upload endpoint" }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var method = request.Headers[WS.ClientMethodHeader];
                if (method == WS.Method.Upload)
                    Upload(request, context.Response);
                else if (method == WS.Method.Position)
                    Answer(context.Response, FileOf(request));
            }
            catch (Exception e)
            {
                Refuse(context.Response, WS.Status.IoError, e.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private void Upload(HttpListenerRequest request, HttpListenerResponse response)
        {
            var file = FileOf(request);
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var chunk = body.ToArray();
            lock (crcs)
            {
                var length = File.Exists(file) ? new FileInfo(file).Length : 0;
                var start = long.Parse(request.Headers[WS.StartPositionHeader], CultureInfo.InvariantCulture);
                if (warningsToGive > 0)
                {
                    warningsToGive--;
                    Refuse(response, WS.Status.Warning, "The chunk was not accepted.");
                    return;
                }
                if (start != length)
                {
                    Refuse(response, WS.Status.Warning, string.Format(CultureInfo.InvariantCulture, "The chunk starts at {0}, the file holds {1} bytes.", start, length));
                    return;
                }
                if (CRC32.Calc(chunk) != request.Headers[WS.CrcHeader])
                {
                    Refuse(response, WS.Status.Warning, "The chunk's CRC does not match.");
                    return;
                }
                var crc = Crc(file);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = new FileStream(file, FileMode.Append, FileAccess.Write))
                    stream.Write(chunk, 0, chunk.Length);
                crc.ContinueCrc(chunk, chunk.Length);
            }
            Answer(response, file);
        }

        private void Answer(HttpListenerResponse response, string file)
        {
            lock (crcs)
            {
                response.Headers[WS.ResponseCodeHeader] = "1";
                response.Headers[WS.ResponseLengthHeader] = (File.Exists(file) ? new FileInfo(file).Length : 0).ToString(CultureInfo.InvariantCulture);
                response.Headers[WS.ResponseCrcHeader] = Crc(file).CrcStr;
            }
        }

        private static void Refuse(HttpListenerResponse response, string status, string message)
        {
            response.Headers[WS.ResponseCodeHeader] = "0";
            response.Headers[WS.StatusHeader] = Convert.ToBase64String(Encoding.UTF8.GetBytes(status));
            response.Headers[WS.MessageHeader] = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));
        }

        private CRC32 Crc(string file)
        {
            CRC32 crc;
            if (!crcs.TryGetValue(file, out crc))
                crcs[file] = crc = new CRC32(uint.Parse(FileStore.Crc(file), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return crc;
        }

        private string FileOf(HttpListenerRequest request)
        {
            var folder = Decode(request.Headers[WS.BaseDirHeader]).TrimEnd('@');
            return files.BlobFile(folder.Replace('\\', '/') + "/" + Decode(request.Headers[WS.FileNameHeader]));
        }

        private static string Decode(string header)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header ?? string.Empty));
        }
    }
}
