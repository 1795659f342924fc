using SOS.Client.Core.Web;

namespace DorbeVex.Client.Library
{
    /// <summary>
    /// Channels to the provider's services, and the names of the upload server's HTTP protocol:
    /// requests carry the method, the package name, login and folder (base64), the chunk's
    /// length, start position and CRC; answers carry the result code, the stored length and CRC,
    /// or a status and message (base64) on refusal.
    /// </summary>
    public static class WS
    {
        public const string ClientMethodHeader = "X-Client-Method";
        public const string FileNameHeader = "X-File-Name";
        public const string LoginHeader = "X-Login";
        public const string BaseDirHeader = "X-Base-Dir";
        public const string ContentLengthHeader = "X-Content-Length";
        public const string StartPositionHeader = "X-Start-Position";
        public const string FileLengthHeader = "X-File-Length";
        public const string CrcHeader = "X-Crc";
        public const string UploadComplete = "X-Upload-Complete";
        public const string ResponseCodeHeader = "X-Result";
        public const string ResponseLengthHeader = "X-Result-Length";
        public const string ResponseCrcHeader = "X-Result-Crc";
        public const string StatusHeader = "X-Status";
        public const string MessageHeader = "X-Message";

        public static SOS.Client.Core.Web.WS.Binding Binding
        {
            get { return SOS.Client.Core.Web.WS.Binding.Current; }
        }

        public static WebService<T> Init<T>(int timeoutSeconds = 60)
        {
            return new WebService<T>(timeoutSeconds);
        }

        public static class Method
        {
            public const string Upload = "Upload";
            public const string Position = "Position";
        }

        public static class Status
        {
            public const string Warning = "warning";
            public const string IoError = "IOError";
        }
    }
}
