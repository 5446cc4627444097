/*
 * Runs an action on a dedicated background thread, either repeatedly at a fixed interval or once
 * after a delay. The thread starts in the constructor. Both loops wait on the cancellation token's
 * wait handle, so Dispose can end a wait at once and then join the thread, blocking until a
 * running action returns. Exceptions from the action are logged and never end the repeating loop.
 */
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.IdentityModel.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Workflow
{
    public class WorkflowTaskExecutor : IDisposable
    {
        private readonly Thread _thread;
        private readonly Action _action;
        private readonly TimeSpan _interval;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private bool _disposed = false;
        private volatile bool _isRunning;

        public WorkflowTaskExecutor(TimeSpan interval, Action action, bool scheduleOnce)
        {
            _interval = interval;
            _action = action;
            _cancellationTokenSource = new CancellationTokenSource();
            // When scheduleOnce is true, RunOnce waits the interval and runs the action a single
            // time. Otherwise ThreadMain repeats the action.
            _thread = scheduleOnce ? new Thread(RunOnce) : new Thread(ThreadMain);
            // A background thread does not keep the process alive at shutdown.
            _thread.IsBackground = true;
            _thread.Start();
        }

        ~WorkflowTaskExecutor()
        {
            Dispose(disposing: true);
        }
        private void ThreadMain()
        {
            var token = _cancellationTokenSource.Token;
            _isRunning = true;

            while (_isRunning)
            {

                if (token.IsCancellationRequested)
                {
                    break;
                }
                // The interval is measured from the start of each run. With a 5-second interval, a
                // 2-second action is followed by a 3-second wait, while a 7-second action is
                // followed immediately by the next run.
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    _action();
                }
                catch (Exception ex)
                {

                    var message = ExceptionHandler.GetExceptionMessage(ex, Language.Turkish);
                    LogHelper.LogExceptionMessage(ex);
                }

                stopwatch.Stop();
                var elapsed = stopwatch.Elapsed;

                if (elapsed < _interval)
                {
                    var remaining = _interval - elapsed;
                    // The wait returns early when the token is cancelled, so disposal does not
                    // have to sit out the remaining time.
                    token.WaitHandle.WaitOne(remaining);
                }
            }
            _isRunning = false;
        }

        private void RunOnce()
        {
            var token = _cancellationTokenSource.Token;
            if (token.IsCancellationRequested)
            {
                return;
            }

            // WaitOne returns true when cancellation arrives during the delay, and the action is
            // then skipped.
            if (token.WaitHandle.WaitOne(_interval))
            {
                return;
            }

            try
            {
                _action();
            }
            catch (Exception ex)
            {
                var exceptionMessage = ExceptionHandler.GetExceptionMessage(ex, Language.Turkish);
                LogHelper.LogExceptionMessage(ex);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Cancel comes before Join so that a thread sleeping in WaitOne wakes and exits. Join
            // then waits for any action that is already running.
            if (disposing)
            {
                _cancellationTokenSource.Cancel();

                if (_thread.IsAlive)
                {
                    _thread.Join();
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
