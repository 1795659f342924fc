using System;

namespace DorbeVex.Client.Library.Core
{
    /// <summary>
    /// A file or folder that could not be read while walking a backup set.
    /// </summary>
    public class FileErrorArgs : EventArgs
    {
        public string Path { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// Set by a handler that dealt with the error, so it is not reported as a failed file.
        /// </summary>
        public bool ErrorHandled { get; set; }
    }

    public interface IFileErrorHandler
    {
        void OnFailed(string path, Exception e);
    }
}
