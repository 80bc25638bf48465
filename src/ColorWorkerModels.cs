/*
 * Records passed to and from a color worker: a request bundles the settings, displays, foreground
 * and windows for one revision.
 */
namespace NightLightMonitor;

internal sealed record ColorRequest(long Revision, AppSettings Settings, IReadOnlyList<DisplayInfo> Displays, ForegroundInfo Foreground, IReadOnlyList<ApplicationWindow> Windows, long RetryVersion = 0);
internal sealed record ColorWorkerState(long Revision, IReadOnlyDictionary<string, string> States, IReadOnlyDictionary<string, int> Temperatures, IReadOnlyList<string> Problems, bool Busy = false, long StartedAt = 0, double UpdatesPerSecond = 0)
{ public static ColorWorkerState Empty => new(0, new Dictionary<string, string>(), new Dictionary<string, int>(), Array.Empty<string>()); }
