/*
 * Main window of the night light tool. It loads the settings, shows them beside a grid of displays
 * and a grid of running applications, and sends the colour worker a request whenever the desktop
 * or a setting changes. Desktop state comes from ReadDesktop, called by foreground monitor events
 * when the hooks work and by the 250 ms timer in any case; it builds a DesktopSnapshot and submits
 * only when displays, windows or foreground differ. The updating flag is set while code fills
 * controls, so their change handlers neither save nor resubmit. Closing waits until the worker has
 * stopped and the settings writer has finished.
 */
using System.Diagnostics;

namespace NightLightMonitor;

public class Form1 : Form
{
    private System.ComponentModel.IContainer? components = null;
    private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NightLightMonitor");
    private static readonly string SettingsPath = Path.Combine(DataFolder, "settings.json");
    /// <summary>
    /// Loaded once when the form is constructed; every edit changes this object and then hands it
    /// to writer.Save.
    /// </summary>
    private readonly AppSettings settings = SettingsStore.Load(SettingsPath);
    private readonly SettingsWriter writer = new(SettingsPath);
    private readonly ColorWorker worker;
    private readonly ForegroundMonitor monitor = new();
    private readonly RecentApplication recent = new(Process.GetCurrentProcess().ProcessName);
    /// <summary>
    /// Windows that became foreground between two reads, so brief activations still reach the
    /// recent-app tracker.
    /// </summary>
    private readonly List<ForegroundInfo> activated = [];
    private DesktopSnapshot? snapshot;
    private IReadOnlyList<ApplicationEntry> entries = [];
    /// <summary>
    /// The last foreground handle seen by polling, used only when the event hooks are unavailable.
    /// </summary>
    private nint lastCaptured;
    /// <summary>
    /// revision numbers each request from 1 upward. retryVersion changes only through the retry
    /// button, so a retry request differs from the previous one even when nothing else does.
    /// </summary>
    private long revision, retryVersion;
    /// <summary>
    /// closed is set once shutdown has finished, which lets the final Close call through.
    /// </summary>
    private bool updating, closed;

    public Form1()
    {
        InitializeComponent();
        var recovery = Path.Combine(DataFolder, "recovery");
        var desktopJournal = Path.Combine(recovery, "desktop.json");
        var factory = GammaSessionFactory.ForWindows(recovery);
        var controller = new DisplayFilterController(factory.Create, factory.HasRecovery,
            createDesktopSession: () => new DesktopColorSession(new MagnificationColorBackend(), new JsonRecoveryStore(desktopJournal)));
        // Before the first update, a desktop matrix left by a crash is put back.
        worker = new ColorWorker(controller, () =>
        {
            // Only a journal file on disk means a desktop matrix needs restoring; without one, no
            // session is created.
            if (!File.Exists(desktopJournal)) return;
            using var session = new DesktopColorSession(new MagnificationColorBackend(), new JsonRecoveryStore(desktopJournal));
            session.Restore();
        }, OtherColorApps.FluxIsRunning);
        // Foreground switches are always recorded. Changed drives reads only when both hooks are
        // live; otherwise the timer polls.
        monitor.ForegroundChanged += hwnd => activated.Add(ForegroundMonitor.ReadWindow(hwnd));
        if (monitor.EventsAvailable) monitor.Changed += ReadDesktop;
        // Set while the controls are filled, so their change handlers don't save or submit the
        // values just loaded.
        updating = true;
        enabledBox.Checked = settings.Enabled;
        // Clamped because NumericUpDown rejects a Value outside its range. A stored temperature
        // below Minimum shows as Minimum, but settings.Temperature itself is left unchanged.
        temperatureBox.Value = Math.Min(ColorTemperatures.Maximum, Math.Max(ColorTemperatures.Minimum, settings.Temperature));
        presetBox.Items.AddRange(ColorTemperatures.Presets.ToArray());
        // When no preset matches, the selection stays null.
        presetBox.SelectedItem = ColorTemperatures.Presets.FirstOrDefault(preset => preset.Kelvin == settings.Temperature);
        describeLabel.Text = ColorTemperatures.Describe(settings.Temperature);
        fadeBox.Value = Math.Min(fadeBox.Maximum, Math.Max(0, settings.TransitionSeconds));
        scheduleBox.Checked = settings.Schedule;
        fromBox.Text = settings.From;
        toBox.Text = settings.To;
        fullscreenBox.Checked = settings.PauseAllFullscreenApps;
        updating = false;
        // With no previous snapshot, this first read always submits.
        ReadDesktop();
    }

