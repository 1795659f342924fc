/*
 * Keeps one connection to the Windows Task Scheduler for the object's life and closes it in
 * Dispose. It works only on tasks in the scheduler's root folder, addressed by name. SaveTask
 * builds a new definition from a time, an identity and a command line and registers it under a
 * name. OpenTask, TaskNames and DeleteTask read or remove tasks by that same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVex.Client.Library.Core.TaskSheduler;
using Microsoft.Win32.TaskScheduler;

namespace SOS.Integration.Scheduler2
{
    /// <summary>
    /// The tasks of the Windows Task Scheduler, by name.
    /// </summary>
    public sealed class Scheduler : IDisposable
    {
        private readonly Microsoft.Win32.TaskScheduler.TaskService service = new Microsoft.Win32.TaskScheduler.TaskService();

        /// <summary>
        /// The task of that name, or null.
        /// </summary>
        public Task OpenTask(string name)
        {
            return service.GetTask(name);
        }

        public IEnumerable<string> TaskNames()
        {
            // Only the root folder's own tasks are listed; tasks in its subfolders are not.
            return service.RootFolder.Tasks.Select(t => t.Name);
        }

        /// <summary>
        /// Creates or replaces the task that starts the program at the times given, as the
        /// identity.
        /// </summary>
        public void SaveTask(string name, TaskTime time, ScheduledTaskIdentity identity, string program, string arguments, bool highestPrivileges)
        {
            var definition = service.NewTask();
            definition.Triggers.Add(NewTrigger(time));
            definition.Actions.Add(new ExecAction(program, arguments));
            // Highest runs the program elevated; LUA runs it with the account's limited rights.
            definition.Principal.RunLevel = highestPrivileges ? TaskRunLevel.Highest : TaskRunLevel.LUA;
            // CreateOrUpdate replaces any task already registered under the name, so saving twice
            // with one name leaves a single task.
            service.RootFolder.RegisterTaskDefinition(name, definition, TaskCreation.CreateOrUpdate, identity.UserId, identity.Password, identity.LogonType);
        }

        public void DeleteTask(string name)
        {
            // The false argument tells the library not to throw when no task has that name.
            service.RootFolder.DeleteTask(name, false);
        }

        public void Dispose()
        {
            service.Dispose();
        }

        private static Trigger NewTrigger(TaskTime time)
        {
            Trigger trigger;
            switch (time.Frequency)
            {
                case TaskFrequency.Daily:
                    trigger = new DailyTrigger();
                    break;
                case TaskFrequency.Weekly:
                    // Each DayOfWeek value n sets bit 1 << n, which matches the library's flags
                    // (Sunday 1, Monday 2 and so on). For example, Monday and Wednesday give 2 | 8
                    // = 10. A null list is treated as empty and leaves the mask at 0.
                    trigger = new WeeklyTrigger
                    {
                        DaysOfWeek = (time.DaysOfWeek ?? new DayOfWeek[0]).Aggregate((DaysOfTheWeek)0, (days, day) => days | (DaysOfTheWeek)(1 << (int)day))
                    };
                    break;
                default:
                    // Any frequency other than Daily or Weekly gets a one-time trigger at the
                    // start time.
                    trigger = new TimeTrigger();
                    break;
            }
            trigger.StartBoundary = time.StartTime;
            trigger.RandomDelay = time.RandomDelay;
            return trigger;
        }
    }
}
