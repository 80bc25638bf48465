/*
 * Holds one display's gamma ramp of 768 entries: three channels of 256 16-bit values each. The
 * constructor and ToArray both clone the array, so the ramp never changes after it is built.
 * WithColor scales each channel by its color factor into a new ramp, and two comparisons tell
 * exact equality from approximate equality.
 */
namespace NightLightMonitor;

internal sealed class GammaRamp
{
    private readonly ushort[] values;

    public GammaRamp(ushort[] values)
    {
        if (values.Length != 3 * 256)
            throw new ArgumentException("Een gammacurve moet 768 waarden hebben.");
        this.values = (ushort[])values.Clone();
    }

    public ushort[] ToArray() => (ushort[])values.Clone();
    public bool EqualsExact(GammaRamp other) => values.AsSpan().SequenceEqual(other.values);
    /// <summary>
    /// This comparison is tolerant: each pair of entries may differ by up to 257 and still count as
    /// a match.
    /// </summary>
    public bool Matches(GammaRamp other) =>
        values.Zip(other.values).All(pair => Math.Abs(pair.First - pair.Second) <= 257);

    public GammaRamp WithTemperature(int kelvin) => WithColor(ColorFrame.FromKelvin(kelvin));
    public GammaRamp WithColor(ColorFrame color)
    {
        var result = ToArray();
        var factors = new[] { color.Red, color.Green, color.Blue };
        for (int channel = 0; channel < 3; channel++)
        for (int index = 0; index < 256; index++)
            result[channel * 256 + index] = (ushort)Math.Round(values[channel * 256 + index] * factors[channel]);
        return new GammaRamp(result);
    }
}
