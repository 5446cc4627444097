using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Workflow
{
    /// <summary>
    /// Static class to manage workflow task schedulers.
    /// </summary>
    public static class WorkflowTaskScheduler
    {
        private static readonly List<WorkflowTaskExecutor> _taskExecutors = new();

        /// <summary>
        /// Schedules a task to be executed at specified intervals.
        /// </summary>
        /// <param name="interval">The interval at which to execute the task.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="scheduleOnce">Indicates whether to schedule the task to run just once (the default); false repeats it at the interval.</param>
        public static void Schedule(TimeSpan interval, Action action, bool scheduleOnce = true)
        {
            var executor = new WorkflowTaskExecutor(interval, action, scheduleOnce);
            if (!scheduleOnce)
            {
                _taskExecutors.Add(executor);
            }
        }
    }

}
