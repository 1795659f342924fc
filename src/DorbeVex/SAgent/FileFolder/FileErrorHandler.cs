using System;
using SOS.Client.Core.EventBus;
using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Events.FileFolder;
namespace DorbeVex.SAgent.FileFolder
{
    /// <summary>
    /// Giving the opportunity to subscribe to "FileError" events
    /// </summary>
    public class FileErrorHandler : IFileErrorHandler
    {
        private readonly IEventBus _eventBus;

        public FileErrorHandler(IEventBus eventBus)
        {
            if (eventBus == null)
            {
                throw new ArgumentNullException("eventBus");
            }
            _eventBus = eventBus;
        }

        /// <summary>
        /// Will be raised when a file fails
        /// Events to this event MUST set ErrorHandled to true if they are handled locally
        /// </summary>
        public event EventHandler<FileErrorArgs> FileError;

        /// <summary>
        /// Will be raised after FileError has been raised - when no ErrorHandled is set
        /// </summary>
        public event EventHandler<FileErrorArgs> UnhandledFileError;

        /// <summary>
        /// Order matters: FileError handlers run first and may set ErrorHandled; only if none did
        /// does the error go to UnhandledFileError subscribers, or to the event bus when there are
        /// none.
        /// </summary>
        public void OnFailed(string path,Exception e)
        {
            var fileErrorArgs = new FileErrorArgs{Exception = e,Path = path};
            OnEvent(FileError,fileErrorArgs);
            if (!fileErrorArgs.ErrorHandled)
            {
                // UnhandledFileError subscribers take the place of the bus event; when any exist,
                // FileFailed is not raised.
                if (UnhandledFileError != null)
                {
                    OnEvent(UnhandledFileError,fileErrorArgs);
                }
                else
                {
                    // Size 0 and a default date are placeholders; only the path and exception
                    // message carry information.
                    var file = new FileArgs(path,0L,new DateTime(),e.Message);
                    _eventBus.Event<FileFailed>().Raise(file);
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, so ErrorHandled is final by the time
        /// this returns.
        /// </summary>
        protected virtual void OnEvent(EventHandler<FileErrorArgs> handler,FileErrorArgs e)
        {
            if (handler != null)
            {
                handler(this,e);
            }
        }
    }
}
