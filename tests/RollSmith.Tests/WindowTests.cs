/*
 * Runs user scenarios against the real main window through WindowDriver. The driver builds the
 * form with adjusted settings, clicks menu items by localization key, sends keys and mouse
 * gestures, answers dialogs queued with OnDialog, and reads private fields by name. Printer tests
 * use a simulated printer found by a Bluetooth LE scan, plus a roll code written into the user
 * roll catalogue so that connecting reads a known roll. Much of the work runs in the background,
 * so Pump keeps the message loop running until a condition holds or a timeout passes. Tests change
 * shared files, settings and PATH and restore them in finally blocks or at their end.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using static RollSmith.Tests.WindowDriver;

namespace RollSmith.Tests;

/// <summary>What a user does in the real main window, run under Xvfb.</summary>
public class WindowTests
{
    // The simulated D110's roll (stubs/WindowsRuntime/D110.cs); its size as the catalogue gives it.
    private const string RollCode = "6972842743589";
    /// <summary>
    /// Scans once, on first use, and takes the first device whose name contains the model string;
    /// First throws if none is found. The scan runs on a pool thread before its result is awaited.
    /// </summary>
    private static readonly Lazy<ulong> PrinterAddress = new(() =>
        Task.Run(() => BtDiscovery.ScanBleAsync(1)).Result.First(d => d.Name.Contains("D110")).Address);

    private static string ScratchFile(string name) => Path.Combine(Scratch.Dir, name);

    private static string Png(int width, int height)
    {
        // The file name carries the size so images of different sizes do not overwrite each other.
        string path = ScratchFile($"img{width}x{height}.png");
        using (var bmp = new Bitmap(width, height)) bmp.Save(path);
        return path;
    }

    private static void KnowTheRoll()
    {
        Directory.CreateDirectory(AppInfo.DataDir);
        // Records the simulated roll as 40 x 12 mm, so connecting finds the roll already known.
        File.WriteAllText(RollCatalog.UserFile, $$"""{ "{{RollCode}}": { "WidthMm": 40, "HeightMm": 12 } }""");
    }

    /// <summary>
    /// Sets the last address and name together, so the window has the scanned printer to connect
    /// to.
    /// </summary>
    private static void KnowThePrinter(AppSettings s) => (s.LastAddress, s.LastName) = (PrinterAddress.Value, "D110");

    /// <summary>A window that knows the printer and its roll, after a click on Connect.</summary>
    private static WindowDriver Connected(Action<AppSettings> more)
    {
        KnowTheRoll();
        // The printer is put into the settings given to the window, then the caller's own changes.
        var w = new WindowDriver(s => { KnowThePrinter(s); more(s); });
        w.Click("btn.connect");
        return w;
    }

    /// <summary>Connected, the roll read and the connecting done (so the window is no longer busy).</summary>
    private static bool ConnectedWithRoll(WindowDriver w) => w.Get<RollInfo?>("_roll") != null && !w.Get<bool>("_busy");

    [Fact]
    public void StartsWithARelativeDesignFileAndKeepsItsFullPath()
    {
        var design = LabelDocument.CreateDefault();
        design.Elements.Add(new ShapeElement());
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(ScratchFile("designs")).FullName, "alpha.rslbl"), design.ToJson());
        // These saved settings stop startup from asking about the file association, checking for
        // updates or connecting, so nothing else opens or runs before the timer looks.
        new AppSettings { FileAssocAsked = true, CheckUpdatesOnStartup = false, AutoConnect = false }.Save();
        (int Elements, string Title, string Recent)? seen = null;
        // Main runs its own message loop and returns only when the window closes. A timer ticking
        // inside that loop takes the snapshot and closes the form.
        using var look = new System.Windows.Forms.Timer { Interval = 100 };
        look.Tick += (_, _) =>
        {
            // Waits until a MainForm is visible, so the snapshot is taken after startup has loaded
            // the file.
            if (Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible) is not { } f) return;
            look.Stop();
            // The snapshot holds the element count, the window title and the first recent file.
            seen = (Get<LabelDocument>(f, "_doc").Elements.Count, f.Text, Get<AppSettings>(f, "_s").RecentFiles![0]);
            f.Close();
        };
        look.Start();
        string cwd = Environment.CurrentDirectory;
        try
        {
            // The design path passed below is relative and resolves against this directory.
            Environment.CurrentDirectory = Scratch.Dir;
            // Main is not public, so it is invoked by reflection with the relative path and a
            // language argument.
            typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(null, new object[] { new[] { Path.Combine("designs", "alpha.rslbl"), "--lang=en" } });
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            // Clears LangArg so this run's language argument does not carry into later tests.
            typeof(Program).GetProperty(nameof(Program.LangArg))!.SetValue(null, null);
        }
        // Two elements: the default text plus the saved shape.
        Assert.Equal(2, seen?.Elements);
        Assert.Contains("alpha.rslbl", seen?.Title);
        // The recent list stores the full path, not the relative one given at startup.
        Assert.Equal(Path.Combine(Scratch.Dir, "designs", "alpha.rslbl"), seen?.Recent);
    }

    [Fact]
    public void NewOpenRecentSaveAndSaveAs()
    {
        string path = ScratchFile("shelf.rslbl");
        // Deleting first means Save As is the one that writes the file.
        File.Delete(path);
        using var w = new WindowDriver();
        w.Click("menu.addRectangle");
        // OnDialog queues an answer for the next dialog the click opens.
        w.OnDialog(f => SaveOrOpen(f, path));
        w.Click("menu.saveAs");
        Assert.Contains("shelf.rslbl", w.Form.Text);
        // No "*" in the title: the document counts as unchanged once saved.
        Assert.DoesNotContain("*", w.Form.Text);
        Assert.Contains("\"Rectangle\"", File.ReadAllText(path));

        w.Click("menu.new");
        // New asks nothing because everything was saved, and the fresh document holds only the
        // default text.
        Assert.Single(w.Doc.Elements);
        w.OnDialog(f => SaveOrOpen(f, path));
        w.Click("menu.open");
        Assert.Equal(2, w.Doc.Elements.Count);

        w.Click("menu.addEllipse");
        // Ctrl+S writes to the known path without a dialog.
        w.Key(Keys.Control | Keys.S);
        Assert.Contains("\"Ellipse\"", File.ReadAllText(path));

        w.Click("menu.new");
        // Open expands the submenu and returns its items; each item's tooltip holds the full path.
        var recent = w.Open(w.Get<ToolStripMenuItem>("_miRecent"));
        Assert.Equal(path, recent[0].ToolTipText);
        recent[0].PerformClick();
        // Three elements: text, rectangle and ellipse.
        Assert.Equal(3, w.Doc.Elements.Count);
        // Text typed on the canvas and not yet confirmed is a change: New asks first, and Yes saves it.
        w.Canvas.Selected = w.Doc.Elements.OfType<TextElement>().First();
        w.Key(Keys.F2);
        Call(w.Canvas, "OnKeyPress", new KeyPressEventArgs('!'));
        // Answers Yes when New asks about the unsaved change.
        w.OnDialog(f => Press(f, "Yes"));
        w.Click("menu.new");
        Assert.Contains("!", File.ReadAllText(path));
        // The last item of the Recent menu empties the list.
        w.Open(w.Get<ToolStripMenuItem>("_miRecent")).Last().PerformClick();
        Assert.Empty(w.Settings.RecentFiles!);
    }

    /// <summary>Answers Mono's file dialog: the path into the file-name box, then Save/Open.</summary>
    private static bool SaveOrOpen(Form f, string path)
    {
        // In Mono's dialog the file-name box is the only editable drop-down combo box.
        All(f).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        return Accept(f);
    }

    [Fact]
    public void AddsEachElementKind()
    {
        // A 40 x 20 image, so the added element should keep a 2:1 aspect.
        string png = Png(40, 20);
        using var w = new WindowDriver();
        foreach (var key in new[] { "menu.addText", "menu.addBarcode", "menu.addRectangle", "menu.addEllipse", "menu.addLine" })
            w.Click(key);
        w.OnDialog(f => SaveOrOpen(f, png));
        w.Click("menu.addImage");

        // Skip(1) leaves out the default text element the window starts with.
        var added = w.Doc.Elements.Skip(1).ToList();
        Assert.Equal(new[] { "kind.text", "kind.barcode", "kind.shape", "kind.shape", "kind.shape", "kind.image" }, added.Select(e => e.KindKey));
        Assert.Equal("Rectangle Ellipse Line", string.Join(" ", added.OfType<ShapeElement>().Select(s => s.Kind)));
        var img = (ImageElement)added.Last();
        // The image element's box keeps the picture's 2:1 aspect.
        Assert.Equal(2.0, img.Width / img.Height, 2);
        Assert.Same(img, w.Canvas.Selected);
        // Six additions give six undo entries.
        Assert.Equal(6, w.Get<List<string>>("_undo").Count);
    }

    [Fact]
    public void CanvasSelectsMovesResizesEditsDeletesAndUndoes()
    {
        using var w = new WindowDriver();
        var text = (TextElement)w.Doc.Elements[0];
        w.Click("menu.addRectangle");
        var rect = w.Canvas.Selected!;
        // OnCanvas maps label millimetres, or an element, to a canvas point. A click above and
        // left of the label clears the selection.
        Mouse(w.Canvas, w.OnCanvas(-3, -3));
        Assert.Null(w.Canvas.Selected);

        double x0 = rect.X, w0 = rect.Width;
        var c = w.OnCanvas(rect);
        // Drags 2 mm to the right, where 2 mm is 2 × Zoom pixels.
        Mouse(w.Canvas, c, new Point(c.X + (int)Math.Round(2 * w.Canvas.Zoom), c.Y));
        Assert.Same(rect, w.Canvas.Selected);
        Assert.Equal(x0 + 2, rect.X, 3);
        var corner = w.OnCanvas(rect.X + rect.Width, rect.Y + rect.Height);
        // Dragging the bottom-right corner 3 mm left narrows the box by 3 mm.
        Mouse(w.Canvas, corner, new Point(corner.X - (int)Math.Round(3 * w.Canvas.Zoom), corner.Y));
        Assert.Equal(w0 - 3, rect.Width, 3);
        w.Key(Keys.Right, w.Canvas);
        // The Right arrow nudges by 0.25 mm: x0 + 2 + 0.25.
        Assert.Equal(x0 + 2.25, rect.X, 3);

        Mouse(w.Canvas, w.OnCanvas(text.X + 1, text.Y + 1));
        Assert.Same(text, w.Canvas.Selected);
        // F2 starts editing the text in place. Characters arrive through OnKeyPress, and Enter
        // through ProcessCmdKey commits them.
        w.Key(Keys.F2);
        Call(w.Canvas, "OnKeyPress", new KeyPressEventArgs('!'));
        var msg = new Message();
        Call(w.Canvas, "ProcessCmdKey", msg, Keys.Enter);
        Assert.Equal(Loc.T("default.text") + "!", text.Text);
        // Undo while typing undoes just the typing.
        w.Key(Keys.F2);
        Call(w.Canvas, "OnKeyPress", new KeyPressEventArgs('?'));
        // Undo while editing drops only the uncommitted "?" and keeps the committed "!".
        w.Click("menu.undo");
        Assert.Equal(Loc.T("default.text") + "!", ((TextElement)w.Doc.Elements[0]).Text);

        w.Click("menu.addBarcode");
        var code = (BarcodeElement)w.Canvas.Selected!;
        // A double click opens an inline text box over the barcode for its content.
        Mouse(w.Canvas, w.OnCanvas(code), clicks: 2);
        var box = w.Canvas.Controls.OfType<InlineTextBox>().Single();
        box.Text = "12345";
        // AltGr (Ctrl+Alt) chords type characters such as @ and { on European layouts: not swallowed; Ctrl+Shift+V
        // stays in the box (the form would centre the code).
        foreach (var chord in new[] { Keys.Control | Keys.Alt | Keys.Q, Keys.Control | Keys.Shift | Keys.V })
            Assert.False((bool)Call(box, "ProcessCmdKey", msg, chord)!);
        // Enter commits the typed content to the barcode.
        Call(box, "ProcessCmdKey", msg, Keys.Enter);
        Assert.Equal("12345", code.Content);

        w.Key(Keys.Control | Keys.A, w.Canvas);
        // Ctrl+A selects all three elements: text, rectangle and barcode.
        Assert.Equal(3, w.Canvas.Selection.Count);
        w.Key(Keys.Control | Keys.D);
        // Ctrl+D doubles them to six, and Delete removes the three selected copies. Undo and redo
        // then move between six and three.
        Assert.Equal(6, w.Doc.Elements.Count);
        w.Key(Keys.Delete, w.Canvas);
        Assert.Equal(3, w.Doc.Elements.Count);
        w.Key(Keys.Control | Keys.Z);
        Assert.Equal(6, w.Doc.Elements.Count);
        w.Key(Keys.Control | Keys.Y);
        Assert.Equal(3, w.Doc.Elements.Count);
    }

    [Fact]
    public void ArrangesLayerOrderRotationFlipAndCentre()
    {
        using var w = new WindowDriver();
        // The text turned upside down, then painted as a paint message paints it.
        var text = w.Doc.Elements[0];
        Mouse(w.Canvas, w.OnCanvas(text));
        // Ctrl+Shift+T turns the selection by 180°: here 0° → 180°, and later 90° → 270°.
        w.Key(Keys.Control | Keys.Shift | Keys.T);
        Mouse(w.Canvas, w.OnCanvas(-3, -3));
        Assert.True(text.Orientation == 180 && PaintedInk(w, text));

        w.Click("menu.addEllipse");
        var e = w.Canvas.Selected!;
        // To Back puts the ellipse at index 0, and the layer-up tool button moves it one step to
        // index 1.
        w.Click("menu.toBack");
        Assert.Same(e, w.Doc.Elements[0]);
        w.Get<ToolStrip>("_layerTool").Items.Cast<ToolStripItem>().Single(b => b.Text == Loc.T("tip.layerUp")).PerformClick();
        Assert.Same(e, w.Doc.Elements[1]);
        Mouse(w.Canvas, w.OnCanvas(e), button: MouseButtons.Right);
        var ctx = w.Get<ContextMenuStrip>("_ctx");
        Assert.True(ctx.Visible);
        // With two elements the ellipse at index 1 is already on top, so the context menu's top
        // item is disabled.
        Assert.False(w.Get<ToolStripMenuItem>("_ctxTop").Enabled);
        w.Get<ToolStripMenuItem>("_ctxBottom").PerformClick();
        ctx.Close();
        Assert.Same(e, w.Doc.Elements[0]);

        w.Click("menu.rotateCw");
        w.Key(Keys.Control | Keys.Shift | Keys.T);
        Assert.Equal(270, e.Orientation);
        w.Click("menu.flipH");
        w.Click("menu.flipV");
        Assert.True(e.FlipH && e.FlipV);
        // Three Shift+arrow steps each way move the ellipse away from centre before centring.
        for (int i = 0; i < 3; i++) { w.Key(Keys.Shift | Keys.Left, w.Canvas); w.Key(Keys.Shift | Keys.Up, w.Canvas); }
        w.Click("menu.centerH");
        // Ctrl+Shift+V centres vertically. The centred X is (label width − element width) / 2.
        w.Key(Keys.Control | Keys.Shift | Keys.V);
        Assert.Equal((w.Doc.WidthMm - e.Width) / 2, e.X, 3);
        Assert.Equal((w.Doc.HeightMm - e.Height) / 2, e.Y, 3);
    }

    /// <summary>Paints the canvas as a paint message does, clipped to the client area, and looks for ink in the element's box.</summary>
    private static bool PaintedInk(WindowDriver w, LabelElement e)
    {
        // The bitmap matches the canvas size, and the clip limits drawing to the client area.
        using var bmp = new Bitmap(w.Canvas.Width, w.Canvas.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SetClip(w.Canvas.ClientRectangle);
            Call(w.Canvas, "OnPaint", new PaintEventArgs(g, w.Canvas.ClientRectangle));
        }
        Point a = w.OnCanvas(e.X, e.Y), b = w.OnCanvas(e.X + e.Width, e.Y + e.Height);
        // Dark here means brightness below 0.3, anywhere between the box's two mapped corners.
        return Enumerable.Range(a.X, b.X - a.X).Any(x => Enumerable.Range(a.Y, b.Y - a.Y).Any(y => bmp.GetPixel(x, y).GetBrightness() < 0.3f));
    }

    [Fact]
    public void PropertiesGridAndContentBoxEditTheElementAndTheLabel()
    {
        using var w = new WindowDriver();
        w.Click("menu.addBarcode");
        var code = (BarcodeElement)w.Canvas.Selected!;
        var grid = w.Get<PropertyGrid>("_grid");
        // The grid holds a LocWrapper around the element; Unwrap gets the element back.
        Assert.Same(code, LocWrapper.Unwrap(grid.SelectedObject));
        // Grid labels are localized property names.
        Assert.Equal(Loc.T("p.BarcodeKind"), GridItem(grid, "Kind").Label);

        ChangeInGrid(grid, "Kind", BarcodeKind.Ean13);
        Assert.Equal(LabelRenderer.SampleFor(BarcodeKind.Ean13), code.Content);
        // A new EAN-13 width is modules / 8 dots per mm, rounded up to 0.1 mm. For example, 95
        // modules give 11.875, which becomes 11.9 mm.
        Assert.Equal(Math.Ceiling(LabelRenderer.ModuleCount(BarcodeKind.Ean13, code.Content, code.QrLevel) / 8.0 * 10) / 10, code.Width);

        var undo = w.Get<List<string>>("_undo");
        int steps = undo.Count;
        w.Get<TextBox>("_txtContent").Text = "4006381333931";
        Assert.Equal("4006381333931", code.Content);
        // The content box changes the element at once, but its single undo step arrives later,
        // within 3 s.
        Assert.True(Pump(() => undo.Count == steps + 1, 3000));

        Mouse(w.Canvas, w.OnCanvas(-3, -3));
        // Clicking off the elements puts the label itself in the grid.
        Assert.Same(w.Doc, LocWrapper.Unwrap(grid.SelectedObject));
        // Answers Yes to the question the orientation change asks.
        w.OnDialog(f => Press(f, "Yes"));
        ChangeInGrid(grid, "Orientation", LabelOrientation.Portrait);
        // Portrait swaps the 40 x 12 label to 12 x 40.
        Assert.Equal((12.0, 40.0), (w.Doc.WidthMm, w.Doc.HeightMm));
        var text = w.Doc.Elements[0];
        // The text is re-centred horizontally on the new 12 mm width.
        Assert.Equal((12 - text.Width) / 2, text.X);
        // Enter typed at the end of the content box starts a new line of the text.
        w.Canvas.Selected = text;
        var content = w.Get<TextBox>("_txtContent");
        content.SelectionStart = content.TextLength;
        // A key-down and a character message for carriage return (13), sent through WndProc as
        // real typing arrives.
        foreach (int msg in new[] { 0x100, 0x102 }) Call(content, "WndProc", Message.Create(content.Handle, msg, (IntPtr)13, IntPtr.Zero));
        Assert.Equal(Loc.T("default.text") + "\n", ((TextElement)text).Text);

        w.OnDialog(f => SaveOrOpen(f, Png(20, 20)));
        w.Click("menu.addImage");
        var img = (ImageElement)w.Canvas.Selected!;
        string square = img.ImageData;
        w.OnDialog(f => SaveOrOpen(f, Png(30, 10)));
        // Pick image replaces the data of the selected image element.
        w.Get<Button>("_btnPickImage").PerformClick();
        Assert.NotEqual(square, img.ImageData);
    }

    private static GridItem GridItem(PropertyGrid grid, string name)
    {
        // Climbs from the selected item to the root, then searches the whole tree depth first for
        // the property name.
        var root = grid.SelectedGridItem!;
        while (root.Parent != null) root = root.Parent;
        IEnumerable<GridItem> Flat(GridItem i) => new[] { i }.Concat(i.GridItems.Cast<GridItem>().SelectMany(Flat));
        return Flat(root).First(i => i.PropertyDescriptor?.Name == name);
    }

    /// <summary>A value chosen in the grid: its own entry sets it and reports the change (Mono's entry).</summary>
    private static void ChangeInGrid(PropertyGrid grid, string name, object value) =>
        Assert.True((bool)Call(GridItem(grid, name), "SetValue", value, null!)!);

    [Fact]
    public void LayersPanelSelectsDragsRenamesAndOffersTheMenu()
    {
        using var w = new WindowDriver();
        var text = w.Doc.Elements[0];
        w.Click("menu.addRectangle");
        w.Click("menu.addEllipse");
        w.Click("tab.layers");
        var tools = w.Get<ToolStrip>("_layerTool").Items.Cast<ToolStripItem>().Where(i => i.Placement == ToolStripItemPlacement.Main).ToList();
        // Each main tool item starts at or after the previous one's right edge, so none overlap.
        Assert.All(tools.Zip(tools.Skip(1), (a, b) => b.Bounds.Left >= a.Bounds.Right), Assert.True);
        var layers = w.Get<LayerList>("_layers");
        // The list shows the top layer first, which is the elements in reverse order.
        Assert.Equal(w.Doc.Elements.AsEnumerable().Reverse(), layers.Items);
        Point Row(int i) { var r = layers.GetItemRectangle(i); return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        // Row 2 is the bottom layer, the text at index 0.
        Mouse(layers, Row(2));
        Assert.Same(text, w.Canvas.Selected);
        // Dragging it to the top of the list makes it the last, topmost element.
        Mouse(layers, Row(2), new Point(Row(0).X, 1));
        Assert.Same(text, w.Doc.Elements.Last());

        // Row 0 is now the text, and a double click opens the rename box.
        Mouse(layers, Row(0), clicks: 2);
        var box = layers.Controls.OfType<TextBox>().Single();
        box.Text = "Title";
        Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Assert.Equal("Title", text.Name);

        Mouse(layers, Row(0), button: MouseButtons.Right);
        var ctx = w.Get<ContextMenuStrip>("_ctx");
        Assert.True(ctx.Visible);
        w.Get<ToolStripMenuItem>("_ctxBottom").PerformClick();
        ctx.Close();
        // The context menu's bottom item sends it back to index 0.
        Assert.Same(text, w.Doc.Elements[0]);
    }

    [Fact]
    public void ViewZoomsTogglesGuidesAndMovesTabs()
    {
        using var w = new WindowDriver();
        double fit = w.Canvas.Zoom;
        w.Click("menu.zoomIn");
        // Zoom In multiplies by 1.25, and Ctrl+minus divides back.
        Assert.Equal(fit * 1.25, w.Canvas.Zoom, 6);
        w.Key(Keys.Control | Keys.OemMinus);
        Assert.Equal(fit, w.Canvas.Zoom, 6);
        w.Click("menu.zoomIn");
        w.Click("menu.zoomFit");
        Assert.Equal(fit, w.Canvas.Zoom, 6);
        foreach (var key in new[] { "menu.guides", "menu.guideH", "menu.guideV", "menu.snap" }) w.Click(key);
        // Each toggle flips its flag: guides and snap go off, and the two centre lines go on.
        Assert.Equal((false, true, true, false), (w.Canvas.ShowGuides, w.Canvas.ShowCenterH, w.Canvas.ShowCenterV, w.Canvas.SnapToGrid));
        Assert.False(w.Settings.ShowGuides);

        w.Click("tab.log");
        var log = w.Get<TabPage>("_tpLog");
        // The log page is hosted in the log tab control, and its panel shows.
        Assert.Same(w.Get<TabControl>("_logTabs"), log.Parent);
        Assert.True(w.Get<Panel>("_logPanel").Visible);

        // The Layers tab dragged from the right-hand strip onto the left panel.
        var tabs = w.Get<TabControl>("_tabs");
        var page = w.Get<TabPage>("_tpLayers");
        var r = tabs.GetTabRect(tabs.TabPages.IndexOf(page));
        var left = w.Get<Panel>("_leftPanel");
        // The screen cursor is placed over the left panel, where the dragged tab should land.
        Cursor.Position = left.PointToScreen(new Point(left.Width / 2, left.Height / 2));
        Mouse(tabs, new Point(r.X + 5, r.Y + 5), new Point(r.X - 60, r.Y + 40));
        // The move completes on a later message, so the test pumps for up to 2 s.
        Assert.True(Pump(() => page.Parent == w.Get<TabControl>("_tabsLeft"), 2000));
        // The new placement is saved under the tab's key.
        Assert.Equal("left", w.Settings.TabAreas!["layers"]);

        w.Click("menu.tabsReset");
        Assert.Same(tabs, page.Parent);
        // Reset returns Layers to the right-hand tabs and takes the log page out of any host.
        Assert.Null(log.Parent);
    }

    [Fact]
    public void TemplatesSaveRenameOpenShowAllAndDelete()
    {
        // Removes the user's own templates so the counts start from the built-ins only.
        foreach (var e in TemplateLibrary.Own()) File.Delete(e.Path);
        // More than 200 thumbnails in use once all are shown.
        for (int i = 0; i < 200; i++) TemplateLibrary.Save("Wide" + i, new LabelDocument { WidthMm = 50, HeightMm = 30 });
        using var cleanUp = new Finally(() => { foreach (var e in TemplateLibrary.Own()) File.Delete(e.Path); });
        using var w = new WindowDriver();
        var panel = w.Get<TemplatePanel>("_templates");
        var list = All(panel).OfType<ListView>().Single();
        ListViewItem Find(string name) => list.Items.Cast<ListViewItem>().Single(i => i.Text == name);
        // Wide0 is not among the templates listed before the check box is ticked.
        Assert.DoesNotContain(list.Items.Cast<ListViewItem>(), i => i.Text == "Wide0");
        All(panel).OfType<CheckBox>().Single().Checked = true;
        Find("Wide199");
        // Every listed item has its own thumbnail in the image list.
        Assert.Equal(list.Items.Count, list.LargeImageList!.Images.Count); // each shown template keeps its thumbnail

        // Typing queues an answer that enters the name into the prompt.
        w.OnDialog(Typing("Shelf"));
        All(panel).OfType<Button>().Single(b => b.Text == Loc.T("tpl.saveCurrent")).PerformClick();
        // The label edit renames the template; the list updates later, so the test pumps.
        Call(list, "OnAfterLabelEdit", new LabelEditEventArgs(Find("Shelf").Index, "Bin"));
        Assert.True(Pump(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == "Bin")));
        Assert.True(TemplateLibrary.Exists("Bin"));

        list.Items.Cast<ListViewItem>().Single(i => ((TemplateEntry)i.Tag!).BuiltInId == "cable").Selected = true;
        // Activating the built-in cable template applies it and turns on the vertical centre
        // guide.
        Call(list, "OnItemActivate", EventArgs.Empty);
        Assert.Equal(Loc.T("tpl.applied"), w.Status);
        Assert.True(w.Canvas.ShowCenterV);

        Find("Bin").Selected = true;
        w.OnDialog(f => Press(f, "Yes"));
        // Delete asks first, and the queued Yes confirms.
        Get<ToolStripMenuItem>(panel, "_miDelete").PerformClick();
        Assert.False(TemplateLibrary.Exists("Bin"));
    }

    [Fact]
    public void PreviewShowsThePrintBitmap()
    {
        using var w = new WindowDriver();
        Image? shown = null;
        w.OnDialog(f =>
        {
            // Clones the preview image so its size can still be read after the dialog closes.
            shown = (Image)All(f).OfType<PictureBox>().Single().Image.Clone();
            return Accept(f);
        });
        w.Click("menu.preview");
        using var r = LabelRenderer.Render(w.Doc, w.Settings.Protocol!, null);
        // The preview shows a bitmap the size of the one the renderer sends.
        Assert.Equal(r.Sent.Size, shown!.Size);
    }

    [Fact]
    public void ScansConnectsDisconnectsAndAutoConnects()
    {
        KnowTheRoll();
        using (var w = new WindowDriver())
        {
            var devices = w.Get<ComboBox>("_cbDevices");
            w.Click("btn.search");
            // The search fills the device list, and the simulated printer is picked.
            Assert.True(Pump(() => devices.Items.Count > 0));
            Assert.Contains("D110", devices.Text);
            w.Click("btn.connect");
            Assert.True(Pump(() => ConnectedWithRoll(w)));
            // The connection label names the simulated device.
            Assert.Equal(Loc.T("state.connected", "D110-H1234567890"), w.Get<Label>("_lblConn").Text);
            w.Click("btn.disconnect");
            // Disconnect drops the transport.
            Assert.Null(w.Get<IPrinterTransport?>("_transport"));
        }
        // With AutoConnect on and a known printer, the window connects by itself at startup.
        using var auto = new WindowDriver(s => { s.AutoConnect = true; KnowThePrinter(s); });
        Assert.True(Pump(() => ConnectedWithRoll(auto)));
    }

    [Fact]
    public void PrintsTwoCopiesAndTheRollCountDrops_DryPrintWritesTwoFiles()
    {
        using var w = Connected(s => s.Protocol!.ShowAdvancedMenu = true);
        Assert.True(Pump(() => ConnectedWithRoll(w)));
        // The number of labels left on the roll before printing.
        int left = w.Get<RollInfo>("_roll").Remaining;
        // Typed as a user types, after the box was read once, and not committed with Enter.
        var copies = w.Get<NumericUpDown>("_numCopies");
        var typed = copies.Controls.OfType<TextBox>().Single();
        // Typed 3 is read once, then 2 is typed without Enter; printing must use the 2 shown.
        typed.Text = "3";
        Assert.Equal(3, copies.Value);
        typed.Text = "2";
        w.Get<Button>("_btnPrint").PerformClick();
        // The roll count drops by exactly two within 10 s.
        Assert.True(Pump(() => w.Get<RollInfo>("_roll").Remaining == left - 2, 10000));
        Assert.Equal(Loc.T("status.printed"), w.Status);
        Assert.Equal((left - 2).ToString(), w.Get<Dictionary<string, Label>>("_devValues")["roll.left"].Text);

        // Log files present before the dry print, so only new ones are checked.
        var before = Directory.CreateDirectory(AppInfo.LogDir).GetFiles().Select(f => f.FullName);
        w.Click("menu.dryPrint");
        Assert.True(Pump(() => w.Status.StartsWith(Loc.T("status.dryDone", ""))));
        var made = Directory.GetFiles(AppInfo.LogDir).Except(before).Select(Path.GetFileName).ToList();
        Assert.Contains(made, f => f!.StartsWith("sent-") && f.EndsWith(".png"));
        // The dry print writes a PNG of what was sent and a non-empty dry file.
        Assert.Contains(made, f => f!.StartsWith("dry-") && new FileInfo(Path.Combine(AppInfo.LogDir, f)).Length > 0);
    }

    [Fact]
    public void ANewRollIsAskedItsSizeWhichTheDesignTakes()
    {
        static Func<Form, bool> Size(int width, int height) => f =>
        {
            var n = All(f).OfType<NumericUpDown>().ToList();
            (n[0].Value, n[1].Value) = (width, height);
            return Accept(f);
        };
        using var w = new WindowDriver(KnowThePrinter);
        // An empty catalogue makes the roll unknown, so connecting asks its size.
        File.WriteAllText(RollCatalog.UserFile, "{}");
        RollCatalog.Load(null);
        w.OnDialog(Size(50, 30));
        w.Click("btn.connect");
        // Waits until connected, with no dialog left, and the design width taken from the answer.
        Assert.True(Pump(() => ConnectedWithRoll(w) && w.PendingDialogs == 0 && w.Doc.WidthMm == 50));
        Assert.True(RollCatalog.TryGet(RollCode, out var roll));
        Assert.Equal((50.0, 30.0), (roll.WidthMm, roll.HeightMm));
        Assert.Equal(30, w.Doc.HeightMm);

        w.OnDialog(Size(40, 12));
        // The roll-size dialog also sets the design's size.
        w.Click("menu.rollSize");
        Assert.Equal((40.0, 12.0), (w.Doc.WidthMm, w.Doc.HeightMm));
        w.Click("menu.rollRead");
        Assert.True(Pump(() => !w.Get<bool>("_busy")));

        w.OnDialog(f =>
        {
            var row = All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
            // The manage dialog lists the current roll at its new size.
            Assert.Equal((Loc.T("rolls.current", RollCode), "40 x 12 mm"), (row.Text, row.SubItems[1].Text));
            return Accept(f);
        });
        w.Click("menu.rollManage");
    }

    [Fact]
    public void DeviceInfoPowerOffSoundHeartbeatAndRawCommand()
    {
        using var w = Connected(s => s.Protocol!.ShowAdvancedMenu = true);
        Assert.True(Pump(() => ConnectedWithRoll(w)));
        var values = w.Get<Dictionary<string, Label>>("_devValues");
        w.Set("_devInfo", null);   // read at connecting: the menu reads it again
        w.Click("menu.info");
        // Waits for the device info, the model value and a signal value, which all arrive in the
        // background.
        Assert.True(Pump(() => w.Get<DeviceInfo?>("_devInfo") != null && values["model"].Text == "D110" && values["signal"].Text != "-"));
        Assert.NotEqual("-", values["battery"].Text);
        var battery = w.Get<BatteryIcon>("_battery");
        // The simulated device reports battery level 4, and the icon shows.
        Assert.True(battery.Visible && battery.Level == 4);

        var off = w.Get<ComboBox>("_cbShutdown");
        off.SelectedIndex = 2;
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the handler is
        // called directly. The third choice gives 45 minutes.
        Call(off, "OnSelectionChangeCommitted", EventArgs.Empty);
        Assert.True(Pump(() => w.Status == Loc.T("status.settingSaved")));
        Assert.Equal(45, w.Get<DeviceInfo>("_devInfo").ShutdownMinutes);
        var beep = w.Get<CheckBox>("_chkSndPower");
        bool on = !beep.Checked;
        beep.Checked = on;
        // Flipping the power-sound box sends the setting, and the stored state follows.
        Assert.True(Pump(() => w.Get<bool?>("_sndPower") == on));

        w.Click("menu.heartbeat");
        Assert.True(Pump(() => !w.Get<bool>("_busy")));
        w.OnDialog(Typing("DC 01"));
        w.Click("menu.raw");
        // The raw command is sent and logged with its 0xDC byte, and it turns the log on.
        Assert.True(Pump(() => w.Get<TextBox>("_txtLog").Text.Contains("0xDC")));
        Assert.True(w.Settings.ShowLog);
        Assert.DoesNotContain(Loc.T("status.failed", "", "").Trim(), w.Status);
        // A command with characters that are not hex digits ends in the failure status.
        w.OnDialog(Typing("ZZ 01"));
        w.Click("menu.raw");
        Assert.True(Pump(() => w.Status.StartsWith(Loc.T("status.failed", Loc.T("act.connect"), ""))));

        w.Click("btn.disconnect");
        // The battery icon hides on disconnect.
        Assert.False(battery.Visible);
    }

    [Fact]
    public void SettingsDialogChangesReachTheWindow()
    {
        using var w = new WindowDriver();
        w.OnDialog(f =>
        {
            All(f).OfType<CheckBox>().Single(c => c.Text == Loc.T("set.showGuides")).Checked = false;
            ((SettingsForm)f).Result.Protocol!.ShowAdvancedMenu = true;
            return Accept(f);
        });
        w.Click("menu.settings");
        Assert.False(w.Canvas.ShowGuides);
        // The setting was saved to disk, not just applied to the canvas.
        Assert.False(AppSettings.Load().ShowGuides);
        Assert.True(w.Item("menu.dryPrint").Available);

        int tab = -1;
        // Records which tab the dialog opened on, then closes it; printer settings open on tab 1.
        w.OnDialog(f => { tab = All(f).OfType<TabControl>().Single().SelectedIndex; f.Close(); return true; });
        w.Get<ContextMenuStrip>("_ctxPrintMore").Items.Cast<ToolStripItem>().Single(i => i.Text == Loc.T("menu.printerSettings")).PerformClick();
        Pump(() => w.PendingDialogs == 0);
        Assert.Equal(1, tab);
    }

    [Fact]
    public void LanguageFileDroppedInTheLangFolderAppearsInTheMenuAndRelabelsTheWindow()
    {
        string file = Path.Combine(Directory.CreateDirectory(Path.Combine(AppInfo.DataDir, "lang")).FullName, "xx.json");
        var arg = typeof(Program).GetProperty(nameof(Program.LangArg))!;
        try
        {
            using (var w = new WindowDriver())
            {
                // The language file is written after the window opened; the language menu reads
                // the folder when opened.
                File.WriteAllText(file, """{ "_name": "Testish", "menu.file": "Fichier-x" }""");
                var item = w.Open(w.Get<ToolStripMenuItem>("_miLang")).Single(i => i.Text == "Testish");
                item.PerformClick();
                // Pumps for 100 ms so the relabelling runs.
                Pump(() => false, 100);
                Assert.Equal("Fichier-x", w.Form.MainMenuStrip!.Items[0].Text);
                // The choice is saved as the file's base name.
                Assert.Equal("xx", AppSettings.Load().Language);
            }
            // LangArg set before startup wins over the Auto language in settings.
            arg.SetValue(null, "xx");
            using var started = new WindowDriver(s => s.Language = Loc.Auto);
            Assert.Equal("Fichier-x", started.Form.MainMenuStrip!.Items[0].Text);
        }
        finally
        {
            // Clears the argument, deletes the file and reloads the languages in English for later
            // tests.
            arg.SetValue(null, null);
            File.Delete(file);
            Loc.Load();
            Loc.SetLanguage("en");
        }
    }

    [Fact]
    public void LogPanelShowsLinesCopiesClearsClosesAndOldLogsGo()
    {
        Directory.CreateDirectory(AppInfo.LogDir);
        foreach (var f in Directory.GetFiles(AppInfo.LogDir, "rollsmith-*.log")) File.Delete(f);
        for (int d = 1; d <= 6; d++)
        {
            // Six old logs aged one to six days by last write time.
            string f = Path.Combine(AppInfo.LogDir, $"rollsmith-2020010{d}.log");
            File.WriteAllText(f, "old");
            File.SetLastWriteTime(f, DateTime.Now.AddDays(-d));
        }
        // Keep count 3 with keep days 0 leaves the three newest at startup.
        using var w = new WindowDriver(s => { s.ShowLog = true; s.LogKeepCount = 3; s.LogKeepDays = 0; });
        Assert.Equal(3, Directory.GetFiles(AppInfo.LogDir, "rollsmith-*.log").Length);

        var log = w.Get<TextBox>("_txtLog");
        DebugLog.Info("TEST", "hello window");
        // DebugLog lines reach the log box.
        Assert.Contains("hello window", log.Text);
        Button Btn(string key) => All(w.Form).OfType<Button>().Single(b => b.Text == Loc.T(key));
        Btn("log.copy").PerformClick();
        Assert.Contains("hello window", Clipboard.GetText());
        Btn("log.clear").PerformClick();
        Assert.Equal("", log.Text);
        Btn("log.copy").PerformClick(); // an empty log copies nothing, and throws nothing
        Btn("log.close").PerformClick();
        Assert.False(w.Settings.ShowLog);
        Assert.False(w.Get<Panel>("_logPanel").Visible);
    }

    [Fact]
    public void HelpShowsAboutAndF1OpensTheTopicOfTheFocusedTab()
    {
        using var w = new WindowDriver();
        string? about = null;
        w.OnDialog(f => { about = MessageText(f); f.Close(); return true; });
        w.MenuItems().Single(i => i.Text == string.Format(Loc.T("help.about"), Loc.T("app.title"))).PerformClick();
        Pump(() => about != null);
        Assert.Contains(AppInfo.VersionNumber, about);

        // An opener first on PATH that writes down the address it is handed.
        string bin = Directory.CreateDirectory(ScratchFile("bin")).FullName, got = ScratchFile("opened.txt");
        // A shell script named xdg-open that writes its first argument to a file. Placed first on
        // PATH, it is found before any installed opener.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{got}'\n");
        // The script must be executable to be run.
        Process.Start("chmod", $"+x '{bin}/xdg-open'")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            w.Click("tab.printer");
            w.Get<Button>("_btnScan").Focus();
            // F1 with focus on the printer tab's scan button opens that tab's help topic.
            Call(w.Form, "OnKeyDown", new KeyEventArgs(Keys.F1));
            // Waits for the trailing newline so the file is not read half written.
            Assert.True(Pump(() => File.Exists(got) && File.ReadAllText(got).EndsWith("\n")));
            Assert.Equal(Docs.Website + "/docs/printer", File.ReadAllText(got).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void FileAssociationIsAskedOnceAndClearedInSettings()
    {
        FileAssoc.Unregister();
        // FileAssocAsked false makes the window ask at startup, and answerFirst presses Yes.
        using var w = new WindowDriver(s => s.FileAssocAsked = false, answerFirst: f => Press(f, "Yes"));
        Assert.True(Pump(() => FileAssoc.IsRegistered()));
        // The registration points at the current path.
        Assert.False(FileAssoc.NeedsPathUpdate());
        Assert.True(AppSettings.Load().FileAssocAsked);

        w.OnDialog(f =>
        {
            All(f).OfType<CheckBox>().Single(c => c.Text == Loc.T("set.fileAssoc")).Checked = false;
            return Accept(f);
        });
        w.Click("menu.settings");
        // Clearing the box in settings unregisters the association.
        Assert.False(FileAssoc.IsRegistered());
    }

    /// <summary>
    /// Runs the given action on Dispose; with using, the cleanup runs at the test's end even when
    /// an assert fails.
    /// </summary>
    private sealed class Finally(Action done) : IDisposable
    {
        public void Dispose() => done();
    }
}
