/*
 * Runs a recovery job. It resolves the requested items into data units, wraps them in a
 * RecoveryContext and starts a RecoveryRunner, then blocks the job thread until the runner raises
 * Completed. Progress events are copied into the session's progress contract and percentage.
 * Completed also records runner.FinalError. Batch-processor messages reach Handle through the
 * runner's event aggregator and are passed on as job events, and cancelling the job cancels the
 * runner.
 */
using System;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using JetBrains.Annotations;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Client.Core.Recovery;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup;
using SOS.SDK.Contracts.DataContracts.Jobs.Recovery;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Core.Recovery;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.SDK;

using FileState = DorbeVex.SAgent.Contracts.FileState;

namespace DorbeVex.SAgent.Jobs.Implementations
{
    public class RecoveryJob : Job<RecoveryJobSessionContract,RunRecoveryJobRequest,JobEventsContract>,IHandle<RecoveryBatchProcessorMessage>
    {
        private readonly RunRecoveryJobRequest _request;

        /// <summary>
        /// Filled in ExecuteInternal; the sum of their sizes becomes the context's total size.
        /// </summary>
        private DataUnit[] _dataUnits;

        public RecoveryJob(RunRecoveryJobRequest jobRequest,DorbeVex.Client.Library.Core.User.Account account,CallbackManager callbackManager,IEventBus eventBus)
            : base(jobRequest,account,callbackManager,eventBus)
        {
            _request = jobRequest;
        }

        protected override void ExecuteInternal()
        {
            var recoveryItemsReader = new RecoveryItemsReader();

            _dataUnits = recoveryItemsReader.GetDataUnits(Account,_request.Items);

            var recoveryContext = new RecoveryContext
                                  (
                                      _dataUnits,
                                      Account,
                                      _request.RestoreDestination,
                                      _dataUnits.Sum(e => e.Size),
                                      _request.IncludePath,
                                      true,
                                      false,
                                      false
                                  );

            // The completed handler sets this event and WaitOne blocks until then, so
            // ExecuteInternal does not return before the runner finishes.
            var signal = new AutoResetEvent(false);

            // The passphrase comes straight from the request. On a conflict, the Error resolution
            // maps to WaitForUser and every other value maps to Override.
            var runner = new RecoveryRunner(recoveryContext,() => _request.PassPhrase
                                                ,e =>
                                                {
                                                    if (_request.ConflictResolution == ConflictResolutionContract.Error)
                                                    {
                                                        return OverrideAction.WaitForUser;
                                                    }
                                                    return OverrideAction.Override;
                                                });


            // This subscription lets Handle receive RecoveryBatchProcessorMessage instances
            // published by the runner.
            runner.EventAggregator.Subscribe(this);
            
            CancelationToken.Register(() => runner.Cancel());

            EventHandler<IRecoveryProgress> progress = (sender,args) => OperationProgress(sender,args);
            EventHandler<IRecoveryProgress> completed = (sender,args) =>
                                                        {
                                                            OperationProgressComplete(sender,args);
                                                            signal.Set();
                                                        };
            try
            {
                // Both handlers are attached before Run, so no event raised once Run starts is
                // missed.
                runner.Progress+=progress;
                runner.Completed+=completed;
                runner.Run();

                signal.WaitOne();
            }
            finally
            {
                // Handlers are detached even on failure so the runner no longer calls into this
                // job, and the wait handle is released.
                runner.Progress-=progress;
                runner.Completed-=completed;
                signal.Dispose();
            }
        }

        private void OperationProgressComplete(object sender,[NotNull] IRecoveryProgress state)
        {
            // The sender is cast to RecoveryRunner to read FinalError, so this handler expects to
            // be raised by the runner.
            var runner = (RecoveryRunner)sender;
            FillStatus(state,runner.FinalError);
        }

        private void OperationProgress(object sender,[NotNull] IRecoveryProgress state)
        {
            // Passing null clears any earlier error message while the recovery is still running.
            FillStatus(state,null);
            OnProgress();
        }

        private void FillStatus([NotNull] IRecoveryProgress state,[CanBeNull] string error)
        {
            Guard.AgainstNull(state,nameof(state));

            Session.ErrorMessage = error;

            // Each call replaces the whole progress contract. A null or empty FileStates becomes
            // an empty array, so the session never holds a null list.
            Session.Progress = new RecoveryProgressContract
                               {
                                   Completed = new CountAndSizeContract
                                               {
                                                Count = state.CompletedCount,
                                                SizeBytes = state.CompletedSize
                                               },
                                   Failed = new CountAndSizeContract
                                            {
                                                Count = state.FailedCount,
                                                SizeBytes = state.FailedSize
                                            },
                                   InProgress = new CountAndSizeContract
                                                {
                                                    Count = state.InProgressCount,
                                                    SizeBytes = state.InProgressSize
                                                },
                                   Total = new CountAndSizeContract
                                           {
                                            Count = state.TotalCount,
                                            SizeBytes = state.TotalSize
                                           },
                                    FileStates = state.FileStates.AnySafe() ? 
                                                    state.FileStates.Select(e => new FileStateContract{Name = e.Name,CompletedSizeBytes = e.Progress,TotalSizeBytes = e.Size,Status = e.Status})
                                                                    .ToArray() 
                                                                    :new FileStateContract[0]
                               };

            // Completed, in-progress and failed bytes all count as processed. For example, 300 +
            // 100 + 100 of 1000 bytes gives 50 percent.
            Session.ProgressPercentage = GetPercentage(state.CompletedSize + state.InProgressSize + state.FailedSize,state.TotalSize);
        }

        /// <summary>
        /// Decimal division avoids integer truncation, and Convert.ToInt32 rounds to the nearest
        /// whole number: 2 of 3 gives 66.67, reported as 67. Non-positive inputs return 0, and
        /// values over 100, such as 1200 of 1000, are capped at 100.
        /// </summary>
        private int GetPercentage(long completeSize,long totalSize)
        {
            if (totalSize <= 0||completeSize <= 0)
            {
                return 0;
            }
            var result = System.Convert.ToInt32((completeSize / (decimal)totalSize) * 100);
            if (result > 100)
            {
                return 100;
            }
            if (result >= 0)
            {
                return result;
            }
            return 0;
        }

        public void Handle(RecoveryBatchProcessorMessage message)
        {
            MessageTypeContract? type = null;
            // Message types other than Error and Info leave type null, and no event is raised for
            // them.
            switch (message.MessageType)
            {
                case RecoveryBatchProcessorMessage.MessageTypes.Error:
                    type = MessageTypeContract.Error;
                    break;
                case RecoveryBatchProcessorMessage.MessageTypes.Info:
                    type = MessageTypeContract.Info;
                    break;
            }

            if (type.HasValue)
            {
                // The event text combines the file path and the runner's message through the
                // RecoveryJob_RecoveryFileEvent resource.
                var eventArgs = new JobEventContract
                                {
                                    EventTime = System.DateTime.Now,
                                    Message = Common.Resources.RecoveryJob_RecoveryFileEvent.F(message.FilePath,message.Message),
                                    MessageType = type.Value,
                                };

                OnEvent(eventArgs,false);
            }
        }
    }
}
