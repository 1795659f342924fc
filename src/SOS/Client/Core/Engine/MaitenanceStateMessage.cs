namespace SOS.Client.Core.Engine
{
    /// <summary>
    /// The provider's server went into maintenance or came out of it.
    /// </summary>
    public class MaitenanceStateMessage
    {
        public enum States
        {
            Started,
            Completed
        }

        public States State { get; set; }
    }
}
