/*
 * End-to-end tests of the controller, worker, session factory, settings writer and application
 * list over the Rig's fakes. Most tests move the clock by hand and check both the per-display
 * status and the ramp or matrix left behind; worker tests instead poll until the revision they
 * submitted has been handled.
 */
using Xunit;

namespace NightLightMonitor.Tests;

public class JobTests
{
    [Fact]
    public void PerDisplayFilterFadesToTheChosenTemperature()
    {
        var rig = new Rig();
        var settings = Rig.Settings();
        // The first update only starts the fade, so the status is the transition text from 6500 K
        // towards 2700 K.
        Assert.StartsWith("Overgang: 6500 K → 2700 K", rig.Update(settings)["A"]);
        // Jumping 60 s ends the 1 s fade, so the next update reports the target as applied.
        rig.Now += 60_000;
        Assert.Equal("Filter actief", rig.Update(settings)["A"]);
        Assert.Equal(2700, rig.Controller.AppliedTemperatures["A"]);
        Rig.AssertWarm(rig.RampOf("A"));
    }

    [Fact]
    public void StoppingTheWorkerRestoresTheOriginalColours()
    {
        var rig = new Rig();
        // The third argument answers whether another colour tool runs;
        // AnotherColourToolPausesTheFilter passes true and gets a paused status.
        var worker = new ColorWorker(rig.Controller, null, () => false);
        var settings = Rig.Settings();
        // Zero seconds makes the fade jump at once, so one handled request warms the ramp.
        settings.TransitionSeconds = 0;
        worker.Submit(new ColorRequest(1, settings, rig.Displays, Rig.Desktop, []));
        Assert.Equal("Filter actief", Rig.WaitFor(worker, state => state.Revision == 1).States["A"]);
        Rig.AssertWarm(rig.RampOf("A"));
        // The test expects no error from stopping and the linear ramp back afterwards.
        Assert.Null(worker.StopAsync().GetAwaiter().GetResult());
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("A"));
    }

    [Fact]
    public void WholeDesktopFilterPutsTheTemperatureInTheColourMatrix()
    {
        var rig = new Rig(desktop: true);
        var states = rig.Settle(Rig.Settings());
        Assert.All(rig.Displays, display => Assert.Equal("Filter actief", states[display.Id]));
        // With the desktop session the temperature lands in the matrix and no gamma fake is ever
        // created.
        Assert.True(rig.Desk.Matrix.Matches(ColorMatrix.Identity.WithTemperature(2700)));
        Assert.Empty(rig.Ramps);
    }

    [Fact]
    public void FilterOffRestoresTheOriginalRampAndMatrix()
    {
        var rig = new Rig();
        var settings = Rig.Settings();
        rig.Settle(settings);
        settings.Enabled = false;
        Assert.StartsWith("Uitgeschakeld", rig.Update(settings)["A"]);
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("A"));

        // A second rig repeats the on-then-off check for the desktop matrix, which must return to
        // identity.
        var desktop = new Rig(desktop: true);
        settings.Enabled = true;
        desktop.Settle(settings);
        settings.Enabled = false;
        desktop.Update(settings);
        Assert.Equal(ColorMatrix.Identity.ToArray(), desktop.Desk.Matrix.ToArray());
    }

    [Fact]
    public void OutsideTheScheduleTheColoursStay()
    {
        var rig = new Rig();
        var settings = Rig.Settings();
        settings.Schedule = true;
        // A window starting two hours from now and ending an hour later never contains the present
        // time, even when it crosses midnight.
        settings.From = DateTime.Now.AddHours(2).ToString("HH:mm");
        settings.To = DateTime.Now.AddHours(3).ToString("HH:mm");
        Assert.Equal("Buiten het tijdschema", rig.Settle(settings)["A"]);
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("A"));
    }

    [Fact]
    public void AnExcludedDisplayKeepsItsColours()
    {
        var rig = new Rig(desktop: true);
        var settings = Rig.Settings();
        // Lower-case "b" still excludes display B, so ids are expected to match regardless of
        // case; with a display excluded, A is warmed through its own ramp and the desktop matrix
        // stays identity.
        settings.ExcludedDisplayIds.Add("b");
        var states = rig.Settle(settings);
        Assert.Equal("Scherm uitgesloten", states["B"]);
        Assert.Equal("Filter actief", states["A"]);
        Rig.AssertWarm(rig.RampOf("A"));
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("B"));
        Assert.Equal(ColorMatrix.Identity.ToArray(), rig.Desk.Matrix.ToArray());
    }

    [Fact]
    public void AnExcludedAppInFrontPausesItsDisplay()
    {
        var rig = new Rig();
        var settings = Rig.Settings();
        // Condition and Scope default to Always and AppDisplay, the first enum members.
        settings.Rules.Add(new AppRule { ProcessName = "game" });
        // The window reports "Game" on display A while the rule says "game", so names match
        // regardless of case.
        var game = new ForegroundInfo("Game", false, false, true, "A");
        var states = rig.Settle(settings, game);
        Assert.Equal("Uitgesloten app: game", states["A"]);
        Assert.Equal("Filter actief", states["B"]);
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("A"));

        // AllDisplays pauses display B too; FullscreenOnly lets B apply again while the game is
        // windowed, and the reason gains a fullscreen suffix once it is fullscreen.
        settings.Rules[0].Scope = ExclusionScope.AllDisplays;
        Assert.False(FilterPolicy.ForDisplay(settings, rig.Displays[1], game, TimeSpan.Zero).Apply);
        settings.Rules[0].Condition = ExclusionCondition.FullscreenOnly;
        Assert.True(FilterPolicy.ForDisplay(settings, rig.Displays[1], game, TimeSpan.Zero).Apply);
        Assert.Equal("Uitgesloten app: game (fullscreen)",
            FilterPolicy.ForDisplay(settings, rig.Displays[1], game with { IsFullscreen = true }, TimeSpan.Zero).Reason);
    }

    [Fact]
    public void EveryFullscreenAppPausesItsDisplay()
    {
        var rig = new Rig(desktop: true);
        var settings = Rig.Settings();
        settings.PauseAllFullscreenApps = true;
        // Only the display holding the fullscreen window pauses; B keeps the filter.
        var states = rig.Settle(settings, new ForegroundInfo("video", true, false, true, "A"));
        Assert.Equal("Fullscreen-app op dit scherm", states["A"]);
        Assert.Equal("Filter actief", states["B"]);
    }

    [Fact]
    public void AnotherColourToolPausesTheFilter()
    {
        var rig = new Rig();
        // With the check returning true the worker reports a pause, and after stopping the ramp is
        // still linear.
        var worker = new ColorWorker(rig.Controller, null, () => true);
        worker.Submit(new ColorRequest(1, Rig.Settings(), rig.Displays, Rig.Desktop, []));
        Assert.Equal("f.lux is ook actief; gepauzeerd", Rig.WaitFor(worker, state => state.Revision == 1).States["A"]);
        Assert.Null(worker.StopAsync().GetAwaiter().GetResult());
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("A"));
    }

    [Fact]
    public void AForeignRampChangeBlocksAndRetryStartsFromTheNewColours()
    {
        var rig = new Rig();
        var settings = Rig.Settings();
        rig.Settle(settings);
        // i % 256 * 200 tops out at 255 * 200 = 51000, so it differs from every linear ramp entry
        // above zero.
        var foreign = new GammaRamp(Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * 200)).ToArray());
        rig.Ramps["A"].Ramp = foreign;
        settings.Temperature = 3000;
        rig.Update(settings);                               // the fade bends from 2700 K
        // Half a second into the new fade, the update reports the outside change, records a
        // problem and leaves the foreign ramp in place.
        rig.Now += 500;
        Assert.StartsWith("Kleuren gewijzigd door Windows of andere software.", rig.Update(settings)["A"]);
        Assert.NotEmpty(rig.Controller.Problems);
        Assert.Same(foreign, rig.Ramps["A"].Ramp);

        // After Retry the foreign ramp becomes the base: the settled ramp equals it warmed to 3000
        // K, and the problem list empties.
        rig.Controller.Retry();
        Assert.Equal("Filter actief", rig.Settle(settings)["A"]);
        Assert.Equal(foreign.WithTemperature(3000).ToArray(), rig.RampOf("A"));
        Assert.Empty(rig.Controller.Problems);
    }

    [Fact]
    public void TheNextSessionUndoesTheRampOfACrashedOne()
    {
        var rig = new Rig();
        var display = rig.Displays[0];
        var store = new GammaRecoveryStore(GammaRecoveryStore.PathFor(rig.Directory, display.Id));
        // Apply writes the warm ramp and its recovery data directly, without going through the
        // factory.
        new GammaSession(rig.Backend(display), store).Apply(2700);
        store.Dispose();                                    // the process died: no restore
        Rig.AssertWarm(rig.RampOf("A"));
        Assert.True(rig.Factory.HasRecovery(display));

        // Preparing a new session puts the linear ramp back and removes the recovery data.
        rig.Factory.Create(display).Prepare();
        Assert.Equal(FakeGamma.Linear.ToArray(), rig.RampOf("A"));
        Assert.False(rig.Factory.HasRecovery(display));
    }

    [Fact]
    public void SettingsSurviveARestart()
    {
        var folder = Path.Combine(Path.GetTempPath(), "nlm-" + Guid.NewGuid());
        var path = Path.Combine(folder, "settings.json");
        // A missing file loads the defaults.
        Assert.Equal(new AppSettings().Temperature, SettingsStore.Load(path).Temperature);
        var settings = Rig.Settings(1900);
        settings.Rules.Add(new AppRule { ProcessName = "game", Condition = ExclusionCondition.FullscreenOnly, Scope = ExclusionScope.AllDisplays });
        settings.ExcludedDisplayIds.Add("B");
        var writer = new SettingsWriter(path);
        writer.Save(settings);
        writer.FinishAsync().GetAwaiter().GetResult();
        Assert.Null(writer.Error);
        var loaded = SettingsStore.Load(path);
        Assert.Equal((1900, 1, "B"), (loaded.Temperature, loaded.TransitionSeconds, loaded.ExcludedDisplayIds.Single()));
        Assert.Equal((ExclusionCondition.FullscreenOnly, ExclusionScope.AllDisplays), (loaded.Rules[0].Condition, loaded.Rules[0].Scope));

        // Save and FinishAsync are expected not to throw; the failure is kept in Error.
        var failing = new SettingsWriter(Path.Combine(path, "settings.json"));  // a file stands where the folder should be
        failing.Save(settings);
        failing.FinishAsync().GetAwaiter().GetResult();
        Assert.StartsWith("Instellingen opslaan mislukt", failing.Error);
    }

    [Fact]
    public void TheApplicationListMergesWindowsAndRules()
    {
        List<AppRule> rules = [new() { ProcessName = "CHROME" }, new() { ProcessName = "game" }];
        // Both chrome windows fold into one entry under the CHROME rule, shown as Fullscreen
        // because one window is; game has a rule but no window; notepad runs without a rule.
        var entries = RunningApplications.Merge(
            [new("chrome", "Google", false, "A"), new("Chrome", "Mail", true, "B"), new("notepad", "notepad", false, "A")], rules, "notepad");
        Assert.Equal(["Google (chrome)", "game", "notepad"], entries.Select(entry => entry.Name));
        Assert.Equal(["Fullscreen", "Niet gestart", "Actief"], entries.Select(entry => entry.Status));
        Assert.Equal([true, true, false], entries.Select(entry => entry.Excluded));

        // Excluding notepad adds a rule, changing chrome's scope edits the CHROME rule in place
        // with its spelling kept, and un-excluding game removes its rule.
        entries[2].Excluded = true;
        RunningApplications.SaveChoice(rules, entries[2]);
        entries[0].Scope = ExclusionScope.AllDisplays;
        RunningApplications.SaveChoice(rules, entries[0]);
        entries[1].Excluded = false;
        RunningApplications.SaveChoice(rules, entries[1]);
        Assert.Equal(["CHROME", "notepad"], rules.Select(rule => rule.ProcessName));
        Assert.Equal(ExclusionScope.AllDisplays, rules[0].Scope);

        // The later observations, this program's own name in other case, the rig's desktop and a
        // foreground with its last flag false, leave notepad as the recent app.
        var recent = new RecentApplication("NightLightMonitor");
        recent.Observe(new ForegroundInfo("notepad", false, false, true));
        recent.Observe(new ForegroundInfo("nightlightmonitor", false, false, true));
        recent.Observe(Rig.Desktop);
        recent.Observe(new ForegroundInfo("unknown", false, false, false));
        Assert.Equal("notepad", recent.ProcessName);
    }
}
