using System;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Models;
using System.Collections.Concurrent;
using System.Threading;
using Valvarel.RemoteAdministrator.Workflow;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class RemoveDevicesHelper
    {
        private static ConcurrentQueue<Guid> _queueOfDevicesIds; 

        private static readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Runs until the queue is null: it waits for a signal, drains every queued id one at a
        /// time, then resets the signal and waits again.
        /// </summary>
        public static async Task DeleteDeviceOneByOneAsync()
        {
            while (true)
            {
                _manualResetEvent.WaitOne();
                if (_queueOfDevicesIds is null)
                {
                    return;
                }

                while (_queueOfDevicesIds.Count > 0)
                {
                    if (_queueOfDevicesIds.TryDequeue(out var fetchDeviceId))
                    {
                        await DevicesHelper.RemoveDevice(fetchDeviceId);
                    }
                }

                // An id enqueued after the drain loop ends but before this Reset is left queued
                // until the next Enqueue signals again.
                _manualResetEvent.Reset();
            }
        }

        public static void Enqueue(Guid deviceId)
        {
            // The first Enqueue creates the queue and schedules the worker; the null check is not
            // synchronised, so concurrent first calls can each create a queue.
            if (_queueOfDevicesIds is null)
            {
                _queueOfDevicesIds = new ConcurrentQueue<Guid>();
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(default), async () =>
                {
                    await DeleteDeviceOneByOneAsync();
                }, scheduleOnce: false);
            }

            // Empty Guids are ignored and do not wake the worker.
            if (deviceId != Guid.Empty)
            {
                _queueOfDevicesIds.Enqueue(deviceId);
                _manualResetEvent.Set();
            }
        }
    }
}
