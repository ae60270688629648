/*
 * Drives the editor form's side of label rolls, the printer device and the selection. A roll read
 * from the current printer is stored in _roll and shown by UpdateRollUi. A changed roll goes to
 * HandleNewRoll, which looks up or asks for its size in RollCatalog and may resize the design
 * through ApplyRollToDocument. The _busy flag is shared by QuietRollRefreshAsync, Guard and the
 * printer-settings controls, so only one printer action owns the connection at a time. The
 * _syncLayers, _loadingContent and _loadingPrinterSettings flags are raised only while the code
 * itself fills controls, and are always cleared in finally blocks.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RollSmith;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens the element context menu for the current selection and does nothing when nothing is
    /// selected. Selected elements not found in the document get index -1 and are dropped. Edit is
    /// allowed only for a single selection. The menu is shown relative to `at`, or to the canvas
    /// when no control is given.
    /// </summary>
    void ShowElementMenu(Point where, Control? at = null)
    {
        var sel = _canvas.Selection;
        if (sel.Count == 0) return;
        int total = _doc.Elements.Count;
        var idx = sel.Select(e => _doc.Elements.IndexOf(e)).Where(static i => i >= 0).ToList();
        // With n distinct indices, a lowest index of total-n means they fill the last n slots. For
        // example, 5 elements with {3,4} selected is on top, so Top and Up are disabled, while
        // {2,4} is not on top. onBottom checks the first n slots in the same way.
        bool onTop = idx.Count > 0 && idx.Min() == total - idx.Count;
        bool onBottom = idx.Count > 0 && idx.Max() == idx.Count - 1;
        _ctxTop.Enabled = idx.Count > 0 && !onTop;
        _ctxUp.Enabled = idx.Count > 0 && !onTop;
        _ctxDown.Enabled = idx.Count > 0 && !onBottom;
        _ctxBottom.Enabled = idx.Count > 0 && !onBottom;
        _ctxEdit.Enabled = !_canvas.IsMulti;
        _ctx.Show(at ?? _canvas, where);
    }
    /// <summary>
    /// The properties tab is switched on in the settings before ApplyTabs, so the page exists and
    /// has a parent before it is selected and highlighted.
    /// </summary>
    void ShowPropertiesWithHighlight()
    {
        _s.ShowTabProperties = true;
        ApplyTabs();
        UpdateUi();
        SelectAndHighlightTab(_tpProps);
    }

    /// Activeer een tabblad en laat zien wáár het eigenlijk staat. Verdwijnt
    /// ´t onder weg (juist die, door het slepen van een paneel), dan knippert
    /// daar het venster even in - anders opent het "uit het niets".
    void SelectAndHighlightTab(TabPage page)
    {
        SelectTabPage(page);
        // A page still inside the main tab control only makes the window flash. A page with no
        // parent gets no highlight at all.
        if (page.Parent == _tabs) { _flash.Flash(1.6); return; }
        if (page.Parent is not { } panel) return;
        // Takes the client area of the panel's parent, converts it to screen coordinates and then
        // to this form's client coordinates, which is where the highlight is drawn.
        ShowHighlight(RectangleToClient(panel.Parent!.RectangleToScreen(panel.Parent.ClientRectangle)));
        // Stopping before starting resets the countdown, so a repeated call keeps the highlight up
        // for a full interval again.
        _hlTimer.Stop();
        _hlTimer.Start();
    }

    void ShowLabelProperties()
    {
        // De label heeft geen aanklikbare verschijning meer in het
        // bovenbalkje, dus opent knop en menu gewoon de tab.
        _canvas.SetSelection(Array.Empty<LabelElement>());
        // With the selection emptied, the properties grid has no element to show, and
        // ShowSelection falls back to the document itself.
        ShowPropertiesWithHighlight();
    }

    void ShowPrinterTab()
    {
        // Same steps as ShowPropertiesWithHighlight, except UpdateUi is not called here.
        _s.ShowTabPrinter = true;
        ApplyTabs();
        SelectAndHighlightTab(_tpPrinter);
    }
    /// <summary>
    /// Works only for one selected element. After the properties tab is shown, focus goes to the
    /// editor that fits the element's type: inline text editing on the canvas, the image picker
    /// button, the barcode content box with all its text selected, or the grid for any other type.
    /// </summary>
    void EditFromMenu()
    {
        var sel = _canvas.Selected;
        if (sel == null || _canvas.IsMulti) return;
        ShowPropertiesWithHighlight();
        switch (sel)
        {
            case TextElement: _canvas.BeginEditSelected();   break;
            case ImageElement: _btnPickImage.Focus(); break;
            case BarcodeElement: _txtContent.Focus(); _txtContent.SelectAll(); break;
            default: _grid.Focus(); break;
        }
    }

    void RebuildLayers()
    {
        _syncLayers = true;
        // The layer list shows the elements in reverse document order, so the last element, which
        // is on top, is listed first.
        try { _layers.SetItems(Enumerable.Reverse(_doc.Elements), _canvas.Selection); }
        finally { _syncLayers = false; }
    }
    void SyncLayerSelection()
    {
        _syncLayers = true;
        try { _layers.SetSelection(_canvas.Selection); } finally { _syncLayers = false; }
    }


    // ---- Rolstatus ----

    int RollLineWidth()
    {
        // The roll text may use the status panel's inner width, minus the label-properties button
        // with its margins and 4 extra pixels. For example, 400 - 10 padding - 80 button - 6
        // margins - 4 gives 300.
        int w = _pnlStatus.ClientSize.Width - _pnlStatus.Padding.Horizontal
              - _btnLabelProps.Width - _btnLabelProps.Margin.Horizontal - 4;
        // Pas na het laden weet het formulier z'n breedte vaak nog niet; dan
        // wordt een vaste breedte aangenomen.
        if (w < 120) w = 330;
        // A height of 0 leaves the label's height unlimited, so the text can wrap to a second
        // line.
        _lblRoll.MaximumSize = new Size(w + 8, 0);
        return w;
    }

    /// <summary>
    /// Gives null while disconnected or while no roll has been read.
    /// </summary>
    string? CurrentRollKey() => _transport != null && _roll != null ? RollKey(_roll) : null;

    /// Sleutel voor de rol-catalogus: barcode, of bij gebrek daaraan het
    /// serienummer.
    static string RollKey(RollInfo r) => r.Barcode.Length > 0 ? r.Barcode : r.Serial;

    /// <summary>
    /// Gives at most one decimal and uses the current culture's separator. For example, 50.0
    /// becomes "50" and 29.94 becomes "29.9".
    /// </summary>
    static string Mm(double v) => v.ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// Gives null for a missing roll or for a key that RollCatalog does not contain.
    /// </summary>
    RollSize? KnownSize(RollInfo? r) =>
        r != null && RollCatalog.TryGet(RollKey(r), out var s) ? s : null;

    // ---- Rol ophalen ----


    async Task RefreshRollCoreAsync(bool quiet)
    {
        // The printer is captured before the await. If _printer was replaced or cleared meanwhile,
        // the answer belongs to another connection and is dropped.
        if (_printer is not { } p) return;
        var roll = await p.QueryRollAsync(quiet);
        if (!ReferenceEquals(p, _printer)) return;
        // A change means a roll appeared, a roll disappeared, or its barcode or serial differs. A
        // changed remaining count is not a change, so reading the same roll again only refreshes
        // the display.
        bool changed = (_roll == null) != (roll == null)
            || (_roll != null && roll != null && (_roll.Barcode != roll.Barcode || _roll.Serial != roll.Serial));
        // The display is always refreshed, so the remaining count stays current even when the roll
        // is unchanged.
        _roll = roll;
        UpdateRollUi();
        if (roll == null)
        {
            if (changed) SetStatus(Loc.T("status.noRoll"));
        }
        else if (changed)
        {
            DebugLog.Info("ROLL", $"Roll: barcode '{roll.Barcode}', serial '{roll.Serial}', {roll.Remaining}/{roll.Total} labels left");
            HandleNewRoll(roll);
        }
    }

    /// Stille rolcontrole: bij een nieuwe/onbekende rol wordt om het
    /// label-formaat gevraagd.
    async Task QuietRollRefreshAsync()
    {
        // Skips the check while another action holds _busy or the form is closing. Setting _busy
        // here makes a non-reentrant Guard call return without running while the roll is read.
        if (_printer == null || _busy || _closing) return;
        _busy = true;
        UpdateUi();
        try { await RefreshRollCoreAsync(quiet: true); }
        catch (Exception ex) { DebugLog.Info("ROLL", "Reading the roll failed: " + ex.Message); }
        finally { _busy = false; UpdateUi(); }
        // The signal reading starts after _busy is cleared and is not awaited.
        _ = RefreshSignalAsync();
    }

    void HandleNewRoll(RollInfo info)
    {
        string key = RollKey(info);
        // A roll with neither barcode nor serial cannot be stored in the catalogue, so it is
        // neither asked about nor applied.
        if (key.Length == 0) return;
        if (!RollCatalog.TryGet(key, out var size))
        {
            // Onbekende rol: het eigen formaat vooraf invullen, zodat enkel
            // bevestigen genoeg is.
            var start = new RollSize { WidthMm = _doc.RollWidthMm, HeightMm = _doc.RollHeightMm };
            using var dlg = new RollSizeForm(Loc.T("roll.new", key), start, allowCancel: true);
            // On cancel nothing is stored and the design stays as it is. The next changed roll
            // with the same key will ask again.
            if (dlg.ShowDialog(this) != DialogResult.OK) { UpdateRollUi(); return; }
            size = dlg.Result;
            RollCatalog.Set(key, size);
            UpdateRollUi();
        }
        ApplyRollToDocument(size, key, force: false);
    }

    void ApplyRollToDocument(RollSize size, string key, bool force)
    {
        // Runs only when automatic adaptation is on or the caller forces it.
        if (!_s.AutoAdaptRoll && !force) return;
        // A difference under 0.05 mm on both axes counts as equal. For example, a 50 x 30 design
        // on a 50.02 x 30 roll is left alone.
        if (Math.Abs(_doc.RollWidthMm - size.WidthMm) < 0.05 && Math.Abs(_doc.RollHeightMm - size.HeightMm) < 0.05) return;
        // Records the roll key together with the current design size, for example "K|50x30". A No
        // answer for this exact pair is not asked again unless forced, or until ChangeRollSize or
        // ManageRolls clear _rollDeclined.
        string pair = key + "|" + Mm(_doc.RollWidthMm) + "x" + Mm(_doc.RollHeightMm);
        if (!force && pair == _rollDeclined) return;
        bool portrait = _doc.Orientation == LabelOrientation.Portrait;
        // The roll size is given for landscape, so in portrait the label's width and height are
        // swapped for the fit check. For example, a 50 x 30 roll gives a 30 x 50 portrait label.
        double newW = portrait ? size.HeightMm : size.WidthMm;
        double newH = portrait ? size.WidthMm : size.HeightMm;
        // Uses 0.01 mm of tolerance on each edge. Only when an element would stick out is the user
        // asked at all.
        bool outside = _doc.Elements.Any(e =>
            e.X < -0.01 || e.Y < -0.01 || e.X + e.Width > newW + 0.01 || e.Y + e.Height > newH + 0.01);
        if (outside && MessageBox.Show(this,
                Loc.T("msg.rollMismatch", Mm(size.WidthMm), Mm(size.HeightMm), Mm(_doc.RollWidthMm), Mm(_doc.RollHeightMm)),
                "RollSmith", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        { _rollDeclined = pair; UpdateRollUi(); return; }
        // The roll size is passed unswapped, then committed as one change, and the view is
        // refitted to the new size.
        _doc.SetRollSize(size.WidthMm, size.HeightMm);
        Commit();
        _canvas.FitToWindow();
        ShowSelection();
        UpdateRollUi();
        SetStatus(Loc.T("status.rollApplied", Mm(size.WidthMm), Mm(size.HeightMm)));
    }

    // ---- Liggend / staand ----

    void ApplyOrientationChange(LabelOrientation old)
    {
        // Runs after _doc.Orientation has been set to its new value, with `old` holding the
        // previous one.
        if (_doc.Orientation == old) return;
        // afmetingen omwisselen
        void Swap()
        {
            (_doc.WidthMm, _doc.HeightMm) = (_doc.HeightMm, _doc.WidthMm);
        }
        // Sticking out of the (swapped) label, with the tolerance of the roll check.
        bool ExceedsWidth(LabelElement e) => e.X < -0.01 || e.X + e.Width > _doc.WidthMm + 0.01;
        // Both checks read _doc.WidthMm and _doc.HeightMm when called, so after Swap they test
        // against the new, rotated size.
        bool ExceedsHeight(LabelElement e) => e.Y < -0.01 || e.Y + e.Height > _doc.HeightMm + 0.01;
        Swap();
        var outside = _doc.Elements.Where(e => ExceedsWidth(e) || ExceedsHeight(e)).ToList();
        var mode = _s.OrientationOutside;
        // Ask mode turns into a mode for this one change: Yes centres the elements, No keeps them,
        // and Cancel undoes the change.
        if (outside.Count > 0 && mode == OrientationOutsideMode.Ask)
        {
            var r = MessageBox.Show(this,
                Loc.T("msg.orientationOutside", outside.Count),
                "RollSmith", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel)
            {
                // Cancel restores the orientation and the dimensions and redraws, without a
                // Commit.
                _doc.Orientation = old;
                Swap();
                RefreshAfterOrientation();
                return;
            }
            mode = r == DialogResult.Yes ? OrientationOutsideMode.Center : OrientationOutsideMode.Keep;
        }
        if (mode == OrientationOutsideMode.Center)
        {
            foreach (var e in outside)
            {
                // Centres only along the axis that overflows, snapped to 0.25 mm. For example, (30
                // - 21.3) / 2 = 4.35, then 17.4 rounds to 17, which gives 4.25. An element wider
                // than the label gets a negative X and sticks out equally on both sides.
                if (ExceedsWidth(e))  e.X = Math.Round((_doc.WidthMm - e.Width)  / 2.0 * 4.0) / 4.0;
                if (ExceedsHeight(e)) e.Y = Math.Round((_doc.HeightMm - e.Height) / 2.0 * 4.0) / 4.0;
            }
        }
        RefreshAfterOrientation();
        Commit();
        SetStatus(Loc.T("status.orientationChanged", Mm(_doc.WidthMm), Mm(_doc.HeightMm)));
    }

    void RefreshAfterOrientation()
    {
        _canvas.FitToWindow();
        ShowSelection();
        UpdateRollUi();
    }

    void ChangeRollSize()
    {
        // There is no catalogue key without a detected roll, so the user is told and nothing
        // changes.
        if (_roll == null)
        {
            MessageBox.Show(this, Loc.T("msg.noRollToSet"), "RollSmith",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string key = RollKey(_roll);
        // The dialog starts from the catalogue entry, or from the design's roll size for an
        // unknown roll.
        RollSize current = KnownSize(_roll) ?? new RollSize
        { WidthMm = _doc.RollWidthMm, HeightMm = _doc.RollHeightMm };
        // allowCancel is false, so the dialog is never opened in cancellable mode here.
        using var dlg = new RollSizeForm(Loc.T("roll.change", key), current, allowCancel: false);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A new RollSize is built from the result's four fields before it is stored.
        var entry = new RollSize
        { WidthMm = dlg.Result.WidthMm, HeightMm = dlg.Result.HeightMm,
          Name = dlg.Result.Name, Note = dlg.Result.Note };
        RollCatalog.Set(key, entry);
        // Clearing _rollDeclined lets the fit question be asked again for the new size. Adaptation
        // still needs AutoAdaptRoll, because force is false.
        _rollDeclined = "";
        UpdateRollUi();
        ApplyRollToDocument(entry, key, force: false);
    }

    void ManageRolls()
    {
        // The catalogue may have been edited in the manager, so the decline memory is cleared and
        // the current roll is applied again if it has a known size.
        using (var dlg = new RollManagerForm(CurrentRollKey())) dlg.ShowDialog(this);
        _rollDeclined = "";
        UpdateRollUi();
        if (_roll != null && KnownSize(_roll) is { } s)
            ApplyRollToDocument(s, RollKey(_roll), force: false);
    }

    // ---- Apparaatinfo ----

    async Task RefreshDeviceInfoAsync()
    {
        if (_printer is not { } p) return;
        try
        {
            var info = await p.QueryInfoAsync(quiet: false);
            // The same stale-printer check as for the roll. On failure the previous _devInfo stays
            // in place, and the signal and display are still refreshed.
            if (ReferenceEquals(p, _printer)) _devInfo = info;
        }
        catch (Exception ex) { DebugLog.Info("INFO", "Reading device info failed: " + ex.Message); }
        await RefreshSignalAsync();
        UpdateDeviceUi();
    }

    async Task RefreshSignalAsync()
    {
        // An address of 0 means there is no known device address to read the signal from.
        if (_transport == null || _s.LastAddress == 0) return;
        short? rssi = await BleSignal.TryReadAsync(_s.LastAddress);
        // A failed reading keeps the last known value.
        if (rssi != null) _rssi = rssi;
        UpdateDeviceUi();
    }

    void UpdateDeviceUi()
    {
        bool conn = _transport != null;
        // Shows "-" while disconnected or for blank values, and trims all other values.
        void Set(string key, string? value) =>
            _devValues[key].Text = conn && !string.IsNullOrWhiteSpace(value) ? value.Trim() : "-";

        Set("brand", "Niimbot");
        Set("model", _devInfo?.Model);
        Set("btName", _connName);
        Set("btAddress", _s.LastAddress != 0 ? BtDevice.FormatAddress(_s.LastAddress) : null);
        Set("serial", _devInfo?.Serial);
        string? sig = null;
        // Signal strength in dBm: -60 or above is excellent, -70 or above good, -80 or above fair,
        // and anything lower weak. For example, -65 is good.
        if (_rssi is { } rssi)
        {
            string quality = Loc.T(
                rssi >= -60 ? "sig.excellent" :
                rssi >= -70 ? "sig.good" :
                rssi >= -80 ? "sig.fair" : "sig.weak");
            sig = Loc.T("dev.signal.value", rssi, quality);
        }
        Set("signal", sig);
        Set("battery", _devInfo?.Battery is { } b ? Loc.T("dev.battery.value", b) : null);
        Set("software", _devInfo?.Software);
        Set("hardware", _devInfo?.Hardware);

        // Acculampje: 4 niveaus.
        _battery.Level = conn && _devInfo?.Battery is { } level
            ? Math.Clamp(level, 0, 4) : -1;
        if (_battery.Level >= 0)
            _tip.SetToolTip(_battery, Loc.T("dev.battery.tip", _battery.Level * 25));
        UpdatePrinterSettingsUi();
    }

    /// Zet de printerinstellingen (auto-uit, piep) in het venster. Tijdens het
    /// laden wordt niets teruggehaald; de instellingen gaan pas per
    /// tikking naar het toestel.
    void UpdatePrinterSettingsUi()
    {
        bool conn = _transport != null;
        _loadingPrinterSettings = true;
        try
        {
            int shutdownIndex = -1;   // niets gekozen
            // Only 15, 30, 45 and 60 minutes map to list entries, as m/15-1 gives 0 to 3. Any
            // other value, or no value, sets index -1, which shows no choice.
            if (conn && _devInfo?.ShutdownMinutes is { } m && m % 15 == 0 && m is >= 15 and <= 60)
                shutdownIndex = m / 15 - 1;
            // The index is assigned only when items exist and the value differs, so an unchanged
            // choice does not write the control again.
            if (_cbShutdown.Items.Count > 0 && _cbShutdown.SelectedIndex != shutdownIndex)
                _cbShutdown.SelectedIndex = shutdownIndex;
            // The sound flags are nullable. Only a known true checks a box, so an unknown state
            // shows as unchecked.
            _chkSndPower.Checked = conn && _sndPower == true;
            _chkSndConnect.Checked = conn && _sndConnect == true;
        }
        finally { _loadingPrinterSettings = false; }
        // The controls stay disabled while another printer action holds _busy.
        bool on = conn && !_busy;
        _cbShutdown.Enabled = on;
        _chkSndPower.Enabled = on;
        _chkSndConnect.Enabled = on;
    }

    /// Zet de auto-uittijd, alleen als de printer verbonden is.
    async Task ApplyShutdownAsync(int minutes)
    {
        // RequirePrinter throws when disconnected, so that exception goes to the caller instead of
        // becoming a status message.
        if (!await RequirePrinter().SetAutoShutdownAsync(minutes))
        {
            SetStatus(Loc.T("status.settingFailed"));
            return;
        }
        // The cached device info is copied with the new value, so later redraws show the setting
        // without querying the printer again.
        if (_devInfo is { } d) _devInfo = d with { ShutdownMinutes = minutes };
        SetStatus(Loc.T("status.settingSaved"));
    }

    /// Piep bij aan/uit en bij verbinding, alleen als de printer
    /// verbonden is. `item` is de Niimbot-kiesnummer.
    async Task ApplySoundAsync(int item, bool on)
    {
        if (!await RequirePrinter().SetSoundAsync(item, on))
        {
            SetStatus(Loc.T("status.settingFailed"));
            return;
        }
        // Item 2 is stored as the power sound, and every other item as the connect sound.
        if (item == 2) _sndPower = on; else _sndConnect = on;
        SetStatus(Loc.T("status.settingSaved"));
    }

    void UpdateRollUi()
    {
        bool conn = _transport != null;
        // The roll display has three states: not connected, connected without a roll, and a
        // detected roll. The first two are grey and show the detail label.
        string lineText, tip;
        Color color = SystemColors.ControlText;
        if (!conn)
        {
            lineText = Loc.T("roll.none");
            tip = Loc.T("roll.notConnected");
            color = SystemColors.GrayText;
        }
        else if (_roll == null)
        {
            lineText = Loc.T("roll.notDetected");
            tip = Loc.T("roll.notDetected.d");
            color = SystemColors.GrayText;
        }
        else
        {
            var knownR = KnownSize(_roll);
            string sizeR = knownR != null ? Mm(knownR.WidthMm) + " x " + Mm(knownR.HeightMm) + " mm" : Loc.T("roll.sizeUnknown");

            // De naam staat vooraan en wordt ingekort als de regel anders
            // niet past; de maat blijft altijd zichtbaar.
            string nameR = "";
            // The name comes first and is shortened to fit. The width left for it is the line
            // width minus the measured line without a name, the ", " separator and 6 pixels, and
            // it is never less than 40. For example, 300 - 180 - 6 gives 114 px.
            if (!string.IsNullOrWhiteSpace(knownR?.Name))
            {
                int lineW = RollLineWidth();
                int rest = TextRenderer.MeasureText(
                        Loc.T("roll.line", sizeR, _roll.Remaining), _lblRoll.Font,
                        new Size(int.MaxValue, 0), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                    + TextRenderer.MeasureText(", ", _lblRoll.Font,
                        new Size(int.MaxValue, 0), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                nameR = TextFit.Ellipsize(knownR.Name, _lblRoll.Font,
                    Math.Max(40, lineW - rest - 6), out _);
            }
            lineText = Loc.T("roll.line", nameR.Length > 0 ? nameR + ", " + sizeR : sizeR, _roll.Remaining);
            tip = Loc.T("roll.detail", sizeR, _roll.Remaining, _roll.Total, _roll.Used, RollKey(_roll), _roll.Serial);
            // Uses the same 0.05 mm tolerance as ApplyRollToDocument. A design that differs from
            // the known roll gets an orange second line.
            if (knownR != null && (Math.Abs(knownR.WidthMm - _doc.RollWidthMm) >= 0.05
                                || Math.Abs(knownR.HeightMm - _doc.RollHeightMm) >= 0.05))
            {
                lineText += Environment.NewLine + Loc.T("roll.designDiffers", Mm(_doc.RollWidthMm), Mm(_doc.RollHeightMm));
                color = Color.DarkOrange;
            }
        }
        _bar.Visible = conn && _roll != null && _roll.Total > 0;
        // The bar shows remaining divided by total, for example 120/500 = 0.24. A total of 0 gives
        // no fraction and hides the bar.
        _bar.SetFraction(_roll != null && _roll.Total > 0 ? (double)_roll.Remaining / _roll.Total : null);
        _lblRoll.Text = lineText;
        _lblRoll.ForeColor = color;
        _lblRollDetail.Text = tip;
        _lblRollDetail.Visible = !conn || _roll == null;
        // Zelfde gegevens in de Apparaat-tab, met de rolcode.
        var knownRoll = KnownSize(_roll);
        _devValues["roll.size"].Text = conn && _roll != null
            ? (knownRoll != null ? Mm(knownRoll.WidthMm) + " x " + Mm(knownRoll.HeightMm) + " mm" : Loc.T("roll.sizeUnknown"))
            : "-";
        _devValues["roll.left"].Text = conn && _roll != null ? _roll.Remaining.ToString() : "-";
        _devValues["roll.total"].Text = conn && _roll != null ? _roll.Total.ToString() : "-";
        _devValues["roll.used"].Text = conn && _roll != null ? _roll.Used.ToString() : "-";
        _devValues["roll.code"].Text = conn && _roll != null && RollKey(_roll).Length > 0 ? RollKey(_roll) : "-";
        _devValues["roll.serial"].Text = conn && _roll != null && _roll.Serial.Length > 0 ? _roll.Serial : "-";
        _tip.SetToolTip(_lblRoll, tip);
        // Naam en notitie van de rol, met een knop "meer zien" om ze groot
        // te bekijken als ze niet passen.
        string more = Loc.T("roll.more");
        // A null text is passed when disconnected, when no roll was read, or when the roll is
        // unknown.
        _rollNameCell.SetText(conn && _roll != null ? knownRoll?.Name : null, more);
        _rollNoteCell.SetText(conn && _roll != null ? knownRoll?.Note : null, more);
    }

    void ShowRollInfo()
    {
        var k = KnownSize(_roll);
        if (k == null) return;
        // The name and note are separated by a blank line. The final Trim removes that blank line
        // when there is no note.
        string txt = (string.IsNullOrWhiteSpace(k.Name) ? "" : Loc.T("roll.info.name") + ": " + k.Name.Trim() + "\n\n")
                   + (string.IsNullOrWhiteSpace(k.Note) ? "" : Loc.T("rolls.col.note") + ": " + k.Note.Trim());
        MessageBox.Show(this, txt.Trim(), Loc.T("roll.info.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---- Selectie ----

    void ShowSelection()
    {
        // The grid shows the single selected element, or the document itself when nothing is
        // selected. With several elements selected, the grid is hidden and only the count panel is
        // shown.
        _grid.SelectedObject = _canvas.IsMulti ? null : LocWrapper.Wrap(_canvas.Selected ?? (object)_doc);
        _pnlMulti.Visible = _canvas.IsMulti;
        _grid.Visible = !_canvas.IsMulti;
        _lblMulti.Text = Loc.T("lbl.multiSelected", _canvas.Selection.Count);
        SyncLayerSelection();
        UpdateContentPanel();
        UpdateUi();
    }

    void AdaptBarcodeToKind(BarcodeElement b)
    {
        double dpmm = _s.Protocol.DotsPerMm;
        // A module count of 0 means the content does not fit the barcode kind, so it is replaced
        // with that kind's sample content.
        int modules = LabelRenderer.ModuleCount(b.Kind, b.Content ?? "", b.QrLevel);
        if (modules == 0)
        {
            b.Content = LabelRenderer.SampleFor(b.Kind);
            modules = LabelRenderer.ModuleCount(b.Kind, b.Content, b.QrLevel);
        }
        // 2D codes only get the content check; their width is never adjusted.
        if (b.Kind is BarcodeKind.QrCode or BarcodeKind.DataMatrix) return;
        if (modules > 0 && _s.AutoFitBarcodeWidth)
        {
            // Assumes one dot per module and rounds up to 0.1 mm. For example, 95 modules at 8
            // dots per mm gives 11.875, which becomes 11.9 mm. The width only grows, never beyond
            // the label width, and X then moves left, not past 0, to keep the barcode inside.
            double need = Math.Ceiling(modules / dpmm * 10.0) / 10.0;
            if (b.Width < need) b.Width = Math.Min(need, _doc.WidthMm);
            if (b.X + b.Width > _doc.WidthMm) b.X = Math.Max(0, _doc.WidthMm - b.Width);
        }
    }

    void UpdateContentPanel()
    {
        // A multi-selection hides the panel, the same as no selection.
        var sel = _canvas.IsMulti ? null : _canvas.Selected;
        _loadingContent = true;
        try
        {
            switch (sel)
            {
                case TextElement t:
                    _contentPanel.Visible = true;
                    _lblContent.Text = Loc.T("lbl.text");
                    _txtContent.Visible = true; _btnPickImage.Visible = false;
                    _lblVars.Visible = true;
                    {
                        // Stored text uses "\n", while the text box needs Environment.NewLine. The
                        // box is written only when the value differs.
                        string val = t.Text.Replace("\n", Environment.NewLine);
                        if (_txtContent.Text != val) _txtContent.Text = val;
                    }
                    break;
                case BarcodeElement b:
                    _contentPanel.Visible = true;
                    _lblContent.Text = Loc.T("lbl.barcodeContent");
                    _txtContent.Visible = true; _btnPickImage.Visible = false;
                    _lblVars.Visible = true;
                    {
                        string val = b.Content.Replace("\n", Environment.NewLine);
                        if (_txtContent.Text != val) _txtContent.Text = val;
                    }
                    break;
                case ImageElement:
                    _contentPanel.Visible = true;
                    _lblContent.Text = Loc.T("lbl.image");
                    _txtContent.Visible = false; _btnPickImage.Visible = true;
                    _lblVars.Visible = false;
                    break;
                default:
                    _contentPanel.Visible = false;
                    break;
            }
        }
        finally { _loadingContent = false; }
    }

    // ---- Printen ----

    async Task Guard(Func<Task> action, string actionKey, bool reentrant = false)
    {
        // Met `reentrant` mag de actie ook draaien terwijl er al iets
        // bezig is (zoals de stille achtergrond-controle).
        bool nested = _busy;   // zit de roll-controle erin?
        // A non-reentrant call made while busy returns silently. A nested call leaves _busy alone,
        // so only the outermost caller sets and clears it.
        if (nested && !reentrant) return;
        if (!nested) { _busy = true; UpdateUi(); }
        try
        {
            while (true)
            {
                try
                {
                    await action();
                    return;
                }
                catch (PrinterErrorException pe)
                {
                    DebugLog.Error(actionKey.ToUpperInvariant(), pe);
                    _clearTimer.Stop();
                    SetProgress(0, "");
                    SetStatus(Loc.T("status.failed", Loc.T(actionKey), pe.Message));
                    // Retry is offered only for printing while still connected. Any other printer
                    // error shows a single OK dialog and ends the action.
                    bool canRetry = actionKey == "act.print" && _transport != null;
                    var r = MessageBox.Show(this, pe.Message, "RollSmith",
                        canRetry ? MessageBoxButtons.RetryCancel : MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    if (!canRetry || r != DialogResult.Retry) break;
                    // Bij opnieuw proberen alleen de nog niet geprinte
                    // labels.
                    if (pe.PagesDone > 0 && pe.Copies > pe.PagesDone)
                        _copiesOverride = pe.Copies - pe.PagesDone;
                    DebugLog.Info("PRINT", $"Opnieuw proberen na printerfout {pe.Code}"
                        + (_copiesOverride is int left ? $" ({left} label(s) over)" : ""));
                    // Waits 1.5 seconds before trying again. Any exception outside the
                    // printer-error case, including one raised while handling it, is logged and
                    // shown in the status bar without a dialog.
                    await Task.Delay(1500);
                }
            }
        }
        catch (Exception ex)
        {
            DebugLog.Error(actionKey.ToUpperInvariant(), ex);
            SetStatus(Loc.T("status.failed", Loc.T(actionKey), ex.Message));
        }
        finally { if (!nested) { _busy = false; UpdateUi(); } }
    }

    /// <summary>
    /// Throws InvalidOperationException with a localised message when no printer is connected.
    /// </summary>
    NiimbotPrinter RequirePrinter() => _printer ?? throw new InvalidOperationException(Loc.T("err.notConnectedPrinter"));

    async Task ScanAsync()
    {
        SetStatus(Loc.T("status.searching"));
        // Scans for the duration set in the protocol settings and replaces the whole device list
        // before the list is filled again.
        _allDevices = await BtDiscovery.ScanBleAsync(_s.Protocol.ScanSeconds);
        FillDevices();
        SetStatus(Loc.T("status.found", _allDevices.Count));
    }
}
