/*
 * Owns the desktop-wide colour matrix through IColorBackend and remembers the matrix it found
 * (original), its last write, and the write before a pending one. Before each write it saves all
 * three to IRecoveryStore, so a later instance can undo a write that was left behind. Every public
 * operation first runs Recover once: if the screen still shows one of the saved matrices, Recover
 * writes original back; otherwise it keeps the foreign colours and sets BlockedReason. Each write
 * is confirmed by reading it back. BlockedReason refuses further work until Retry clears it.
 */
namespace NightLightMonitor;

internal sealed class DesktopColorSession(IColorBackend backend, IRecoveryStore recovery) : IDisplayColorSession
{
    private ColorMatrix? original, last, pendingPrevious;
    private bool recovered, disposed;
    public string? BlockedReason { get; private set; }
    public long FrameSequence { get; private set; }
    public void Prepare()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Recover();
        if (BlockedReason is not null) throw new InvalidOperationException(BlockedReason);
        backend.Read();
    }
    public void Apply(int kelvin) => Apply(ColorFrame.FromKelvin(kelvin));
    public void Apply(ColorFrame color)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Recover();
        if (BlockedReason is not null) throw new InvalidOperationException(BlockedReason);
        var current = backend.Read();
        // Matches, not the element-wise Exact, decides whether the screen still shows the last
        // write; a mismatch means another program changed the colours, so ownership is dropped
        // without restoring.
        if (last is not null && !current.Matches(last))
        {
            BlockedReason = "Andere software heeft de desktopkleuren gewijzigd. De wijziging is behouden; kies Opnieuw proberen.";
            ReleaseOwnership();
            throw new InvalidOperationException(BlockedReason);
        }
        // The base is captured only on the first write, and every later frame is built from it.
        original ??= current;
        var next = original.WithColor(color);
        if (last is not null && Exact(last, next)) return;
        if (current.ToArray().AsSpan().SequenceEqual(next.ToArray()))
        {
            // When the screen already shows the target and nothing has been written yet, the base
            // is dropped so the next call captures it again.
            if (last is null) original = null;
            return;
        }
        // Saved before writing, so a crash during the write still leaves a record that Recover can
        // undo.
        recovery.Save(new RecoveryState(original!.ToArray(), next.ToArray(), (last ?? original).ToArray()));
        // Kept until the write is verified, so Restore also recognises the screen if the new
        // matrix never took effect.
        pendingPrevious = last ?? original;
        last = next;
        try
        {
            WriteVerified(next);
            pendingPrevious = null;
            FrameSequence++;
        }
        catch (InvalidOperationException exception)
        {
            BlockedReason = "De desktopkleurinstelling is niet bevestigd. Het filter is gepauzeerd. " + exception.Message;
            // The restore can fail as well; its message is appended instead of hiding the first
            // failure.
            try { Restore(); }
            catch (InvalidOperationException restoreException) { BlockedReason += " Herstel niet bevestigd: " + restoreException.Message; }
            throw new InvalidOperationException(BlockedReason, exception);
        }
    }
    public bool Restore()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Recover();
        if (last is null) return false;
        var current = backend.Read();
        if (!Exact(current, original!))
        {
            // Writes original back only when the screen shows one of this session's matrices;
            // otherwise it keeps the foreign colours and blocks.
            if (current.Matches(last) || (pendingPrevious is not null && current.Matches(pendingPrevious))) WriteVerified(original!);
            else BlockedReason = "Externe desktopkleuren zijn behouden; herstel van de oorspronkelijke kleuren is niet bevestigd.";
        }
        // Ownership is released in both cases, and the result is false while any block reason
        // exists, including one set earlier.
        ReleaseOwnership();
        return BlockedReason is null;
    }
    /// <summary>
    /// Clears the block even when Restore has just set one, so the next Apply captures the current
    /// screen as its new base.
    /// </summary>
    public void Retry() { Restore(); BlockedReason = null; }
    private void Recover()
    {
        // recovered is set only after a successful pass, so a failed write-back is attempted again
        // on the next call.
        if (recovered) return;
        var saved = recovery.Read();
        if (saved is not null)
        {
            original = new ColorMatrix(saved.Original);
            last = new ColorMatrix(saved.Applied);
            pendingPrevious = saved.PreviousApplied is null ? null : new(saved.PreviousApplied);
            var current = backend.Read();
            if (!Exact(current, original))
            {
                if (current.Matches(last) || (pendingPrevious is not null && current.Matches(pendingPrevious))) WriteVerified(original);
                else BlockedReason = "Externe desktopkleuren zijn behouden na herstel. Kies Opnieuw proberen om deze basis te gebruiken.";
            }
            ReleaseOwnership();
        }
        recovered = true;
    }
    private void ReleaseOwnership()
    {
        recovery.Clear();
        original = last = pendingPrevious = null;
    }
    private void WriteVerified(ColorMatrix matrix)
    {
        backend.Write(matrix);
        if (!backend.Read().Matches(matrix)) throw new InvalidOperationException("Windows bevestigt de gevraagde kleurmatrix niet.");
    }
    private static bool Exact(ColorMatrix first, ColorMatrix second)
        => first.ToArray().AsSpan().SequenceEqual(second.ToArray());
    public void Dispose()
    {
        if (disposed) return;
        try
        {
            Restore();
        }
        finally
        {
            // Set even when Restore throws; the nested finally still disposes the recovery store
            // if disposing the backend throws.
            disposed = true;
            try { backend.Dispose(); }
            finally { (recovery as IDisposable)?.Dispose(); }
        }
    }
}
