// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Starts a task without awaiting it (fire and forget) and keeps it. A fault is observed
    /// and written to the trace output, so it is not lost silently.
    /// </summary>
    public sealed class NotifyTaskCompletion
    {
        private NotifyTaskCompletion(Task task)
        {
            this.Task = task;
        }

        /// <summary>
        /// The started task.
        /// </summary>
        public Task Task { get; }

        /// <summary>
        /// Starts the task and returns at once.
        /// </summary>
        public static NotifyTaskCompletion Create(Func<Task> start)
        {
            Task task = start();
            task.ContinueWith(
                t => Trace.TraceError("Background task failed: {0}", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return new NotifyTaskCompletion(task);
        }
    }
}
