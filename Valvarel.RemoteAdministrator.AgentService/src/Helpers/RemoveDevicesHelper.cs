/*
 * Removes devices one at a time on a single background loop fed through a shared static queue. The
 * first call to Enqueue creates the queue and schedules DeleteDeviceOneByOneAsync. Each later
 * non-empty id is queued and the ManualResetEvent is set, which wakes the loop. The loop then
 * drains the queue, awaiting DevicesHelper.RemoveDevice for each id in turn.
 */
using Valvarel.RemoteAdministrator.AgentService.Workflow;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public class RemoveDevicesHelper
    {
        private static ConcurrentQueue<Guid> _queueOfDevicesIds;
        private static ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        public static async Task DeleteDeviceOneByOneAsync()
        {
            while (true)
            {
                // WaitOne blocks the scheduled task's thread until Enqueue signals.
                _manualResetEvent.WaitOne();
                // Reset before draining, so a Set from an Enqueue during the drain is kept for the
                // next pass.
                _manualResetEvent.Reset();

                // The loop is only scheduled after the queue is created, so this exits only if it
                // runs without one.
                if (_queueOfDevicesIds is null)
                {
                    return;
                }
                
                // Draining continues until the queue is empty, so ids added mid-drain are handled
                // in the same pass.
                while (_queueOfDevicesIds.Count > 0)
                {
                    Guid deviceId;
                    
                    if (_queueOfDevicesIds.TryDequeue(out deviceId))
                    {
                        await DevicesHelper.RemoveDevice(deviceId);
                    }
                }
            }
        }

        public static void Enqueue(Guid deviceId)
        {
            if (_queueOfDevicesIds is null)
            {
                _queueOfDevicesIds = new ConcurrentQueue<Guid>();
                
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(0), async () =>
                {
                    await DeleteDeviceOneByOneAsync();
                }, true);
            }

            // Guid.Empty still triggers the first-call setup but is never queued, and it does not
            // wake the loop.
            if (deviceId != Guid.Empty)
            {
                _queueOfDevicesIds.Enqueue(deviceId);
                _manualResetEvent.Set();
            }
        }
    }
}
