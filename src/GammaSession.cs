/*
 * Drives one display's gamma ramp through a backend, pairing each write with a saved recovery
 * record so colors can be put back after a crash. Each public operation first runs Recover once
 * per session. Recover restores the original ramp if the stored record shows our ramp still on
 * screen, then clears the record. Apply saves the target before writing it and then reads it back.
 * A screen ramp that no longer matches our last write means other software took over, and the
 * session blocks until Retry. The factory chooses which backend and recovery file a display uses.
 */
namespace NightLightMonitor;

internal interface IGammaBackend
{
    GammaRamp Read();
    void Write(GammaRamp ramp);
    IDisposable? BeginFrame();
}

internal interface IDisplayColorSession : IDisposable
{
    void Apply(int kelvin);

    void Apply(ColorFrame frame);
    void Prepare();
    bool Restore();
    void Retry();
    string? BlockedReason { get; }
    long FrameSequence { get; }
}

internal sealed class GammaSession : IDisplayColorSession
{
    private readonly IGammaBackend backend;
    private readonly IGammaRecoveryStore recovery;
    /// <summary>
    /// This is the ramp captured before our first write. Every target is derived from it rather
    /// than from the current screen, so color changes do not compound.
    /// </summary>
    private GammaRamp? original;
    private GammaRamp? last;
    /// <summary>
    /// Holds the ramp that was on screen before a write that is still unconfirmed. Restore accepts
    /// it as ours if that write fails partway.
    /// </summary>
    private GammaRamp? pendingPrevious;
    private bool recovered;
    /// <summary>
    /// A TickCount64 deadline: until it passes, Apply with the same color skips reading the screen.
    /// </summary>
    private long nextOwnershipCheck;
    private ColorFrame lastColor;

    public string? BlockedReason { get; private set; }
    public long FrameSequence { get; private set; }

    public GammaSession(IGammaBackend backend, IGammaRecoveryStore recovery)
    {
        this.backend = backend;
        this.recovery = recovery;
    }

    public void Prepare()
    {
        // Groups this operation's reads and writes in one backend frame; a null from BeginFrame is
        // accepted by using.
        using var frame = backend.BeginFrame();
        Recover();
        if (BlockedReason is not null) throw new InvalidOperationException(BlockedReason);
        backend.Read();
    }

    public void Apply(int kelvin) => Apply(ColorFrame.FromKelvin(kelvin));

    public void Apply(ColorFrame color)
    {
        if (BlockedReason is not null) throw new InvalidOperationException(BlockedReason);
        // A repeat of the same color within 2000 ms of the last check returns at once. After that,
        // the same color still triggers a read to confirm ownership.
        if (last is not null && color == lastColor && Environment.TickCount64 < nextOwnershipCheck)
            return;
        using var frame = backend.BeginFrame();
        Recover();
        if (BlockedReason is not null) throw new InvalidOperationException(BlockedReason);
        var current = backend.Read();
        nextOwnershipCheck = Environment.TickCount64 + 2000;
        if (last is not null && !current.Matches(last))
        {
            // Another tool owns gamma now; never carry our old base into a separate app.
            original = last = null;
            BlockedReason = "Kleuren gewijzigd door Windows of andere software. Kies Opnieuw proberen om de nieuwe basis te gebruiken.";
            // Deleting the record keeps a later launch from restoring over the other software's
            // colors.
            recovery.Clear();
            throw new InvalidOperationException(BlockedReason);
        }
        // Only the first Apply after a reset captures the base.
        original ??= current;
        var target = original.WithColor(color);
        // The screen already shows the target and we have written nothing, so there is nothing to
        // undo. The base is dropped and will be captured again next time.
        if (last is null && current.EqualsExact(target)) { original = null; return; }
        // For example, asking for the same color again yields a target equal to the last write, so
        // only lastColor changes.
        if (last is not null && target.EqualsExact(last)) { lastColor = color; return; }
        // The screen already holds the new target exactly, so nothing is written and last keeps
        // the previous ramp.
        if (last is not null && current.EqualsExact(target)) { lastColor = color; return; }

        // The record is saved before the write. If the process dies mid-write, the record names
        // the original, the target and the previous ramp, so Recover can recognize either ramp.
        recovery.Save(new GammaRecovery(original.ToArray(), target.ToArray(), last?.ToArray()));
        // last moves to the target before the write, so Restore treats the target as ours even if
        // verification fails.
        pendingPrevious = last;
        last = target;
        lastColor = color;
        try
        {
            WriteVerified(target);
            pendingPrevious = null;
            FrameSequence++;
        }
        catch (InvalidOperationException ex)
        {
            BlockedReason = $"{color.Kelvin:F0} K is niet bevestigd door de videodriver. Kies een hogere temperatuur en daarna Opnieuw proberen. " + ex.Message;
            // After a failed write, Restore tries to bring the original back; if that fails too,
            // both messages are kept.
            try { Restore(); }
            catch (InvalidOperationException innerEx) { BlockedReason += " Herstel niet bevestigd: " + innerEx.Message; }
            throw new InvalidOperationException(BlockedReason, ex);
        }
    }

