/*
 * Unit tests of the parts beneath the controller: the eased transition, kelvin-to-factor
 * conversion, schedule parsing and midnight wrap, rule matching, the slotted gamma recovery file,
 * input checks on matrices and ramps, and the session runner after stop.
 */
using Xunit;

namespace NightLightMonitor.Tests;

public class RuleTests
{
    [Fact]
    public void TransitionEasesBendsAndJumps()
    {
        var fade = new TemperatureTransition(6500);
        // Smoothstep 3p² - 2p³ at 500 ms gives p = 0.5 and eased 0.5, so the sample is 6500 +
        // (2700 - 6500) * 0.5 = 4600 K.
        fade.Retarget(2700, 1, 0);
        Assert.Equal(6500, fade.Sample(0).Kelvin);
        Assert.InRange(fade.Sample(500).Kelvin, 2701, 6499);
        var end = fade.Sample(1000);
        Assert.Equal(2700, end.Kelvin);
        // IsComplete needs a confirmed frame at the target kelvin, so confirming the midpoint is
        // not enough.
        fade.Confirm(fade.Sample(500));
        Assert.False(fade.IsComplete);
        fade.Confirm(end);
        Assert.True(fade.IsComplete);
        Assert.Equal(2700, fade.Applied);

        var bent = new TemperatureTransition(6500);
        bent.Retarget(2700, 1, 0);
        var middle = bent.Sample(500).Kelvin;
        // Retargeting at 500 ms starts from the current position, so the same instant samples
        // unchanged; 1500 ms is one full second later, the end.
        bent.Retarget(5000, 1, 500);
        Assert.Equal(middle, bent.Sample(500).Kelvin, 6);
        Assert.Equal(5000, bent.Sample(1500).Kelvin);

        var jump = new TemperatureTransition(6500);
        jump.Retarget(3000, 0, 0);
        Assert.Equal(3000, jump.Sample(0).Kelvin);
    }

    [Fact]
    public void KelvinGivesFactorsWithinZeroAndOne()
    {
        Assert.Equal(new ColorFrame(6500, 1, 1, 1), ColorFrame.FromKelvin(6500));
        var previous = ColorFrame.FromKelvin(ColorTemperatures.Minimum);
        // Every 100 K step must keep factors within 0..1 and never lower green or blue.
        for (var kelvin = ColorTemperatures.Minimum; kelvin <= ColorTemperatures.Maximum; kelvin += 100)
        {
            var frame = ColorFrame.FromKelvin(kelvin);
            Assert.All(new[] { frame.Red, frame.Green, frame.Blue }, factor => Assert.InRange(factor, 0, 1));
            Assert.True(frame.Green >= previous.Green && frame.Blue >= previous.Blue, $"{kelvin} K is not cooler");
            previous = frame;
        }
    }

    [Fact]
    public void ScheduleWrapsMidnightAndParsesWithFallbacks()
    {
        TimeSpan At(int hours, int minutes = 0) => new(hours, minutes, 0);
        // 20:00 to 07:00 wraps midnight: 23:00 and 06:59 are inside, 07:00 is not, so the end is
        // exclusive.
        Assert.True(FilterPolicy.IsScheduled(At(23), At(20), At(7)));
        Assert.True(FilterPolicy.IsScheduled(At(6, 59), At(20), At(7)));
        Assert.False(FilterPolicy.IsScheduled(At(7), At(20), At(7)));
        Assert.False(FilterPolicy.IsScheduled(At(8, 59), At(9), At(17)));
        // Equal start and end count as the whole day.
        Assert.True(FilterPolicy.IsScheduled(At(3), At(9), At(9)));
        Assert.Equal(At(21, 30), FilterPolicy.ParseTime("21:30", 20));
        // Hour 25, a day-prefixed span and null all fall back to the given default hour.
        Assert.Equal(At(20), FilterPolicy.ParseTime("25:00", 20));
        Assert.Equal(At(7), FilterPolicy.ParseTime("1.02:00", 7));
        Assert.Equal(At(7), FilterPolicy.ParseTime(null, 7));
    }

