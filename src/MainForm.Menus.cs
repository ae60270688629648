/*
 * Builds the main window's menu bar, toolbar and layer toolbar, and relabels them when the
 * language changes. Labels are never set directly: each is stored as a closure in _relabel, and
 * ApplyLanguage reruns every closure. Icons are stored in _icons as an item, a factory taking a
 * pixel size, and a logical size (16 for menu items, 20 for buttons). BuildMenu and BuildToolbar
 * both use the shared helpers and ShortcutText, so a command's shortcut reads the same in its menu
 * entry and its button tooltip. Menu items register the real ShortcutKeys, while toolbar buttons
 * only mention the shortcut in their tooltip.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RollSmith;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Sets the icon size for this item's dropdown, then recurses into each child so nested
    /// submenus at any depth get the same size. Items with no dropdown, such as plain buttons and
    /// separators, are skipped.
    /// </summary>
    private static void SetDropDownIconSize(ToolStripItem item, int px)
    {
        if (item is ToolStripDropDownItem d)
        {
            d.DropDown.ImageScalingSize = new Size(px, px);
            foreach (ToolStripItem child in d.DropDownItems)
                SetDropDownIconSize(child, px);
        }
    }

    // localized UI binding + language switching

    private void Bind(Control c, string key) => _relabel.Add(() => c.Text = Loc.T(key));

    /// <summary>
    /// Like the Control overload, this only queues a closure, so the item has no text until
    /// _relabel runs. The tooltip is written only when tipKey is given, so items without one keep
    /// any tooltip set elsewhere.
    /// </summary>
    private void Bind(ToolStripItem item, string key, string? tipKey = null) =>
        _relabel.Add(() =>
        {
            item.Text = Loc.T(key);
            if (tipKey != null) item.ToolTipText = Loc.T(tipKey);
        });

    /// <summary>
    /// Passes ApplyLanguage to BeginInvokeSafe instead of calling it inline.
    /// </summary>
    private void OnLanguageChanged() => BeginInvokeSafe(ApplyLanguage);

    private void ApplyLanguage()
    {
        // Reruns every label closure registered by Bind, MakeButton and BuildMenu, so each item
        // picks up text for the current language.
        foreach (var a in _relabel) a();
        // TypeDescriptor.Refresh clears the cached property descriptors of these types, so the
        // property grid reads their display names again rather than reusing the old language.
        foreach (var t in new[] { typeof(LabelDocument), typeof(TextElement), typeof(BarcodeElement),
            typeof(ImageElement), typeof(ShapeElement), typeof(ProtocolSettings) })
            TypeDescriptor.Refresh(t);
        // The grid holds a localization wrapper, so the raw object is unwrapped first and then
        // wrapped again for the new language.
        var selected = LocWrapper.Unwrap(_grid.SelectedObject);
        // Setting the grid to null before reassigning forces it to rebuild its rows, even though
        // the underlying object has not changed.
        _grid.SelectedObject = null;
        _grid.SelectedObject = LocWrapper.Wrap(selected);
        UpdateContentPanel();
        UpdateTitle();
        UpdateUi();
        _layers.Invalidate();
        _canvas.Invalidate();
    }

    // menu / toolbar construction

    private static string ShortcutText(Keys k)
    {
        // Modifiers are added in a fixed Ctrl, Shift, Alt order and joined with "+". For example,
        // Control|Shift|S gives "Ctrl+Shift+S".
        var parts = new List<string>();
        if (k.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (k.HasFlag(Keys.Shift)) parts.Add("Shift");
        if (k.HasFlag(Keys.Alt)) parts.Add("Alt");
        // Masking with Keys.KeyCode drops the modifier bits, leaving only the key itself.
        var code = k & Keys.KeyCode;
        // Keys whose enum names read poorly get literal text, so Control|Oemplus shows as "Ctrl++"
        // and D0 as "0". Every other key uses its enum name, for example "F2" or "S".
        parts.Add(code switch { Keys.Oemplus => "+", Keys.OemMinus => "-", Keys.D0 => "0", Keys.Delete => "Del", Keys.Oemcomma => ",", _ => code.ToString() });
        return string.Join("+", parts);
    }

    /// <summary>
    /// Returns a factory rather than an image, so the same glyph can be drawn again at whatever
    /// pixel size is needed later.
    /// </summary>
    private static Func<int, Image?> G(string glyph, int rotate = 0, bool mirror = false, string? overlay = null) =>
        px => Icons.Glyph(glyph, px, rotate, mirror, overlay);
    private static Func<int, Image?> GBarcode() => px => Icons.Barcode(px);

    /// <summary>
    /// Only records the item, factory and logical size; no image is assigned to the item here.
    /// </summary>
    private void SetIcon(ToolStripItem item, Func<int, Image?> make, int logical) => _icons.Add((item, make, logical));

    /// <summary>
    /// Top menus appear on the menu bar in the order BuildMenu calls this method.
    /// </summary>
    private ToolStripMenuItem TopMenu(string key)
    {
        var m = new ToolStripMenuItem();
        Bind(m, key);
        _menu.Items.Add(m);
        return m;
    }

    /// <summary>
    /// A real shortcut takes priority over shortcutText. shortcutText only sets display text and
    /// registers no key, which is how "Del" and "Alt+F4" appear without ShortcutKeys.
    /// </summary>
    private ToolStripMenuItem Item(ToolStripMenuItem parent, string key, Action onClick,
        Keys shortcut = Keys.None, Func<int, Image?>? icon = null, string? shortcutText = null)
    {
        var item = new ToolStripMenuItem();
        Bind(item, key);
        if (shortcut != Keys.None)
        {
            item.ShortcutKeys = shortcut;
            item.ShortcutKeyDisplayString = ShortcutText(shortcut);   // explicit, locale-independent
        }
        else if (shortcutText != null)
        {
            item.ShortcutKeyDisplayString = shortcutText;
        }
        // Menu icons use logical size 16.
        if (icon != null) SetIcon(item, icon, 16);
        item.Click += (_, _) => onClick();
        parent.DropDownItems.Add(item);
        return item;
    }

    private static void Sep(ToolStripMenuItem parent) => parent.DropDownItems.Add(new ToolStripSeparator());

    /// <summary>A context-menu command: like Item, without a parent or shortcut.</summary>
    private ToolStripMenuItem Cmd(string key, Action onClick, Func<int, Image?>? icon)
    {
        // The caller decides where this item goes; nothing is added to a parent here.
        var item = new ToolStripMenuItem();
        Bind(item, key);
        if (icon != null) SetIcon(item, icon, 16);
        item.Click += (_, _) => onClick();
        return item;
    }

    private ToolStripMenuItem Submenu(string key, Func<int, Image?>? icon, params ToolStripMenuItem[] items)
    {
        // The submenu's own click does nothing; its items are added afterwards, in the order
        // given.
        var m = Cmd(key, () => { }, icon);
        m.DropDownItems.AddRange(items);
        return m;
    }

    /// <summary>View > Tabs: shows the tab where it lives and selects it.</summary>
    private void BringTabToFront(TabPage page)
    {
        // Only the four named keys set their own flag; any other key falls through and turns on
        // the log tab.
        switch (KeyOf(page))
        {
            case "props": _s.ShowTabProperties = true; break;
            case "layers": _s.ShowTabLayers = true; break;
            case "printer": _s.ShowTabPrinter = true; break;
            case "templates": _s.ShowTabTemplates = true; break;
            default: _s.ShowLog = true; break;
        }
        // The visibility flag is set first, so ApplyTabs includes the page before
        // SelectAndHighlightTab tries to select it.
        ApplyTabs();
        UpdateUi();
        SelectAndHighlightTab(page);
    }

    private void EditSelectedText() => _canvas.BeginEditSelected();

    /// <summary>
    /// Runs the heartbeat through Guard under the "act.connect" key.
    /// </summary>
    private Task SendHeartbeat() => Guard(() => RequirePrinter().HeartbeatAsync(), "act.connect");

    /// <summary>
    /// The message box shows the title and version on one line and the website host on the next.
    /// </summary>
    private void ShowAbout() =>
        MessageBox.Show(this, $"{Loc.T("app.title")} {AppInfo.VersionNumber}\n{Docs.WebsiteHost}",
            string.Format(Loc.T("help.about"), Loc.T("app.title")), MessageBoxButtons.OK, MessageBoxIcon.Information);

    private void BuildMenu()
    {
        var fileMenu = TopMenu("menu.file");
        Item(fileMenu, "menu.new", NewDocument, Keys.Control | Keys.N, G("\uE7C3"));
        Item(fileMenu, "menu.open", OpenDocument, Keys.Control | Keys.O, G("\uE8E5"));
        // Recent files is built by hand because its entries are rebuilt by BuildRecentMenu each
        // time the dropdown opens.
        _miRecent = new ToolStripMenuItem();
        Bind(_miRecent, "menu.recent");
        _miRecent.DropDownOpening += (_, _) => BuildRecentMenu();
        _miRecent.DropDownItems.Add(new ToolStripMenuItem("-"));   // empty dropdown would not open
        fileMenu.DropDownItems.Add(_miRecent);
        Item(fileMenu, "menu.save", () => Save(), Keys.Control | Keys.S, G("\uE74E"));
        Item(fileMenu, "menu.saveAs", () => SaveAs(), Keys.Control | Keys.Shift | Keys.S, G("\uE792"));
        Sep(fileMenu);
        // Print is the only Guard call here that passes a third argument,
        // _s.Protocol!.AllowParallelPrint; the dry print further down omits it. The returned Task
        // is discarded, so the click handler does not wait for printing to finish.
        _miPrint = Item(fileMenu, "btn.print", () => _ = Guard(() => PrintAsync(false), "act.print", _s.Protocol!.AllowParallelPrint), Keys.Control | Keys.P, G("\uE749"));
        Item(fileMenu, "menu.preview", ShowPreview, icon: G("\uE8FF"));
        Sep(fileMenu);
        Item(fileMenu, "menu.settings", () => ShowSettings(), Keys.Control | Keys.Oemcomma, G("\uE713"));
        _miLang = new ToolStripMenuItem();
        Bind(_miLang, "menu.language");
        SetIcon(_miLang, G("\uE774"), 16);
        // A placeholder, like the one under Recent, so the dropdown has an item and can open;
        // BuildLanguageMenu fills it when it opens.
        _miLang.DropDownItems.Add(new ToolStripMenuItem("-"));
        _miLang.DropDownOpening += (_, _) => BuildLanguageMenu();
        fileMenu.DropDownItems.Add(_miLang);
        Sep(fileMenu);
        // Alt+F4 is display text only; no ShortcutKeys are registered for Exit.
        Item(fileMenu, "menu.exit", Close, shortcutText: "Alt+F4", icon: G("\uE7E8"));

        var editMenu = TopMenu("menu.edit");
        _miUndo = Item(editMenu, "menu.undo", Undo, Keys.Control | Keys.Z, G("\uE7A7"));
        _miRedo = Item(editMenu, "menu.redo", Redo, Keys.Control | Keys.Y, G("\uE7A6"));
        Sep(editMenu);
        // Add commands are not put in _needsSelection, because they work without a selection.
        Item(editMenu, "menu.addText", AddText, icon: G("\uE8D2"));
        Item(editMenu, "menu.addBarcode", AddBarcode, icon: GBarcode());
        Item(editMenu, "menu.addImage", AddImage, icon: G("\uE91B"));
        Item(editMenu, "menu.addRectangle", () => AddShape(ShapeKind.Rectangle), icon: G("\uE739"));
        Item(editMenu, "menu.addEllipse", () => AddShape(ShapeKind.Ellipse), icon: px => Icons.Ellipse(px));
        Item(editMenu, "menu.addLine", () => AddShape(ShapeKind.Line), icon: G("\uE738"));
        Sep(editMenu);
        _needsSelection.Add(Item(editMenu, "menu.editText", () => EditSelectedText(), Keys.F2, G("\uE70F")));
        _needsSelection.Add(Item(editMenu, "menu.duplicate", DuplicateSelected, Keys.Control | Keys.D, G("\uE8C8")));
        // Delete shows "Del" but registers no shortcut key, so the menu does not claim the Delete
        // key.
        _needsSelection.Add(Item(editMenu, "menu.delete", () => _canvas.DeleteSelected(), Keys.None, G("\uE74D"), "Del"));
        Sep(editMenu);
        _needsSelection.Add(Item(editMenu, "menu.toFront", () => ReorderSelected(true), icon: px => Icons.Order(px, true)));
        _needsSelection.Add(Item(editMenu, "menu.toBack", () => ReorderSelected(false), icon: px => Icons.Order(px, false)));
        Sep(editMenu);
        // Centering and the commands below are collected in _needsSelection along with edit,
        // duplicate and delete.
        _needsSelection.Add(Item(editMenu, "menu.centerH", CenterH, Keys.Control | Keys.Shift | Keys.H, px => Icons.Center(px, true)));
        _needsSelection.Add(Item(editMenu, "menu.centerV", CenterV, Keys.Control | Keys.Shift | Keys.V, px => Icons.Center(px, false)));
        Sep(editMenu);
        // Rotations are passed in degrees: 90 turns clockwise, -90 counter-clockwise, and 180
        // turns it over.
        _needsSelection.Add(Item(editMenu, "menu.rotateCw", () => RotateSelected(90), Keys.Control | Keys.R, G("\uE7AD")));
        _needsSelection.Add(Item(editMenu, "menu.rotateCcw", () => RotateSelected(-90), Keys.Control | Keys.Shift | Keys.R, G("\uE7AD", mirror: true)));
        _needsSelection.Add(Item(editMenu, "menu.rotate180", () => RotateSelected(180), Keys.Control | Keys.Shift | Keys.T, G("\uE7AD", overlay: "180")));
        Sep(editMenu);
        _needsSelection.Add(Item(editMenu, "menu.flipH", () => FlipSelected(true), Keys.Control | Keys.M, G("\uE8AB")));
        // Flip vertical reuses the flip-horizontal glyph turned by 90.
        _needsSelection.Add(Item(editMenu, "menu.flipV", () => FlipSelected(false), Keys.Control | Keys.Shift | Keys.M, G("\uE8AB", 90)));

        var viewMenu = TopMenu("menu.view");
        // Each toggle writes its Checked state both to the canvas and to _s, so the view and the
        // stored setting stay the same.
        _miGuides = Item(viewMenu, "menu.guides", () => _canvas.ShowGuides = _s.ShowGuides = _miGuides!.Checked, icon: G("\uE7B3"));
        _miCenterH = Item(viewMenu, "menu.guideH", () => _canvas.ShowCenterH = _s.ShowCenterH = _miCenterH!.Checked);
        _miCenterV = Item(viewMenu, "menu.guideV", () => _canvas.ShowCenterV = _s.ShowCenterV = _miCenterV!.Checked);
        _miSnap = Item(viewMenu, "menu.snap", () => _canvas.SnapToGrid = _s.SnapToGrid = _miSnap!.Checked);
        // The check is the setting: a click toggles it before the handler above reads it.
        foreach (var mi in new[] { _miGuides, _miCenterH, _miCenterV, _miSnap }) { mi.CheckOnClick = true; mi.Click += (_, _) => _canvas.Invalidate(); }
        Sep(viewMenu);
        // The zoom factors are reciprocals: 1.25 × 0.8 = 1.0, so one zoom in followed by one zoom
        // out returns to the starting scale.
        Item(viewMenu, "menu.zoomIn", () => _canvas.ZoomBy(1.25), Keys.Control | Keys.Oemplus, G("\uE8A3"));
        Item(viewMenu, "menu.zoomOut", () => _canvas.ZoomBy(0.8), Keys.Control | Keys.OemMinus, G("\uE71F"));
        Item(viewMenu, "menu.zoomFit", () => _canvas.FitToWindow(), Keys.Control | Keys.D0, G("\uE740"));
        Sep(viewMenu);
        // The Tabs submenu is built by hand because it has no click action of its own.
        var miTabs = new ToolStripMenuItem();
        Bind(miTabs, "menu.tabs");
        SetIcon(miTabs, G("\uE81E"), 16);
        viewMenu.DropDownItems.Add(miTabs);
        _miTabProps = Item(miTabs, "tab.properties", () => BringTabToFront(_tpProps), icon: G("\uE70F"));
        _miTabLayers = Item(miTabs, "tab.layers", () => BringTabToFront(_tpLayers), icon: G("\uE81E"));
        _miTabPrinter = Item(miTabs, "tab.printer", () => BringTabToFront(_tpPrinter), icon: G("\uE749"));
        _miTabTemplates = Item(miTabs, "tab.templates", () => BringTabToFront(_tpTemplates), icon: G("\uE8E5"));
        _miLog = Item(miTabs, "tab.log", () => BringTabToFront(_tpLog), icon: G("\uE756"));
        Sep(miTabs);
        Item(miTabs, "menu.tabsReset", ResetTabs);

        var printer = TopMenu("menu.printer");
        _miConnect = Item(printer, "btn.connect", () => _ = Guard(ToggleConnectAsync, "act.connect"), icon: G("\uE702"));
        _miSearch = Item(printer, "btn.search", () => _ = Guard(ScanAsync, "act.search"), icon: G("\uE721"));
        Sep(printer);
        _miRollRead = Item(printer, "menu.rollRead", () => _ = Guard(() => RefreshRollCoreAsync(false), "act.roll"), icon: G("\uE72C"));
        _miRollSize = Item(printer, "menu.rollSize", ChangeRollSize);
        Item(printer, "menu.rollManage", ManageRolls);
        Sep(printer);
        _miInfo = Item(printer, "menu.info", () => _ = RefreshDeviceInfoAsync(), icon: G("\uE946"));
        // The separator and the dry print, heartbeat and raw items are kept in fields so
        // ApplyAdvancedMenu can act on them.
        _advancedSep = new ToolStripSeparator();
        printer.DropDownItems.Add(_advancedSep);
        _miDry = Item(printer, "menu.dryPrint", () => _ = Guard(() => PrintAsync(true), "act.print"));
        _miHeartbeat = Item(printer, "menu.heartbeat", () => _ = SendHeartbeat());
        _miRaw = Item(printer, "menu.raw", () => _ = Guard(SendRawAsync, "act.connect"));
        // Called only after all four advanced members exist, since it works on them.
        ApplyAdvancedMenu();

        var help = TopMenu("menu.help");
        Item(help, "menu.docs", () => Docs.Open(), icon: G("\uE897"));
        var miWebsite = new ToolStripMenuItem();
        // The website label is a format string filled with the host, which Bind cannot do because
        // it only looks up a plain key.
        _relabel.Add(() => miWebsite.Text = string.Format(Loc.T("menu.website"), Docs.WebsiteHost));
        SetIcon(miWebsite, G("\uE71B"), 16);
        miWebsite.Click += (_, _) => Docs.OpenWebsite();
        help.DropDownItems.Add(miWebsite);
        Sep(help);
        Item(help, "menu.updates", () => ShowUpdateWindow(), icon: G("\uE72C"));
        Sep(help);
        var miAbout = new ToolStripMenuItem();
        // The About label is formatted with the app title, the same way as the About dialog's
        // caption.
        _relabel.Add(() => miAbout.Text = string.Format(Loc.T("help.about"), Loc.T("app.title")));
        SetIcon(miAbout, G("\uE946"), 16);
        miAbout.Click += (_, _) => ShowAbout();
        help.DropDownItems.Add(miAbout);

        // Setting MainMenuStrip makes _menu the form's main menu strip.
        MainMenuStrip = _menu;
    }

    private ToolStripButton MakeButton(ToolStrip strip, Func<int, Image?> icon, string tipKey, Action onClick,
        Keys shortcut = Keys.None, string? shortcutText = null)
    {
        var b = new ToolStripButton { DisplayStyle = ToolStripItemDisplayStyle.Image };
        // The shortcut text is worked out once, outside the closure, because it does not depend on
        // the language. A real key wins over shortcutText.
        var sc = shortcut != Keys.None ? ShortcutText(shortcut) : shortcutText;   // explicit, locale-independent
        _relabel.Add(() =>
        {
            var tip = Loc.T(tipKey);
            // The shortcut is added in parentheses after the localized tip, for example "<tip>
            // (Ctrl+S)". Buttons with no shortcut show just the tip.
            b.ToolTipText = sc != null ? $"{tip} ({sc})" : tip;
            b.Text = tip;                  // accessible name
            b.AccessibleName = tip;
        });
        // Toolbar buttons use logical icon size 20, larger than the 16 used for menu items.
        SetIcon(b, icon, 20);
        b.Click += (_, _) => onClick();
        strip.Items.Add(b);
        return b;
    }

    private void BuildToolbar()
    {
        // The shortcuts here are tooltip text only; MakeButton registers no keys, so the keys fire
        // through the menu items with the same ShortcutKeys.
        MakeButton(_tool, G("\uE7C3"), "tip.new", NewDocument, Keys.Control | Keys.N);
        MakeButton(_tool, G("\uE8E5"), "tip.open", OpenDocument, Keys.Control | Keys.O);
        MakeButton(_tool, G("\uE74E"), "tip.save", () => Save(), Keys.Control | Keys.S);
        _tool.Items.Add(new ToolStripSeparator());
        MakeButton(_tool, G("\uE8D2"), "tip.addText", AddText);
        MakeButton(_tool, GBarcode(), "tip.addBarcode", AddBarcode);
        MakeButton(_tool, G("\uE91B"), "tip.addImage", AddImage);
        MakeButton(_tool, G("\uE739"), "tip.addRectangle", () => AddShape(ShapeKind.Rectangle));
        MakeButton(_tool, px => Icons.Ellipse(px), "tip.addEllipse", () => AddShape(ShapeKind.Ellipse));
        MakeButton(_tool, G("\uE738"), "tip.addLine", () => AddShape(ShapeKind.Line));
        _tool.Items.Add(new ToolStripSeparator());
        _tbUndo = MakeButton(_tool, G("\uE7A7"), "tip.undo", Undo, Keys.Control | Keys.Z);
        _tbRedo = MakeButton(_tool, G("\uE7A6"), "tip.redo", Redo, Keys.Control | Keys.Y);
        _tool.Items.Add(new ToolStripSeparator());
        MakeButton(_tool, G("\uE71F"), "tip.zoomOut", () => _canvas.ZoomBy(0.8), Keys.Control | Keys.OemMinus);
        MakeButton(_tool, G("\uE8A3"), "tip.zoomIn", () => _canvas.ZoomBy(1.25), Keys.Control | Keys.Oemplus);
        MakeButton(_tool, G("\uE740"), "tip.fit", () => _canvas.FitToWindow(), Keys.Control | Keys.D0);
        // Layer/transform tools live in a second strip under the main toolbar.
        MakeButton(_layerTool, px => Icons.Order(px, true), "tip.layerTop", () => ReorderSelected(true));
        // Step-wise layer moves (+1 and -1) exist only on this strip; the menu offers only move to
        // top and move to bottom.
        MakeButton(_layerTool, G("\uE70E"), "tip.layerUp", () => ReorderStep(1));
        MakeButton(_layerTool, G("\uE70D"), "tip.layerDown", () => ReorderStep(-1));
        MakeButton(_layerTool, px => Icons.Order(px, false), "tip.layerBottom", () => ReorderSelected(false));
        _layerTool.Items.Add(new ToolStripSeparator());
        MakeButton(_layerTool, px => Icons.Center(px, true), "tip.centerH", CenterH, Keys.Control | Keys.Shift | Keys.H);
        MakeButton(_layerTool, px => Icons.Center(px, false), "tip.centerV", CenterV, Keys.Control | Keys.Shift | Keys.V);
        _layerTool.Items.Add(new ToolStripSeparator());
        MakeButton(_layerTool, G("\uE7AD", mirror: true), "tip.rotateCcw", () => RotateSelected(-90), Keys.Control | Keys.Shift | Keys.R);
        MakeButton(_layerTool, G("\uE7AD"), "tip.rotateCw", () => RotateSelected(90), Keys.Control | Keys.R);
        MakeButton(_layerTool, G("\uE7AD", overlay: "180"), "tip.rotate180", () => RotateSelected(180), Keys.Control | Keys.Shift | Keys.T);
        _layerTool.Items.Add(new ToolStripSeparator());
        MakeButton(_layerTool, G("\uE8AB"), "tip.flipH", () => FlipSelected(true), Keys.Control | Keys.M);
        MakeButton(_layerTool, G("\uE8AB", 90), "tip.flipV", () => FlipSelected(false), Keys.Control | Keys.Shift | Keys.M);
        _layerTool.Items.Add(new ToolStripSeparator());
        MakeButton(_layerTool, G("\uE8C8"), "tip.duplicate", DuplicateSelected, Keys.Control | Keys.D);
        // Delete gets "Del" as display text, which matches its menu entry.
        MakeButton(_layerTool, G("\uE74D"), "tip.delete", () => _canvas.DeleteSelected(), Keys.None, "Del");
    }
}
