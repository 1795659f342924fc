// Stand-in for the Windows Task Scheduler as the Microsoft.Win32.TaskScheduler library reaches it
// (the members called only). Registered tasks are kept in ScheduledTasks.xml in the program's data
// folder (its "DataFolder" app setting, else "Data" beside it), so a restarted program sees them;
// the next run time is worked out from the triggers. Running a task records the run and starts
// nothing.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Every TaskFolder reads and writes the one store file under one lock, so tasks registered
    /// through any TaskService show up in all of them, and there are no subfolders.
    /// </summary>
    public enum TaskCreation
    {
        CreateOrUpdate = 6
    }

    public enum TaskLogonType
    {
        None,
        Password,
        S4U,
        InteractiveToken,
        Group,
        ServiceAccount
    }

    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }

    public sealed class TaskService : IDisposable
    {
        public TaskService()
        {
            RootFolder = new TaskFolder();
        }

        public TaskFolder RootFolder { get; private set; }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// The registered task of that name, or null.
        /// </summary>
        public Task GetTask(string taskPath)
        {
            // Only the root folder's task names are matched, ignoring case, so a path naming
            // folders finds nothing here, unlike the library.
            return RootFolder.Tasks.FirstOrDefault(t => string.Equals(t.Name, taskPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The body is empty here, while the library's Dispose releases its connection to the
        /// scheduler.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class TaskFolder
    {
        private static readonly object Sync = new object();
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(List<Task>),
            new[] { typeof(TimeTrigger), typeof(DailyTrigger), typeof(WeeklyTrigger), typeof(ExecAction) });

        public IEnumerable<Task> Tasks
        {
            get
            {
                lock (Sync)
                    return Load();
            }
        }

        /// <summary>
        /// createType and password are ignored here: any task of that name is replaced and no
        /// credentials are checked, unlike the library.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            definition.Principal.UserId = userId;
            definition.Principal.LogonType = logonType;
            var task = new Task { Name = path, Definition = definition };
            lock (Sync)
            {
                var tasks = Load();
                tasks.RemoveAll(t => string.Equals(t.Name, path, StringComparison.OrdinalIgnoreCase));
                tasks.Add(task);
                Save(tasks);
            }
            return task;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            lock (Sync)
            {
                var tasks = Load();
                if (tasks.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) == 0 && exceptionOnNotExists)
                    throw new FileNotFoundException("No task " + name + ".");
                Save(tasks);
            }
        }

        internal static void Update(Task task)
        {
            lock (Sync)
            {
                var tasks = Load();
                tasks.RemoveAll(t => string.Equals(t.Name, task.Name, StringComparison.OrdinalIgnoreCase));
                tasks.Add(task);
                Save(tasks);
            }
        }

        private static string StoreFile
        {
            get
            {
                var folder = ConfigurationManager.AppSettings["DataFolder"] ?? "Data";
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, "ScheduledTasks.xml"));
            }
        }

        private static List<Task> Load()
        {
            if (!File.Exists(StoreFile))
                return new List<Task>();
            using (var stream = File.OpenRead(StoreFile))
                return (List<Task>)Serializer.ReadObject(stream);
        }

        private static void Save(List<Task> tasks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            using (var stream = File.Create(StoreFile))
                Serializer.WriteObject(stream, tasks);
        }
    }

    public sealed class Task
    {
        public string Name { get; set; }

        public TaskDefinition Definition { get; set; }

        public DateTime LastRunTime { get; set; }

        /// <summary>
        /// The earliest time a trigger fires from now; DateTime.MinValue when none will.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                var now = DateTime.Now;
                // RandomDelay is never added here, unlike the scheduler, which delays each run by
                // a random time up to it.
                var times = Definition.Triggers.Select(t => t.Next(now)).Where(t => t != DateTime.MinValue).ToList();
                return times.Count == 0 ? DateTime.MinValue : times.Min();
            }
        }

        public void Run()
        {
            LastRunTime = DateTime.Now;
            TaskFolder.Update(this);
        }
    }

    public sealed class TaskDefinition
    {
        public TaskDefinition()
        {
            Triggers = new List<Trigger>();
            Actions = new List<Action>();
            Principal = new TaskPrincipal();
        }

        public List<Trigger> Triggers { get; set; }

        public List<Action> Actions { get; set; }

        public TaskPrincipal Principal { get; set; }
    }

    public sealed class TaskPrincipal
    {
        public string UserId { get; set; }

        public TaskLogonType LogonType { get; set; }

        public TaskRunLevel RunLevel { get; set; }
    }

    public abstract class Action
    {
    }

    public sealed class ExecAction : Action
    {
        public ExecAction()
        {
        }

        public ExecAction(string path, string arguments = null)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }

        public TimeSpan RandomDelay { get; set; }

        internal abstract DateTime Next(DateTime now);
    }

    public sealed class TimeTrigger : Trigger
    {
        internal override DateTime Next(DateTime now)
        {
            return StartBoundary >= now ? StartBoundary : DateTime.MinValue;
        }
    }

    public sealed class DailyTrigger : Trigger
    {
        public DailyTrigger()
        {
            DaysInterval = 1;
        }

        public short DaysInterval { get; set; }

        internal override DateTime Next(DateTime now)
        {
            if (StartBoundary >= now)
                return StartBoundary;
            var periods = Math.Ceiling((now - StartBoundary).TotalDays / DaysInterval);
            return StartBoundary.AddDays(periods * DaysInterval);
        }
    }

    public sealed class WeeklyTrigger : Trigger
    {
        public DaysOfTheWeek DaysOfWeek { get; set; }

        internal override DateTime Next(DateTime now)
        {
            var from = StartBoundary > now ? StartBoundary : now;
            for (var day = 0; day <= 7; day++)
            {
                var time = from.Date.AddDays(day) + StartBoundary.TimeOfDay;
                if (time >= from && DaysOfWeek.HasFlag((DaysOfTheWeek)(1 << (int)time.DayOfWeek)))
                    return time;
            }
            return DateTime.MinValue;
        }
    }
}