    /// <summary>Reads displays, windows and the foreground; a changed desktop is sent to the worker.</summary>
    private void ReadDesktop()
    {
        // Without hooks, a foreground change is caught here by polling and recorded once for each
        // new handle.
        if (!monitor.EventsAvailable && ForegroundMonitor.CaptureWindow() is var hwnd && hwnd != lastCaptured)
        {
            lastCaptured = hwnd;
            activated.Add(ForegroundMonitor.ReadWindow(hwnd));
        }
        // The device name serves as both the id and the device name, and the label numbers screens
        // from 1 in Screen.AllScreens order.
        var displays = Screen.AllScreens.Select((screen, index) => new DisplayInfo(screen.DeviceName, screen.DeviceName,
            $"Scherm {index + 1}", screen.Bounds.Width, screen.Bounds.Height, screen.Primary, null)).ToArray();
        var next = new DesktopSnapshot(displays, ForegroundMonitor.ReadWindows(), ForegroundMonitor.Read(), activated.ToArray());
        // Cleared after copying, so each activation is observed only once.
        activated.Clear();
        // Activations are observed in order, with the current foreground last.
        foreach (var foreground in next.Activated.Append(next.Foreground)) recent.Observe(foreground);
        // The activated list is not compared, so activations alone don't trigger a submit.
        // ForegroundInfo is a record and is compared by value.
        bool changed = snapshot is null || !snapshot.Displays.SequenceEqual(next.Displays) ||
            !snapshot.Windows.SequenceEqual(next.Windows) || snapshot.Foreground != next.Foreground;
        snapshot = next;
        if (changed) Submit();
    }

    private void Submit()
    {
        if (snapshot is null) return;
        // Pre-increment makes the first request number 1.
        worker.Submit(new ColorRequest(++revision, settings.Snapshot(), snapshot.Displays, snapshot.Foreground, snapshot.Windows, retryVersion));
        ShowApplications();
    }

    private void SettingsChanged()
    {
        if (updating) return;
        writer.Save(settings);
        Submit();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Runs every 250 ms: it reads the desktop again, which submits only on change, and then
        // shows the worker's latest state.
        ReadDesktop();
        ShowState(worker.State);
    }

    private void ShowState(ColorWorkerState state)
    {
        if (snapshot is null) return;
        updating = true;
        // Rows are rebuilt only when the display count changes; otherwise cells are updated in
        // place.
        if (displayGrid.Rows.Count != snapshot.Displays.Count)
        {
            displayGrid.Rows.Clear();
            if (snapshot.Displays.Count > 0) displayGrid.Rows.Add(snapshot.Displays.Count);
        }
        // updating stops these programmatic checkbox writes from reaching OnDisplayEdited as user
        // edits.
        for (var index = 0; index < snapshot.Displays.Count; index++)
        {
            var display = snapshot.Displays[index];
            var row = displayGrid.Rows[index];
            row.Tag = display;
            SetCell(row, 0, settings.ExcludedDisplayIds.Contains(display.Id, StringComparer.OrdinalIgnoreCase));
            SetCell(row, 1, display.Name);
            SetCell(row, 2, $"{display.Width} × {display.Height}");
            SetCell(row, 3, display.Primary ? "Ja" : "");
            SetCell(row, 4, state.States.TryGetValue(display.Id, out var status) ? status : "");
            SetCell(row, 5, state.Temperatures.TryGetValue(display.Id, out var kelvin) ? $"{kelvin} K" : "");
        }
        updating = false;
        // writer.Error is appended and nulls are dropped by OfType<string>, so only real problems
        // are listed.
        problemsLabel.Text = string.Join(Environment.NewLine, state.Problems.Append(writer.Error).OfType<string>());
        excludeRecentButton.Enabled = recent.ProcessName is not null;
        excludeRecentButton.Text = recent.ProcessName is null ? "Vorige app uitsluiten" : $"{recent.ProcessName} uitsluiten";
        // The busy text appears only after work has run for over a second, measured in TickCount64
        // milliseconds. Otherwise the transition rate shows, or nothing when the rate is zero.
        statusLabel.Text = state.Busy && Environment.TickCount64 - state.StartedAt > 1000 ? "Bezig met bijwerken van de kleuren…"
            : state.UpdatesPerSecond > 0 ? $"Overgang: {state.UpdatesPerSecond:F0} updates per seconde" : "";
    }

