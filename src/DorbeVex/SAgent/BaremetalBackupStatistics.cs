/*
 * Backup statistics that take their percentage from Paragon progress events rather than from the
 * base statistics. The constructor subscribes to those events on the bus, stores each reported
 * percent, announces a state change, and leaves percent mode once an event reports completion.
 */
using System;
using SOS.Client.Core.EventBus;
using SOS.SharedEverywhere.Localization;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Core.Paragon;
using DorbeVex.Client.Library.Events;

namespace DorbeVex.SAgent
{
    public class BaremetalBackupStatistics : OnlineBackupStatistics, IBaremetalBackupStatistics
    {
        private int _paragonPercent;

		public BaremetalBackupStatistics(IEventBus eventBus, bool isCancelled = false) :
			base(eventBus, isCancelled)
		{
		    IsProgressPercent = true;
            eventBus.Event<ParagonBackupProgressEvent>().Subscribe(e =>
            {
                // Stored before the state-changed event is raised, so listeners that read
                // ProgressPercent see the new value.
                _paragonPercent = e.Progress;
                Bus.Event<BackupStateChangedEvent>().Raise();
                // Percent mode stays on while progress events keep arriving and is switched off by
                // the event flagged as completed.
                IsProgressPercent = !e.IsCompleted;
            });
		}

        public override int ProgressPercent
        {
            get { return _paragonPercent; }
        }
    }
}
