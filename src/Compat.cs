/*
 * Adds, as C# extension members, static helpers that net48 lacks: finite checks for float and
 * double, a monotonic millisecond clock and nint.Zero.
 */
using System.Diagnostics;

namespace NightLightMonitor;

/// <summary>Members that net48 lacks and the polyfill packages do not supply.</summary>
internal static class Compat
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Scales Stopwatch ticks by 1000 / Frequency, then the cast truncates toward zero.
    /// </summary>
    extension(Environment)
    {
        /// <summary>Monotonic milliseconds.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}
