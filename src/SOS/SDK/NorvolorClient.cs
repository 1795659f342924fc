/*
 * Connects to the SDK service over a duplex WCF channel and turns the service's callbacks into
 * .NET events. The factory's instance context is the client itself, so each callback the service
 * sends lands on one of the explicit INorvolorSdkCallback methods, which raises the matching
 * event. Channel is null until Connect runs, either from the constructor when connect is true or
 * called later, and Disconnect sets it back to null. With ConcurrencyMode.Multiple and no
 * synchronization context, callbacks can arrive on several threads at once, so event handlers must
 * tolerate concurrent calls.
 */
using System;
using System.ServiceModel;
using DorbeVex.SAgent.Contracts;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SDK.Contracts.DataContracts.Jobs;

namespace SOS.SDK
{
    public interface INorvolorClient
    {
        INorvolorSdk Channel { get; }

        void Disconnect();
    }

    /// <summary>
    /// A duplex client of the SDK service; the callbacks it receives are raised as events.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class NorvolorClient : INorvolorClient, INorvolorSdkCallback
    {
        private readonly DuplexChannelFactory<INorvolorSdk> factory;

        public NorvolorClient(string address, bool connect)
        {
            // The factory lives as long as the client, so Connect can build a fresh channel after
            // a Disconnect.
            factory = new DuplexChannelFactory<INorvolorSdk>(new InstanceContext(this), AgentBinding.CreateBinding(), new EndpointAddress(address));
            if (connect)
                Connect();
        }

        public event Action<JobSessionContract> Started;

        public event Action<JobSessionContract> Progress;

        public event Action<JobEventsContract> Events;

        public event Action<JobSessionContract> Completed;

        public event Action<ServerAuthTokenExpiredContract> TokenExpired;

        public INorvolorSdk Channel { get; private set; }

        public void Connect()
        {
            // Each call replaces Channel with a new channel. Open blocks until the session is set
            // up, or throws when the service cannot be reached.
            Channel = factory.CreateChannel();
            ((ICommunicationObject)Channel).Open();
        }

        /// <summary>
        /// Ends the session at once (a net.tcp session closed politely under Mono waits for the
        /// close timeout).
        /// </summary>
        public void Disconnect()
        {
            // Channel is cleared before the abort, so other code sees null and not a dead channel.
            // A second Disconnect finds null and does nothing.
            var channel = Channel as ICommunicationObject;
            Channel = null;
            if (channel != null)
                channel.Abort();
        }

        void INorvolorSdkCallback.JobStarted(JobSessionContract session)
        {
            // With no subscriber the notification is dropped. The other callbacks follow the same
            // pattern.
            Started?.Invoke(session);
        }

        void INorvolorSdkCallback.JobProgress(JobSessionContract session)
        {
            Progress?.Invoke(session);
        }

        void INorvolorSdkCallback.JobEvents(JobEventsContract events)
        {
            Events?.Invoke(events);
        }

        void INorvolorSdkCallback.JobCompleted(JobSessionContract session)
        {
            Completed?.Invoke(session);
        }

        void INorvolorSdkCallback.ServerAuthTokenExpired(ServerAuthTokenExpiredContract contract)
        {
            TokenExpired?.Invoke(contract);
        }
    }
}
