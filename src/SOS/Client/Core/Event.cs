using System;
using SOS.Client.Core.EventBus;

namespace SOS.Client.Core
{
    /// <summary>
    /// An event without arguments (it sits here, apart from the generic events, because the
    /// Central Management contracts have an Event of their own).
    /// </summary>
    public class Event : EventBase
    {
        public void Subscribe(Action handler) { Add(handler); }

        public void Unsubscribe(Action handler) { Remove(handler); }

        public void Raise() { Invoke<Action>(h => h()); }
    }
}
