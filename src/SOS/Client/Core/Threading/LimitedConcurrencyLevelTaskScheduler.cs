/*
 * Queues tasks in a list and starts a thread-pool worker only while fewer than maxDegree workers
 * are running. Each worker takes tasks from the front of the list until it is empty, then ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOS.Client.Core.Threading
{
    /// <summary>
    /// Runs tasks on the thread pool, at most that many at once.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> tasks = new LinkedList<Task>();
        private readonly int maxDegree;
        private int running;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegree)
        {
            // A degree of zero or below becomes 1.
            this.maxDegree = maxDegree < 1 ? 1 : maxDegree;
        }

        public override int MaximumConcurrencyLevel
        {
            get { return maxDegree; }
        }

        protected override void QueueTask(Task task)
        {
            lock (tasks)
            {
                tasks.AddLast(task);
                // running counts workers, not tasks; at the limit the task waits for a running
                // worker to reach it. Example: with a degree of 2 and three tasks queued, two
                // workers start, and the third task runs when either of them finishes its first.
                if (running >= maxDegree)
                    return;
                running++;
            }
            ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueued(), null);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // A task already in the list is left to a worker; only a task that was never queued
            // may run on the calling thread.
            return !taskWasPreviouslyQueued && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks)
                return tasks.ToArray();
        }

        private void RunQueued()
        {
            while (true)
            {
                Task next;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        // The decrement happens under the same lock as the empty check, so a task
                        // queued at that moment is either taken by this worker or starts a new
                        // one.
                        running--;
                        return;
                    }
                    next = tasks.First.Value;
                    tasks.RemoveFirst();
                }
                TryExecuteTask(next);
            }
        }
    }
}