    private void ShowApplications()
    {
        // Skipped while a cell is being edited, since clearing the rows would throw that edit
        // away.
        if (snapshot is null || appGrid.IsCurrentCellInEditMode) return;
        var next = RunningApplications.Merge(snapshot.Windows, settings.Rules, snapshot.Foreground.ProcessName);
        // A text fingerprint of every shown field. The grid is rebuilt only when the fingerprint
        // differs, so an unchanged list keeps its selection and scrolling.
        string Key(IEnumerable<ApplicationEntry> list) => string.Join("\n", list.Select(entry => $"{entry.Name}|{entry.Status}|{entry.Excluded}|{entry.Condition}|{entry.Scope}"));
        if (Key(next) == Key(entries)) return;
        entries = next;
        updating = true;
        appGrid.Rows.Clear();
        // Condition and scope enum values index straight into their text arrays, so those arrays
        // must follow enum order.
        foreach (var entry in entries)
            appGrid.Rows[appGrid.Rows.Add(entry.Name, entry.Status, entry.Excluded, ConditionTexts[(int)entry.Condition], ScopeTexts[(int)entry.Scope])].Tag = entry;
        updating = false;
    }

    private static void SetCell(DataGridViewRow row, int column, object value)
    {
        // Assigning only on change avoids needless CellValueChanged events and repaints on every
        // tick.
        if (!Equals(row.Cells[column].Value, value)) row.Cells[column].Value = value;
    }

    private void OnDisplayEdited(object? sender, DataGridViewCellEventArgs e)
    {
        if (updating || e.RowIndex < 0 || e.ColumnIndex != 0 || displayGrid.Rows[e.RowIndex].Tag is not DisplayInfo display) return;
        // Every id equal to this display's, ignoring case, is removed first. A checked box then
        // adds exactly one entry and an unchecked box adds none.
        settings.ExcludedDisplayIds.RemoveAll(id => id.Equals(display.Id, StringComparison.OrdinalIgnoreCase));
        if (displayGrid.Rows[e.RowIndex].Cells[0].Value is true) settings.ExcludedDisplayIds.Add(display.Id);
        SettingsChanged();
    }

    private void OnApplicationEdited(object? sender, DataGridViewCellEventArgs e)
    {
        if (updating || e.RowIndex < 0 || appGrid.Rows[e.RowIndex].Tag is not ApplicationEntry entry) return;
        var cells = appGrid.Rows[e.RowIndex].Cells;
        entry.Excluded = cells[2].Value is true;
        // Combo texts map back to enum values through their index in ConditionTexts and
        // ScopeTexts.
        entry.Condition = (ExclusionCondition)Array.IndexOf(ConditionTexts, cells[3].Value);
        entry.Scope = (ExclusionScope)Array.IndexOf(ScopeTexts, cells[4].Value);
        RunningApplications.SaveChoice(settings.Rules, entry);
        SettingsChanged();
    }

