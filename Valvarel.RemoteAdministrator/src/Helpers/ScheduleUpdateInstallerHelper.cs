/*
 * Runs scheduled installer jobs one at a time in a single background loop. Enqueue adds a job
 * unless one with the same installer id is already waiting, then signals the event; the first call
 * also starts the loop. The loop takes a job only when no other is in progress and records its id
 * as current. It then either builds a deployment or downloads the installer. A job stays in
 * progress until Done clears it: the download and failure paths call Done here, and the deployment
 * path leaves the flag set until Done is called.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using ExceptionLanguage = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class ScheduleUpdateInstallerHelper
    {
        /// <summary>
        /// Set by Enqueue when a job is added and reset once the queue is drained; the loop blocks
        /// on it between batches.
        /// </summary>
        private static ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// True from dequeue until Done; while it is set, the inner loop keeps checking without
        /// dequeuing anything.
        /// </summary>
        private static volatile bool _isInProgress = false;
        private static int _isWorkerStarted;
        /// <summary>
        /// Id of the running job, so Done(id) can ignore a call for a job that is no longer
        /// current.
        /// </summary>
        private static Guid? _isIdInProgress;
        private static ConcurrentQueue<ScheduleUpdateInstaller> _queueOfScheduleUpdateInstallers;
        public static async Task RemoveScheduleUpdateInstallersByQueue()
        {
            while (true)
            {
                _manualResetEvent.WaitOne();
                if (_queueOfScheduleUpdateInstallers == null)
                {
                    return;
                }
                while (_queueOfScheduleUpdateInstallers.Count > 0)
                {
                    if (!_isInProgress)
                    {
                        _isInProgress = true;
                        if (_queueOfScheduleUpdateInstallers.TryDequeue(out ScheduleUpdateInstaller scheduleUpdateInstaller))
                        {
                            _isIdInProgress = scheduleUpdateInstaller.InstallerDto.Id;
                            try
                            {
                                // A deployment is built only when both a deployment and a known
                                // checker status are present; otherwise only the installer is
                                // downloaded.
                                if (scheduleUpdateInstaller.Deployment != null && scheduleUpdateInstaller.DeploymentCheckerStatus != DeploymentCheckerStatus.Undefined)
                                {
                                    await InstallerHelper.CreateNewDeployment(scheduleUpdateInstaller);
                                }
                                else
                                {
                                    var installer = new LansaRaInstaller();
                                    await installer.DownloadInstallerAndCreateDeployment(scheduleUpdateInstaller.InstallerDto.Id, Guid.Empty,
                                        scheduleUpdateInstaller.Culture);
                                    // A download alone builds no package, so nothing else ends
                                    // this job.
                                    Done();
                                }
                            }
                            catch (Exception e)
                            {
                                // A failed job ends here, so the next one can start.
                                ExceptionHandler.GetExceptionMessage(e, ExceptionLanguage.Turkish);
                                Done();
                            }
                        }
                    }
                }
                // The queue is empty here, but the last job dequeued may still be in progress.
                _manualResetEvent.Reset();
            }
        }

        public static void Done(Guid? isIdInProgress = null)
        {
            // A null id ends whatever job is current; a given id ends it only on a match, so
            // Done(A) while B runs does nothing.
            if (isIdInProgress != null && isIdInProgress != _isIdInProgress)
            {
                return;
            }
            _isInProgress = false;
            _isIdInProgress = null;
        }

        public static async void Enqueue(ScheduleUpdateInstaller scheduleUpdateInstaller)
        {
            if (_queueOfScheduleUpdateInstallers == null)
            {
                _queueOfScheduleUpdateInstallers = new ConcurrentQueue<ScheduleUpdateInstaller>();
            }
            // Duplicates are checked only against waiting jobs, so a job whose id is running right
            // now can still be queued.
            if (!_queueOfScheduleUpdateInstallers.Any(x => x.InstallerDto.Id == scheduleUpdateInstaller.InstallerDto.Id))
            {
                _queueOfScheduleUpdateInstallers.Enqueue(scheduleUpdateInstaller);
                _manualResetEvent.Set();
            }
            // Only the first call starts the loop; it then waits for later calls' signals. Enqueue
            // is async void, so the caller never observes the loop.
            if (Interlocked.Exchange(ref _isWorkerStarted, 1) == 0)
            {
                await RemoveScheduleUpdateInstallersByQueue();
            }
        }
    }
}
