/*
 * Builds the list of applications offered for exclusion from open windows and saved rules, and
 * writes one user choice back into the rule list. Process names are matched case-insensitively
 * throughout.
 */
namespace NightLightMonitor;

internal static class RunningApplications
{
    /// <summary>Merges live windows and explicit exclusions.</summary>
    public static IReadOnlyList<ApplicationEntry> Merge(
        IReadOnlyList<ApplicationWindow> windows,
        IReadOnlyList<AppRule> rules,
        string foregroundProcess)
    {
        // Windows whose process names differ only in case share one key and one array.
        var running = windows
            .GroupBy(window => window.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

        // The union of running and ruled processes, so a rule for a process with no window still
        // yields an entry.
        return running.Keys
            .Concat(rules.Select(rule => rule.ProcessName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name =>
            {
                var rule = rules.FirstOrDefault(rule => rule.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase));
                running.TryGetValue(name, out var matching);
                // The first window's title is used, or the process name when nothing runs, and the
                // entry reads "Title (proc)" only when they differ. Status checks fullscreen
                // before foreground, so a fullscreen foreground app shows as Fullscreen.
                var windowName = matching?.FirstOrDefault()?.DisplayName ?? name;
                return new ApplicationEntry
                {
                    ProcessName = name,
                    Name = windowName.Equals(name, StringComparison.OrdinalIgnoreCase) ? name : $"{windowName} ({name})",
                    Status = matching is null ? "Niet gestart"
                        : matching.Any(window => window.IsFullscreen) ? "Fullscreen"
                        : name.Equals(foregroundProcess, StringComparison.OrdinalIgnoreCase) ? "Actief"
                        : "Draait",
                    Excluded = rule is not null,
                    Condition = rule?.Condition ?? ExclusionCondition.Always,
                    Scope = rule?.Scope ?? ExclusionScope.AppDisplay
                };
            })
            .ToArray();
    }

    public static void SaveChoice(IList<AppRule> rules, ApplicationEntry entry)
    {
        var rule = rules.FirstOrDefault(rule => rule.ProcessName.Equals(entry.ProcessName, StringComparison.OrdinalIgnoreCase));
        // Unchecking drops the rule entirely, which discards its condition and scope.
        if (!entry.Excluded)
        {
            if (rule is not null)
            {
                rules.Remove(rule);
            }
            return;
        }

        // An existing rule is updated in place and keeps its list position.
        if (rule is null)
        {
            rule = new AppRule { ProcessName = entry.ProcessName };
            rules.Add(rule);
        }
        rule.Condition = entry.Condition;
        rule.Scope = entry.Scope;
    }
}
