namespace NightLightMonitor;

/// <summary>Channel factors between 0 and 1 for one colour temperature; 6500 K is 1, 1, 1.</summary>
internal readonly record struct ColorFrame(double Kelvin, double Red, double Green, double Blue)
{
    private static readonly (double Red, double Green, double Blue) Daylight = BlackBody(ColorTemperatures.Maximum);

    public static ColorFrame FromKelvin(double kelvin)
    {
        var (red, green, blue) = BlackBody(kelvin);
        return new(kelvin, Factor(red / Daylight.Red), Factor(green / Daylight.Green), Factor(blue / Daylight.Blue));
    }

    private static double Factor(double value) => Math.Min(1, Math.Max(0, value));

    /// <summary>Tanner Helland's fit of the black-body colour, in 0 to 255 per channel.</summary>
    private static (double Red, double Green, double Blue) BlackBody(double kelvin)
    {
        var t = kelvin / 100;
        if (t <= 66)
            return (255, 99.4708025861 * Math.Log(t) - 161.1195681661, t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307);
        return (329.698727446 * Math.Pow(t - 60, -0.1332047592), 288.1221695283 * Math.Pow(t - 60, -0.0755148492), 255);
    }
}

/// <summary>
/// Eases from the applied temperature to the target; times are the controller's clock in
/// milliseconds.
/// </summary>
internal sealed class TemperatureTransition(int start)
{
    private double from = start, seconds = -1;
    private int target = start;
    private long startedAt;
    private ColorFrame applied = ColorFrame.FromKelvin(start);
    private bool confirmed;

    public int Applied => (int)Math.Round(applied.Kelvin);
    public bool IsComplete => confirmed && applied.Kelvin == target;

    /// <summary>A changed target or duration bends the fade from where it stands now.</summary>
    public void Retarget(int target, double seconds, long now)
    {
        if (target == this.target && seconds == this.seconds) return;
        from = this.seconds < 0 ? from : Position(now);
        this.target = target;
        this.seconds = seconds;
        startedAt = now;
    }

    public ColorFrame Sample(long now) => ColorFrame.FromKelvin(Position(now));

    public void Confirm(ColorFrame frame)
    {
        applied = frame;
        confirmed = true;
    }

    private double Position(long now)
    {
        var progress = seconds <= 0 ? 1 : Math.Min(1, Math.Max(0, (now - startedAt) / (seconds * 1000)));
        if (progress >= 1) return target;
        var eased = progress * progress * (3 - 2 * progress);
        return from + (target - from) * eased;
    }
}
