using System.IO;

namespace SOS.Client.Core.Helpers
{
    public static class IOExceptionExtensions
    {
        private const int SharingViolation = 32;
        private const int LockViolation = 33;

        /// <summary>
        /// Whether the file could not be opened because another process holds it.
        /// </summary>
        public static bool FileIsLocked(this IOException exception)
        {
            var code = exception.HResult & 0xFFFF;
            return code == SharingViolation || code == LockViolation;
        }
    }
}

namespace SOS.Client.Core.Helpers
{
    public static class NetworkIOExceptionExtensions
    {
        private const int BadNetPath = 53;
        private const int UnexpectedNetworkError = 59;
        private const int NetworkNameDeleted = 64;
        private const int BadNetName = 67;

        public static bool NetworkDriveNotAvailable(this IOException exception)
        {
            return Code(exception) == NetworkNameDeleted;
        }

        public static bool NetworkPathNotFound(this IOException exception)
        {
            var code = Code(exception);
            return code == BadNetPath || code == BadNetName;
        }

        public static bool UnexpectedNetworkErrorOccurred(this IOException exception)
        {
            return Code(exception) == UnexpectedNetworkError;
        }

        private static int Code(IOException exception)
        {
            return exception.HResult & 0xFFFF;
        }
    }
}
