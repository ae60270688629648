/*
 * Main editor window for labels and a Bluetooth label printer. It holds the editor canvas, side
 * panels, printer and roll widgets, the print status bar and a log view. The constructor loads
 * settings and picks the language. It then builds the menu, toolbar and layout, wires events,
 * copies the settings onto the canvas and loads the starting document, and applies all texts last.
 * OnLoad sizes the window and panels for the device DPI and then rebuilds icons at that pixel
 * size. OnFormClosing stops the watcher and timers, disconnects, and saves panel sizes back in
 * 96-DPI units.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RollSmith;

internal sealed partial class MainForm : Form
{
	/// <summary>
	/// Loaded once in the constructor and saved there when the language argument or roll merge
	/// changes it; panel sizes are written back on close.
	/// </summary>
	readonly AppSettings _s;
	/// <summary>
	/// Starts as the default document before any file is opened, so the editor always has a
	/// document to show.
	/// </summary>
	LabelDocument _doc;
	string _docPath;
	bool _dirty;
	readonly List<string> _undo = new(), _redo = new();
	string _snapshot = "";
	readonly List<Action> _relabel = new();

	/// <summary>
	/// Each entry pairs an item with a factory that draws its image at a given pixel size, plus the
	/// size at 96 DPI; ApplyIcons calls the factory with BaseSize times the DPI factor.
	/// </summary>
	readonly List<(ToolStripItem Item, Func<int, Image?> Get, int BaseSize)> _icons = new();
	readonly MenuStrip _menu = new();
	readonly ToolStrip _tool = new() { GripStyle = ToolStripGripStyle.Hidden };
	ToolStripMenuItem? _miLang, _miUndo, _miRedo, _miConnect, _miInfo, _miHeartbeat, _miRaw, _miPrint, _miDry,
		_miSearch, _miLog, _miGuides, _miSnap, _miCenterH, _miCenterV, _miRollRead,
		_miRollSize, _miTabProps, _miTabLayers, _miTabPrinter, _miTabTemplates;
	ToolStripButton? _tbUndo, _tbRedo;
	ToolStripSeparator? _advancedSep;
	ToolStripMenuItem? _miRecent;
	readonly List<ToolStripItem> _needsSelection = new();

	// ----- editor -------------------------------------------------------------
	readonly LabelCanvas _canvas = new() { Dock = DockStyle.Fill };
	readonly PropertyGrid _grid = new() { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = true };
	readonly Panel _contentPanel = new() { Dock = DockStyle.Top, Height = 150, Padding = new Padding(6) };
	readonly Label _lblContent = new() { Dock = DockStyle.Top, AutoSize = true };
	readonly TextBox _txtContent = new() { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
	readonly Button _btnPickImage = new() { Dock = DockStyle.Top, AutoSize = true };
	readonly Panel _pnlMulti = new() { Dock = DockStyle.Fill, BackColor = SystemColors.Control, Visible = false };
	readonly Label _lblMulti = new() { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, ForeColor = SystemColors.GrayText };
	readonly Label _lblWarn = new() { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.Firebrick, Visible = false };
	readonly Label _lblVars = new() { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = SystemColors.GrayText };
	/// <summary>
	/// Stopped along with the other timers when the form closes.
	/// </summary>
	readonly System.Windows.Forms.Timer _contentTimer = new() { Interval = 700 };
	bool _loadingContent;

	// ----- panels -------------------------------------------------------------
	const int RightMinWidth = 410;
	/// <summary>
	/// Panel sizes here are in 96-DPI units; OnLoad multiplies them by the device factor, and the
	/// minimums become the splitters' MinSize.
	/// </summary>
	const int RightDefaultWidth = 430;
	const int LogMinHeight = 110;
	const int LogDefaultHeight = 200;
	readonly Panel _rightPanel = new() { Dock = DockStyle.Right, Width = RightDefaultWidth };
	readonly Splitter _splitRight = new() { Dock = DockStyle.Right, Width = 5, MinExtra = 300 };
	readonly Splitter _splitLog = new() { Dock = DockStyle.Bottom, Height = 5, MinExtra = 150 };
	const int LeftMinWidth = 200;
	const int LeftDefaultWidth = 250;
	readonly Panel _leftPanel = new() { Dock = DockStyle.Left, Width = LeftDefaultWidth, Padding = new Padding(3) };
	readonly Splitter _splitLeft = new() { Dock = DockStyle.Left, Width = 5, MinExtra = 300 };
	readonly TemplatePanel _templates = new();
	readonly TabControl _tabsLeft = new() { Dock = DockStyle.Fill };
	readonly TabPage _tpTemplates = new();
	TabControl? _tabSrc;
	TabPage? _tabPage;
	Point _tabDown;
	bool _tabDragging;
	readonly Panel[] _hl = { new(), new(), new(), new() };
	readonly Panel _insMark = new() { BackColor = Color.FromArgb(0, 120, 215), Visible = false };
	int _dropIndex = -1;
	/// <summary>
	/// Stopped on close with the other timers.
	/// </summary>
	readonly System.Windows.Forms.Timer _hlTimer = new() { Interval = 1700 };
	int _tplW, _tplH;
	readonly FlashFrame _flash = new() { Dock = DockStyle.Fill };
	readonly ContextMenuStrip _ctx = new();
	ToolStripMenuItem? _ctxEdit, _ctxTop, _ctxUp, _ctxDown, _ctxBottom;
	bool _clamping;
	readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
	readonly TabPage _tpProps = new(), _tpLayers = new(), _tpPrinter = new();

	// ----- layer panel --------------------------------------------------------
	readonly LayerList _layers = new() { Dock = DockStyle.Fill, ItemHeight = 26 };
	TextBox? _lyRename;
	LabelElement? _lyRenaming;
	readonly ToolStrip _layerTool = new() { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
	bool _syncLayers;

	// ----- printer tab --------------------------------------------------------
	readonly ComboBox _cbDevices = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
	readonly Button _btnScan = new() { AutoSize = true };
	readonly Button _btnConnect = new() { AutoSize = true };
	readonly Label _lblStateTab = new() { AutoSize = true, MaximumSize = new Size(300, 0) };
	readonly CheckBox _chkAuto = new() { AutoSize = true, MaximumSize = new Size(300, 0) };
	readonly CheckBox _chkUnnamed = new() { AutoSize = true, MaximumSize = new Size(300, 0) };

	// ----- roll widget --------------------------------------------------------
	readonly Label _lblRollDetail = new() { AutoSize = true, MaximumSize = new Size(300, 0) };
	readonly Button _btnRollRefresh = new() { AutoSize = true }, _btnRollSize = new() { AutoSize = true }, _btnRollManage = new() { AutoSize = true };
	readonly ComboBox _cbShutdown = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };   // printer power-off timer
	readonly CheckBox _chkSndPower = new() { AutoSize = true, MaximumSize = new Size(300, 0) },
		_chkSndConnect = new() { AutoSize = true, MaximumSize = new Size(300, 0) };
	bool _loadingPrinterSettings;
	bool? _sndPower, _sndConnect;

	// ----- print progress -----------------------------------------------------
	readonly TableLayoutPanel _pnlStatus = new()
	{
		Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
		ColumnCount = 3, Padding = new Padding(10, 10, 10, 10),
	};
	readonly Label _lblConn = new() { AutoSize = true, MaximumSize = new Size(290, 0) };
	readonly Label _lblRoll = new() { AutoSize = true, MaximumSize = new Size(330, 0), Anchor = AnchorStyles.Top | AnchorStyles.Left };
	readonly BatteryIcon _battery = new() { Visible = false };
	readonly LabelBar _bar = new() { Dock = DockStyle.Fill, Visible = false };
	readonly NumericUpDown _numCopies = new() { Minimum = 1, Maximum = 99, Width = 55 };
	readonly Button _btnPrint = new() { AutoSize = true };
	readonly Button _btnPrintMore = new() { Size = new Size(30, 34), Margin = new Padding(4, 0, 0, 0), TabStop = true };
	readonly FlowLayoutPanel _pnlPrintBtns = new()
	{
		AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
		Margin = new Padding(0), Anchor = AnchorStyles.Right,
	};
	readonly ContextMenuStrip _ctxPrintMore = new();
	readonly Button _btnLabelProps = new()
	{
		Size = new Size(26, 26), FlatStyle = FlatStyle.Flat, Margin = new Padding(6, 0, 0, 0),
		Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, TabStop = true,
	};
	readonly ToolTip _tip = new();
	readonly StatusStrip _statusStrip = new();
	readonly ToolStripStatusLabel _stStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
	readonly ToolStripProgressBar _stBar = new() { Minimum = 0, Maximum = 100, Width = 160 };
	readonly ToolStripStatusLabel _stPercent = new() { AutoSize = false, Width = 42, TextAlign = ContentAlignment.MiddleRight };
	readonly ToolStripStatusLabel _stErrors = new() { ForeColor = Color.Firebrick };
	/// <summary>
	/// Also stopped on close.
	/// </summary>
	readonly System.Windows.Forms.Timer _clearTimer = new() { Interval = 3000 };

	// ----- log ----------------------------------------------------------------
	readonly Panel _logPanel = new() { Dock = DockStyle.Bottom, Height = LogDefaultHeight };
	readonly TabControl _logTabs = new() { Dock = DockStyle.Fill };
	readonly TabPage _tpLog = new();
	readonly TextBox _txtLog = new()
	{
		Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
		Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), MaxLength = int.MaxValue, BackColor = Color.White,
	};

	// ----- scan & connect -----------------------------------------------------
	List<BtDevice> _allDevices = new();
	IPrinterTransport? _transport;
	NiimbotPrinter? _printer;
	string _connName = "";
	/// <summary>
	/// _closing is set in OnFormClosing before Disconnect runs, so code reached during shutdown can
	/// tell the form is going away.
	/// </summary>
	bool _busy, _closing, _userDisconnected;
	bool _autoAllowed = true;
	bool _rangeNoticeShown;
	int? _copiesOverride;
	/// <summary>
	/// DateTime.MinValue is earlier than any real time.
	/// </summary>
	DateTime _nextAuto = DateTime.MinValue;
	readonly BleAddressWatcher _watcher = new();

	// ----- device info & heartbeat --------------------------------------------
	RollInfo? _roll; DeviceInfo? _devInfo; short? _rssi;
	readonly Dictionary<string, Label> _devValues = new();
	readonly RollTextCell _rollNameCell = new(), _rollNoteCell = new();
	readonly List<(Label Name, string Key)> _devNames = new();  // detail-table name cells to re-translate
	string _rollDeclined = "";
	/// <summary>
	/// Fires every 30 seconds; stopped on close.
	/// </summary>
	readonly System.Windows.Forms.Timer _rollTimer = new() { Interval = 30000 };
	/// <summary>
	/// Kept from the constructor argument; it is opened after the start document has loaded.
	/// </summary>
	readonly string? _openPath;
	TableLayoutPanel? _rollTable, _devTable;
	string? _dropArea;
	const int MaxRecent = 10;
	/// <summary>The tab keys, in their default order.</summary>
	static readonly string[] TabKeys = { "props", "layers", "printer", "templates", "log" };

	/// <summary>The system DPI: Mono's Control has no DeviceDpi.</summary>
	new int DeviceDpi { get { using var g = CreateGraphics(); return (int)Math.Round(g.DpiX); } }

	/// <summary>
	/// The order matters: the language is set before the UI is built, the settings are copied onto
	/// controls only after BuildLayout has created them, and ApplyLanguage runs last so every
	/// control that exists gets its text.
	/// </summary>
	public MainForm(string? openPath = null)
	{
		_doc = LabelDocument.CreateDefault();
		_docPath = "";
		_openPath = openPath;
		_s = AppSettings.Load();
		// Defaulted here because the canvas takes this object by reference at the Protocol
		// assignment below and must not receive null.
		_s.Protocol ??= new ProtocolSettings();
		RollCatalog.Load(_s.KnownRolls);          // merge user rolls.json over the bundled catalog
		// After the merge, a non-empty list is emptied and saved, so those rolls are not merged in
		// again from settings on the next start; the next line covers the null case.
		if (_s.KnownRolls is { Count: > 0 }) { _s.KnownRolls = new(); _s.Save(); }
		_s.KnownRolls ??= new();
		// --lang= wins over the remembered choice, but only when "auto" — never
		// override an explicit in-app choice.
		if (Program.LangArg is { } arg && string.Equals(_s.Language, Loc.Auto, StringComparison.OrdinalIgnoreCase)
			&& Loc.Available().Any(l => string.Equals(l.Code, arg, StringComparison.OrdinalIgnoreCase)))
		{ _s.Language = arg; _s.Save(); }
		// Set before BuildMenu and the other builders, and before ApplyLanguage at the end, so
		// texts come from the chosen language.
		Loc.SetLanguage(_s.Language);
		// Layout is designed at 96 DPI and scaled by the system DPI.
		AutoScaleDimensions = new SizeF(96f, 96f);
		AutoScaleMode = AutoScaleMode.Dpi;
		// If the icon cannot be extracted, the exception is ignored and the form keeps its default
		// icon.
		try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
		// Size the window in OnLoad once the device DPI is known; a fixed downscaled
		// size would under-clamp on high-DPI displays (working area counts device pixels).
		MinimumSize = new Size(900, 560);
		StartPosition = FormStartPosition.CenterScreen;
		// WireEvents runs after the three builders because it attaches handlers to the controls
		// they create.
		BuildMenu();
		BuildToolbar();
		BuildLayout();
		WireEvents();

		// The canvas takes its protocol and its grid, guide and center-line toggles from the saved
		// settings.
		_canvas.Protocol = _s.Protocol;
		_canvas.SnapToGrid = _s.SnapToGrid;
		_canvas.ShowGuides = _s.ShowGuides;
		_canvas.ShowCenterH = _s.ShowCenterH;
		_canvas.ShowCenterV = _s.ShowCenterV;
		// Prunes old log files using the saved count and age limits.
		DebugLog.Cleanup(_s.LogKeepCount, _s.LogKeepDays);
		_chkAuto.Checked = _s.AutoConnect;
		_chkUnnamed.Checked = _s.ShowUnnamedDevices;
		// NumericUpDown throws when Value is outside Minimum..Maximum, so the saved count is
		// clamped to the same 1..99 range; a saved 0 becomes 1 and 150 becomes 99.
		_numCopies.Value = Math.Clamp(_s.Copies, 1, 99);
		ApplyLogVisibility();
		ApplyTabs();
		// The start document loads first; an explicit path then replaces it.
		LoadStartDocument();
		if (_openPath != null) OpenPath(_openPath);
		// A remembered address seeds the device list with one entry, so FillDevices can show the
		// last printer before any scan.
		if (_s.LastAddress != 0)
			_allDevices = new() { new(_s.LastName, _s.LastAddress, null) };
		FillDevices();
		// Lines logged before the form existed are replayed first, then the handler picks up new
		// lines.
		foreach (var line in DebugLog.Buffered()) _txtLog.AppendText(line + Environment.NewLine);
		DebugLog.LineWritten += OnLogLine;
		Loc.LanguageChanged += OnLanguageChanged;
		FormClosing += OnFormClosing;
		// Runs after the form is first shown, when the canvas has its real size to fit.
		Shown += (_, _) =>
		{
			_canvas.FitToWindow();
			BeginInvokeSafe(CheckFileAssociation);   // once: re-point the Windows shell menu if our path changed
			UpdateWatcher();
			if (_s.CheckUpdatesOnStartup)
				StartUpdateChecks();   // non-blocking: rolls.json, then the periodic app check (silent unless newer)
			// Shows the waiting message only when auto-connect is on, a printer is remembered,
			// there is no transport yet and nothing is busy.
			if (_s.AutoConnect && _s.LastAddress != 0 && _transport == null && !_busy)
				SetStatus(Loc.T("status.waitingPrinter", LastPrinterName()));
		};
		// Runs last so menus, tabs and panels built above all receive translated text.
		ApplyLanguage();
	}

	/// <summary>
	/// If the user keeps unsaved changes, closing is cancelled before any state changes; otherwise
	/// the watcher and timers stop, the printer is disconnected and panel sizes are saved.
	/// </summary>
	void OnFormClosing(object? sender, FormClosingEventArgs e)
	{
		if (!ConfirmDiscard()) { e.Cancel = true; return; }
		_closing = true;
		_watcher.Stop();
		foreach (var t in new[] { _rollTimer, _hlTimer, _clearTimer, _contentTimer }) t.Stop();
		Disconnect(Loc.T("status.disconnected"));
		// Panel sizes are kept at 96 DPI, as OnLoad reads them.
		float f = DeviceDpi / 96f;
		// Divides by the DPI factor; at 144 DPI (factor 1.5) a 645 px right panel is stored as
		// 430.
		_s.RightPanelWidth = (int)Math.Round(_rightPanel.Width / f);
		_s.LeftPanelWidth = (int)Math.Round(_leftPanel.Width / f);
		_s.LogHeight = (int)Math.Round(_logPanel.Height / f);
		_s.Save();
	}

	/// <summary>
	/// Runs once the device DPI is known, so window size, panel sizes, splitter minimums and icon
	/// sizes can all be scaled by the same factor.
	/// </summary>
	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		float f = DeviceDpi / 96f;
		Rectangle wa = Screen.FromControl(this).WorkingArea;
		// Base size is 1180x760 at 96 DPI, scaled by the device factor and capped 40 px inside the
		// working area. At 150% on a 1920x1040 working area: 1770 wide stays 1770, 1140 high
		// becomes 1000.
		int w = Math.Min((int)(1180 * f), wa.Width - 40);
		int h = Math.Min((int)(760 * f), wa.Height - 40);
		ClientSize = new Size(w, h);
		// Centers using the outer Width and Height, which include the frame added to the
		// ClientSize just set.
		Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
		// Scales the 26 px row height from the field initializer; at 150% rows become 39 px.
		_layers.ItemHeight = (int)Math.Round(26 * f);
		// A stored size of 0 or less falls back to the default; at 125% a stored 0 gives 430 ×
		// 1.25 = 537.5, which Math.Round turns into 538.
		_rightPanel.Width = (int)Math.Round((_s.RightPanelWidth > 0 ? _s.RightPanelWidth : RightDefaultWidth) * f);
		_logPanel.Height = (int)Math.Round((_s.LogHeight > 0 ? _s.LogHeight : LogDefaultHeight) * f);
		_leftPanel.Width = (int)Math.Round((_s.LeftPanelWidth > 0 ? _s.LeftPanelWidth : LeftDefaultWidth) * f);
		// Minimums are scaled like the sizes, so a splitter cannot shrink a panel below its 96-DPI
		// minimum at any scale.
		_splitLeft.MinSize = (int)Math.Round(LeftMinWidth * f);
		_splitRight.MinSize = (int)Math.Round(RightMinWidth * f);
		_splitLog.MinSize = (int)Math.Round(LogMinHeight * f);
		// Clamps once for the restored sizes, then again on every panel or form resize.
		ClampPanels();
		_rightPanel.SizeChanged += (_, _) => ClampPanels();
		_leftPanel.SizeChanged += (_, _) => ClampPanels();
		_logPanel.SizeChanged += (_, _) => ClampPanels();
		SizeChanged += (_, _) => ClampPanels();
		// Called after the DPI factor is applied, so glyphs are drawn at their final pixel size.
		ApplyIcons();
	}

	/// <summary>
	/// Recomputes image sizes from the current DPI and redraws every registered glyph, so icons
	/// stay sharp at that size instead of being stretched.
	/// </summary>
	void ApplyIcons()
	{
		float f = DeviceDpi / 96f;
		// Toolbars use 20 px and menus 16 px at 96 DPI; at 150% these become 30 and 24.
		int toolPx = (int)Math.Round(20 * f), menuPx = (int)Math.Round(16 * f);
		_tool.ImageScalingSize = new Size(toolPx, toolPx);
		_layerTool.ImageScalingSize = new Size(toolPx, toolPx);
		_menu.ImageScalingSize = new Size(menuPx, menuPx);
		// Drop-downs have their own scaling size, so each top-level item is set separately.
		foreach (ToolStripItem top in _menu.Items) SetDropDownIconSize(top, menuPx);
		_ctx.ImageScalingSize = new Size(menuPx, menuPx);
		foreach (ToolStripItem item in _ctx.Items) SetDropDownIconSize(item, menuPx);
		// Rebuild every glyph at the target pixel size.
		foreach (var e in _icons)
		{
			// A base size of 16 at 125% gives 20 px.
			int sz = (int)Math.Round(e.BaseSize * f);
			Image? img = e.Get(sz);
			e.Item.Image = img;
			// A toolbar button with no image switches to text-only so that it still shows
			// something.
			if (img == null && e.Item is ToolStripButton)
				e.Item.DisplayStyle = ToolStripItemDisplayStyle.Text;
		}
		// Print buttons — Fluent glyphs.
		_btnPrint.Image = Icons.Glyph("\uE749", (int)Math.Round(18 * f));  // Print
		_btnPrint.TextImageRelation = TextImageRelation.ImageBeforeText;
		_btnPrintMore.Image = Icons.Glyph("\uE70E", (int)Math.Round(14 * f));  // ChevronDown
		_btnLabelProps.Image = Icons.Glyph("\uE713", (int)Math.Round(16 * f)); // Settings
		_btnScan.Image = Icons.Glyph("\uE721", menuPx);             // Search
		_btnScan.TextImageRelation = TextImageRelation.ImageBeforeText;
		_btnRollRefresh.Image = Icons.Glyph("\uE72C", menuPx);      // Refresh
		_btnRollRefresh.TextImageRelation = TextImageRelation.ImageBeforeText;
		_btnPickImage.Image = Icons.Glyph("\uE91B", menuPx);        // Pictures
		_btnPickImage.TextImageRelation = TextImageRelation.ImageBeforeText;
		// Repaints the layer list with the new row height and images.
		_layers.Invalidate();
	}
}
