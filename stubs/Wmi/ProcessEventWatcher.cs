// Stand-in for WMI's process start and stop events (System.Management.ManagementEventWatcher with
// a __InstanceCreationEvent / __InstanceDeletionEvent query on Win32_Process), which Mono does not
// implement: its constructor throws and its finalizer then ends the process. The watcher looks for
// processes of the queried name at the query's WITHIN interval, as WMI does. This file is compiled
// into the agent itself, where its types take the place of Mono's types of the same names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly bool creation;
        private readonly string processName;
        private readonly TimeSpan interval;
        private HashSet<int> seen = new HashSet<int>();
        private Timer timer;

        public ManagementEventWatcher(string query)
        {
            creation = query.Contains("__InstanceCreationEvent");
            if (!creation && !query.Contains("__InstanceDeletionEvent"))
                throw new ArgumentException("Only process creation and deletion events are watched: " + query);
            var within = Regex.Match(query, @"WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            interval = TimeSpan.FromSeconds(within.Success ? int.Parse(within.Groups[1].Value) : 1);
            processName = Regex.Match(query, @"TargetInstance\.Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            seen = Running();
            timer = new Timer(Poll, null, interval, interval);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            var now = Running();
            var changed = creation ? now.Except(seen).Any() : seen.Except(now).Any();
            seen = now;
            var handler = EventArrived;
            if (changed && handler != null)
                handler(this, new EventArrivedEventArgs());
        }

        private HashSet<int> Running()
        {
            var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName.Substring(0, processName.Length - 4) : processName;
            var processes = Process.GetProcessesByName(name);
            var ids = new HashSet<int>(processes.Select(p => p.Id));
            foreach (var process in processes)
                process.Dispose();
            return ids;
        }
    }
}
