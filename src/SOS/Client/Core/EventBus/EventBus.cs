/*
 * Hands out one shared event object per event class and keeps each event's list of handlers.
 * EventBus.Event creates the object on the first request, gives it a log and returns the same
 * instance from then on, so subscribers and raisers meet through that instance. Each EventBase
 * keeps its handlers in an array that is replaced and never changed in place, so a raise runs over
 * the array it started with while other threads subscribe or unsubscribe. Raise calls the handlers
 * one after another on the caller's thread, and logs what each one throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOS.SharedContext.Logging;

namespace SOS.Client.Core.EventBus
{
    /// <summary>
    /// Keeps one event object per event class; subscribers of an event are called on the raising
    /// thread, in the order they subscribed.
    /// </summary>
    public interface IEventBus
    {
        TEvent Event<TEvent>() where TEvent : EventBase, new();

        /// <summary>
        /// Removes every handler of every event whose target is the subscriber.
        /// </summary>
        void Unsubscribe(object subscriber);
    }

    public class EventBus : IEventBus
    {
        /// <summary>
        /// Keyed by the exact event class, so Event&lt;Event&lt;string&gt;&gt;() and
        /// Event&lt;Event&lt;int&gt;&gt;() give two separate objects.
        /// </summary>
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly ILog log;

        public EventBus(ILog log = null)
        {
            this.log = log;
        }

        public TEvent Event<TEvent>() where TEvent : EventBase, new()
        {
            // The lock makes lookup and creation one step, so two threads asking for the same
            // class at once get one instance rather than two with split handler lists.
            lock (events)
            {
                EventBase found;
                if (!events.TryGetValue(typeof(TEvent), out found))
                {
                    found = new TEvent();
                    // The log is set once, when the event is created: the log passed to the
                    // constructor wins, otherwise one is taken from the log manager for the
                    // EventBus type.
                    found.Log = log ?? DorbeVex.SAgent.Context.I.LogManager.GetLog(typeof(EventBus));
                    events.Add(typeof(TEvent), found);
                }
                return (TEvent)found;
            }
        }

        public void Unsubscribe(object subscriber)
        {
            lock (events)
            {
                // Goes through every event created so far; an event that was never requested can
                // hold no handlers.
                foreach (var item in events.Values)
                    item.RemoveTarget(subscriber);
            }
        }
    }

    /// <summary>
    /// The handlers of one event. A handler that throws is logged and the others still run.
    /// </summary>
    public abstract class EventBase
    {
        private readonly object sync = new object();
        /// <summary>
        /// Starts empty rather than null, so a raise with no subscribers loops zero times.
        /// </summary>
        private Delegate[] handlers = new Delegate[0];

        internal ILog Log { get; set; }

        protected void Add(Delegate handler)
        {
            // Builds a new array instead of changing the old one; subscribing the same handler
            // twice stores it twice, and it then runs twice per raise.
            lock (sync)
                handlers = handlers.Concat(new[] { handler }).ToArray();
        }

        protected void Remove(Delegate handler)
        {
            // Delegate equality compares target and method, so a delegate made anew for the same
            // method also matches, and every copy of a handler that was subscribed twice is
            // removed at once.
            lock (sync)
                handlers = handlers.Where(h => !Equals(h, handler)).ToArray();
        }

        internal void RemoveTarget(object target)
        {
            lock (sync)
                handlers = handlers.Where(h => !ReferenceEquals(h.Target, target)).ToArray();
        }

        protected void Invoke<TDelegate>(Action<TDelegate> call) where TDelegate : class
        {
            // foreach reads the field once, so handlers added or removed during a raise take
            // effect from the next raise.
            foreach (var handler in handlers)
            {
                try
                {
                    call(handler as TDelegate);
                }
                catch (Exception e)
                {
                    // With no log the exception is dropped; in either case the loop goes on to the
                    // next handler.
                    if (Log != null)
                        Log.Error(e, "Handler of {0} failed", GetType().Name);
                }
            }
        }
    }

    public class Event<T> : EventBase
    {
        public void Subscribe(Action<T> handler) { Add(handler); }

        public void Unsubscribe(Action<T> handler) { Remove(handler); }

        public void Raise(T arg) { Invoke<Action<T>>(h => h(arg)); }
    }

    public class Event<T1, T2> : EventBase
    {
        public void Subscribe(Action<T1, T2> handler) { Add(handler); }

        public void Unsubscribe(Action<T1, T2> handler) { Remove(handler); }

        public void Raise(T1 arg1, T2 arg2) { Invoke<Action<T1, T2>>(h => h(arg1, arg2)); }
    }

    public class Event<T1, T2, T3> : EventBase
    {
        public void Subscribe(Action<T1, T2, T3> handler) { Add(handler); }

        public void Unsubscribe(Action<T1, T2, T3> handler) { Remove(handler); }

        public void Raise(T1 arg1, T2 arg2, T3 arg3) { Invoke<Action<T1, T2, T3>>(h => h(arg1, arg2, arg3)); }
    }

    public class Event<T1, T2, T3, T4> : EventBase
    {
        public void Subscribe(Action<T1, T2, T3, T4> handler) { Add(handler); }

        public void Unsubscribe(Action<T1, T2, T3, T4> handler) { Remove(handler); }

        public void Raise(T1 arg1, T2 arg2, T3 arg3, T4 arg4) { Invoke<Action<T1, T2, T3, T4>>(h => h(arg1, arg2, arg3, arg4)); }
    }
}
