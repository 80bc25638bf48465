/*
 * Reaches Windows colour state in two ways: one display's gamma ramp through GDI device contexts,
 * and the whole desktop's 5x5 colour matrix through the Magnification API. Each gamma read or
 * write opens a device context for the display id, makes one call and deletes the context even if
 * the call throws; a null context or a false return becomes an InvalidOperationException. The
 * magnification backend initialises the API in its constructor and releases it in Dispose, so each
 * instance must be disposed when done.
 */
using System.Runtime.InteropServices;

namespace NightLightMonitor;

/// <summary>The Windows route for display gamma; GDI is the only route written.</summary>
internal sealed record WindowsGammaApi(bool UsesColorSystem)
{
    public static WindowsGammaApi Gdi { get; } = new(false);
    /// <summary>
    /// Always resolves to Gdi, whose UsesColorSystem is false.
    /// </summary>
    public static WindowsGammaApi Preferred => Gdi;
}

/// <summary>Reads and writes one display's gamma ramp through GDI.</summary>
internal sealed class WindowsGammaBackend(string displayId, WindowsGammaApi? api = null) : IGammaBackend
{
    /// <summary>
    /// A null api falls back to Preferred.
    /// </summary>
    public WindowsGammaApi Api { get; } = api ?? WindowsGammaApi.Preferred;

    /// <summary>
    /// Nothing is opened per frame, so there is no scope to dispose.
    /// </summary>
    public IDisposable? BeginFrame() => null;

    public GammaRamp Read()
    {
        // GDI's ramp is 3 x 256 entries: red, then green, then blue.
        var values = new ushort[768];
        WithDevice(dc => GetDeviceGammaRamp(dc, values), "De gammacurve van dit scherm kon niet worden gelezen.");
        return new GammaRamp(values);
    }

    public void Write(GammaRamp ramp)
        => WithDevice(dc => SetDeviceGammaRamp(dc, ramp.ToArray()), "Windows weigert de gammacurve voor dit scherm.");

    private void WithDevice(Func<nint, bool> call, string error)
    {
        // The display id goes in as the driver argument; device, output and init data stay empty.
        var dc = CreateDC(displayId, null, null, IntPtr.Zero);
        if (dc == IntPtr.Zero) throw new InvalidOperationException("Scherm " + displayId + " is niet bereikbaar.");
        try
        {
            if (!call(dc)) throw new InvalidOperationException(error);
        }
        finally { DeleteDC(dc); }
    }

    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode)]
    private static extern nint CreateDC(string driver, string? device, string? output, nint initData);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")]
    private static extern bool GetDeviceGammaRamp(nint dc, [Out] ushort[] ramp);
    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(nint dc, ushort[] ramp);
}

/// <summary>The whole desktop's colour matrix through the Magnification API.</summary>
internal sealed class MagnificationColorBackend : IColorBackend
{
    public MagnificationColorBackend()
    {
        if (!MagInitialize()) throw new InvalidOperationException("De Windows-vergrotingsfunctie kon niet worden gestart.");
    }

    public ColorMatrix Read()
    {
        // 25 floats hold the 5x5 matrix.
        var values = new float[25];
        if (!MagGetFullscreenColorEffect(values)) throw new InvalidOperationException("De desktopkleurmatrix kon niet worden gelezen.");
        return new ColorMatrix(values);
    }

    public void Write(ColorMatrix matrix)
    {
        if (!MagSetFullscreenColorEffect(matrix.ToArray())) throw new InvalidOperationException("Windows weigert de desktopkleurmatrix.");
    }

    public void Dispose() => MagUninitialize();

    [DllImport("Magnification.dll")]
    private static extern bool MagInitialize();
    [DllImport("Magnification.dll")]
    private static extern bool MagUninitialize();
    [DllImport("Magnification.dll")]
    private static extern bool MagGetFullscreenColorEffect([Out] float[] effect);
    [DllImport("Magnification.dll")]
    private static extern bool MagSetFullscreenColorEffect(float[] effect);
}
