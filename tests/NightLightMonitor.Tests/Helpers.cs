/*
 * Test doubles and a rig that wire DisplayFilterController as the app does, over in-memory gamma
 * and matrix backends, a fresh temp folder and a clock moved by hand. A test sets Now, calls
 * Update or Settle, then checks statuses and what the fakes hold. WaitFor polls a worker every 10
 * ms for at most 10 s and returns the last state even if the condition never held.
 */
using Xunit;

namespace NightLightMonitor.Tests;

/// <summary>Stands where Windows would answer: keeps the last ramp written.</summary>
internal sealed class FakeGamma : IGammaBackend
{
    /// <summary>
    /// i % 256 * 257 maps 0..255 onto 0..65535 (255 * 257 = 65535), repeated for each of the three
    /// channels.
    /// </summary>
    public static readonly GammaRamp Linear = new(Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * 257)).ToArray());
    public GammaRamp Ramp = Linear;
    public GammaRamp Read() => Ramp;
    public void Write(GammaRamp ramp) => Ramp = ramp;
    public IDisposable? BeginFrame() => null;
}

/// <summary>Stands where Windows would answer: keeps the last colour matrix written.</summary>
internal sealed class FakeMatrix : IColorBackend
{
    public ColorMatrix Matrix = ColorMatrix.Identity;
    public ColorMatrix Read() => Matrix;
    public void Write(ColorMatrix matrix) => Matrix = matrix;
    public void Dispose() { }
}

/// <summary>The controller joined as Form1 joins it, over fake backends and a manual clock.</summary>
internal sealed class Rig
{
    public static readonly ForegroundInfo Desktop = new("", false, true, true);
    public readonly string Directory = Path.Combine(Path.GetTempPath(), "nlm-" + Guid.NewGuid());
    public readonly Dictionary<string, FakeGamma> Ramps = [];
    public readonly FakeMatrix Desk = new();
    public readonly DisplayInfo[] Displays = [new("A", "A", "Scherm 1", 1920, 1080, true, null), new("B", "B", "Scherm 2", 1280, 1024, false, null)];
    public readonly GammaSessionFactory Factory;
    public readonly DisplayFilterController Controller;
    public long Now;

    public Rig(bool desktop = false)
    {
        Factory = new(Directory, false, Backend, Backend);
        // The clock lambda reads Now on each call; the desktop session factory is passed only when
        // desktop is true.
        Controller = new(Factory.Create, Factory.HasRecovery, () => Now,
            desktop ? () => new DesktopColorSession(Desk, new JsonRecoveryStore(Path.Combine(Directory, "desktop.json"))) : null);
    }

    /// <summary>
    /// One fake per display id, created on first request and kept, so sessions and later reads see
    /// the same ramp.
    /// </summary>
    public FakeGamma Backend(DisplayInfo display) => Ramps.TryGetValue(display.Id, out var backend) ? backend : Ramps[display.Id] = new();

    /// <summary>
    /// A display whose fake was never created reads as the linear ramp.
    /// </summary>
    public ushort[] RampOf(string id) => (Ramps.TryGetValue(id, out var backend) ? backend.Ramp : FakeGamma.Linear).ToArray();

    public IReadOnlyDictionary<string, string> Update(AppSettings settings, ForegroundInfo? foreground = null)
        => Controller.Update(Displays, settings, foreground ?? Desktop, false, []);

    /// <summary>Updates once to start the fade and once after it has ended.</summary>
    public IReadOnlyDictionary<string, string> Settle(AppSettings settings, ForegroundInfo? foreground = null)
    {
        Update(settings, foreground);
        // 60 s lies far beyond the 1 s fade that Settings sets.
        Now += 60_000;
        return Update(settings, foreground);
    }

    public static AppSettings Settings(int kelvin = 2700) => new() { Temperature = kelvin, TransitionSeconds = 1 };

    public static void AssertWarm(ushort[] ramp)
    {
        // Index 255 is red's top entry and 767 blue's: red stays full while blue drops below 60%
        // of 65535.
        Assert.Equal(65535, ramp[255]);
        Assert.True(ramp[767] < 65535 * 0.6, "blue lowered");
    }

    public static ColorWorkerState WaitFor(ColorWorker worker, Func<ColorWorkerState, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done(worker.State) && DateTime.UtcNow < until) Thread.Sleep(10);
        return worker.State;
    }
}
