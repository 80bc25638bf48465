using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NightLightMonitor;

/// <summary>
/// Paces work to one wake per 60 Hz frame, waking early when signalled.
/// A high-resolution waitable timer is used where available; otherwise a plain timed wait.
/// </summary>
internal sealed class FramePacer : IDisposable
{
    public const double FrameMilliseconds = 1000.0 / 60;
    private readonly WaitHandle? timer;

    public FramePacer()
    {
        var handle = CreateWaitableTimerEx(nint.Zero, null, 0x2, 0x100002);     // high resolution, synchronize and modify-state access
        // Systems that reject the high-resolution flag get an ordinary waitable timer.
        if (handle.IsInvalid) { handle.Dispose(); handle = CreateWaitableTimerEx(nint.Zero, null, 0, 0x100002); }
        if (handle.IsInvalid) { handle.Dispose(); return; }                     // no timer API on this system: plain sleep
        timer = new TimerHandle(handle);
    }

    public void Wait(AutoResetEvent changed, long frameStarted)
    {
        // frameStarted is a Stopwatch timestamp. After 5 ms of work, about 11.67 ms remain.
        double remaining = FrameMilliseconds - System.Diagnostics.Stopwatch.GetElapsedTime(frameStarted).TotalMilliseconds;
        if (remaining <= 0) return;                                             // rendering took a whole frame already
        if (timer is not null)
        {
            // 11.67 ms becomes -116,666 units. At least one unit, so the timer is always armed.
            long due = -(long)Math.Max(1, remaining * 10000);                   // 100 ns units, negative means relative
            if (SetWaitableTimerEx(timer.SafeWaitHandle, ref due, 0, nint.Zero, nint.Zero, nint.Zero, 0))
            {
                // Returns on whichever comes first. An auto-reset signal is consumed by the wake.
                WaitHandle.WaitAny([changed, timer]);
                return;
            }
        }
        // Rounds up so the fallback never wakes early: 11.67 ms waits 12 ms.
        changed.WaitOne((int)Math.Ceiling(remaining));
    }

    public void Dispose() => timer?.Dispose();

    /// <summary>
    /// Wraps the native handle so it can be passed to WaitAny.
    /// </summary>
    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerEx(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll")]
    private static extern bool SetWaitableTimerEx(SafeWaitHandle timer, ref long due, int period, nint callback, nint argument, nint context, uint tolerance);
}
