/*
 * Runs every display colour session call on one dedicated background thread. Execute queues an
 * action and returns a task that completes with null or with the exception the action threw. The
 * thread creates the session on the first job, not before. StopAsync refuses new work and lets
 * queued jobs finish, then disposes the session and reports any disposal error through its task.
 */
using System.Collections.Concurrent;

namespace NightLightMonitor;

internal sealed class DisplaySessionRunner
{
    /// <summary>
    /// Jobs run in the order they were queued. Adds and CompleteAdding happen under the gate lock,
    /// so an Add can never land after completion, where it would throw.
    /// </summary>
    private readonly BlockingCollection<Job> jobs = [];
    private readonly TaskCompletionSource<Exception?> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object gate = new();
    private IDisplayColorSession? session;
    private bool stopping;

    public string? BlockedReason => session?.BlockedReason;
    public long FrameSequence => session?.FrameSequence ?? 0;

    public DisplaySessionRunner(Func<IDisplayColorSession> create, string name)
    {
        new Thread(() => Run(create))
        {
            IsBackground = true,
            Name = "NightLight display " + name,
        }.Start();
    }

    public Task<Exception?> Execute(Action<IDisplayColorSession> action)
    {
        var result = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            if (stopping)
            {
                result.SetResult(new InvalidOperationException("Schermregeling wordt afgesloten."));
                return result.Task;
            }

            jobs.Add(new Job(action, result));
        }

        return result.Task;
    }

    public Task<Exception?> StopAsync()
    {
        lock (gate)
        {
            if (!stopping) { stopping = true; jobs.CompleteAdding(); }
        }
        return stopped.Task;
    }

    private void Run(Func<IDisplayColorSession> create)
    {
        Exception? disposalError = null;
        try
        {
            // The loop ends only when adding is complete and the queue is empty, so jobs accepted
            // before StopAsync still run before disposal.
            foreach (var job in jobs.GetConsumingEnumerable())
            {
                try
                {
                    // If create throws, that job reports the exception and the next job tries to
                    // create the session again.
                    session ??= create();
                    job.Action(session);
                    job.Result.SetResult(null);
                }
                catch (Exception exception) { job.Result.SetResult(exception); }
            }
        }
        finally
        {
            try { session?.Dispose(); }
            catch (Exception exception) { disposalError = exception; }
            jobs.Dispose();
            stopped.TrySetResult(disposalError);
        }
    }

    private sealed record Job(Action<IDisplayColorSession> Action, TaskCompletionSource<Exception?> Result);
}
