/*
 * Builds the main window's control tree: the properties, layers, printer, template and log tabs,
 * the status section with its print buttons, and the top-level panels of the form. BuildLayout
 * fills each page, calling BuildPrinterPage and BuildStatusSection along the way, then adds the
 * form's own controls and attaches help topics. Captions come from Loc.T, either through Bind or
 * through actions added to _relabel, so they can be set again on a relabel pass. The printer
 * page's two detail tables share _devNames and _devValues. LayoutValueTable and AlignPrinterTables
 * use these lists to set the name texts, make the name column as wide as the widest caption and
 * cap value widths at what the page leaves.
 */
namespace RollSmith;

internal sealed partial class MainForm : Form
{
    private void BuildLayout()
    {
        // A height of 0 in MaximumSize sets no height limit, so the label wraps at 310 px.
        // RelayoutContentPanel later replaces that width with the panel's width.
        _lblVars.MaximumSize = new Size(310, 0);
        _contentPanel.Controls.Add(_txtContent);
        _contentPanel.Controls.Add(_btnPickImage);
        _contentPanel.Controls.Add(_lblVars);
        _lblWarn.MaximumSize = new Size(310, 0);
        _contentPanel.Controls.Add(_lblWarn);
        _contentPanel.Controls.Add(_lblContent);
        // On each resize the content box is stretched to the panel's client width, and the wrap
        // width of the two hint labels is recomputed to match.
        _contentPanel.SizeChanged += (_, _) => { _txtContent.Width = _contentPanel.ClientSize.Width; RelayoutContentPanel(); };
        // The variables line goes through _relabel rather than Bind because its text joins a
        // translated caption with a fixed list of placeholders.
        _relabel.Add(LayoutVariablesLine);
        // Multiline is set again on every relabel pass: the content box holds texts of several lines.
        _relabel.Add(() => _txtContent.Multiline = true);
        _pnlMulti.Controls.Add(_lblMulti);

        _tpProps.Controls.Add(_grid);
        _tpProps.Controls.Add(_pnlMulti);
        _tpProps.Controls.Add(_contentPanel);
        Bind(_tpProps, "tab.properties");

        _layers.DrawRow += DrawLayerRow;
        _tpLayers.Controls.Add(_layers);
        _tpLayers.Controls.Add(_layerTool);
        // Mono keeps the item places of a strip laid out while hidden (text buttons, shown where an
        // icon is missing, overlap), so the strip is laid out again when it is shown.
        _layerTool.VisibleChanged += (_, _) => _layerTool.PerformLayout();
        Bind(_tpLayers, "tab.layers");

        BuildPrinterPage();
        Bind(_tpPrinter, "tab.printer");

        _flash.Controls.Add(_tabs);
        _rightPanel.Controls.Add(_flash);
        BuildStatusSection();
        _rightPanel.Controls.Add(_pnlStatus);

        // The button row is added to the log tab after _txtLog. Where both are docked, WinForms
        // docks the control added last first, so this row takes the bottom edge before the log box
        // fills the rest.
        FlowLayoutPanel btns = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(4),
        };
        Button btnCopy = new() { AutoSize = true };
        Button btnClear = new() { AutoSize = true };
        Button btnFolder = new() { AutoSize = true };
        Bind(btnCopy, "log.copy");
        Bind(btnClear, "log.clear");
        // The folder button's caption is built here rather than through Bind because a fixed arrow
        // follows the translated text.
        _relabel.Add(() => btnFolder.Text = Loc.T("log.folder") + " ↗");
        btnCopy.Click += (_, _) =>
        {
            // With a selection only the selected text is copied. Otherwise the whole log goes to
            // the clipboard; an empty log copies nothing, as SetText refuses empty text.
            if (_txtLog.SelectionLength > 0) _txtLog.Copy(); else if (_txtLog.TextLength > 0) Clipboard.SetText(_txtLog.Text);
        };
        btnClear.Click += (_, _) => _txtLog.Clear();
        btnFolder.Click += (_, _) => OpenLogFolder();
        Button btnClose = new() { AutoSize = true };
        Bind(btnClose, "log.close");
        btnClose.Click += (_, _) =>
        {
            // The height is restored only when Tag holds an int above zero. Null, a non-int, zero
            // or a negative value leaves the current height as it is.
            if (_logPanel.Tag is int h && h > 0) _logPanel.Height = h;
            HideLogPanel();
        };
        btns.Controls.AddRange(new Control[] { btnCopy, btnClear, btnFolder, btnClose });
        _tpLog.Controls.Add(_txtLog);
        _tpLog.Controls.Add(btns);
        Bind(_tpLog, "tab.log");

