/*
 * Runs a dedicated background thread that applies the newest submitted ColorRequest to a
 * DisplayFilterController and publishes the outcome as a ColorWorkerState snapshot that State
 * reads without locking. Submit overwrites a single slot and wakes the thread, so requests that
 * arrive before the thread reads them are never processed. The controller receives a predicate
 * that turns false once a newer request lands or a stop begins. While the controller reports a
 * transition, FramePacer sets the loop's pace. Otherwise the thread sleeps for up to 500 ms or
 * until woken. StopAsync ends the loop, and the thread then disposes the controller and completes
 * the returned task with any failure message.
 */
using System.Diagnostics;

namespace NightLightMonitor;

internal sealed class ColorWorker
{
    private readonly DisplayFilterController controller;
    private readonly Action? recover;
    private readonly Func<bool> otherFilterRunning;
    /// <summary>
    /// Guards the stopping flag together with the wake event, so Submit and StopAsync never signal
    /// the event after the thread has disposed it.
    /// </summary>
    private readonly object gate = new();
    private readonly AutoResetEvent wake = new(false);
    /// <summary>
    /// RunContinuationsAsynchronously keeps code that awaits StopAsync from running inline on the
    /// worker thread inside its finally block.
    /// </summary>
    private readonly TaskCompletionSource<string?> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Only the newest request is kept, and an unread request is replaced by the next one.
    /// </summary>
    private ColorRequest? latest;
    private bool stopping;
    private ColorWorkerState state = ColorWorkerState.Empty;
    public ColorWorker(DisplayFilterController controller, Action? recover = null, Func<bool>? otherFilterRunning = null)
    {
        this.controller = controller;
        this.recover = recover;
        // When no check is given, the default from OtherColorApps decides whether another filter
        // program is running.
        this.otherFilterRunning = otherFilterRunning ?? OtherColorApps.FluxIsRunning;
        // A background thread does not keep the process alive, and starting it here lets Submit be
        // called right after construction.
        new Thread(Run) { IsBackground = true, Name = "NightLight color driver" }.Start();
    }
    public ColorWorkerState State => Volatile.Read(ref state);
    public void Submit(ColorRequest request)
    {
        lock (gate)
        {
            if (stopping) return;
            Volatile.Write(ref latest, request);
            wake.Set();
        }
    }
    public Task<string?> StopAsync()
    {
        lock (gate)
        {
            if (!stopping)
            {
                Volatile.Write(ref stopping, true);
                wake.Set();
            }
        }
        // Every caller gets the same task, which completes only after the worker thread has
        // finished its cleanup.
        return stopped.Task;
    }
    private void Run()
    {
        var recovered = false;
        // Starts at 0, so a request with RetryVersion 0 never triggers controller.Retry, and any
        // other value triggers it once per change.
        var retryVersion = 0L;
        // After a caught failure, every request carrying the same RetryVersion is skipped, even
        // with a new Revision, until a request with another RetryVersion arrives.
        long? failedRetry = null;
        string? failure = null;
        using var pacer = new FramePacer();
        var presentedAt = 0L;
        var presentedId = 0L;
        var frameMilliseconds = 0.0;
        try
        {
            while (!Volatile.Read(ref stopping))
            {
                var request = Volatile.Read(ref latest);
                if (request is null || failedRetry == request.RetryVersion)
                {
                    wake.WaitOne(500);
                    continue;
                }
                var previous = State;
                var cycleStartedAt = Stopwatch.GetTimestamp();
                // Marks the worker busy but keeps the previous data, so readers still see the last
                // results during the cycle.
                Volatile.Write(ref state, previous with { Busy = true, StartedAt = Environment.TickCount64 });
                try
                {
                    // The flag is set only after recover returns, so a failure in it means another
                    // attempt on a later cycle.
                    if (!recovered) { recover?.Invoke(); recovered = true; }
                    if (request.RetryVersion != retryVersion)
                    {
                        controller.Retry();
                        retryVersion = request.RetryVersion;
                    }
                    var states = controller.Update(request.Displays, request.Settings, request.Foreground,
                        request.Settings.Enabled && otherFilterRunning(), request.Windows,
                        () => !Volatile.Read(ref stopping) && ReferenceEquals(request, Volatile.Read(ref latest)));
                    // A superseded result is not published, so the state stays Busy until the
                    // newer request's cycle writes its own.
                    if (ReferenceEquals(request, Volatile.Read(ref latest)))
                    {
                        var presentedTimestamp = Stopwatch.GetTimestamp();
                        if (controller.FrameSequence != presentedId)
                        {
                            if (presentedAt != 0L)
                            {
                                var elapsed = Stopwatch.GetElapsedTime(presentedAt, presentedTimestamp).TotalMilliseconds;
                                // Exponential moving average with weight 0.15: an average of 20 ms
                                // and a new gap of 30 ms give 20 × 0.85 + 30 × 0.15 = 21.5 ms,
                                // which is reported as 1000 / 21.5 ≈ 46.5 frames per second.
                                frameMilliseconds = frameMilliseconds == 0.0 ? elapsed : frameMilliseconds * 0.85 + elapsed * 0.15;
                            }
                            presentedAt = presentedTimestamp;
                            presentedId = controller.FrameSequence;
                        }
                        Volatile.Write(ref state, new ColorWorkerState(
                            request.Revision,
                            states,
                            controller.AppliedTemperatures,
                            controller.Problems,
                            false,
                            0,
                            frameMilliseconds > 0 ? 1000.0 / frameMilliseconds : 0.0));
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    failedRetry = request.RetryVersion;
                    Volatile.Write(ref state, new ColorWorkerState(request.Revision, previous.States, previous.Temperatures,
                        [exception.Message], false, 0, 0.0));
                }
                // When a newer request has arrived, the loop skips waiting and starts on it at
                // once.
                if (ReferenceEquals(request, Volatile.Read(ref latest)))
                {
                    if (controller.IsTransitioning) pacer.Wait(wake, cycleStartedAt);
                    else
                    {
                        // Clearing the timing when idle keeps the gap since the last transition
                        // out of the next frame-rate average.
                        presentedAt = 0L; frameMilliseconds = 0.0;
                        wake.WaitOne(500);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any other exception ends the loop, and the message becomes the task's result.
            failure = "De kleurworker is gestopt: " + exception.Message;
        }
        finally
        {
            // A failure to dispose the controller replaces any earlier failure message.
            try { controller.Dispose(); }
            catch (Exception exception) { failure = "Kleurherstel niet bevestigd: " + exception.Message; }
            if (failure is not null)
                Volatile.Write(ref state, State with { Problems = [failure], Busy = false });
            lock (gate)
            {
                // Set under the lock before the event is disposed, so Submit and StopAsync, which
                // check it under the same lock, no longer touch the event.
                stopping = true;
                wake.Dispose();
            }
            stopped.TrySetResult(failure);
        }
    }
}