    /// <summary>Choices take effect at once instead of when the cell is left.</summary>
    private void OnGridDirty(object? sender, EventArgs e)
    {
        // Committing fires CellValueChanged at once, so OnDisplayEdited and OnApplicationEdited
        // run without the user leaving the cell.
        if (sender is DataGridView grid && grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
    }

    /// <summary>Check boxes are read-only and flipped here, so a tick takes effect at once.</summary>
    private void OnGridTick(object? sender, DataGridViewCellEventArgs e)
    {
        // Any value other than true, null included, becomes true.
        if (sender is DataGridView grid && e.RowIndex >= 0 && grid.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn)
            grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is not true;
    }

    private void OnExcludeRecent(object? sender, EventArgs e)
    {
        if (recent.ProcessName is not { } process) return;
        // The new rule keeps the condition and scope shown in the grid for that app, or the enum
        // defaults when the app isn't listed.
        var shown = entries.FirstOrDefault(item => item.ProcessName.Equals(process, StringComparison.OrdinalIgnoreCase));
        RunningApplications.SaveChoice(settings.Rules, new ApplicationEntry
            { ProcessName = process, Excluded = true, Condition = shown?.Condition ?? default, Scope = shown?.Scope ?? default });
        SettingsChanged();
    }

    private void OnRetry(object? sender, EventArgs e)
    {
        // A new retryVersion makes the request differ even when neither the desktop nor the
        // settings have changed.
        retryVersion++;
        Submit();
    }

    private void OnTemperatureChanged(object? sender, EventArgs e)
    {
        if (updating) return;
        settings.Temperature = (int)temperatureBox.Value;
        describeLabel.Text = ColorTemperatures.Describe(settings.Temperature);
        var preset = ColorTemperatures.Presets.FirstOrDefault(item => item.Kelvin == settings.Temperature);
        // OnPresetChosen writes the chosen preset's Kelvin back into temperatureBox. The reference
        // check skips this when the selection already matches.
        if (!ReferenceEquals(presetBox.SelectedItem, preset)) presetBox.SelectedItem = preset;
        SettingsChanged();
    }

    private void OnPresetChosen(object? sender, EventArgs e)
    {
        // Goes through temperatureBox, so OnTemperatureChanged does the saving and submitting.
        if (presetBox.SelectedItem is ColorPreset preset) temperatureBox.Value = preset.Kelvin;
    }

    private void OnSettingChanged(object? sender, EventArgs e)
    {
        // All controls are read together, whichever one fired.
        if (updating) return;
        settings.Enabled = enabledBox.Checked;
        settings.TransitionSeconds = (int)fadeBox.Value;
        settings.Schedule = scheduleBox.Checked;
        settings.From = fromBox.Text;
        settings.To = toBox.Text;
        settings.PauseAllFullscreenApps = fullscreenBox.Checked;
        SettingsChanged();
    }

    /// <summary>Closing waits until the original colours are back and the settings are written.</summary>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // The first close request is cancelled so shutdown can await the colour restore. Once
        // closed is set, Close passes straight through.
        base.OnFormClosing(e);
        if (closed) return;
        e.Cancel = true;
        // A stopped timer means shutdown is already under way, so further close requests stay
        // cancelled and are ignored.
        if (!timer.Enabled) return;
        timer.Stop();
        var failure = await worker.StopAsync();
        await writer.FinishAsync();
        if (failure is not null) MessageBox.Show(this, failure, "Kleurherstel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        monitor.Dispose();
        closed = true;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Assigned in InitializeComponent, hence the null-forgiving initializers.
    /// </summary>
    private CheckBox enabledBox = null!, scheduleBox = null!, fullscreenBox = null!;
    private ComboBox presetBox = null!;
    private NumericUpDown temperatureBox = null!, fadeBox = null!;
    private TextBox fromBox = null!, toBox = null!;
    private Label describeLabel = null!, problemsLabel = null!, statusLabel = null!;
    private DataGridView displayGrid = null!, appGrid = null!;
    private Button excludeRecentButton = null!, retryButton = null!;
    private System.Windows.Forms.Timer timer = null!;

    /// <summary>
    /// Creates the controls: the settings row, the display and application grids, the problems
    /// with their retry button, and the status line.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        var settingsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        enabledBox = new CheckBox { Text = "Filter aan", AutoSize = true };
        presetBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        temperatureBox = new NumericUpDown { Minimum = ColorTemperatures.Minimum, Maximum = ColorTemperatures.Maximum, Increment = 100, Width = 70 };
        describeLabel = new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        fadeBox = new NumericUpDown { Maximum = 600, Width = 55 };
        scheduleBox = new CheckBox { Text = "Tijdschema van", AutoSize = true };
        fromBox = new TextBox { Width = 50 };
        toBox = new TextBox { Width = 50 };
        fullscreenBox = new CheckBox { Text = "Pauzeren voor elke fullscreen-app", AutoSize = true };
        settingsPanel.Controls.AddRange([enabledBox, Caption("Temperatuur:"), presetBox, temperatureBox, describeLabel,
            Caption("Overgang (s):"), fadeBox, scheduleBox, fromBox, Caption("tot"), toBox, fullscreenBox]);
        enabledBox.CheckedChanged += OnSettingChanged;
        fadeBox.ValueChanged += OnSettingChanged;
        scheduleBox.CheckedChanged += OnSettingChanged;
        fromBox.TextChanged += OnSettingChanged;
        toBox.TextChanged += OnSettingChanged;
        fullscreenBox.CheckedChanged += OnSettingChanged;
        temperatureBox.ValueChanged += OnTemperatureChanged;
        presetBox.SelectedIndexChanged += OnPresetChosen;

        displayGrid = Grid(DockStyle.Top);
        displayGrid.Height = 110;
        displayGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Uitgesloten", Width = 80, ReadOnly = true });
        foreach (var (header, width) in new[] { ("Scherm", 80), ("Grootte", 90), ("Primair", 60), ("Status", 100), ("Temperatuur", 90) })
            displayGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true, Width = width });
        displayGrid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        displayGrid.CellValueChanged += OnDisplayEdited;

