/*
 * Scales a remembered original 5×5 color matrix to a kelvin temperature, writes it through the
 * backend and reads it back to confirm. ColorSession saves the original and target to the recovery
 * store before each write, and puts the original back on Restore or Dispose. The first Apply or
 * Restore call consumes any recovery record left by an earlier run. When the backend shows a
 * matrix the session did not write, it stops with a reason instead of overwriting it.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NightLightMonitor;

internal sealed class ColorMatrix
{
    private readonly float[] values;
    public ColorMatrix(float[] values)
    {
        if (values.Length != 25 || values.Any(value => !float.IsFinite(value))) throw new ArgumentException("Een kleurmatrix moet 25 geldige waarden hebben.");
        // The array is cloned here and in ToArray, so callers can never change a matrix after it
        // has been validated.
        this.values = (float[])values.Clone();
    }
    public float[] ToArray() => (float[])values.Clone();
    public static ColorMatrix Identity => new([1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1]);
    /// <summary>
    /// Both arrays hold 25 values, so Zip pairs every element; each pair may differ by at most
    /// 0.00001.
    /// </summary>
    public bool Matches(ColorMatrix other) => values.Zip(other.values).All(pair => Math.Abs(pair.Item1 - pair.Item2) <= 0.00001f);
    public ColorMatrix WithTemperature(int kelvin) { if (kelvin is < ColorTemperatures.Minimum or > ColorTemperatures.Maximum) throw new ArgumentOutOfRangeException(nameof(kelvin)); return WithColor(ColorFrame.FromKelvin(kelvin)); }
    public ColorMatrix WithColor(ColorFrame color)
    {
        if (!double.IsFinite(color.Red) || !double.IsFinite(color.Green) || !double.IsFinite(color.Blue) || color.Red is < 0 or > 1 || color.Green is < 0 or > 1 || color.Blue is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(color));
        var result = ToArray();
        // Scales the first three entries of each row of five; for the identity with red 1, green
        // 0.5 and blue 0.25 the diagonal becomes 1, 0.5, 0.25.
        for (var channel = 0; channel < 5; channel++) { result[channel * 5] *= (float)color.Red; result[channel * 5 + 1] *= (float)color.Green; result[channel * 5 + 2] *= (float)color.Blue; }
        return new ColorMatrix(result);
    }
}

internal sealed record RecoveryState(float[] Original, float[] Applied, float[]? PreviousApplied = null, Guid? JournalId = null);

internal sealed class ColorSession(IColorBackend backend, IRecoveryStore recovery) : IDisposable
{
    private ColorMatrix? original, last;
    private bool recovered;
    public string? BlockedReason { get; private set; }
    public bool IsApplied => last is not null;
    public void Apply(int kelvin)
    {
        Recover(); if (BlockedReason is not null) throw new InvalidOperationException(BlockedReason);
        var current = backend.Read();
        // Our last write has been replaced by other software, so the session forgets its matrices
        // and stays blocked until Retry.
        if (last is not null && !current.Matches(last)) { original = last = null; BlockedReason = "Een ander programma heeft de kleuren gewijzigd. Het filter is gestopt; controleer andere kleurfilters en kies Opnieuw proberen."; recovery.Clear(); throw new InvalidOperationException(BlockedReason); }
        original ??= current;
        var target = original.WithTemperature(kelvin);
        // Skips the write when the display already shows the target.
        if (last is not null && current.Matches(target)) return;
        // Saved before writing, so that if the write lands and the run ends, the next Recover can
        // still put the original back.
        recovery.Save(new(original.ToArray(), target.ToArray()));
        last = target;
        try { WriteVerified(target); }
        catch (InvalidOperationException error) { BlockedReason = error.Message; throw; }
    }
    public bool Restore()
    {
        Recover();
        if (last is null) return false;
        var current = backend.Read();
        // Writes the original back only while the display still shows our matrix.
        if (current.Matches(last)) WriteVerified(original!);
        else if (!current.Matches(original!)) BlockedReason = "Andere software heeft de kleurtransformatie vervangen. Die wijziging is behouden; oorspronkelijke kleuren zijn niet bevestigd.";
        recovery.Clear(); original = last = null;
        return BlockedReason is null;
    }
    public void Retry() { Restore(); BlockedReason = null; }
    private void Recover()
    {
        if (recovered) return;
        var saved = recovery.Read();
        if (saved is not null)
        {
            var savedOriginal = new ColorMatrix(saved.Original);
            var applied = new ColorMatrix(saved.Applied);
            // Only undoes the saved matrix if it is still on screen. If this write throws,
            // recovered stays false and the record is kept, so the next call tries again.
            if (backend.Read().Matches(applied)) WriteVerified(savedOriginal);
            recovery.Clear();
        }
        recovered = true;
    }
    private void WriteVerified(ColorMatrix matrix)
    {
        backend.Write(matrix);
        if (!backend.Read().Matches(matrix)) throw new InvalidOperationException("Windows bevestigt de gevraagde kleurinstelling niet. Het filter is gestopt.");
    }
    /// <summary>
    /// The backend is disposed even when Restore throws.
    /// </summary>
    public void Dispose() { try { Restore(); } finally { backend.Dispose(); } }
}
