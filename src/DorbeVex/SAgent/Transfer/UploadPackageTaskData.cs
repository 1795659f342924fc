/*
 * Bundles a running upload task with the package it uploads, its pause event and its cancellation
 * source. Values are set once in the constructor through private setters and read through getters,
 * while cancellationSource is a public field. Disposing, explicitly or from the finalizer,
 * releases the pause event and the cancellation source once and suppresses finalization.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorbeVex.SAgent.Transfer
{
    internal sealed class UploadPackageTaskData : IDisposable
    {
        private Task<Queue<ICloudPackage>> _uploadTask;
        private ICloudPackage _uploadedPackage;
        private ManualResetEventSlim _uploadPauseEvent;
        public CancellationTokenSource cancellationSource;
        private bool _disposed;

        public UploadPackageTaskData(Task<Queue<ICloudPackage>> uploadTask, ICloudPackage uploadedPackage,
            CancellationTokenSource forceCancell, ManualResetEventSlim uploadPauseEvent)
        {
            SetUploadTask(uploadTask);
            SetCloudPackage(uploadedPackage);
            SetPauseEvent(uploadPauseEvent);
            cancellationSource = forceCancell;
        }

        public Task<Queue<ICloudPackage>> GetUploadTask()
        {
            return _uploadTask;
        }

        private void SetUploadTask(Task<Queue<ICloudPackage>> uploadTask)
        {
            _uploadTask = uploadTask;
        }

        public ICloudPackage GetCloudPackage()
        {
            return _uploadedPackage;
        }

        private void SetCloudPackage(ICloudPackage uploadedPackage)
        {
            _uploadedPackage = uploadedPackage;
        }

        public ManualResetEventSlim GetPauseEvent()
        {
            return _uploadPauseEvent;
        }

        private void SetPauseEvent(ManualResetEventSlim uploadPauseEvent)
        {
            _uploadPauseEvent = uploadPauseEvent;
        }

        #region IDisposable

        //Implement IDisposable.
        public void Dispose()
        {
            Dispose(false);
        }

        /// <summary>
        /// The body runs once, guarded by _disposed. The flag passed in does not change what is
        /// released, so the finalizer path also disposes the event and the cancellation source.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                if (GetPauseEvent() != null)
                    GetPauseEvent().Dispose();

                if (cancellationSource != null)
                    cancellationSource.Dispose();

                _disposed = true;

                // Suppress finalization.
                GC.SuppressFinalize(this);
            }
        }

        //Finalizer
        ~UploadPackageTaskData()
        {
            Dispose(true);
        }

        #endregion
    }
}
