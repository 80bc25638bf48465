/*
 * Defines the allowed kelvin range and the named presets, and turns a kelvin value into a display
 * label.
 */
namespace NightLightMonitor;

internal sealed record ColorPreset(int Kelvin, string Name)
{ public string Label => Kelvin == 0 ? Name : $"{Kelvin} K — {Name}"; public override string ToString() => Label; }

internal static class ColorTemperatures
{
    public const int Minimum = 1200, Maximum = 6500;
    public static IReadOnlyList<ColorPreset> Presets { get; } = Array.AsReadOnly(new[] { new ColorPreset(1200, "Ember"), new ColorPreset(1900, "Candle"), new ColorPreset(2300, "Dim Incandescent"), new ColorPreset(2700, "Incandescent"), new ColorPreset(3400, "Halogen"), new ColorPreset(4200, "Fluorescent"), new ColorPreset(5500, "Sunlight"), new ColorPreset(6500, "Daylight") });
    /// <summary>
    /// A value with no preset gets a custom label, so 3000 gives "3000 K — Aangepast".
    /// </summary>
    public static string Describe(int kelvin) => Presets.FirstOrDefault(preset => preset.Kelvin == kelvin)?.Label ?? $"{kelvin} K — Aangepast";
}