    [Fact]
    public void RulesMatchAppsByNameAndUnknownAppsPause()
    {
        // The rule holds a quoted full path, yet it matches "GAME" and not "gamer".
        var settings = new AppSettings { Rules = [new AppRule { ProcessName = "\"C:/Games/game.exe\"" }] };
        var display = new DisplayInfo("A", "A", "Scherm 1", 1920, 1080, true, null);
        Assert.False(FilterPolicy.ForDisplay(settings, display, new("GAME", false, false, true, "A"), TimeSpan.Zero).Apply);
        Assert.True(FilterPolicy.ForDisplay(settings, display, new("gamer", false, false, true, "A"), TimeSpan.Zero).Apply);
        Assert.Equal("Actieve app onbekend; tijdelijk gepauzeerd",
            FilterPolicy.ForDisplay(settings, display, new("", false, false, false), TimeSpan.Zero).Reason);
    }

    [Fact]
    public void RecoveryStoreReadsTheNewestIntactSlotAndRefusesANewBaseline()
    {
        var path = Path.Combine(Path.GetTempPath(), "nlm-" + Guid.NewGuid(), "display.json");
        ushort[] Ramp(int step) => Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * step)).ToArray();
        var store = new GammaRecoveryStore(path);
        store.Save(new GammaRecovery(Ramp(257), Ramp(200)));
        // Same original, so accepted and its applied ramp is read back; a new original is refused.
        store.Save(new GammaRecovery(Ramp(257), Ramp(150), Ramp(200)));
        Assert.Equal(Ramp(150), store.Read()!.Applied);
        Assert.Throws<InvalidOperationException>(() => store.Save(new GammaRecovery(Ramp(250), Ramp(100))));
        store.Dispose();

        using (var frames = new FileStream(path + ".frames", FileMode.Open))
        {
            frames.Position = 16 + 100;                     // frame 2 lies in slot 0: tear it
            frames.WriteByte(0xFF);
        }
        // After the change the reader skips the damaged slot and returns the first save's ramps.
        var read = new GammaRecoveryStore(path).Read()!;
        Assert.Equal(Ramp(257), read.Original);
        Assert.Equal(Ramp(200), read.Applied);
    }

    [Fact]
    public void MatricesAndRampsRejectBadInput()
    {
        // 24 floats, NaN entries, 7000 K, a factor above 1 and 767 entries are all refused.
        Assert.Throws<ArgumentException>(() => new ColorMatrix(new float[24]));
        Assert.Throws<ArgumentException>(() => new ColorMatrix(Enumerable.Repeat(float.NaN, 25).ToArray()));
        Assert.Throws<ArgumentOutOfRangeException>(() => ColorMatrix.Identity.WithTemperature(7000));
        Assert.Throws<ArgumentOutOfRangeException>(() => ColorMatrix.Identity.WithColor(new ColorFrame(0, 1.5, 1, 1)));
        Assert.Throws<ArgumentException>(() => new GammaRamp(new ushort[767]));
    }

    [Fact]
    public void RunnerAnswersJobsAfterStopWithAnError()
    {
        var desk = new FakeMatrix();
        var runner = new DisplaySessionRunner(() => new DesktopColorSession(desk, new JsonRecoveryStore(Path.Combine(Path.GetTempPath(), "nlm-" + Guid.NewGuid(), "desktop.json"))), "test");
        Assert.Null(runner.Execute(session => session.Apply(2700)).GetAwaiter().GetResult());
        // Stopping restores identity; a job submitted afterwards completes with an error instead
        // of running.
        Assert.Null(runner.StopAsync().GetAwaiter().GetResult());
        Assert.Equal(ColorMatrix.Identity.ToArray(), desk.Matrix.ToArray());
        Assert.Equal("Schermregeling wordt afgesloten.", runner.Execute(session => session.Apply(2700)).GetAwaiter().GetResult()!.Message);
    }
}
