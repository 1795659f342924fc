// Stand-in for Caliburn.Micro's event aggregator (the old synchronous IHandle API that the agent
// uses; the registry's Caliburn.Micro.Core 2.0.2 has it, but its namespace also declares an ILog,
// which makes the agent's own ILog ambiguous in OnlineBackupSession). Subscribers are held weakly
// and handled on the publishing thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    public interface IHandle
    {
    }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        void Unsubscribe(object subscriber);

        void Publish(object message);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<WeakReference> handlers = new List<WeakReference>();

        public void Subscribe(object subscriber)
        {
            lock (handlers)
            {
                if (!handlers.Any(h => ReferenceEquals(h.Target, subscriber)))
                    handlers.Add(new WeakReference(subscriber));
            }
        }

        public void Unsubscribe(object subscriber)
        {
            lock (handlers)
            {
                handlers.RemoveAll(h => !h.IsAlive || ReferenceEquals(h.Target, subscriber));
            }
        }

        /// <summary>
        /// Calls Handle on every live subscriber that handles the message's type, on this thread.
        /// </summary>
        public void Publish(object message)
        {
            object[] targets;
            lock (handlers)
            {
                handlers.RemoveAll(h => !h.IsAlive);
                targets = handlers.Select(h => h.Target).Where(t => t != null).ToArray();
            }
            foreach (var target in targets)
            {
                foreach (var type in target.GetType().GetInterfaces())
                {
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IHandle<>)
                        && type.GetGenericArguments()[0].IsInstanceOfType(message))
                        type.GetMethod("Handle").Invoke(target, new[] { message });
                }
            }
        }
    }
}
