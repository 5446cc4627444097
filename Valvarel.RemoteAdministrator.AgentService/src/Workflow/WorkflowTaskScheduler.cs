using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.IdentityModel.Logging;

namespace Valvarel.RemoteAdministrator.AgentService.Workflow;

/// <summary>
/// Runs an action on a dedicated thread, either once after a delay or repeatedly at a fixed
/// interval.
/// </summary>
public class WorkflowTaskExecutor : IDisposable
{
    private readonly Thread _thread;
    private readonly Action _action;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private bool _disposed;
    private volatile bool _isRunning;

    public WorkflowTaskExecutor(TimeSpan interval, Action action, bool scheduleOnce)
    {
        _interval = interval;
        _action = action;
        _cancellationTokenSource = new CancellationTokenSource();

        if (scheduleOnce)
            _thread = new Thread(RunOnce);
        else
            _thread = new Thread(ThreadMain);

        _thread.IsBackground = true;
        _thread.Start();
    }

    ~WorkflowTaskExecutor()
    {
        // Passing true from the finalizer cancels and joins the thread during finalization.
        Dispose(true);
    }

    private void ThreadMain()
    {
        var cancellationToken = _cancellationTokenSource.Token;
        _isRunning = true;

        // The interval is measured from start to start: an action taking 2 s with a 5 s interval
        // is followed by a 3 s wait, and an overrun runs the next pass immediately.
        while (_isRunning)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Exceptions are logged and the loop continues, so one failing run does not stop
                // later runs.
                _action();
            }
            catch (Exception ex)
            {
                ExceptionHandler.GetExceptionMessage(ex, Language.English);
                LogHelper.LogExceptionMessage(ex);
            }

            sw.Stop();
            var elapsed = sw.Elapsed;

            if (elapsed >= _interval)
                continue;

            var delay = _interval - elapsed;
            // Cancellation during the wait ends the wait early and the loop exits through the
            // cancellation check.
            cancellationToken.WaitHandle.WaitOne(delay);
        }

        _isRunning = false;
    }

    private void RunOnce()
    {
        var cancellationToken = _cancellationTokenSource.Token;
        if (cancellationToken.IsCancellationRequested)
            return;

        // The one-shot action runs after waiting a full interval; cancellation during the wait
        // skips the action quietly.
        if (cancellationToken.WaitHandle.WaitOne(_interval))
            return;

        try
        {
            _action();
        }
        catch (Exception ex)
        {
            ExceptionHandler.GetExceptionMessage(ex, Language.English);
            LogHelper.LogExceptionMessage(ex);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            _cancellationTokenSource.Cancel();

            // Blocks until the thread exits; calling Dispose from the action's own thread would
            // deadlock.
            if (_thread.IsAlive)
                _thread.Join(); // Wait for the thread to finish
        }

        _disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

public static class WorkflowTaskScheduler
{
    private static readonly List<WorkflowTaskExecutor> _taskExecutors = new();

    public static void Schedule(TimeSpan interval, Action action, bool scheduleOnce = false)
    {
        var executor = new WorkflowTaskExecutor(interval, action, scheduleOnce);
        // Only repeating executors are kept in the list, which the static list holds for the
        // process lifetime; one-shot executors are not tracked.
        if (!scheduleOnce)
            _taskExecutors.Add(executor);
    }
}
