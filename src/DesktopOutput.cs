/*
 * Turns per-display filter decisions into a single whole-desktop colour, driving an
 * IDisplayColorSession through DisplaySessionRunner and waiting synchronously on each task it
 * returns. A TemperatureTransition fades from ColorTemperatures.Maximum toward the configured
 * temperature, one sampled frame per Update. If any display refuses the filter, the whole desktop
 * is restored and held back for 750 clock units. Every display receives the same status text.
 */
namespace NightLightMonitor;

internal sealed class DesktopOutput(Func<IDisplayColorSession> create, Func<long> clock)
{
    private DisplaySessionRunner? runner;
    private TemperatureTransition? transition;
    private string[] displayIds = [];
    private long resumeAfter;
    public IReadOnlyList<string> Problems => runner?.BlockedReason is { } reason ? [reason] : [];
    public long FrameSequence => runner?.FrameSequence ?? 0;
    public bool IsTransitioning => transition is { IsComplete: false };
    public IReadOnlyDictionary<string, int> Temperatures
        => transition is null ? new Dictionary<string, int>() : displayIds.ToDictionary(id => id, _ => transition.Applied);
    public IReadOnlyDictionary<string, string> Update(IReadOnlyList<DisplayInfo> displays, AppSettings settings,
        IReadOnlyDictionary<string, FilterDecision> decisions, Func<bool>? isCurrent)
    {
        displayIds = displays.Select(display => display.Id).ToArray();
        // decisions must hold an entry for every display, or this lookup fails.
        var states = displays.ToDictionary(display => display.Id, display => decisions[display.Id].Reason);
        // One matrix covers the whole desktop, so one display's refusal pauses the filter
        // everywhere, and each refusing update pushes the resume time forward.
        if (decisions.Values.Any(decision => !decision.Apply))
        {
            var problem = Restore();
            resumeAfter = clock() + 750;
            if (problem is not null) foreach (var id in displayIds) states[id] = problem;
            return states;
        }
        if (clock() < resumeAfter)
        {
            return displayIds.ToDictionary(id => id, _ => "Hervatten na appwisseling…");
        }
        runner ??= new(create, "whole desktop");
        if (transition is null)
        {
            // Prepare runs only when no transition exists, which means on the first frame and
            // after a transition has been dropped.
            var preparation = runner.Execute(session => session.Prepare()).GetAwaiter().GetResult();
            if (preparation is not null) return displayIds.ToDictionary(id => id, _ => preparation.Message);
        }
        if (isCurrent?.Invoke() == false) return states;
        var now = clock();
        var fresh = transition is null;
        transition ??= new(ColorTemperatures.Maximum);
        // Retargeting on every update lets a settings change redirect a fade that is already
        // running.
        transition.Retarget(settings.Temperature, settings.TransitionSeconds, now);
        var frame = transition.Sample(now);
        var applied = false;
        var failure = runner.Execute(session =>
        {
            if (isCurrent?.Invoke() == false) return;
            session.Apply(frame);
            applied = true;
        }).GetAwaiter().GetResult();
        // Only a frame that was actually applied advances the transition.
        if (failure is null && applied) transition.Confirm(frame);
        var result = failure?.Message ?? runner.BlockedReason ?? (transition.IsComplete ? "Filter actief"
            : $"Overgang: {frame.Kelvin:F0} K → {settings.Temperature} K");
        // After a failure, or a first frame that a newer update skipped, the transition is dropped so
        // the next update prepares the session again.
        if (failure is not null || fresh && !applied) transition = null;
        foreach (var id in displayIds) states[id] = result;
        return states;
    }
    public string? Restore()
    {
        // Dropping the transition makes the next fade start again from the maximum temperature.
        transition = null;
        return runner is null ? null : runner.Execute(session => session.Restore()).GetAwaiter().GetResult()?.Message
            ?? runner.BlockedReason;
    }
    public Task<Exception?> Retry()
    {
        transition = null;
        return runner?.Execute(session => session.Retry()) ?? Task.FromResult<Exception?>(null);
    }
    public Task<Exception?> StopAsync() => runner?.StopAsync() ?? Task.FromResult<Exception?>(null);
}
