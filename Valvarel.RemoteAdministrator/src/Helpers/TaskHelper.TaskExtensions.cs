using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Small extension methods that await a task without resuming on the captured context and route
    /// its outcome somewhere other than the caller.
    /// </summary>
    public static partial class TaskHelper
    {
        /// <summary>
        /// Awaits the task and hands any exception to the handler instead of rethrowing, so the
        /// returned task always completes successfully unless the handler itself throws.
        /// </summary>
        public static async Task ConfigureAwaitWithHandler(this Task task, Action<Exception> exceptionHandler)
        {
            try
            {
                await task.ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                exceptionHandler(ex);
            }
        }

        /// <summary>
        /// Puts the task result into a concurrent queue upon successful completion.
        /// </summary>
        /// <typeparam name="T">The type of the task result.</typeparam>
        /// <param name="task">The task whose result is to be queued.</param>
        /// <param name="queue">The concurrent queue to store the task result.</param>
        /// <returns>An awaitable task that completes after the task result has been queued.</returns>
        public static async Task PutIntoQueue<T>(this Task<T> task, ConcurrentQueue<T> queue)
        {
            T result = await task.ConfigureAwait(continueOnCapturedContext: false);
            // Only reached when the task succeeded; a faulted or cancelled task propagates its
            // exception and nothing is queued.
            queue.Enqueue(result);
        }

        /// <summary>
        /// Puts the task result into the next available slot in an array upon successful completion.
        /// </summary>
        /// <typeparam name="T">The type of the task result.</typeparam>
        /// <param name="task">The task whose result is to be added to the array.</param>
        /// <param name="array">The array to store the task result.</param>
        /// <returns>An awaitable task that completes after the task result has been added to the array.</returns>
        /// <remarks>
        /// The method finds the next available index in the array by checking for elements that are not in the signaled state.
        /// </remarks>
        public static async Task PutIntoArray<T>(this Task<T> task, T[] array) where T : EventWaitHandle
        {
            T value = await task.ConfigureAwait(continueOnCapturedContext: false);
            // WaitOne(0) tests the handle without blocking, so the first handle still unsignaled
            // is the slot that gets replaced.
            lock (array)
            {
                int num = Array.FindIndex(array, (T @event) => !@event.WaitOne(0));
                // If every handle is already signaled, FindIndex returns -1 and this assignment throws
                // IndexOutOfRangeException.
                array[num] = value;
            }
        }
    }
}
