/*
 * Decides, for each display, whether the colour filter should apply, and reads the Windows
 * foreground and top-level windows that feed that decision. ForegroundMonitor hooks foreground and
 * location events and raises events so its caller knows to read again. ReadWindow turns a window
 * handle into a ForegroundInfo with its process, monitor and fullscreen state, and ReadWindows
 * does this for each visible titled window. FilterPolicy.ForDisplay then weighs the settings, the
 * schedule, the exclusion rules and these windows, and returns the first reason to pause or an
 * active decision.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NightLightMonitor;

internal readonly record struct WindowBounds(int Left, int Top, int Right, int Bottom);

internal sealed record ForegroundInfo(
    string ProcessName,
    bool IsFullscreen,
    bool IsDesktop,
    bool IsKnown,
    string? DisplayDeviceName = null);

internal sealed record FilterDecision(bool Apply, string Reason);

internal static class FilterPolicy
{
    /// <summary>
    /// Checks run in a fixed order and the first one that pauses wins: disabled, excluded display,
    /// outside the schedule, unknown foreground, app rules, any fullscreen app, then the display's
    /// own unavailable reason. So an unavailable display still reports an exclusion reason when one
    /// applies.
    /// </summary>
    public static FilterDecision ForDisplay(
        AppSettings settings,
        DisplayInfo display,
        ForegroundInfo foreground,
        TimeSpan now,
        IReadOnlyList<ApplicationWindow>? windows = null)
    {
        if (!settings.Enabled) return new(false, "Uitgeschakeld");

        if (settings.ExcludedDisplayIds.Contains(display.Id, StringComparer.OrdinalIgnoreCase))
            return new(false, "Scherm uitgesloten");

        // From or To text that can't be used falls back to 20:00 and 07:00.
        if (settings.Schedule &&
            !IsScheduled(now, ParseTime(settings.From, 20), ParseTime(settings.To, 7)))
            return new(false, "Buiten het tijdschema");

        // An unknown foreground pauses only when rules or pause-all could depend on it; with
        // neither set, the filter stays on.
        if (!foreground.IsKnown && (settings.Rules.Count > 0 || settings.PauseAllFullscreenApps))
            return new(false, "Actieve app onbekend; tijdelijk gepauzeerd");

        var activeMonitor = string.Equals(
            foreground.DisplayDeviceName,
            display.DeviceName,
            StringComparison.OrdinalIgnoreCase);

        // Rules are tried in list order and the first match names its app in the reason. The
        // foreground window matches unless it is the desktop, when its condition is Always or it
        // is fullscreen, and when the scope is all displays or it sits on this display. A
        // background window counts only when fullscreen, whatever the condition, and only on this
        // display unless the scope is all displays.
        foreach (var rule in settings.Rules)
        {
            bool foregroundMatch = !foreground.IsDesktop
                && MatchesApp(rule.ProcessName, foreground.ProcessName)
                && (rule.Condition == ExclusionCondition.Always || foreground.IsFullscreen)
                && (rule.Scope == ExclusionScope.AllDisplays || activeMonitor);
            bool backgroundMatch = windows is not null && windows.Any(window =>
                window.IsFullscreen
                && MatchesApp(rule.ProcessName, window.ProcessName)
                && (rule.Scope == ExclusionScope.AllDisplays
                    || string.Equals(window.DisplayDeviceName, display.DeviceName,
                        StringComparison.OrdinalIgnoreCase)));
            if (foregroundMatch || backgroundMatch)
                return new(false, "Uitgesloten app: " + rule.ProcessName +
                    (rule.Condition == ExclusionCondition.FullscreenOnly ? " (fullscreen)" : ""));
        }

        // The foreground counts only on its own display; background fullscreen windows count on
        // the display they report.
        bool foregroundFullscreen = !foreground.IsDesktop && foreground.IsFullscreen && activeMonitor;
        bool backgroundFullscreen = windows is not null && windows.Any(window =>
            window.IsFullscreen && string.Equals(
                window.DisplayDeviceName,
                display.DeviceName,
                StringComparison.OrdinalIgnoreCase));
        if (settings.PauseAllFullscreenApps && (foregroundFullscreen || backgroundFullscreen))
            return new(false, "Fullscreen-app op dit scherm");

        return display.UnavailableReason is null
            ? new(true, "Filter actief") : new(false, display.UnavailableReason);
    }

    /// <summary>
    /// Surrounding quotes, the directory and the extension are ignored on both sides, so the rule
    /// "C:\Games\game.exe" becomes game and matches the process game.
    /// </summary>
    private static bool MatchesApp(string rule, string? process)
        => process is not null && string.Equals(
            Path.GetFileNameWithoutExtension(rule.Trim('"')),
            Path.GetFileNameWithoutExtension(process),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only times from 00:00 up to but not including 24 hours. Unparsable text, or a value
    /// such as 1.02:00 (one day and two hours), gives the fallback hour.
    /// </summary>
    public static TimeSpan ParseTime(string? value, int fallback)
    {
        if (TimeSpan.TryParse(value, out var parsed) &&
            parsed >= TimeSpan.Zero && parsed < TimeSpan.FromDays(1))
            return parsed;
        return TimeSpan.FromHours(fallback);
    }

    /// <summary>
    /// Equal bounds mean all day. Otherwise from is inclusive and to is exclusive, and a from after
    /// to wraps past midnight: with 20:00 to 07:00, both 23:00 and 06:59 are scheduled, while 07:00
    /// and 12:00 are not.
    /// </summary>
    public static bool IsScheduled(TimeSpan now, TimeSpan from, TimeSpan to)
    {
        if (from == to) return true;
        return from < to ? now >= from && now < to : now >= from || now < to;
    }

    /// <summary>
    /// Takes the exclusions as one newline-separated string, unlike ForDisplay, and pauses on an
    /// unknown foreground whatever else is set.
    /// </summary>
    public static FilterDecision Evaluate(
        bool enabled, bool scheduled, TimeSpan now, TimeSpan from, TimeSpan to,
        string exclusions, bool excludeFullscreen, ForegroundInfo foreground)
    {
        if (!enabled) return new(false, "Uitgeschakeld");
        if (scheduled && !IsScheduled(now, from, to)) return new(false, "Buiten het tijdschema");
        if (!foreground.IsKnown) return new(false, "Gepauzeerd: de actieve app kon niet worden vastgesteld");
        if (!foreground.IsDesktop && foreground.ProcessName is { } process)
        {
            // Blank lines are dropped. An item matches when the file name of the unquoted item
            // equals the process name, or when the item itself equals the process name without its
            // extension.
            bool excluded = exclusions.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim()).Where(item => item.Length > 0)
                .Any(item => string.Equals(Path.GetFileName(item.Trim('"')), process, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(item, Path.GetFileNameWithoutExtension(process), StringComparison.OrdinalIgnoreCase));
            if (excluded) return new(false, "Gepauzeerd voor uitgesloten app: " + process);
            if (excludeFullscreen && foreground.IsFullscreen)
                return new(false, "Gepauzeerd voor volledig scherm: " + process);
        }
        return new(true, "Actief");
    }

    /// <summary>
    /// Edges are inclusive, and the window may extend past the monitor on any side.
    /// </summary>
    public static bool CoversMonitor(WindowBounds window, WindowBounds monitor)
        => window.Left <= monitor.Left && window.Top <= monitor.Top
            && window.Right >= monitor.Right && window.Bottom >= monitor.Bottom;

    /// <summary>
    /// A maximized window with a caption covers the monitor but is not fullscreen; a borderless
    /// 1920 × 1080 window at 0,0 on a 1920 × 1080 monitor is.
    /// </summary>
    public static bool IsFullscreen(WindowBounds window, WindowBounds monitor, bool maximized, bool hasCaption)
        => CoversMonitor(window, monitor) && !(maximized && hasCaption);
}

internal sealed class ForegroundMonitor : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom;
        public readonly WindowBounds Bounds => new(Left, Top, Right, Bottom); }
    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint eventThread, uint eventTime);
    /// <summary>
    /// Held in a field so the delegate handed to native code can't be collected while the hooks can
    /// still call it.
    /// </summary>
    private readonly WinEventProc callback;
    private readonly nint foregroundHook, locationHook;

    public event Action? Changed;
    public event Action<nint>? ForegroundChanged;
    /// <summary>
    /// False if either hook failed to install; callers then poll instead.
    /// </summary>
    public bool EventsAvailable => foregroundHook != nint.Zero && locationHook != nint.Zero;

    public ForegroundMonitor()
    {
        callback = OnEvent;
        foregroundHook = SetWinEventHook(3, 3, nint.Zero, callback, 0, 0, 0);
        locationHook = SetWinEventHook(0x800B, 0x800B, nint.Zero, callback, 0, 0, 0);
    }

    /// <summary>
    /// Type 3 is the event the foreground hook subscribes to; it raises ForegroundChanged with the
    /// new window and then Changed. Other events raise Changed only when object and child id are
    /// zero and the window is the current foreground, so moves of other windows are ignored.
    /// </summary>
    private void OnEvent(nint hook, uint type, nint hwnd, int objectId, int childId, uint thread, uint time)
    {
        if (type == 3) ForegroundChanged?.Invoke(hwnd);
        if (type == 3 || (objectId == 0 && childId == 0 && hwnd == GetForegroundWindow())) Changed?.Invoke();
    }

    public static ForegroundInfo Read() => ReadWindow(GetForegroundWindow());
    public static nint CaptureWindow() => GetForegroundWindow();

    /// <summary>
    /// The desktop counts as known without a process; any other window whose process can't be
    /// read is unknown.
    /// </summary>
    public static ForegroundInfo ReadWindow(nint hwnd)
    {
        // A null handle gives an unknown, non-desktop result.
        if (hwnd == nint.Zero) return new("", false, false, false);
        var className = new StringBuilder(256);
        GetClassName(hwnd, className, className.Capacity);
        // The shell window and the Progman and WorkerW classes count as the desktop, which is
        // known but has no process.
        if (hwnd == GetShellWindow() || className.ToString() is "Progman" or "WorkerW") return new("", false, true, true);
        // Past this point the window is known. If neither the DWM frame nor GetWindowRect can be
        // read, the window is reported as not fullscreen and without a display name, so rules
        // scoped to the app's display can't match it.
        string process;
        try
        {
            GetWindowThreadProcessId(hwnd, out uint processId);
            using var owner = System.Diagnostics.Process.GetProcessById((int)processId);
            process = owner.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The process may have exited or be inaccessible, so the window is reported as
            // unknown.
            return new("", false, false, false);
        }
        // Attribute 9 is the frame as drawn, without the invisible resize border.
        if (DwmGetWindowAttribute(hwnd, 9, out NativeRect rect, Marshal.SizeOf<NativeRect>()) != 0 && !GetWindowRect(hwnd, out rect))
            return new(process, false, false, true);
        // The monitor is the one Screen.FromRectangle picks for the window's rectangle. Its bounds
        // drive the fullscreen test, and its device name drives the display-scoped rules.
        var screen = Screen.FromRectangle(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
        var monitor = new WindowBounds(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Right, screen.Bounds.Bottom);
        bool hasCaption = (GetWindowStyle(hwnd, -16) & 0xC00000) == 0xC00000;    // GWL_STYLE, WS_CAPTION
        return new(process, FilterPolicy.IsFullscreen(rect.Bounds, monitor, IsZoomed(hwnd), hasCaption), false, true, screen.DeviceName);
    }

    /// <summary>Visible top-level windows with a title, the desktop and unknown processes left out.</summary>
    public static IReadOnlyList<ApplicationWindow> ReadWindows()
    {
        List<ApplicationWindow> windows = [];
        // EnumWindows runs the callback synchronously, so the list is complete when it returns;
        // returning true keeps the enumeration going.
        EnumWindows((hwnd, _) =>
        {
            var title = new StringBuilder(256);
            // Invisible windows, and windows with an empty or unreadable title, are skipped before
            // the more costly ReadWindow.
            if (!IsWindowVisible(hwnd) || GetWindowText(hwnd, title, title.Capacity) == 0) return true;
            var info = ReadWindow(hwnd);
            if (info.IsKnown && !info.IsDesktop) windows.Add(new(info.ProcessName, title.ToString(), info.IsFullscreen, info.DisplayDeviceName));
            return true;
        }, nint.Zero);
        return windows;
    }
    public void Dispose()
    {
        if (foregroundHook != nint.Zero) UnhookWinEvent(foregroundHook);
        if (locationHook != nint.Zero) UnhookWinEvent(locationHook);
        // Keeps the callback delegate reachable until both hooks have been removed.
        GC.KeepAlive(callback);
    }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsZoomed(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowStyle(nint hwnd, int index);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, uint attribute, out NativeRect rect, int size);
    private delegate bool EnumWindowsProc(nint hwnd, nint parameter);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
}
