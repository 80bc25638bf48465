/*
 * Declares the contracts for a desktop colour-matrix backend and for recovery stores, keeps
 * desktop recovery state as JSON, and reports whether a process by a fixed name is running. Save
 * writes a sibling .tmp file first and then moves it over the target, so the target is only
 * replaced by a fully written file.
 */
using System.Diagnostics;
using System.Text.Json;

namespace NightLightMonitor;

internal interface IColorBackend : IDisposable
{
    ColorMatrix Read();
    void Write(ColorMatrix matrix);
}

internal interface IRecoveryStore
{
    RecoveryState? Read();
    void Save(RecoveryState state);
    void Clear();
}

internal interface IGammaRecoveryStore
{
    GammaRecovery? Read();
    void Save(GammaRecovery state);
    void Clear();
}

/// <summary>Keeps the desktop's RecoveryState in one JSON file, written through a temporary file.</summary>
internal sealed class JsonRecoveryStore(string path) : IRecoveryStore
{
    public RecoveryState? Read() => File.Exists(path) ? JsonSerializer.Deserialize<RecoveryState>(File.ReadAllText(path)) : null;

    public void Save(RecoveryState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state));
        File.Move(path + ".tmp", path, true);
    }

    public void Clear() => File.Delete(path);
}

internal static class OtherColorApps
{
    public static bool FluxIsRunning()
    {
        var processes = Process.GetProcessesByName("flux");
        // Each returned Process holds a handle, so all are disposed; the array length still counts
        // them.
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}
