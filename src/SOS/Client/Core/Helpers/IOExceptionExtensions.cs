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
