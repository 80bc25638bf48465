/*
 * Immutable records that carry one snapshot of the displays, the windows and the foreground
 * activity between components.
 */
namespace NightLightMonitor;

internal sealed record DisplayInfo(string Id, string DeviceName, string Name, int Width, int Height,
    bool Primary, string? UnavailableReason);

internal sealed record DesktopSnapshot(IReadOnlyList<DisplayInfo> Displays, IReadOnlyList<ApplicationWindow> Windows,
    ForegroundInfo Foreground, IReadOnlyList<ForegroundInfo> Activated);
