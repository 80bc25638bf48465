/*
 * Holds the persisted settings with per-app exclusion rules and the rows shown for running apps,
 * and reads and writes them as JSON. Load turns a missing file or a JSON null into fresh defaults;
 * Save writes indented JSON to a .tmp sibling and then moves it over the target.
 */
using System.Text.Json;

namespace NightLightMonitor;

internal enum ExclusionCondition { Always, FullscreenOnly }

internal enum ExclusionScope { AppDisplay, AllDisplays }

internal sealed class AppRule
{
    public string ProcessName { get; set; } = "";
    public ExclusionCondition Condition { get; set; }
    public ExclusionScope Scope { get; set; }
}

internal sealed class ApplicationEntry
{
    public string ProcessName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public bool Excluded { get; set; }
    public ExclusionCondition Condition { get; set; }
    public ExclusionScope Scope { get; set; }
}

internal sealed record ApplicationWindow(string ProcessName, string DisplayName, bool IsFullscreen, string? DisplayDeviceName);

internal sealed class AppSettings
{
    public bool Enabled { get; set; } = true;
    public int Temperature { get; set; } = 3400;
    public int TransitionSeconds { get; set; } = 3;
    public bool Schedule { get; set; }
    public string From { get; set; } = "20:00";
    public string To { get; set; } = "07:00";
    public bool PauseAllFullscreenApps { get; set; }
    public List<AppRule> Rules { get; set; } = [];
    public List<string> ExcludedDisplayIds { get; set; } = [];

    /// <summary>A deep copy: rules are edited in place, so they are copied too.</summary>
    public AppSettings Snapshot()
    {
        // MemberwiseClone copies the scalar and string properties but would share both lists, so
        // the next two lines give the copy its own.
        var copy = (AppSettings)MemberwiseClone();
        copy.Rules = Rules.Select(rule => new AppRule { ProcessName = rule.ProcessName, Condition = rule.Condition, Scope = rule.Scope }).ToList();
        copy.ExcludedDisplayIds = [.. ExcludedDisplayIds];
        return copy;
    }
}

internal static class SettingsStore
{
    /// <summary>
    /// Defaults are on, 3400 K, a 3 s fade, schedule off with a 20:00 to 07:00 window, and no rules
    /// or excluded displays.
    /// </summary>
    public static AppSettings Load(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new() : new();

    /// <summary>Written to ".tmp" and moved over the file, so a crash never leaves half a file.</summary>
    public static void Save(string path, AppSettings settings)
    {
        // GetFullPath comes first because a bare file name has an empty directory part, which
        // CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }
}