        _logPanel.Controls.Add(_logTabs);

        _statusStrip.Items.AddRange(new ToolStripItem[] { _stStatus, _stErrors, _stBar, _stPercent });
        // Controls added later dock first where they are docked. So _menu, _tool and _statusStrip,
        // added last, claim their edges before the side panels, splitters and log panel, and
        // _canvas, added first, gets the space left.
        Controls.Add(_canvas);
        Controls.Add(_splitLog);
        Controls.Add(_logPanel);
        _templates.CurrentDocument = () => _doc;
        _templates.TemplateChosen += OnTemplateChosen;
        _tpTemplates.Controls.Add(_templates);
        Bind(_tpTemplates, "tab.templates");
        _leftPanel.Controls.Add(_tabsLeft);
        Controls.Add(_splitLeft);
        Controls.Add(_leftPanel);
        Controls.Add(_splitRight);
        Controls.Add(_rightPanel);
        Controls.Add(_statusStrip);
        Controls.Add(_tool);
        Controls.Add(_menu);

        // per-tab help topic
        foreach (TabControl tc in new[] { _tabs, _tabsLeft, _logTabs })
            Docs.AttachToTabs(tc, p => TopicOfPage(p));
        // F1 anywhere on the form opens the topic that ContextTopic returns at the time the key is
        // pressed.
        Docs.WireF1(this, () => ContextTopic());
    }

    private void BuildPrinterPage()
    {
        FlowLayoutPanel flow = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(10),
        };
        // The bold heading font is derived from the form's current Font, so it keeps that font's
        // family and size.
        Label lblPrinter = new() { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 4, 0, 4) };
        Bind(lblPrinter, "lbl.printer");
        Bind(_btnScan, "btn.search");
        Bind(_btnConnect, "btn.connect");
        // The minimum width keeps the button from narrowing when its caption is short; the height
        // of 0 leaves height free.
        _btnConnect.MinimumSize = new Size(90, 0);
        FlowLayoutPanel printerRow = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 4, 0, 4) };
        printerRow.Controls.Add(_btnScan);
        printerRow.Controls.Add(_btnConnect);
        _lblStateTab.Margin = new Padding(0, 4, 0, 8);
        Bind(_chkAuto, "chk.autoConnect");
        Bind(_chkUnnamed, "chk.unnamed");

        Label lblRoll = new() { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 16, 0, 4) };
        Bind(lblRoll, "lbl.roll");
        _lblRollDetail.Margin = new Padding(0, 0, 0, 8);
        Bind(_btnRollRefresh, "btn.rollRefresh");
        Bind(_btnRollSize, "btn.rollSize");
        Bind(_btnRollManage, "btn.rollManage");
        FlowLayoutPanel rollRow = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0),
        };
        rollRow.Controls.Add(_btnRollRefresh);
        rollRow.Controls.Add(_btnRollSize);
        rollRow.Controls.Add(_btnRollManage);

        // name and note rows use a RollTextCell
        _rollTable = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 8),
        };
        _rollTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _rollTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The flag marks the rows whose value is a RollTextCell rather than a plain label; only
        // name and note have it. That gives eight rows in the order listed.
        foreach ((string key, bool cell) in new[] { ("name", true), ("size", false), ("note", true),
            ("left", false), ("total", false), ("used", false), ("code", false), ("serial", false) })
        {
            Label nameLbl = new()
            {
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 2, 16, 2),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // Name keys carry the "roll.f." prefix so LayoutValueTable can pick out this table's
            // captions from the shared _devNames list.
            _devNames.Add((nameLbl, "roll.f." + key));
            Control valueCtl;
            if (cell)
            {
                // A cell row is either name or note, so anything but "name" gets the note cell.
                // Both cells send MoreClicked to ShowRollInfo.
                RollTextCell c = key == "name" ? _rollNameCell : _rollNoteCell;
                c.MoreClicked += ShowRollInfo;
                valueCtl = c;
            }
            else
            {
                Label lbl = new() { AutoSize = true, Margin = new Padding(0, 2, 0, 2), Text = "-" };
                // Roll values are keyed "roll." plus key, while device values below use the bare
                // key. So "roll.serial" and "serial" stay separate entries in the one dictionary.
                _devValues["roll." + key] = lbl;
                valueCtl = lbl;
            }
            // The post-increment yields the old count as the new row's index. The first row lands
            // in row 0 and the count becomes 1.
            int row = _rollTable.RowCount++;
            _rollTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _rollTable.Controls.Add(nameLbl, 0, row);
            _rollTable.Controls.Add(valueCtl, 1, row);
        }

        Label lblDevices = new() { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 16, 0, 4) };
        Bind(lblDevices, "lbl.deviceInfo");
        _devTable = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 8),
        };
        _devTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _devTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Nine device rows; each caption key gets the "dev." prefix that RelayoutDevValues selects
        // on.
        foreach (string key in new[] { "brand", "model", "btName", "btAddress", "serial", "signal", "battery", "software", "hardware" })
        {
            Label nameLbl = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 2, 16, 2) };
            Label lbl = new() { AutoSize = true, Margin = new Padding(0, 2, 0, 2), Text = "-" };
            _devNames.Add((nameLbl, "dev." + key));
            _devValues[key] = lbl;
            int row = _devTable.RowCount++;
            _devTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _devTable.Controls.Add(nameLbl, 0, row);
            _devTable.Controls.Add(lbl, 1, row);
        }

        // printer settings
        _relabel.Add(LayoutRollValues);
        _relabel.Add(RelayoutDevValues);
        // AlignPrinterTables is added after the two table actions, which set the name texts it
        // measures.
        _relabel.Add(AlignPrinterTables);
        Label lblSettings = new() { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 8, 0, 4) };
        Bind(lblSettings, "lbl.printerSettings");
        Label lblShut = new() { AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
        Bind(lblShut, "dev.shutdown");
        _cbShutdown.Margin = new Padding(0, 0, 0, 6);
        // The combo box starts with the raw mode values. The relabel action below replaces each
        // one in place with its translated caption.
        _cbShutdown.Items.AddRange(EngineConst.ShutdownModes.Cast<object>().ToArray());
        _relabel.Add(() =>
        {
            // The captions are only rewritten when there is one item per mode. Item i takes
            // the text for EngineConst.ShutdownModes[i], so the item order must match that array.
            if (_cbShutdown.Items.Count == EngineConst.ShutdownModes.Length)
                for (int i = 0; i < EngineConst.ShutdownModes.Length; i++)
                    _cbShutdown.Items[i] = Loc.T($"dev.shutdown.{EngineConst.ShutdownModes[i]}");
        });
        Bind(_chkSndPower, "chk.soundPower");
        Bind(_chkSndConnect, "chk.soundConnect");
        Label lblNote = new()
        {
            AutoSize = true,
            MaximumSize = new Size(300, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 2, 0, 0)
        };
        Bind(lblNote, "hint.printerSettings");

        // The order of this array is the top-to-bottom order of the page, since the flow runs
        // TopDown without wrapping.
        flow.Controls.AddRange(new Control[] { lblPrinter, _cbDevices, printerRow, _lblStateTab, _chkAuto, _chkUnnamed,
            lblRoll, _lblRollDetail, _rollTable, rollRow, lblDevices, _devTable,
            lblSettings, lblShut, _cbShutdown, _chkSndPower, _chkSndConnect, lblNote });
        // Resizing the page recomputes only the roll table's value widths.
        flow.SizeChanged += (_, _) => LayoutRollValues();
        // Called once here so the device captions and value widths are set before the page is
        // first shown. The table's parent is already the flow, so the width step runs too.
        RelayoutDevValues();
        _tpPrinter.Controls.Add(flow);
    }

    /// <summary>The variables a text or barcode may hold, under the content box.</summary>
    private void LayoutVariablesLine() => _lblVars.Text = Loc.T("lbl.vars") + " {date}  {time}  {datetime}";

    /// <summary>The hint and warning lines wrap at the panel's width.</summary>
    private void RelayoutContentPanel()
    {
        // The width never drops below 50. With a client width of 40 and padding of 8, 32 becomes
        // 50.
        var max = new Size(Math.Max(50, _contentPanel.ClientSize.Width - _contentPanel.Padding.Horizontal), 0);
        _lblVars.MaximumSize = max;
        _lblWarn.MaximumSize = max;
    }

    private void LayoutRollValues() => LayoutValueTable(_rollTable, "roll.f.");

    private void RelayoutDevValues() => LayoutValueTable(_devTable, "dev.");

    /// <summary>
    /// Gives a detail table's name cells their texts, and its values the width the page leaves
    /// beside the name column.
    /// </summary>
    private void LayoutValueTable(TableLayoutPanel? table, string keyPrefix)
    {
        // Captions are set for every key with the prefix, even when the table is null or has no
        // parent yet.
        foreach ((Label name, string key) in _devNames)
            if (key.StartsWith(keyPrefix, StringComparison.Ordinal)) name.Text = Loc.T(key);
        // Without a parent there is no page width to measure, so the width step is skipped.
        if (table?.Parent is not { } page) return;
        // Worked case: page client 400, padding 20, name column 120, scroll bar 17 gives 243. The
        // floor of 80 holds on narrow pages.
        int w = Math.Max(80, page.ClientSize.Width - page.Padding.Horizontal - (int)table.ColumnStyles[0].Width
                             - SystemInformation.VerticalScrollBarWidth);
        foreach (Control c in table.Controls)
        {
            // Only column 1, the values, is sized; the name labels in column 0 are left alone.
            if (table.GetColumn(c) != 1) continue;
            c.MaximumSize = new Size(w, 0);
            // Labels are only capped, so they wrap at w. A RollTextCell is also given w as its
            // width.
            if (c is RollTextCell) c.Width = w;
        }
    }

    /// <summary>The log tab's close button: the log goes, its panel height kept for next time.</summary>
    private void HideLogPanel() => SetLogVisible(false);

    private void AlignPrinterTables()
    {
        // Before BuildPrinterPage has run, both tables are null and nothing is measured.
        if (_rollTable is null || _devTable is null) return;
        int maxW = 0;
        foreach ((Label lbl, _) in _devNames)
        {
            // Each caption is measured on one line with no width limit, then its horizontal margin
            // and 4 px are added. A 60 px caption with the 16 px right margin gives 80.
            int w = TextRenderer.MeasureText(lbl.Text, lbl.Font, new Size(int.MaxValue, 0), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width
                    + lbl.Margin.Horizontal + 4;
            if (w > maxW) maxW = w;
        }
        // _devNames holds the captions of both tables, so both get the same name column width and
        // their value columns line up.
        foreach (TableLayoutPanel t in new[] { _rollTable, _devTable })
        {
            t.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, maxW);
            // PerformLayout makes the new absolute column width take effect at once.
            t.PerformLayout();
        }
    }

    private void BuildStatusSection()
    {
        _lblConn.Font = new Font(Font, FontStyle.Bold);
        _lblConn.Margin = new Padding(0, 0, 0, 4);
        _lblRoll.Margin = new Padding(0, 0, 0, 6);
        _battery.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _battery.Margin = new Padding(0, 0, 0, 0);
        _bar.Margin = new Padding(0, 0, 0, 12);
        _bar.Height = 6;

        Label lblCopies = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) };
        Bind(lblCopies, "lbl.copies");
        _numCopies.Anchor = AnchorStyles.Left;
        _numCopies.Margin = new Padding(0);

        _btnPrint.Font = new Font(Font, FontStyle.Bold);
        _btnPrint.Padding = new Padding(10, 2, 10, 2);
        _btnPrint.Anchor = AnchorStyles.Right;
        _btnPrint.Margin = new Padding(0);
        _btnPrintMore.Anchor = AnchorStyles.Right;
        // same height as the main print button
        _btnPrintMore.MinimumSize = new Size(30, 34);
        // The menu opens from the button's top-right corner and unfolds up and to the left.
        _btnPrintMore.Click += (_, _) => _ctxPrintMore.Show(_btnPrintMore, new Point(_btnPrintMore.Width, 0), ToolStripDropDownDirection.AboveLeft);
        _pnlPrintBtns.Controls.Add(_btnPrint);
        _pnlPrintBtns.Controls.Add(_btnPrintMore);

        ToolStripMenuItem miLabelProps = new();
        Bind(miLabelProps, "menu.labelProps");
        miLabelProps.Click += (_, _) => ShowLabelProperties();
        ToolStripMenuItem miPrinterTab = new();
        Bind(miPrinterTab, "menu.printerTab");
        miPrinterTab.Click += (_, _) => ShowPrinterTab();
        // The menu ends up in add order: label properties, printer tab, then printer settings,
        // whatever order the items were created in.
        _ctxPrintMore.Items.Add(miLabelProps);
        ToolStripMenuItem miPrinterSettings = new();
        Bind(miPrinterSettings, "menu.printerSettings");
        miPrinterSettings.Click += (_, _) => ShowSettings(1);
        _ctxPrintMore.Items.Add(miPrinterTab);
        _ctxPrintMore.Items.Add(miPrinterSettings);
        _relabel.Add(() => _tip.SetToolTip(_btnPrintMore, Loc.T("tip.printMore")));

        // refresh the roll display when the column width changes
        int lastStatusW = 0;
        _pnlStatus.SizeChanged += (_, _) =>
        {
            // Changes in height alone leave the width equal to lastStatusW, which the handler
            // keeps, and skip the roll refresh.
            if (_pnlStatus.ClientSize.Width == lastStatusW) return;
            lastStatusW = _pnlStatus.ClientSize.Width;
            UpdateRollUi();
        };

        // label properties button
        _btnLabelProps.FlatAppearance.BorderSize = 0;
        _btnLabelProps.Click += (_, _) => ShowLabelProperties();
        _relabel.Add(() => _tip.SetToolTip(_btnLabelProps, Loc.T("tip.labelProps")));
        // The 34 px minimum height matches the MinimumSize given to _btnPrintMore above.
        _btnPrint.MinimumSize = new Size(130, 34);
        Bind(_btnPrint, "btn.print");

        _pnlStatus.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _pnlStatus.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The third column takes all remaining width, so the battery and the print buttons,
        // anchored right, sit at the panel's right edge.
        _pnlStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // col 0: state and roll text; col 1: copies; col 2: battery/print
        _pnlStatus.Controls.Add(_lblConn, 0, 0);
        _pnlStatus.SetColumnSpan(_lblConn, 2);
        _pnlStatus.Controls.Add(_battery, 2, 0);
        // Inside this row the roll text takes all spare width, and the label properties button
        // keeps its own size at the right.
        TableLayoutPanel rollRow = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        rollRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rollRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rollRow.Controls.Add(_lblRoll, 0, 0);
        rollRow.Controls.Add(_btnLabelProps, 1, 0);
        _pnlStatus.Controls.Add(rollRow, 0, 1);
        _pnlStatus.SetColumnSpan(rollRow, 3);
        _pnlStatus.Controls.Add(_bar, 0, 2);
        _pnlStatus.SetColumnSpan(_bar, 3);
        _pnlStatus.Controls.Add(lblCopies, 0, 3);
        _pnlStatus.Controls.Add(_numCopies, 1, 3);
        _pnlStatus.Controls.Add(_pnlPrintBtns, 2, 3);
        // Each paint draws a one-pixel line along the panel's top edge, across its full width.
        _pnlStatus.Paint += (_, e) =>
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, 0, _pnlStatus.Width, 0);
    }
}
