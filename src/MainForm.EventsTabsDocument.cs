/*
 * Connects the main form's controls to their handlers, arranges the side and bottom tab pages, and
 * keeps the open label document together with its undo history. Tab layout lives in settings
 * (which tabs are shown, which area holds each, and their order). ApplyTabs rebuilds all three tab
 * controls from those settings, and the drag handlers only edit the settings through PlaceTab
 * before calling ApplyTabs again. The document is tracked as a JSON snapshot of its last committed
 * state. SetDocument resets that baseline, Commit pushes the previous snapshot onto the undo list
 * whenever the JSON has changed, and Undo and Redo move snapshots between the two lists through
 * RestoreSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RollSmith;

internal sealed partial class MainForm
{
    /// <summary>
    /// Button actions that talk to the printer run through Guard with a localisation key for the
    /// action; the print button also passes the protocol's AllowParallelPrint flag.
    /// </summary>
    private void WireEvents()
    {
        _btnScan.Click += async (_, _) => await Guard(ScanAsync, "act.search");
        _btnConnect.Click += async (_, _) => await Guard(ToggleConnectAsync, "act.connect");
        _btnPrint.Click += async (_, _) => await Guard(() => PrintAsync(false), "act.print", _s.Protocol.AllowParallelPrint);
        _btnPickImage.Click += (_, _) => PickImageForSelected();
        _btnRollRefresh.Click += async (_, _) => await Guard(() => RefreshRollCoreAsync(false), "act.roll");
        _btnRollSize.Click += (_, _) => ChangeRollSize();
        _btnRollManage.Click += (_, _) => ManageRolls();
        _cbShutdown.SelectionChangeCommitted += async (_, _) =>
        {
            // The _loadingPrinterSettings check skips changes made while the printer settings are
            // being loaded into the controls. Selected index 0 means 15 minutes and index 3 means
            // 60.
            if (_loadingPrinterSettings || _cbShutdown.SelectedIndex < 0) return;
            int minutes = (_cbShutdown.SelectedIndex + 1) * 15;
            await Guard(() => ApplyShutdownAsync(minutes), "act.setting");
            // The controls are re-synced after the apply, whatever its outcome was.
            UpdatePrinterSettingsUi();
        };
        _chkSndPower.CheckedChanged += async (_, _) =>
        {
            if (_loadingPrinterSettings) return;
            bool on = _chkSndPower.Checked;
            await Guard(() => ApplySoundAsync(2, on), "act.setting");
            UpdatePrinterSettingsUi();
        };
        _chkSndConnect.CheckedChanged += async (_, _) =>
        {
            if (_loadingPrinterSettings) return;
            bool on = _chkSndConnect.Checked;
            await Guard(() => ApplySoundAsync(1, on), "act.setting");
            UpdatePrinterSettingsUi();
        };
        SliderEditor.LiveChanged += () => _canvas.Invalidate();
        _canvas.ElementContextMenu += (el, pt) => ShowElementMenu(pt, null);
        _canvas.ElementPicked += _ => ShowPropertiesTab();
        BuildContextMenu();
        _chkUnnamed.CheckedChanged += (_, _) => { _s.ShowUnnamedDevices = _chkUnnamed.Checked; FillDevices(); };
        _chkAuto.CheckedChanged += (_, _) =>
        {
            _s.AutoConnect = _chkAuto.Checked;
            // Turning auto-connect on clears the flag that records a manual disconnect, so
            // UpdateWatcher sees both new values.
            if (_s.AutoConnect) _userDisconnected = false;
            UpdateWatcher();
        };
        _numCopies.ValueChanged += (_, _) => _s.Copies = (int)_numCopies.Value;
        _clearTimer.Tick += (_, _) =>
        {
            // The timer is stopped first so the progress bar and percentage are cleared only once
            // per start.
            _clearTimer.Stop();
            _stBar.Value = 0;
            _stPercent.Text = "";
        };
        _rollTimer.Tick += async (_, _) =>
        {
            // Each periodic tick does nothing while there is no transport, while another action is
            // busy, or while the form is closing.
            if (_transport == null || _busy || _closing) return;
            await QuietRollRefreshAsync();
        };
        _rollTimer.Start();
        _layers.SelectionChanged += () =>
        {
            // _syncLayers blocks the echo while the canvas pushes its selection into the layer
            // list. The list holds the selection in the reverse of the canvas order.
            if (_syncLayers) return;
            _canvas.SetSelection(_layers.Selection.Reverse());
        };
        _layers.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete && _canvas.Selected != null)
            {
                _canvas.DeleteSelected();
                // Marking the key as handled stops the Delete key from being processed again after
                // the canvas has already deleted the selection.
                e.Handled = true;
            }
        };
        // All three tab areas get the same drag handlers, so a tab can be dragged out of any of
        // them.
        foreach (var tc in new[] { _tabs, _tabsLeft, _logTabs }) WireTabDrag(tc);
        _hlTimer.Tick += (_, _) => HideHighlight();
        _layers.RowMoved += DropLayer;
        _layers.RowContextMenu += pt => ShowElementMenu(pt, _layers);
        _layers.RowDoubleClicked += BeginRename;
        // Klick außerhalb des Feldes (Zoom, andere Zeile, …) bestätigt den Rename
        _layers.MouseDown += (_, _) => EndRename(true);
        _layers.Resize += (_, _) => EndRename(true);
        // The flag separates live edits from finished ones: with false only the grid and the
        // content panel refresh, and with true an undo step is also recorded.
        _canvas.Edited += commit =>
        {
            _grid.Refresh();
            if (commit) Commit();
            UpdateContentPanel();
        };
        _canvas.SelectionChanged += ShowSelection;
        // The status bar shows only the first error. The warning label lists barcode errors,
        // without their kind prefix, only when a single barcode is selected. Texts are assigned
        // only when they change.
        _canvas.ErrorsChanged += errors =>
        {
            string txt = errors.Count == 0 ? "" : errors[0];
            if (_stErrors.Text != txt) _stErrors.Text = txt;
            string warn = "";
            if (_canvas.Selected is BarcodeElement && !_canvas.IsMulti)
            {
                string prefix = Loc.T("kind.barcode") + ": ";
                warn = string.Join(Environment.NewLine, errors.Where(e => e.StartsWith(prefix, StringComparison.Ordinal)).Select(e => e.Substring(prefix.Length)));
            }
            if (_lblWarn.Text != warn) _lblWarn.Text = warn;
            _lblWarn.Visible = warn.Length > 0;
        };
        _grid.PropertyValueChanged += (_, e) =>
        {
            if (_canvas.Selected is BarcodeElement b && e.ChangedItem?.PropertyDescriptor?.Name == "Kind") AdaptBarcodeToKind(b);
            // Orientation on the document itself (nothing selected) moves elements through
            // ApplyOrientationChange with the old value, taken from the last committed state:
            // Mono's grid hands the new value as e.OldValue.
            if (!_canvas.IsMulti && _canvas.Selected == null && e.ChangedItem?.PropertyDescriptor?.Name == "Orientation")
                ApplyOrientationChange(LabelDocument.FromJson(_snapshot).Orientation);
            // After any grid edit, whether on an element or on the document, the canvas is redrawn
            // and the change becomes an undo step.
            _canvas.Refresh(true);
            UpdateContentPanel();
            Commit();
        };
        _txtContent.TextChanged += (_, _) =>
        {
            if (_loadingContent) return;
            var el = _canvas.Selected;
            // CRLF from the text box is stored as LF, so element text never holds carriage
            // returns.
            string txt = _txtContent.Text.Replace("\r\n", "\n");
            if (el is TextElement te) te.Text = txt;
            else if (el is BarcodeElement be) be.Content = txt;
            else return;
            _canvas.Invalidate();
            // Every keystroke restarts the timer, so one Commit happens only after typing pauses;
            // the tick handler stops the timer so it commits only once.
            _contentTimer.Stop();
            _contentTimer.Start();
        };
        _contentTimer.Tick += (_, _) => { _contentTimer.Stop(); Commit(); };
        _statusStrip.SizingGrip = true;
    }

    /// <summary>
    /// The callback flips a tab visibility setting; tabs and menus are then rebuilt from the
    /// settings.
    /// </summary>
    private void ToggleTab(Action<object?> flip)
    {
        flip(null);
        ApplyTabs();
        UpdateUi();
    }

    /// <summary>
    /// Any key other than the four listed maps to the log page.
    /// </summary>
    private TabPage PageFor(string key) => key switch
    {
        "props"     => _tpProps,
        "layers"    => _tpLayers,
        "printer"   => _tpPrinter,
        "templates" => _tpTemplates,
        _           => _tpLog,
    };

    /// <summary>
    /// This is the inverse of PageFor, found by searching TabKeys; First throws if no key maps to
    /// the page.
    /// </summary>
    private string KeyOf(TabPage page) => TabKeys.First(k => PageFor(k) == page);

    private bool WantedTab(string key) => key switch
    {
        "props"     => _s.ShowTabProperties,
        "layers"    => _s.ShowTabLayers,
        "printer"   => _s.ShowTabPrinter,
        "templates" => _s.ShowTabTemplates,
        _           => _s.ShowLog,
    };

    private static string DefaultArea(string key) => key switch
    {
        "templates" => "left",
        "log"       => "bottom",
        _           => "right",
    };

    /// <summary>
    /// A stored area is used only if it is one of the three known names; anything else falls back
    /// to the key's default.
    /// </summary>
    private string AreaOf(string key) =>
        _s.TabAreas != null && _s.TabAreas.TryGetValue(key, out string? a) && a is "left" or "right" or "bottom"
            ? a : DefaultArea(key);

    /// <summary>
    /// Any area other than left or bottom resolves to the right-hand controls.
    /// </summary>
    private TabControl AreaTabs(string area) => area == "left" ? _tabsLeft : area == "bottom" ? _logTabs : _tabs;

    private Control AreaControl(string area) => area == "left" ? _leftPanel : area == "bottom" ? _logPanel : _flash;

    /// <summary>
    /// Rebuilds every tab control from settings and restores each control's selected tab if that
    /// page ends up in the same control again.
    /// </summary>
    private void ApplyTabs()
    {
        var all = new[] { _tabs, _tabsLeft, _logTabs };
        var prevSel = all.ToDictionary(tc => tc, tc => tc.SelectedTab);
        foreach (var tc in all) tc.TabPages.Clear();
        // gespeicherte Ordnung (enthält ggf. ausgeblendete Tabs in ihren Positionen), Fehlendes hinten
        var order = (_s.TabOrder ?? new List<string>()).Where(k => TabKeys.Contains(k)).Distinct().ToList();
        foreach (string k in TabKeys) if (!order.Contains(k)) order.Add(k);
        foreach (string k in order)
            if (WantedTab(k)) AreaTabs(AreaOf(k)).TabPages.Add(PageFor(k));
        foreach (var tc in all)
        {
            var prev = prevSel[tc];
            if (prev != null && tc.TabPages.Contains(prev)) tc.SelectedTab = prev;
        }
        // An empty left or bottom area hides its panel and splitter as well; the right tab control
        // only hides itself.
        _tabs.Visible = _tabs.TabCount > 0;
        bool leftV = _tabsLeft.TabCount > 0; _leftPanel.Visible = leftV; _splitLeft.Visible = leftV;
        bool logV = _logTabs.TabCount > 0; _logPanel.Visible = logV; _splitLog.Visible = logV;
        if (leftV) _templates.Reload();
    }

    private void ResetTabs()
    {
        // An empty area map makes every tab fall back to DefaultArea. All tabs are shown except
        // the log.
        _s.TabAreas = new Dictionary<string, string>();
        _s.TabOrder = new List<string>(TabKeys);
        _s.ShowTabProperties = _s.ShowTabLayers = _s.ShowTabPrinter = _s.ShowTabTemplates = true;
        _s.ShowLog = false;
        ApplyTabs();
        ClampPanels();
        UpdateUi();
    }

    // Element aus dem Canvas → Eigenschaften-Tab zeigen, Fokus danach zurück auf den Canvas
    private void ShowPropertiesTab()
    {
        // The Parent check also covers a hidden page, which sits in no tab control.
        if (!_s.ShowTabProperties) return;
        if (_tpProps.Parent is TabControl tc && tc.SelectedTab != _tpProps)
        {
            tc.SelectedTab = _tpProps;
            BeginInvokeSafe(() => _canvas.Focus());
        }
    }

    // -------- freies Umordnen der Tabs per Drag & Drop (auch über Panel-Ränder) ---------------

    private void SelectTabPage(TabPage page)
    {
        if (page.Parent is TabControl tc) { tc.SelectedTab = page; tc.Focus(); }
    }

    private void WireTabDrag(TabControl tc)
    {
        // Only a left press on a tab header arms a drag; any other press clears the previous
        // source.
        tc.MouseDown += (_, e) =>
        {
            _tabSrc = null; _tabPage = null;
            if (e.Button != MouseButtons.Left) return;
            for (int i = 0; i < tc.TabCount; i++)
                if (tc.GetTabRect(i).Contains(e.Location)) { _tabSrc = tc; _tabPage = tc.TabPages[i]; _tabDown = e.Location; break; }
        };
        tc.MouseMove += (_, e) =>
        {
            // A drag starts only in the control that got the press, and only once the pointer has
            // moved past the system drag size.
            if (_tabSrc != tc || _tabPage == null || (e.Button & MouseButtons.Left) == 0) return;
            if (!_tabDragging)
            {
                var d = SystemInformation.DragSize;
                if (Math.Abs(e.X - _tabDown.X) < d.Width && Math.Abs(e.Y - _tabDown.Y) < d.Height) return;
                BeginTabDrag(tc);
            }
            UpdateTabDrag(Control.MousePosition);
        };
        // Releasing the button drops the tab. Losing mouse capture with no button held cancels the
        // drag without a drop.
        tc.MouseUp += (_, _) => { if (_tabDragging) EndTabDrag(true); _tabSrc = null; _tabPage = null; };
        tc.MouseCaptureChanged += (_, _) => { if (_tabDragging && MouseButtons == MouseButtons.None) EndTabDrag(false); };
    }

    private void BeginTabDrag(TabControl tc)
    {
        // A drop index of -2 means the pointer is not on a tab strip. The left and bottom panels
        // are shown so they can be targets, and ApplyTabs in EndTabDrag later restores their
        // visibility.
        _tabDragging = true; _dropArea = null; _dropIndex = -2;
        tc.Cursor = Cursors.SizeAll;
        // leere Bereiche vorübergehend zeigen, damit man über sie ziehen kann
        _leftPanel.Visible = true; _splitLeft.Visible = true; _logPanel.Visible = true; _splitLog.Visible = true;
        _tabs.Visible = _tabs.TabCount > 0;
        foreach (var h in _hl) { h.BackColor = Color.FromArgb(0, 120, 215); h.Visible = false; if (h.Parent == null) Controls.Add(h); }
    }

    /// <summary>
    /// Chooses the visible area nearest to the pointer by its distance from the area's rectangle. A
    /// point 30 px left of and 40 px above a panel is 50 px away. Ties go to the earlier area in
    /// the list.
    /// </summary>
    private void UpdateTabDrag(Point screen)
    {
        // dem Panel am nächsten (Abstand 0 = darüber)
        string area = "right"; double best = double.MaxValue;
        foreach (string a in new[] { "left", "right", "bottom" })
        {
            var c = AreaControl(a); if (!c.Visible) continue;
            var r = c.RectangleToScreen(c.ClientRectangle);
            int dx = Math.Max(Math.Max(r.Left - screen.X, 0), screen.X - r.Right);
            int dy = Math.Max(Math.Max(r.Top - screen.Y, 0), screen.Y - r.Bottom);
            double d = Math.Sqrt((double)dx * dx + (double)dy * dy);
            if (d < best) { best = d; area = a; }
        }
        // The frame is redrawn only when the target area changes.
        if (area != _dropArea)
        {
            _dropArea = area;
            var c = AreaControl(area);
            ShowHighlight(RectangleToClient(c.RectangleToScreen(c.ClientRectangle)));
        }
        UpdateInsertMark(area, screen);
    }

    /// <summary>
    /// An empty area gets index -1, which means append. Outside the strip around the tab headers (3
    /// px above, 5 px below), the index stays -2 and only the area frame shows.
    /// </summary>
    private void UpdateInsertMark(string area, Point screen)
    {
        var tc = AreaTabs(area);
        _dropIndex = -2; _insMark.Visible = false;
        if (tc.TabCount == 0) { _dropIndex = -1; return; }
        var tabR = tc.GetTabRect(0);
        var stripR = tc.RectangleToScreen(new Rectangle(0, tabR.Top - 3, tc.Width, tabR.Height + 8));
        if (!stripR.Contains(screen)) return;   // nicht auf der Tableiste direkt → nur Bereichs-Highlight
        // The dragged page is left out, so its own slot does not shift the count. For other tabs
        // with midpoints at 50, 150 and 250, a pointer at x=160 gives index 2, and x=300 gives 3,
        // which equals the count and becomes -1.
        var others = tc.TabPages.Cast<TabPage>().Where(pg => pg != _tabPage).ToList();
        int i = 0;
        foreach (var pg in others)
        {
            var r = tc.RectangleToScreen(tc.GetTabRect(tc.TabPages.IndexOf(pg)));
            if (screen.X > r.Left + r.Width / 2) i++;
        }
        _dropIndex = i >= others.Count ? -1 : i;
        int lineX;
        // The marker sits at the control's left edge plus 2 when no other tab exists, before tab
        // i, or else after the last tab.
        if (others.Count == 0) lineX = tc.RectangleToScreen(new Rectangle(0, 0, 0, 0)).Left + 2;
        else if (i < others.Count) lineX = tc.RectangleToScreen(tc.GetTabRect(tc.TabPages.IndexOf(others[i]))).Left;
        else lineX = tc.RectangleToScreen(tc.GetTabRect(tc.TabPages.IndexOf(others[others.Count - 1]))).Right;
        // The width scales from 5 px at 96 DPI: at 144 DPI, 7.5 rounds to 8. It is never narrower
        // than 4 px.
        int lw = Math.Max(4, (int)Math.Round(5 * DeviceDpi / 96.0));
        var baseRect = tc.RectangleToScreen(new Rectangle(0, tabR.Top, 1, tabR.Height));
        var pt = PointToClient(new Point(lineX - lw / 2, baseRect.Top));
        _insMark.SetBounds(pt.X, pt.Y, lw, tabR.Height);
        if (_insMark.Parent == null) Controls.Add(_insMark);
        _insMark.Visible = true; _insMark.BringToFront();
    }

    private void ShowHighlight(Rectangle r)
    {
        // The four bars frame the rectangle at a thickness of 4 px at 96 DPI, and never less than
        // 3 px.
        int t = Math.Max(3, (int)Math.Round(4 * DeviceDpi / 96.0));
        _hl[0].SetBounds(r.Left, r.Top, r.Width, t);
        _hl[1].SetBounds(r.Left, r.Bottom - t, r.Width, t);
        _hl[2].SetBounds(r.Left, r.Top, t, r.Height);
        _hl[3].SetBounds(r.Right - t, r.Top, t, r.Height);
        foreach (var h in _hl)
        {
            if (h.Parent == null) Controls.Add(h);
            h.BackColor = Color.FromArgb(0, 120, 215);
            h.Visible = true; h.BringToFront();
        }
    }

    private void HideHighlight()
    {
        // This method is also the highlight timer's tick handler, so it stops that timer itself.
        _hlTimer.Stop();
        foreach (var h in _hl) h.Visible = false;
        _insMark.Visible = false;
    }

    private void EndTabDrag(bool drop)
    {
        // The drag fields are copied before they are cleared, because the rebuild runs later
        // through BeginInvokeSafe.
        var page = _tabPage; var src = _tabSrc; var area = _dropArea; int idx = _dropIndex;
        _tabDragging = false; _dropArea = null;
        if (src != null) src.Cursor = Cursors.Default;
        HideHighlight();
        BeginInvokeSafe(() =>
        {
            if (drop && page != null && area != null)
            {
                string key = KeyOf(page);
                // A tab is moved only if its area changes or an insert position was chosen; -2
                // becomes -1, which appends. ApplyTabs runs even on a cancel, which also restores
                // the panels shown during the drag.
                if (AreaOf(key) != area || idx != -2) PlaceTab(key, area, idx == -2 ? -1 : idx);
            }
            ApplyTabs();
            if (drop && page != null) SelectTabPage(page);
            ClampPanels();
            UpdateUi();
        });
    }

    // index = Zielposition unter den sichtbaren Tabs des Bereichs, −1 = ganz hinten
    private void PlaceTab(string key, string area, int index)
    {
        // The order is normalised the same way as in ApplyTabs, and then the key is taken out.
        _s.TabAreas ??= new Dictionary<string, string>();
        _s.TabAreas[key] = area;
        var order = (_s.TabOrder ?? new List<string>()).Where(k => TabKeys.Contains(k)).Distinct().ToList();
        foreach (string k in TabKeys) if (!order.Contains(k)) order.Add(k);
        order.Remove(key);
        // The tab is inserted before the index-th shown tab of the area, or after the last one.
        // For order [a,b,d] with b and d shown in the area, index 1 gives [a,b,c,d] and -1 gives
        // [a,b,d,c]. In an area with no shown tabs, it goes to the end.
        var sameArea = order.Where(k => WantedTab(k) && AreaOf(k) == area).ToList();
        int at;
        if (sameArea.Count == 0) at = order.Count;
        else if (index >= 0 && index < sameArea.Count) at = order.IndexOf(sameArea[index]);
        else at = order.IndexOf(sameArea[sameArea.Count - 1]) + 1;
        order.Insert(at, key);
        _s.TabOrder = order;
    }

    private void OnTemplateChosen(LabelDocument d)
    {
        if (!ConfirmDiscard()) return;
        // A pending content commit is stopped so it cannot run against the new document.
        _contentTimer.Stop();
        SetDocument(d, "");
        if (_templates.LastBuiltInId == "cable" && !_s.ShowCenterV)      // Kabel-Vorlage = Mitte-Marken an
        {
            _s.ShowCenterV = true; _canvas.ShowCenterV = true; UpdateUi();
        }
        _canvas.FitToWindow();
        SetStatus(Loc.T("tpl.applied"));
    }

    // -------- Dokument ------------------------------------------------------------------------

    private string DocName() => string.IsNullOrEmpty(_docPath) ? Loc.T("doc.untitled") : Path.GetFileNameWithoutExtension(_docPath);

    private void UpdateTitle()
    {
        // A saved file shows its full file name with the extension; an unsaved document shows the
        // untitled name. An asterisk marks unsaved changes.
        string name = string.IsNullOrEmpty(_docPath) ? DocName() : Path.GetFileName(_docPath);
        Text = $"RollSmith - {name}" + (_dirty ? "*" : "");
    }

    private void LoadStartDocument()
    {
        LabelDocument? d = null;
        string path = _s.LastTemplate;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            // A template that fails to parse is logged and its path cleared, so the default
            // document is not tied to that file.
            try { d = LabelDocument.FromJson(File.ReadAllText(path)); } catch (Exception ex) { DebugLog.Error("TEMPLATE", ex); path = ""; }
        }
        else path = "";
        SetDocument(d ?? LabelDocument.CreateDefault(), d != null ? path : "");
    }

    private void SetDocument(LabelDocument d, string path)
    {
        // Loading a document starts a fresh history: the snapshot becomes the baseline, both lists
        // are cleared, and it counts as unchanged.
        _doc = d; _docPath = path; _canvas.Document = d;
        _snapshot = d.ToJson(); _undo.Clear(); _redo.Clear(); _dirty = false;
        RebuildLayers(); ShowSelection(); UpdateTitle(); UpdateUi();
        RefreshTemplateSize(force: true);
    }

    // Vorlagen-Tab nur neu laden, wenn sich die Etikettgröße geändert hat (oder erzwungen)
    private void RefreshTemplateSize(bool force)
    {
        // Sizes are compared in hundredths of a millimetre, so 50.004 and 50.0 both give 5000 and
        // do not trigger a reload.
        int w = (int)Math.Round(_doc.WidthMm * 100), h = (int)Math.Round(_doc.HeightMm * 100);
        if (!force && w == _tplW && h == _tplH) return;
        _tplW = w; _tplH = h;
        if (_templates.IsHandleCreated) _templates.Reload();
    }

    private void Commit()
    {
        string now = _doc.ToJson();
        // An unchanged document records nothing, so Commit can be called after any edit.
        if (now == _snapshot) return;
        _undo.Add(_snapshot);
        // Only the 60 newest undo steps are kept; the oldest is dropped first.
        if (_undo.Count > 60) _undo.RemoveAt(0);
        _redo.Clear();
        _snapshot = now;
        _dirty = true;
        RebuildLayers(); UpdateTitle(); UpdateUi();
        RefreshTemplateSize(force: false);
    }

    /// <summary>Ends an open text edit on the canvas (re-selecting commits it), so what was typed there is a step.</summary>
    private void EndCanvasEdit()
    {
        if (_canvas.IsEditingText) _canvas.SetSelection(_canvas.Selection);
    }

    private void Undo()
    {
        EndCanvasEdit(); // so Undo takes back just the typing
        if (_undo.Count == 0) return;
        // The current snapshot moves to the redo list, and the newest undo entry becomes the
        // document.
        _redo.Add(_snapshot);
        string prev = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1);
        RestoreSnapshot(prev);
    }

    private void Redo()
    {
        EndCanvasEdit(); // typing is a step; Redo then has none to redo
        if (_redo.Count == 0) return;
        _undo.Add(_snapshot);
        string next = _redo[_redo.Count - 1]; _redo.RemoveAt(_redo.Count - 1);
        RestoreSnapshot(next);
    }

    private void RestoreSnapshot(string json)
    {
        _contentTimer.Stop();
        // A new document object is built from the JSON. The result is always marked as changed,
        // even when it matches the saved file.
        _doc = LabelDocument.FromJson(json);
        _snapshot = json;
        _canvas.Document = _doc;
        _dirty = true;
        RebuildLayers(); ShowSelection(); UpdateTitle(); UpdateUi();
    }

    private bool ConfirmDiscard()
    {
        EndCanvasEdit(); // so what was typed there counts as a change
        if (!_dirty) return true;
        var r = MessageBox.Show(this, Loc.T("msg.saveChanges", DocName()),
            "RollSmith", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (r == DialogResult.Cancel) return false;
        // Yes returns whatever Save returns, No discards the changes, and Cancel keeps them.
        return r != DialogResult.Yes || Save();
    }

    private void NewDocument()
    {
        if (!ConfirmDiscard()) return;
        var d = LabelDocument.CreateDefault();
        // The new document keeps the current size, orientation, flip, density and threshold
        // settings.
        d.WidthMm = _doc.WidthMm; d.HeightMm = _doc.HeightMm;
        d.UpsideDown = _doc.UpsideDown; d.Orientation = _doc.Orientation;
        d.Density = _doc.Density; d.Threshold = _doc.Threshold;
        if (d.Elements[0] is TextElement te)
        {
            // A first text element is sized to the label minus 2 mm, with at least 2 mm: a 40×12
            // label gives a 38×10 element.
            te.Width = Math.Max(2, d.WidthMm - 2);
            te.Height = Math.Max(2, d.HeightMm - 2);
        }
        SetDocument(d, "");
    }
}
