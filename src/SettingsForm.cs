/*
 * Builds a six-tab settings dialog over a clone of the given AppSettings. Every check box, combo
 * box and number box writes into that clone as soon as it changes, so Cancel just drops the clone
 * and OK hands it back in Result. The printer tab edits the clone's ProtocolSettings in a
 * localised PropertyGrid, and the rolls tab embeds a RollList that writes the catalogue directly.
 * The updates tab can open UpdateForm with the unsaved channel choices. The file-association box
 * is only read back through FileAssocWanted.
 */
namespace RollSmith;

/// <summary>
/// The settings dialog. It edits a copy of the settings, returned in <see cref="Result"/> after OK;
/// the rolls tab alone writes straight to the roll catalogue.
/// </summary>
internal sealed class SettingsForm : Form
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _assoc;
    /// <summary>
    /// Every box made by Number is kept here so the OK handler can have each one take its typed
    /// text before the dialog closes.
    /// </summary>
    private readonly List<NumericUpDown> _numbers = new();

    /// <summary>The edited copy; the caller applies it after DialogResult.OK.</summary>
    public AppSettings Result { get; }
    /// <summary>Whether .rslbl files should open with this program.</summary>
    public bool FileAssocWanted => _assoc.Checked;
    /// <summary>The update window started an installer; the caller closes the program.</summary>
    public bool InstallerStarted { get; private set; }

    /// <param name="startTab">0 general, 1 printer, 2 rolls, 3 editor, 4 log, 5 updates.</param>
    public SettingsForm(AppSettings settings, int startTab, string? currentRollKey)
    {
        // Edits go only to the clone. A null Protocol is replaced so the property grid always has
        // an object to show.
        var s = Result = settings.Clone();
        s.Protocol ??= new ProtocolSettings();
        DialogButtons.Setup(this, Loc.T("set.title"));
        FormBorderStyle = FormBorderStyle.Sizable;
        ClientSize = new Size(640, 460);

        // 0 general
        var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        language.Items.Add(new Choice<string>(Loc.Auto, Loc.T("set.language.auto")));
        foreach (var l in Loc.Available()) language.Items.Add(new Choice<string>(l.Code, l.Name));
        // Matches the stored language code ignoring case. An unknown code falls back to the first
        // entry, the automatic choice. This runs before the handler below is attached, so showing
        // the value does not write the fallback back into the clone.
        language.SelectedItem = language.Items.Cast<Choice<string>>()
            .FirstOrDefault(c => string.Equals(c.Value, s.Language, StringComparison.OrdinalIgnoreCase)) ?? language.Items[0];
        language.SelectedIndexChanged += (_, _) => s.Language = ((Choice<string>)language.SelectedItem).Value;
        var outside = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        foreach (OrientationOutsideMode m in Enum.GetValues(typeof(OrientationOutsideMode)))
        {
            // Each mode's text comes from Loc.TOr, with m.ToString() passed as the fallback. The
            // stored mode is selected while the items are added, again before the change handler
            // exists. If the stored mode matches no value, nothing is selected.
            outside.Items.Add(new Choice<OrientationOutsideMode>(m, Loc.TOr($"enum.OrientationOutsideMode.{m}", m.ToString())));
            if (m == s.OrientationOutside) outside.SelectedIndex = outside.Items.Count - 1;
        }
        outside.SelectedIndexChanged += (_, _) => s.OrientationOutside = ((Choice<OrientationOutsideMode>)outside.SelectedItem).Value;
        // Shows whether the association is registered right now, not a stored setting.
        _assoc = new CheckBox { Text = Loc.T("set.fileAssoc"), AutoSize = true, Checked = FileAssoc.IsRegistered() };
        Page("set.tab.general",
            Caption("set.language"), language,
            Check("chk.autoConnect", s.AutoConnect, v => s.AutoConnect = v),
            Check("chk.unnamed", s.ShowUnnamedDevices, v => s.ShowUnnamedDevices = v),
            Check("set.autoAdaptRoll", s.AutoAdaptRoll, v => s.AutoAdaptRoll = v),
            Check("set.resetCopies", s.ResetCopiesAfterPrint, v => s.ResetCopiesAfterPrint = v),
            Caption("set.orientationOutside"), outside,
            _assoc);

        // 1 printer: the protocol settings of the copy, in the localised grid
        Tab("set.tab.printer", new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, SelectedObject = LocWrapper.Wrap(s.Protocol) });

        // 2 rolls
        Tab("set.tab.rolls", new RollList(currentRollKey) { Dock = DockStyle.Fill });

        // 3 editor
        Page("set.tab.editor",
            Check("set.showGuides", s.ShowGuides, v => s.ShowGuides = v),
            Check("set.snap", s.SnapToGrid, v => s.SnapToGrid = v),
            Check("set.autoFitBarcode", s.AutoFitBarcodeWidth, v => s.AutoFitBarcodeWidth = v),
            Caption("set.tabs"),
            Check("tab.properties", s.ShowTabProperties, v => s.ShowTabProperties = v),
            Check("tab.layers", s.ShowTabLayers, v => s.ShowTabLayers = v),
            Check("tab.printer", s.ShowTabPrinter, v => s.ShowTabPrinter = v),
            Check("tab.templates", s.ShowTabTemplates, v => s.ShowTabTemplates = v),
            Check("tab.log", s.ShowLog, v => s.ShowLog = v));

        // 4 log: 0 means no limit (DebugLog.Cleanup)
        Page("set.tab.log",
            Caption("set.logKeepCount"), Number(s.LogKeepCount, v => s.LogKeepCount = v),
            Caption("set.logKeepDays"), Number(s.LogKeepDays, v => s.LogKeepDays = v));

        // 5 updates
        var checkNow = new Button { Text = Loc.T("set.checkNow"), AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
        checkNow.Click += (_, _) => CheckNow();
        Page("set.tab.updates",
            Check("set.checkUpdates", s.CheckUpdatesOnStartup, v => s.CheckUpdatesOnStartup = v),
            Check("set.beta", s.UpdateBeta, v => s.UpdateBeta = v),
            Check("set.alpha", s.UpdateAlpha, v => s.UpdateAlpha = v),
            checkNow);

        // An out-of-range startTab is clamped: 9 opens the updates tab and -1 the general tab.
        _tabs.SelectedIndex = Math.Clamp(startTab, 0, _tabs.TabCount - 1);
        Controls.Add(_tabs);
        // OK saves the numbers the boxes show (NumberBox).
        Controls.Add(DialogButtons.Row(this, () => { _numbers.ForEach(n => n.ShownValue()); DialogResult = DialogResult.OK; }, cancel: true));
    }

    /// <summary>Checks with the channels as chosen here, not yet saved.</summary>
    private void CheckNow()
    {
        using var dlg = new UpdateForm(Result, null);
        dlg.ShowDialog(this);
        // After an installer starts, this dialog closes without OK, so the clone is not applied.
        // InstallerStarted then tells the caller to quit.
        if (!dlg.InstallerStarted) return;
        InstallerStarted = true;
        Close();
    }

    private void Tab(string key, Control content)
    {
        var page = new TabPage(Loc.T(key)) { Padding = new Padding(8), UseVisualStyleBackColor = true };
        page.Controls.Add(content);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Stacks the controls top to bottom, one per line because WrapContents is false, and scrolls
    /// when they overflow.
    /// </summary>
    private void Page(string key, params Control[] controls)
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        flow.Controls.AddRange(controls);
        Tab(key, flow);
    }

    private static Label Caption(string key) =>
        new() { Text = Loc.T(key), AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(3, 10, 3, 2) };

    private static CheckBox Check(string key, bool value, Action<bool> set)
    {
        var c = new CheckBox { Text = Loc.T(key), AutoSize = true, Checked = value };
        c.CheckedChanged += (_, _) => set(c.Checked);
        return c;
    }

    private NumericUpDown Number(int value, Action<int> set)
    {
        var n = new NumericUpDown { Minimum = 0, Maximum = 9999, Width = 90 };
        // Clamped before it is set, since Value throws outside Minimum and Maximum. A stored 12000
        // shows as 9999. The handler is attached afterwards, so this first set writes nothing
        // back.
        n.Value = Math.Clamp(value, 0, 9999);
        n.ValueChanged += (_, _) => set((int)n.Value);
        _numbers.Add(n);
        return n;
    }

    /// <summary>A combo box entry: the stored value and its shown text.</summary>
    private sealed record Choice<T>(T Value, string Text)
    {
        /// <summary>
        /// A ComboBox displays an item's ToString, so the entry shows Text while SelectedItem still
        /// carries Value.
        /// </summary>
        public override string ToString() => Text;
    }
}