    public bool Restore()
    {
        // Nothing to do once recovery has run and none of our ramps is on screen.
        if (recovered && last is null) return false;
        using var frame = backend.BeginFrame();
        Recover();
        if (last is null) return false;
        var current = backend.Read();
        // An exact original needs no write, but the record is still cleared below.
        if (!current.EqualsExact(original!))
        {
            // Writes the original only over a ramp we put there. An unknown ramp is left alone,
            // and is reported unless it is already close to the original.
            if (current.Matches(last) || pendingPrevious is not null && current.Matches(pendingPrevious))
                WriteVerified(original!);
            else if (!current.Matches(original!))
                BlockedReason = "Externe kleurwijziging behouden; herstel van de oorspronkelijke kleuren niet bevestigd.";
        }
        recovery.Clear();
        original = last = pendingPrevious = null;
        // Also returns false when BlockedReason was already set, for example by a failed Apply.
        return BlockedReason is null;
    }

    public void Retry()
    {
        // Restores first, so the next Apply captures the then-current ramp as its new base. Once
        // Restore returns, the block is lifted even if Restore reported a problem.
        Restore();
        BlockedReason = null;
        nextOwnershipCheck = 0;
    }

    private void Recover()
    {
        // Runs at most once per session; later calls rely on in-memory state.
        if (recovered)
            return;
        var state = recovery.Read();
        if (state is not null)
        {
            var current = backend.Read();
            var original = new GammaRamp(state.Original);
            // Restores only when the screen still matches a ramp we recorded, never over a ramp
            // set by other software.
            if (!current.EqualsExact(original)
                && (current.Matches(new GammaRamp(state.Applied)) || state.PreviousApplied is not null && current.Matches(new GammaRamp(state.PreviousApplied))))
            {
                WriteVerified(original);
            }
            // The record is cleared even when nothing was written, so it is acted on only once.
            recovery.Clear();
        }
        recovered = true;
    }

    private void WriteVerified(GammaRamp ramp)
    {
        backend.Write(ramp);
        // The read-back must match within the Matches tolerance; a driver that does not take the
        // ramp fails here.
        if (!backend.Read().Matches(ramp))
            throw new InvalidOperationException("De videodriver bevestigt de kleurwijziging niet. Dit scherm is gepauzeerd.");
    }

    public void Dispose()
    {
        // The store is disposed even if Restore throws.
        try { Restore(); }
        finally { (recovery as IDisposable)?.Dispose(); }
    }
}

internal sealed class GammaSessionFactory
{
    private readonly string directory;
    private readonly bool usesColorSystem;
    private readonly Func<DisplayInfo, IGammaBackend> createBackend;
    private readonly Func<DisplayInfo, IGammaBackend> createLegacyBackend;

    public GammaSessionFactory(string directory, bool usesColorSystem,
        Func<DisplayInfo, IGammaBackend> createBackend, Func<DisplayInfo, IGammaBackend> createLegacyBackend)
    {
        this.directory = directory;
        this.usesColorSystem = usesColorSystem;
        this.createBackend = createBackend;
        this.createLegacyBackend = createLegacyBackend;
    }

    public static GammaSessionFactory ForWindows(string directory) => new(
        directory,
        WindowsGammaApi.Preferred.UsesColorSystem,
        display => new WindowsGammaBackend(display.Id),
        display => new WindowsGammaBackend(display.Id, WindowsGammaApi.Gdi));

    /// <summary>
    /// Color-system records live in a subdirectory, so the two routes never share a recovery file.
    /// </summary>
    private string ColorSystemPath(DisplayInfo display) => GammaRecoveryStore.PathFor(Path.Combine(directory, "color-system"), display.Id);
    private string CurrentPath(DisplayInfo display) => usesColorSystem ? ColorSystemPath(display) : LegacyPath(display);
    private string LegacyPath(DisplayInfo display) => GammaRecoveryStore.PathFor(directory, display.Id);
    public bool HasRecovery(DisplayInfo display) => File.Exists(ColorSystemPath(display)) || File.Exists(LegacyPath(display));

    public IDisplayColorSession Create(DisplayInfo display)
    {
        // The legacy route cannot handle a record left by the color-system route, so no session is
        // created and that record is kept.
        if (!usesColorSystem && File.Exists(ColorSystemPath(display)))
            throw new InvalidOperationException("Er staat kleurherstel klaar waarvoor de Windows-kleurbeheerroute niet beschikbaar is. Het scherm blijft ongefilterd.");

        // GDI ramps and Windows color profiles are separate Windows color paths.
        // Never let a later launch under another build erase or reapply the wrong one.
        if (usesColorSystem && File.Exists(LegacyPath(display)))
        {
            // Restore on a fresh session runs Recover, which puts back a legacy ramp still on
            // screen and deletes the legacy record. Disposing the session then closes that store.
            using var legacy = new GammaSession(createLegacyBackend(display), new GammaRecoveryStore(LegacyPath(display)));
            legacy.Restore();
        }
        return new GammaSession(createBackend(display), new GammaRecoveryStore(CurrentPath(display)));
    }
}