        appGrid = Grid(DockStyle.Fill);
        appGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Toepassing", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        appGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", ReadOnly = true, Width = 90 });
        appGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Uitgesloten", Width = 80, ReadOnly = true });
        appGrid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Voorwaarde", Width = 130, DataSource = ConditionTexts });
        appGrid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Bereik", Width = 130, DataSource = ScopeTexts });
        appGrid.CellValueChanged += OnApplicationEdited;

        excludeRecentButton = new Button { Text = "Vorige app uitsluiten", AutoSize = true, Enabled = false };
        excludeRecentButton.Click += OnExcludeRecent;
        retryButton = new Button { Text = "Opnieuw proberen", AutoSize = true };
        retryButton.Click += OnRetry;
        problemsLabel = new Label { AutoSize = true, ForeColor = Color.DarkRed, Padding = new Padding(0, 6, 0, 0) };
        actionPanel.Controls.AddRange([excludeRecentButton, retryButton, problemsLabel]);
        statusLabel = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 4, 0, 0) };

        timer = new System.Windows.Forms.Timer(components) { Interval = 250, Enabled = true };
        timer.Tick += OnTick;

        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(900, 520);
        Controls.AddRange([appGrid, displayGrid, settingsPanel, actionPanel, statusLabel]);
        Text = "Nachtlicht";
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };

    /// <summary>
    /// Every grid gets the immediate-commit and checkbox-flip handlers.
    /// </summary>
    private DataGridView Grid(DockStyle dock)
    {
        var grid = new DataGridView { Dock = dock, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        grid.CurrentCellDirtyStateChanged += OnGridDirty;
        grid.CellContentClick += OnGridTick;
        return grid;
    }

    /// <summary>Texts in the order of ExclusionCondition and ExclusionScope.</summary>
    private static readonly string[] ConditionTexts = ["Altijd", "Alleen fullscreen"], ScopeTexts = ["Scherm van de app", "Alle schermen"];
}
