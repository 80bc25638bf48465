/*
 * Remembers the latest foreground process worth keeping, and ignores this program itself.
 */
namespace NightLightMonitor;

/// <summary>Remembers the last observed foreground process other than this program.</summary>
internal sealed class RecentApplication(string ownProcessName)
{
    public string? ProcessName { get; private set; }

    public void Observe(ForegroundInfo foreground)
    {
        // Unknown, desktop, blank or own-process observations leave the previous name in place, so
        // the name can outlive the window that set it.
        if (!foreground.IsKnown || foreground.IsDesktop ||
            string.IsNullOrWhiteSpace(foreground.ProcessName) ||
            foreground.ProcessName.Equals(ownProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ProcessName = foreground.ProcessName;
    }
}
