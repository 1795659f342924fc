using DorbeVex.SAgent;

namespace DorbeVex.Client.Library
{
    public static class CaliburnExt
    {
        /// <summary>
        /// Hands the message to the subscribers of the context's event aggregator, on this thread.
        /// </summary>
        public static void PublishOnCurrentThread(object message)
        {
            Context.I.LogManager.EventAggregator.Publish(message);
        }
    }
}
