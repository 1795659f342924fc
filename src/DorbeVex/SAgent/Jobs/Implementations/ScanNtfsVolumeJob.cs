/*
 * Lists the files of an NTFS volume for a caller, as a job that runs under the caller's
 * impersonated Windows identity. A scanner first fills a VolumeScanSession from the request. The
 * session's volume is then walked, and for each folder under one of the session's inclusion
 * prefixes, the names of its direct file children are gathered into NtfsFolderContract entries.
 * Results reach the client through Session.Folders, which is pushed in batches by OnProgress
 * during the walk and set once more at the end, after which the base Job reports completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using SOS.Client.Core.Domain;
using SOS.Client.Core.EventBus;
using SOS.Common.DataContracts;
using SOS.Operations;
using SOS.SDK.Contracts.DataContracts.Enums;
using SOS.SDK.Contracts.DataContracts.Jobs;
using SOS.SDK.Contracts.DataContracts.Jobs.ScanNtfs;
using SOS.SDK.Contracts.DataContracts.Requests;
using DorbeVex.Client.Library.Common;
using DorbeVex.Client.Library.Core.Impersonation;
using DorbeVex.Client.Library.Core.SmartScanner.ScanMethods;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.SAgent.SDK;
using DorbeVex.SAgent.SDK.WcfExportWriters;

namespace DorbeVex.SAgent.Jobs.Implementations
{
    public class ScanNtfsVolumeJob :
        Job<ScanNtfsVolumeJobSessionContract, ScanNtfsVolumeJobRequest, JobEventsContract>
    {
        public ScanNtfsVolumeJob(ScanNtfsVolumeJobRequest jobRequest, Account account, CallbackManager callbackManager, IEventBus eventBus)
            : base(jobRequest, account, callbackManager, eventBus)
        {
        }

        protected override void ExecuteInternal()
        {
            using (var operation = this.Operation($"Scanning ntfs volume '{Request.VolumeName}'"))
            using (WindowsUserContext.GetMultipleImpersonationContext(Request.WindowsUser, Request.CallingProcessName))
            {
                // Folders gathered since the last progress batch; it is cleared after each batch,
                // so each batch carries only new entries.
                var list = new List<NtfsFolderContract>();
                // Counts files across all folders since the last batch, not per folder.
                int fileIndex = 0;
                var volumeSession = new VolumeScanSession(Request, CancelationToken);

                operation.Operation("Scanning ntfs volume", () =>
                {
                    using (var innerScanner = new NtfsScanner())
                        innerScanner.Scan(volumeSession);
                });

                // A cancel throws here, before the walk starts; the base Execute catches it and
                // OnComplete marks the job Canceled.
                CancelationToken.ThrowIfCancellationRequested();

                operation.Operation("Apply inclusions and exclusions", () =>
                {
                    volumeSession.Volume.Enumerate(dataUnit =>
                    {
                        CancelationToken.ThrowIfCancellationRequested();
                        // A path ending in the directory separator loses it, so prefix matching
                        // and FolderPath use one form.
                        var rootPath = dataUnit.Path().TrimEnd(Path.DirectorySeparatorChar);
                        var folderContract = new NtfsFolderContract {FolderPath = rootPath};
                        // The inclusion match is a case-insensitive string prefix test, so an
                        // inclusion of 'C:\Dat' also matches 'C:\Data2'; folders that match no
                        // inclusion add nothing.
                        if (volumeSession.Inclusions.Any(s => rootPath.StartsWith(s, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            var files = new List<string>();
                            foreach (var fileUnit in dataUnit.Children(false).OfType<TerminalDataUnit>())
                            {
                                // A folder enters the list only when its first file is seen, so
                                // folders with no files are never sent. After a batch flush, files
                                // is empty again, so the same folder object is added once more to
                                // the new list.
                                if (!EmptyChecks.HasItems(files))
                                {
                                    list.Add(folderContract);
                                }
                                files.Add(fileUnit.Name);

                                // Post-increment means the check sees the old value, so the flush
                                // happens on the 10001st file (index 10000), and counting then
                                // restarts from zero.
                                if (fileIndex++ >= 10000)
                                {
                                    folderContract.FileNames = files.ToArray();
                                    files.Clear();
                                    fileIndex = 0;

                                    Session.Folders = list.ToArray();
                                    OnProgress();
                                    list.Clear();
                                }
                            }
                            // Sets the names gathered since the last flush, replacing what a flush
                            // wrote to this same object.
                            folderContract.FileNames = files.ToArray();
                        }
                        return true;
                    });

                    CancelationToken.ThrowIfCancellationRequested();
                    // Whatever is left after the last batch becomes the final Folders value, which
                    // OnComplete reports.
                    Session.Folders = list.ToArray();
                });
            }
        }

        public override bool IsSameRequest(RunJobRequest otherRequest, Account otherAccount)
        {
            // Because this returns false, JobRunner.QueueJob never merges this request into a
            // queued one.
            return false; //NTFS volume scan request's are never same. It is an user demand and it should be done in spite of the existing parallel one
        }
    }
}
