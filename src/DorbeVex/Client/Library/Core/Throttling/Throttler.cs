using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DorbeVex.Client.Library.Events;
using SOS.Client.Core;
using SOS.Client.Core.EventBus;

namespace DorbeVex.Client.Library.Core.Throttling
{
    /// <summary>
    /// Measures the upload speed from the confirmed bytes of the last five seconds and announces it
    /// every second while bytes flow.
    /// </summary>
    public class InstantSpeedCalculator : IInstantSpeedCalculator
    {
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);
        private readonly IEventBus bus;
        private readonly Queue<KeyValuePair<DateTime, long>> uploads = new Queue<KeyValuePair<DateTime, long>>();
        private readonly Timer timer;
        private long lastSpeed = -1;

        public InstantSpeedCalculator(IEventBus bus)
        {
            this.bus = bus;
            bus.Event<BytesUploaded>().Subscribe(OnBytesUploaded);
            timer = new Timer(_ => Announce(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public long Speed
        {
            get
            {
                lock (uploads)
                {
                    Drop(DateTime.UtcNow);
                    return (long)(uploads.Sum(u => u.Value) / Window.TotalSeconds);
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            bus.Event<BytesUploaded>().Unsubscribe(OnBytesUploaded);
        }

        private void OnBytesUploaded(long bytes)
        {
            lock (uploads)
                uploads.Enqueue(new KeyValuePair<DateTime, long>(DateTime.UtcNow, bytes));
        }

        private void Announce()
        {
            var speed = Speed;
            if (speed == lastSpeed)
                return;
            lastSpeed = speed;
            bus.Event<InstantSpeedChanged>().Raise(speed);
        }

        private void Drop(DateTime now)
        {
            while (uploads.Count > 0 && now - uploads.Peek().Key > Window)
                uploads.Dequeue();
        }
    }

    /// <summary>
    /// Keeps uploads to the user's speed limit when the settings turn it on: before bytes go out
    /// it waits as long as they would take at the limit, less the time since the last send.
    /// </summary>
    public class Throttler : IThrottler, IDisposable
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object sync = new object();
        private IUserSettings settings;
        private TimeSpan sendAllowedAt;

        /// <summary>
        /// The limit is kept by the throttler's own count of what it let through; the run's speed
        /// calculator reports the resulting speed.
        /// </summary>
        public Throttler(InstantSpeedCalculator calculator, IUserSettings settings)
        {
            this.settings = settings;
        }

        public bool IsSwitchedOn()
        {
            return settings.SpeedThrottlingEnabled && settings.SpeedThrottlingKbPerSecond > 0;
        }

        public void Throttle(int bytes)
        {
            if (!IsSwitchedOn())
                return;
            TimeSpan wait;
            lock (sync)
            {
                var now = clock.Elapsed;
                var start = sendAllowedAt > now ? sendAllowedAt : now;
                sendAllowedAt = start + TimeSpan.FromSeconds(bytes / (settings.SpeedThrottlingKbPerSecond * 1024.0));
                wait = start - now;
            }
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
        }

        public void ReloadUserSettings(IUserSettings userSettings)
        {
            settings = userSettings;
        }

        public void Dispose()
        {
        }
    }
}
