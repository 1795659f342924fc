#region Using Directives

using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

using SOS.Contracts.CentralManagement.DataContracts;
using SOS.Contracts.CentralManagement.Faults;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.WCF;
using DorbeVex.Common;

#endregion

namespace DorbeVex.SAgent {
	// This class encapsulates the communication with the cental management server
	public class CentralManagementCommunicator {
		/// <summary>
		/// Owns no counters; events read the live totals from this accumulator at send time.
		/// </summary>
		private readonly BackupResultsAccumulator accumulator;
		private readonly bool isScheduled;
		private readonly Object queueLock = new Object();

		private volatile bool enabled;
		private DateTime started = DateTime.MinValue;

		private readonly Queue<SOS.Contracts.CentralManagement.DataContracts.Event> queue;
		private Timer settingPingTimer;

		protected Settings settings;

		public CentralManagementCommunicator( BackupResultsAccumulator accumulator, bool isScheduled ) {
			Guard.AgainstNull( accumulator, "accumulator" );

			this.accumulator = accumulator;
			this.isScheduled = isScheduled;
			this.queue = new Queue<Event>();
		}

		// Starts the call back timer for testing whether SAgent should log itself to the back end
		public void Start() {
			// Holds the queue lock so no event is queued until settings and the worker thread are
			// set up.
			lock( queueLock ) {
				settings = GetSettings();
				// Without settings the communicator stays disabled and every SendEvent is a no-op.
				if( settings == null ) return;

				if( SysLog.Log.IsInfoEnabled ) SysLog.Info( "Processing sending log = {0} with Ping Interval = {1}", settings.DoSendEvents, settings.PingInterval );

				if( settings.DoSendEvents ) {
					// PingInterval is in seconds; for example 60 gives a ping every 60000 ms.
					settingPingTimer = new Timer( state => this.SendEvent( EventType.Ping ) , null, settings.PingInterval * 1000, settings.PingInterval * 1000 );

					Thread communicatorThread = new Thread( EventProcessing );
					communicatorThread.IsBackground = true;
					communicatorThread.Start();
				}

				// enabled is set even when DoSendEvents is false; SendEvent still returns early in
				// that case.
				enabled = true;
			}
		}

		private Settings GetSettings() {
			Settings settings = null;
			
			try {
				settings = GetSettingsFromService();
			} catch( FaultException<InvalidAuthenticationTokenFault> e ) {
				// On an authentication fault the account is refreshed once and the call retried; a
				// second failure is only logged and null returned.
				if( SysLog.Log.IsWarnEnabled ) SysLog.Warn( e, "Failed to send event with authentication error, going to update token and try again. Auth Code: {0}", e.Detail.AuthenticationCode );

				try {
					accumulator.Account.RefreshInformation();
					settings = GetSettingsFromService();
				} catch( Exception e2 ) {
					SysLog.Error( e2, "Failed to send event to Central Management after updating the authentication token" );
				}
			} catch( Exception e ) {
				SysLog.Error( e, "Failed to send event to Central Management" );
			}
			return settings;
		}

		protected virtual Settings GetSettingsFromService() {
			Settings settings;
			using( var service = WS.Init<SOS.Contracts.CentralManagement.ServiceContracts.ICentralManagementService>() ) {
				settings = service.Channel.GetSettings( Environment.MachineName, accumulator.Account.Login, accumulator.Account.AuthenticationToken );
			}
			return settings;
		}

		// Stops this communicator - no more event will get logged
		public void Stop() {
			// A null event is the stop marker; the worker thread ends when it dequeues it, after
			// sending all earlier events.
			if( !enabled ) return;

			// Stop the timer as well, in case it had not be terminated
			if( settingPingTimer != null )
				settingPingTimer.Dispose();

			EnqueueForSending( null );
		}

		// Sends an event to the SendServerLog service. This is done in a separate thread.
		public void SendEvent( EventType type ) {
			// settings and enabled are only set by Start, so events before Start are dropped.
			if( settings == null || !settings.DoSendEvents || !enabled ) return;

			Event ev = new Event {
				AccountName = accumulator.Account.Login,
				ClientDate = DateTime.SpecifyKind( DateTime.Now, DateTimeKind.Unspecified ),
				SystemName = Environment.MachineName,
				EventType = type,
				IsScheduled = isScheduled
			};

			// add the backup duration if possible
			if( started != DateTime.MinValue ) ev.BackupDuration = ( long )( ev.ClientDate - started ).TotalSeconds;

			switch( type ) {
				case EventType.Started:
					// started is set after the duration check, so the Started event itself carries
					// no duration.
					started = DateTime.Now;
					break;
				case EventType.Ping:
				case EventType.Finished:
				case EventType.Failed:
					ev.UploadedFilesCount = accumulator.UploadedFilesCount;
					ev.UploadedFilesSize = accumulator.UploadedFilesSize;
					ev.ErrorFilesCount = accumulator.ErrorFilesCount;
					ev.ErrorFilesSize = accumulator.ErrorFilesSize;
					ev.UnchangedFilesCount = accumulator.UnchangedFilesCount;
					ev.UnchangedFilesSize = accumulator.UnchangedFilesSize;
					ev.TotalFilesCount = accumulator.TotalFilesCount;
					ev.TotalFilesSize = accumulator.TotalFilesSize;
					break;
				default:
					// Only Started, Ping, Finished and Failed are supported; any other type
					// throws.
					throw new NotImplementedException( "String not implemented: SAgentCentralManagementCommunicator.SendCallback" );
			}
			EnqueueForSending( ev );
		}

		// Adds the event to a queue of event to be send. A pulse is sent to the processing as well
		private void EnqueueForSending( Event ev ) {
			lock( queueLock ) {
				queue.Enqueue( ev );
				// Pulse wakes the worker waiting in EventProcessing; it must be inside the lock.
				Monitor.Pulse( queueLock );
			}
		}

		// Method run in a separate thread. Send events to the service (in the queue).
		private void EventProcessing() {
			while( true ) {
				// Get the Next Event out of the queue and send it
				Event ev;

				// wait as long as there are no events to process
				lock( queueLock ) {
					// Wait runs in a loop so a wake with an empty queue waits again.
					while( queue.Count == 0 ) {
						Monitor.Wait( queueLock );
					}
					ev = queue.Dequeue();
				}

				if( ev == null ) {
					// Clearing enabled makes later SendEvent calls return at once.
					enabled = false;
					return;
				}

				try {
					SendEventToService( ev );
				} catch( FaultException<InvalidAuthenticationTokenFault> e ) {
					if( SysLog.Log.IsWarnEnabled ) SysLog.Warn( e, "Failed to send event with authentication error, going to update token and try again. Auth Code: {0}", e.Detail.AuthenticationCode );

					try {
						accumulator.Account.RefreshInformation();
						SendEventToService( ev );
					} catch( Exception e2 ) {
						SysLog.Error( e2, "Failed to send event to Central Management after updating the authentication token" );
					}
				} catch( Exception e ) {
					SysLog.Error( e, "Failed to send event to Central Management" );
				}
			}
		}

		protected virtual void SendEventToService( Event ev ) {
			// After the stop marker clears enabled, any remaining send does nothing.
			if( !enabled ) return;

			if( SysLog.Log.IsInfoEnabled ) SysLog.Info( "Logging event of type: {0}", ev.EventType );

			using( var service = WS.Init<SOS.Contracts.CentralManagement.ServiceContracts.ICentralManagementService>() ) {
				service.Channel.LogEvent( ev, accumulator.Account.AuthenticationToken );
			}
		}
	}
}
