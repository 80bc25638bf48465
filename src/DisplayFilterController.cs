/*
 * Drives colour-temperature filtering for a set of monitors. Each Update call chooses between one
 * whole-desktop output and a runner per display. Update first decides per display whether to
 * filter, then restores whichever mode is being left. It then restores excluded displays, prepares
 * newly selected ones, and applies one sampled frame per display behind a shared gate. Per-display
 * state lives in case-insensitive dictionaries keyed by display Id, and the optional isCurrent
 * callback is checked between phases so a superseded update stops before applying frames.
 */
namespace NightLightMonitor;

sealed class DisplayFilterController : IDisposable
{
    private Func<DisplayInfo, IDisplayColorSession> createSession;
    private Func<DisplayInfo, bool> hasRecovery;
    /// <summary>
    /// When this factory is null, desktop mode is never chosen, because useDesktop requires it.
    /// </summary>
    private Func<IDisplayColorSession>? createDesktopSession;
    private readonly Dictionary<string, DisplaySessionRunner> sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Clock value in milliseconds before which a just-excluded display may not be filtered again;
    /// e.g. an exclusion seen at 10000 sets 10750.
    /// </summary>
    private readonly Dictionary<string, long> resumeAfter = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TemperatureTransition> transitions = new(StringComparer.OrdinalIgnoreCase);
    private DesktopOutput? desktop;
    private bool usingDesktop;
    /// <summary>
    /// Once set while enabled, desktop mode is not re-entered until an Update arrives with Enabled
    /// false.
    /// </summary>
    private bool perDisplayUntilDisabled;
    private readonly Func<long> now;
    public DisplayFilterController(
        Func<DisplayInfo, IDisplayColorSession> createSession,
        Func<DisplayInfo, bool> hasRecovery,
        Func<long>? clock = null, Func<IDisplayColorSession>? createDesktopSession = null)
    {
        this.createSession = createSession;
        this.hasRecovery = hasRecovery;
        this.createDesktopSession = createDesktopSession;
        // The default clock converts Stopwatch ticks to milliseconds; e.g. a frequency of
        // 10,000,000 and a timestamp of 25,000,000 give 2500.
        now = clock ?? (() => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1000.0 / System.Diagnostics.Stopwatch.Frequency)));
    }
    /// <summary>
    /// Merges the blocked reasons of all runners with the desktop output's problems and removes
    /// duplicates.
    /// </summary>
    public IReadOnlyList<string> Problems => sessions.Values.Select(session => session.BlockedReason).OfType<string>().Concat(desktop?.Problems ?? []).Distinct().ToArray();
    /// <summary>
    /// desktop is non-null here because usingDesktop only becomes true after desktop has been
    /// assigned.
    /// </summary>
    public IReadOnlyDictionary<string, int> AppliedTemperatures => usingDesktop
        ? desktop!.Temperatures
        : transitions.ToDictionary(pair => pair.Key, pair => pair.Value.Applied, StringComparer.OrdinalIgnoreCase);
    public bool IsTransitioning => usingDesktop ? desktop!.IsTransitioning : transitions.Values.Any(transition => !transition.IsComplete);
    /// <summary>
    /// Summing every counter means an apply on any runner or on the desktop output changes this
    /// value.
    /// </summary>
    public long FrameSequence => sessions.Values.Sum(session => session.FrameSequence) + (desktop?.FrameSequence ?? 0);
    /// <summary>
    /// Returns a status text per display Id and blocks synchronously on every session task. A
    /// failed desktop restore or session release returns that one error for every display.
    /// </summary>
    public IReadOnlyDictionary<string, string> Update(
        IReadOnlyList<DisplayInfo> displays, AppSettings settings, ForegroundInfo? foreground,
        bool otherFilterRunning, IReadOnlyList<ApplicationWindow>? windows = null,
        Func<bool>? isCurrent = null)
    {
        Dictionary<string, string> status = new(StringComparer.OrdinalIgnoreCase);
        // Evaluate before changing hardware sessions. An exclusion can be the only
        // visible clue left when its fullscreen application is temporarily hidden.
        Dictionary<string, FilterDecision> decisions = displays.ToDictionary(display => display.Id, display => otherFilterRunning
            ? new FilterDecision(false, "f.lux is ook actief; gepauzeerd")
            : FilterPolicy.ForDisplay(settings, display, foreground, DateTime.Now.TimeOfDay, windows), StringComparer.OrdinalIgnoreCase);
        // All-display filtering without a per-display exclusion can use Windows' desktop ramp.
        bool useDesktop = createDesktopSession != null && displays.Count > 0 && !settings.PauseAllFullscreenApps &&
            settings.Rules.All(rule => rule.Scope == ExclusionScope.AllDisplays) &&
            displays.All(display => display.UnavailableReason == null && !settings.ExcludedDisplayIds.Contains(display.Id, StringComparer.OrdinalIgnoreCase));
        if (usingDesktop && (!settings.Enabled || !useDesktop))
        {
            // On a failed restore usingDesktop stays true, so the next Update tries the restore
            // again.
            string? error = desktop!.Restore(); if (error != null) return displays.ToDictionary(display => display.Id, _ => error);
            usingDesktop = false;
        }
        // Returning to Enabled means "start filtering again", not merely "stop pausing";
        // otherwise a lingering fullscreen exclusion could suppress filtering indefinitely.
        if (!settings.Enabled) perDisplayUntilDisabled = false;
        if (settings.Enabled && useDesktop && !perDisplayUntilDisabled)
        {
            if (!usingDesktop)
            {
                // Release per-display sessions first.
                Task<Exception?>[] releases = displays.Where(display => sessions.ContainsKey(display.Id) || hasRecovery(display)).Select(display =>
                    GetSession(display).Execute(session => session.Retry())).ToArray();
                Task.WhenAll(releases).GetAwaiter().GetResult();
                string? releaseError = releases.Select(task => task.Result?.Message).OfType<string>().FirstOrDefault();
                if (releaseError != null) return displays.ToDictionary(display => display.Id, _ => releaseError);
                // Dropping per-display transitions makes a later return to per-display mode start
                // each ramp from the maximum temperature.
                transitions.Clear();
                desktop ??= new DesktopOutput(createDesktopSession!, now);
                usingDesktop = true;
            }
            return desktop.Update(displays, settings, decisions, isCurrent);
        }
        // Reaching this point while enabled means per-display mode is in use, so the latch is set.
        if (settings.Enabled) perDisplayUntilDisabled = true;
        List<(DisplayInfo Display, Task<Exception?> Task, Func<bool> KnownRestore)> restores = [];
        foreach (DisplayInfo display in displays.Where(display => !decisions[display.Id].Apply))
        {
            transitions.Remove(display.Id);
            resumeAfter[display.Id] = now() + 750;
            status[display.Id] = decisions[display.Id].Reason;
            // Do not instantiate controls (or their reconnect threads) for monitors which
            // have never been touched by this application.
            if (sessions.ContainsKey(display.Id) || hasRecovery(display))
            {
                bool restored = false;
                // The flag is written inside the runner's work and read only after WhenAll below,
                // through the stored closure.
                Task<Exception?> restore = GetSession(display).Execute(session => restored = session.Restore());
                restores.Add((display, restore, () => restored));
            }
        }
        Task.WhenAll(restores.Select(item => item.Task)).GetAwaiter().GetResult();
        foreach ((DisplayInfo display, Task<Exception?> task, Func<bool> knownRestore) in restores)
        {
            Exception? error = task.Result;
            // Precedence: the exception message, then the runner's blocked reason, then the
            // decision reason with a note when earlier colours were read back.
            status[display.Id] = error?.Message ?? (sessions[display.Id].BlockedReason ??
                (knownRestore() ? decisions[display.Id].Reason + " — eerdere kleuren teruggelezen" : decisions[display.Id].Reason));
        }
        // A superseded update stops here with only the restore results.
        if (isCurrent != null && !isCurrent()) return status;

        // Monitor resolve + "primary/SDR" reads are slow. Do them for every
        // selected display before starting ANY transition: otherwise the
        // first display can reach its target long before the second starts
        // appearing later in the same foreground event.
        (DisplayInfo Display, Task<Exception?> Task)[] prepared = displays.Where(display => decisions[display.Id].Apply &&
            !transitions.ContainsKey(display.Id) &&
            (!resumeAfter.TryGetValue(display.Id, out long waitUntil) || now() >= waitUntil)).Select(display =>
            (display, GetSession(display).Execute(session => session.Prepare()))).ToArray();
        Task.WhenAll(prepared.Select(item => item.Task)).GetAwaiter().GetResult();
        Dictionary<string, string> preparationErrors = prepared.Where(item => item.Task.Result != null)
            .ToDictionary(item => item.Display.Id, item => item.Task.Result!.Message);
        if (isCurrent != null && !isCurrent()) return status;

        // One timestamp for all displays, so every frame in this update is sampled at the same
        // instant.
        long frameTime = now();
        // Mutating the shared dictionaries and then awaiting would expose
        // empty or half-updated status/temperature data to the UI timer.
        // Compute the complete set of sessions and temperature transitions
        // first, then publish that set in one non-blocking step.
        ManualResetEventSlim startFrame = new(false);
        try
        {
        bool committed = false; List<(DisplayInfo Display, TemperatureTransition Transition, ColorFrame Frame, Task<Exception?> Task)> operations = [];
        foreach (DisplayInfo display in displays.Where(display => decisions[display.Id].Apply))
        {
            if (preparationErrors.TryGetValue(display.Id, out string? error))
            {
                status[display.Id] = error;
                continue;
            }
            if (resumeAfter.TryGetValue(display.Id, out long resumeAt) && frameTime < resumeAt)
            {
                status[display.Id] = "Hervatten na appwisseling…";
                continue;
            }
            if (!transitions.TryGetValue(display.Id, out TemperatureTransition? transition))
            {
                // A new transition starts from ColorTemperatures.Maximum; Retarget then aims it at
                // settings.Temperature over TransitionSeconds.
                transition = new TemperatureTransition(ColorTemperatures.Maximum);
            }
            transition.Retarget(settings.Temperature, settings.TransitionSeconds, frameTime);
            ColorFrame frame = transition.Sample(frameTime);
            DisplaySessionRunner session = GetSession(display);
            Task<Exception?> task = session.Execute(active =>
            {
                // committed is written before the gate is set, so each waiting runner sees the
                // final decision.
                startFrame.Wait();
                if (committed) active.Apply(frame);
            });
            operations.Add((display, transition, frame, task));
        }
        // When the update has been superseded, the released runners skip Apply.
        committed = isCurrent == null || isCurrent();
        startFrame.Set();
        Task.WhenAll(operations.Select(item => item.Task)).GetAwaiter().GetResult();
        // Nothing was applied, so transitions are neither stored, confirmed nor removed and status
        // carries only the restore results.
        if (!committed) return status;
        foreach ((DisplayInfo display, TemperatureTransition transition, ColorFrame frame, Task<Exception?> task) in operations)
        {
            Exception? error = task.Result;
            // A failed display loses its transition, so it is prepared again and its ramp restarts
            // from the maximum on the next Update.
            if (error != null) { transitions.Remove(display.Id); status[display.Id] = error.Message; continue; }
            // A frame is confirmed only after it was applied without error.
            transition.Confirm(frame);
            transitions[display.Id] = transition;
            status[display.Id] = sessions[display.Id].BlockedReason ?? (transition.IsComplete ? "Filter actief" : $"Overgang: {frame.Kelvin:F0} K → {settings.Temperature} K");
        }
        // Runners for displays missing from this list are stopped only after a committed update.
        RemoveDisconnected(displays);
        return status;
        }
        finally { startFrame.Dispose(); }
    }

    /// <summary>
    /// Creates runners lazily; the factory closure captures this display so the session is built
    /// for it.
    /// </summary>
    private DisplaySessionRunner GetSession(DisplayInfo display)
    {
        if (!sessions.TryGetValue(display.Id, out DisplaySessionRunner? session)) sessions.Add(display.Id, session = new DisplaySessionRunner(() => createSession(display), display.DeviceName));
        return session;
    }

    private void RemoveDisconnected(IReadOnlyList<DisplayInfo> displays)
    {
        // The ToArray snapshot is needed because the loop body removes entries from sessions.
        foreach (string id in sessions.Keys.Where(id => displays.All(display => !display.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToArray())
        {
            // The stop is started but not awaited, and the display's resume deadline and
            // transition are dropped with its runner.
            sessions[id].StopAsync(); sessions.Remove(id); resumeAfter.Remove(id); transitions.Remove(id);
        }
    }

    /// <summary>
    /// Retries every runner and the desktop output together, then clears transitions so ramps
    /// restart. Once every task has finished, distinct error messages are thrown as one exception.
    /// </summary>
    public void Retry()
    {
        Task<Exception?>[] tasks = sessions.Values.Select(runner => runner.Execute(session => session.Retry()))
            .Append(desktop?.Retry() ?? Task.FromResult<Exception?>(null)).ToArray();
        Task.WhenAll(tasks).GetAwaiter().GetResult();
        transitions.Clear();
        string[] errors = tasks.Select(task => task.Result?.Message).OfType<string>().Distinct().ToArray();
        if (errors.Length > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }
    /// <summary>
    /// Stops every runner and the desktop output, waits for all of them, clears the runners, and
    /// then throws distinct error messages as one exception.
    /// </summary>
    public void Dispose()
    {
        Task<Exception?>[] stops = sessions.Values.Select(runner => runner.StopAsync()).Append(desktop?.StopAsync() ?? Task.FromResult<Exception?>(null)).ToArray();
        Task.WhenAll(stops).GetAwaiter().GetResult();
        sessions.Clear();
        string[] errors = stops.Select(task => task.Result?.Message).OfType<string>().Distinct().ToArray();
        if (errors.Length > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }
}
