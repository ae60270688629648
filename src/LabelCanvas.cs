namespace RollSmith;

/// <summary>
/// Editor canvas: draws the label by the SAME LabelRenderer.DrawElements the
/// preview/print paths use (WYSIWYG), overlays selection + handles, and supports
/// click select, drag-move, 8-handle resize, zoom, pan, and arrow-key nudging.
/// </summary>
internal sealed class LabelCanvas : Control
{
    /// <summary>
    /// Null until a document is assigned; almost every handler returns early while it is null.
    /// </summary>
    private LabelDocument? _doc;
    private ProtocolSettings _protocol = ProtocolSettings.Default;
    private LabelElement? _selected;
    /// <summary>
    /// Extra members of a multi-selection. _selected is the primary and is never stored in this
    /// list, so Selection appends it last.
    /// </summary>
    private readonly List<LabelElement> _extra = new();
    /// <summary>
    /// Screen pixels per millimetre, clamped to 2..60 by fit and zoom.
    /// </summary>
    private double _zoom;
    /// <summary>
    /// Screen position of the label's top-left corner; MmToScreen and ScreenToMm both depend on it.
    /// </summary>
    private PointF _origin;
    /// <summary>
    /// True until the user zooms, pans or scrolls; while true, a resize or refit re-fits the label
    /// to the view.
    /// </summary>
    private bool _autoFit;

    /// <summary>The current selection, primary last (empty when nothing is selected).</summary>
    public IReadOnlyList<LabelElement> Selection
    {
        get
        {
            if (_selected == null) return Array.Empty<LabelElement>();
            // Returns a fresh list on every call, so callers can change it while the real
            // selection stays intact.
            return new List<LabelElement>(_extra) { _selected };
        }
    }

    public bool IsMulti => _extra.Count > 0;

    public LabelCanvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        _blink = new System.Windows.Forms.Timer { Interval = 530 };
        _blink.Tick += (_, _) => { _caretOn = !_caretOn; Invalidate(); };
        _hs.Scroll += (_, _) => OnScrollBar();
        _vs.Scroll += (_, _) => OnScrollBar();
        Controls.Add(_hs);
        Controls.Add(_vs);
    }

    /// <summary>Selects the given elements; the last becomes the primary.</summary>
    public void SetSelection(IEnumerable<LabelElement> elements)
    {
        var list = elements.Distinct().ToList();
        EndEdit(commit: true);
        _extra.Clear();
        _selected = list.Count > 0 ? list[^1] : null;
        _extra.AddRange(list.Take(Math.Max(0, list.Count - 1)));
        Invalidate();
        SelectionChanged?.Invoke();
    }

    /// <summary>Ctrl+click: add the element to, or remove it from, the selection.</summary>
    private void ToggleInSelection(LabelElement hit)
    {
        // Works on a copy so toggling the primary moves primacy to the last remaining element.
        var cur = Selection.ToList();
        if (cur.Contains(hit)) cur.Remove(hit); else cur.Add(hit);
        SetSelection(cur);
    }

    /// <summary>The primary selected element; setting it selects just that element.</summary>
    public LabelElement? Selected
    {
        get => _selected;
        set
        {
            // Reselecting the lone selected element is a no-op, so it raises no event and makes no
            // redundant edit commit.
            if (ReferenceEquals(_selected, value) && _extra.Count == 0) return;
            // Commits any open edit first, so the edit always applies to the element it was
            // started on.
            EndEdit(commit: true);
            _extra.Clear();
            _selected = value;
            if (value is TextElement te) GrowOnSelect(te);
            Invalidate();
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>Raised when the design changes; true once the change is complete.</summary>
    public event Action<bool>? Edited;
    public event Action? SelectionChanged;
    /// <summary>Fired when an element is picked on the canvas (single click) so the
    /// host can show its properties. Optional — selection still works without it.</summary>
    public event Action<LabelElement>? ElementPicked;

    /// <summary>The window/visible area inside the scrollbars.</summary>
    private int ViewW => Math.Max(1, Width - (_vs.Visible ? _vs.Width : 0));
    private int ViewH => Math.Max(1, Height - (_hs.Visible ? _hs.Height : 0));

    /// <summary>True while an inline (text/barcode) editor or caret edit is active.</summary>
    public bool IsEditingText => _txt != null || _editor != null;

    public LabelDocument? Document
    {
        get => _doc;
        set
        {
            // Changes to the old document are discarded, not committed, because it is being
            // replaced.
            EndEdit(commit: false);
            _doc = value;
            _selected = null;
            _extra.Clear();
            _autoFit = true;
            FitToWindow();
            SelectionChanged?.Invoke();
        }
    }

    public ProtocolSettings Protocol
    {
        get => _protocol;
        set { _protocol = value; Invalidate(); }
    }

    /// <summary>Errors found while rendering (missing variables, bad lines).</summary>
    public event Action<List<string>>? ErrorsChanged;

    public bool SnapToGrid { get; set; }
    public double GridMm { get; set; } = 0.5;
    public bool ShowGuides { get; set; } = true;
    public bool ShowCenterH { get; set; }
    public bool ShowCenterV { get; set; }

    public double Zoom => _zoom;

    public void FitToWindow()
    {
        EndOverlayEdit(commit: true);
        _autoFit = true;
        // Below 50 px the view is too small for a useful fit, so zoom stays unchanged until a
        // later resize.
        if (_doc == null || ViewW < 50 || ViewH < 50) { Invalidate(); return; }
        const int pad = 40;
        // Example: a 100 x 50 mm label in an 840 x 440 view gives min(800/100, 400/50) = 8 px/mm.
        double z = Math.Min((ViewW - pad) / _doc.WidthMm, (ViewH - pad) / _doc.HeightMm);
        _zoom = Math.Clamp(z, 2.0, 60.0);
        CenterLabel();
        Invalidate();
    }

    /// <summary>Centre the label (used by fit).</summary>
    private void CenterLabel()
    {
        if (_doc == null) return;
        _origin = new PointF(
            (float)((ViewW - _doc.WidthMm * _zoom) / 2),
            (float)((ViewH - _doc.HeightMm * _zoom) / 2));
        UpdateScrollBars();
    }

    /// <summary>Centre the label when it fits with a margin; otherwise keep it within
    /// a margin of the view's edges.</summary>
    private void ClampOrigin()
    {
        if (_doc == null) return;
        float lw = (float)(_doc.WidthMm * _zoom);
        float lh = (float)(_doc.HeightMm * _zoom);
        // Centres when the label plus both pads fits. Otherwise the origin stays between ViewW -
        // lw - ScrollPad and ScrollPad, so an edge never moves more than the pad inside the view.
        float x = lw + 2 * ScrollPad <= ViewW ? (ViewW - lw) / 2f : Math.Clamp(_origin.X, ViewW - lw - ScrollPad, ScrollPad);
        float y = lh + 2 * ScrollPad <= ViewH ? (ViewH - lh) / 2f : Math.Clamp(_origin.Y, ViewH - lh - ScrollPad, ScrollPad);
        _origin = new PointF(x, y);
    }

    // --- Scrollbars ---------------------------------------------------------

    private readonly HScrollBar _hs = new() { Dock = DockStyle.Bottom };
    private readonly VScrollBar _vs = new() { Dock = DockStyle.Right };
    private bool _syncing;
    /// <summary>Margin between the label and the scrollbar ends (screen px).</summary>
    private const int ScrollPad = 40;

    /// <summary>
    /// Scroll range is the label's size in screen px plus a padding AT BOTH ENDS, so
    /// dragging to the min/max parks the label with a margin against the bar (not
    /// flush). The mapping onto the scroll value is capped by the bar's real range,
    /// so the handle can never overrun / slide past its track.
    /// </summary>
    private void UpdateScrollBars()
    {
        if (_doc == null) return;
        // Guards OnScrollBar, so setting Value here does not feed back into _origin.
        _syncing = true;
        try
        {
            SetBar(_hs, (int)Math.Round(_doc.WidthMm * _zoom), ViewW, _origin.X);
            SetBar(_vs, (int)Math.Round(_doc.HeightMm * _zoom), ViewH, _origin.Y);
        }
        finally { _syncing = false; }
    }

    private static void SetBar(ScrollBar bar, int labelPx, int viewPx, float origin)
    {
        int content = labelPx + 2 * ScrollPad;
        bool enabled = content > viewPx;
        bar.Enabled = enabled;
        // A disabled bar is reset to 0 so that OnScrollBar never uses a stale value.
        if (!enabled) { bar.Minimum = 0; bar.Maximum = 0; bar.Value = 0; return; }

        // The local, not the getter: LargeChange reads back capped to the old range.
        int large = Math.Max(10, viewPx / 2);
        bar.LargeChange = large;
        bar.SmallChange = 20;
        bar.Minimum = 0;
        // A WinForms scrollbar reaches at most Maximum - LargeChange + 1, so adding LargeChange -
        // 1 makes the reachable range equal content - viewPx.
        bar.Maximum = content - viewPx + large - 1;

        // origin = ScrollPad - value, so value = ScrollPad - origin, capped to range.
        int want = (int)Math.Round(ScrollPad - origin);
        // Example: content 1000, view 600, LargeChange 300 gives Maximum 699 and reachable values
        // 0..400.
        bar.Value = Math.Clamp(want, 0, bar.Maximum - bar.LargeChange + 1);
    }

    private void OnScrollBar()
    {
        if (_syncing || _doc == null) return;
        _autoFit = false;
        EndOverlayEdit(commit: true);
        // A disabled bar leaves that axis alone; ClampOrigin already centred it.
        float x = _hs.Enabled ? ScrollPad - _hs.Value : _origin.X;
        float y = _vs.Enabled ? ScrollPad - _vs.Value : _origin.Y;
        _origin = new PointF(x, y);
        Invalidate();
    }

    // --- Zoom ---------------------------------------------------------------

    public void ZoomBy(double factor, Point? around = null)
    {
        if (_doc == null) return;
        EndOverlayEdit(commit: true);
        _autoFit = false;
        Point a = around ?? new Point(ViewW / 2, ViewH / 2);
        // Records the millimetre point under the anchor before the zoom changes, so that point
        // stays under the cursor afterwards.
        var (mmX, mmY) = ((a.X - _origin.X) / _zoom, (a.Y - _origin.Y) / _zoom);
        _zoom = Math.Clamp(_zoom * factor, 2.0, 60.0);
        _origin = new PointF((float)(a.X - mmX * _zoom), (float)(a.Y - mmY * _zoom));
        ClampOrigin();
        UpdateScrollBars();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_autoFit) FitToWindow();
        else UpdateScrollBars();
    }

    /// <summary>Re-fit (e.g. paper size changed) unless the user manually zoomed.</summary>
    public void Refresh(bool refit)
    {
        if (refit && _autoFit) FitToWindow();
        else UpdateScrollBars();
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A fixed 15% step per wheel notch. Only the sign of Delta is used, so one large delta
        // still counts as one step.
        ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15, e.Location);
    }

    // --- Coordinates --------------------------------------------------------

    private PointF MmToScreen(double x, double y) =>
        new((float)(_origin.X + x * _zoom), (float)(_origin.Y + y * _zoom));

    /// <summary>
    /// Returns millimetres as doubles; nothing is rounded or snapped here.
    /// </summary>
    private (double X, double Y) ScreenToMm(Point p) =>
        ((p.X - _origin.X) / _zoom, (p.Y - _origin.Y) / _zoom);

    private RectangleF ElementScreenRect(LabelElement e)
    {
        var p = MmToScreen(e.X, e.Y);
        return new RectangleF(p.X, p.Y, (float)(e.Width * _zoom), (float)(e.Height * _zoom));
    }

    /// <summary>
    /// Snapping is off when GridMm is 0 or negative, which avoids dividing by zero.
    /// </summary>
    private double Snap(double v) => SnapToGrid && GridMm > 0 ? Math.Round(v / GridMm) * GridMm : v;

    // --- Paint --------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // libgdiplus (Mono) moves the paint's clip with the world transforms below, which cuts
        // turned elements; the canvas is drawn whole anyway.
        g.ResetClip();
        g.Clear(BackColor);
        if (_doc == null) return;

        LabelLayout layout;
        // A layout failure shows the message in place of the label, so the paint itself never
        // throws.
        try { layout = LabelRenderer.Layout(_doc, _protocol); }
        catch (Exception ex) { g.DrawString(ex.Message, Font, Brushes.Black, 10, 10); return; }

        double dpm = _protocol.DotsPerMm;
        // The renderer works in printer dots, so one scale maps dots straight to screen pixels.
        // Example: zoom 8 px/mm at 8 dots/mm gives k = 1.
        float k = (float)(_zoom / dpm); // PX per dot
        var errors = new List<string>();
        var state = g.Save();
        g.TranslateTransform(_origin.X, _origin.Y);
        g.ScaleTransform(k, k);
        g.FillRectangle(Brushes.White, 0, 0, layout.W, layout.H);
        // These are static renderer switches, reset in finally so the preview and print paths
        // never see editor mode.
        LabelRenderer.RawTextElement = _txt;
        LabelRenderer.EditorMode = true;
        try { LabelRenderer.DrawElements(g, _doc, dpm, errors, imageCache: null); }
        finally { LabelRenderer.RawTextElement = null; LabelRenderer.EditorMode = false; }

        // Inline text caret/selection (font + wrap come from the one renderer, so it
        // tracks the text exactly), drawn inside the label transform while editing.
        if (_txt != null) DrawTextCaret(g, dpm, k);
        if (ShowGuides)
        {
            using var shade = new SolidBrush(Color.FromArgb(120, 190, 190, 190));
            var pr = layout.Printable;
            // The four bands shade the area outside the printable rectangle without covering the
            // printable area itself.
            g.FillRectangle(shade, 0, 0, layout.W, pr.Top);
            g.FillRectangle(shade, 0, pr.Bottom, layout.W, layout.H - pr.Bottom);
            g.FillRectangle(shade, 0, pr.Top, pr.Left, pr.Height);
            g.FillRectangle(shade, pr.Right, pr.Top, layout.W - pr.Right, pr.Height);
            // The width is divided by k so the dashed line stays 1 screen pixel wide at every
            // zoom.
            using var dash = new Pen(Color.FromArgb(220, 0, 120, 215), 1f / k) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawRectangle(dash, pr.X, pr.Y, pr.Width, pr.Height);
        }
        // Everything after this point is drawn in screen pixels, not dots.
        g.Restore(state);

        // Centre guides across the whole label (screen space) so they read as label
        // centre lines, not just printable-area markers.
        if (ShowCenterH || ShowCenterV)
        {
            using var cp = new Pen(Color.FromArgb(200, 220, 60, 60), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            float lw = (float)(_doc.WidthMm * _zoom), lh = (float)(_doc.HeightMm * _zoom);
            if (ShowCenterV) g.DrawLine(cp, _origin.X + lw / 2, _origin.Y, _origin.X + lw / 2, _origin.Y + lh);
            if (ShowCenterH) g.DrawLine(cp, _origin.X, _origin.Y + lh / 2, _origin.X + lw, _origin.Y + lh / 2);
        }

        var labelRect = new RectangleF(_origin.X, _origin.Y, (float)(_doc.WidthMm * _zoom), (float)(_doc.HeightMm * _zoom));
        // Antialiasing is off so the outlines and handles land on crisp whole pixels.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.DrawRectangle(Pens.DimGray, labelRect.X, labelRect.Y, labelRect.Width, labelRect.Height);

        if (_selected != null)
        {
            using var sel = new Pen(Color.FromArgb(0, 120, 215), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Solid };
            if (IsMulti)
            {
                // Multi-select: outline each element's screen rect (no transform box).
                foreach (var el in Selection)
                {
                    var br = ElementScreenRect(el);
                    g.DrawRectangle(sel, br.X, br.Y, br.Width, br.Height);
                }
            }
            else
            {
                var sr = ElementScreenRect(_selected);
                g.DrawRectangle(sel, sr.X, sr.Y, sr.Width, sr.Height);
                foreach (var h in HandleRects(sr))
                {
                    g.FillRectangle(Brushes.White, h);
                    g.DrawRectangle(sel, h.X, h.Y, h.Width, h.Height);
                }
            }
        }

        // Raised on every paint, so listeners receive the error list from the latest render.
        ErrorsChanged?.Invoke(errors);
    }

    private const int HandleSize = 8;
    /// <summary>Smallest width or height (mm) that a resize leaves.</summary>
    private const double MinSizeMm = 0.5;

    private static RectangleF[] HandleRects(RectangleF r)
    {
        float mx = r.X + r.Width / 2, my = r.Y + r.Height / 2;
        // Handle order is clockwise from top-left: 0 TL, 1 T, 2 TR, 3 R, 4 BR, 5 B, 6 BL, 7 L.
        // HandleCursor and resize depend on these indices.
        var pts = new[]
        {
            new PointF(r.Left, r.Top), new PointF(mx, r.Top), new PointF(r.Right, r.Top),
            new PointF(r.Right, my), new PointF(r.Right, r.Bottom), new PointF(mx, r.Bottom),
            new PointF(r.Left, r.Bottom), new PointF(r.Left, my),
        };
        float s = HandleSize;
        return pts.Select(p => new RectangleF(p.X - s / 2, p.Y - s / 2, s, s)).ToArray();
    }

    private int HitHandle(Point p)
    {
        if (_selected == null || IsMulti) return -1; // handles only in single-select
        var rects = HandleRects(ElementScreenRect(_selected));
        for (int i = 0; i < rects.Length; i++)
        {
            // Adds 3 px of slack on each side, so the hit area is 14 px across.
            var r = rects[i]; r.Inflate(3, 3);
            if (r.Contains(p)) return i;
        }
        return -1;
    }

    private LabelElement? HitElement(Point p)
    {
        if (_doc == null) return null;
        // Walks backwards because later elements are drawn on top.
        for (int i = _doc.Elements.Count - 1; i >= 0; i--)
        {
            var r = ElementScreenRect(_doc.Elements[i]);
            r.Inflate(2, 2);
            if (r.Contains(p)) return _doc.Elements[i];
        }
        return null;
    }

    private static Cursor HandleCursor(int h) => h switch
    {
        0 or 4 => Cursors.SizeNWSE,
        2 or 6 => Cursors.SizeNESW,
        1 or 5 => Cursors.SizeNS,
        _ => Cursors.SizeWE,
    };

    /// <summary>Right-click context menu request: the clicked element (selection already updated).</summary>
    public event Action<LabelElement, Point>? ElementContextMenu;

    private enum Drag { None, Move, Resize, Pan }

    private Drag _drag = Drag.None;
    private int _handle = -1;
    private Point _dragStart;
    private PointF _dragOriginStart;
    private double _startX, _startY, _startW, _startH;
    private bool _dragMoved;
    /// <summary>
    /// When mousedown lands on an element that is already part of a multi-selection we
    /// DON'T collapse immediately — a plain click should keep the multi-selection so a
    /// drag can move them all together. If this click turns out to be a simple
    /// click (no drag), we collapse to this element on mouse-up (Figma/Canva behaviour).
    /// </summary>
    private LabelElement? _pendingCollapse;
    private LabelElement? _ctxPending; // right-button target, resolved on mouse-up
    private List<(LabelElement El, double X, double Y)>? _starts;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (_doc == null) return;
        // inline text editor: left-press positions the caret (shift extends the selection)
        if (_txt != null && e.Button == MouseButtons.Left && TextPoint(e.Location, out int index, out bool inside) && inside)
        {
            _caret = index;
            if ((ModifierKeys & Keys.Shift) == 0) _anchor = index;
            _selDrag = true;
            RestartBlink();
            return;
        }
        EndEdit(commit: true);
        _ctxPending = null;

        if (e.Button == MouseButtons.Right)
        {
            // Select the element under the cursor, then hand the point to the host
            // (it shows a context menu on mouse-up so right-drag-pan still works).
            var hit = HitElement(e.Location);
            if (hit != null)
            {
                // A right-click on an unselected element replaces the selection. A right-click on
                // a selected one keeps a multi-selection intact.
                if (!Selection.Contains(hit)) Selected = hit;
                _ctxPending = hit;
                return; // no pan from a right-click on an element
            }
        }

        // A right-press on empty canvas falls through to here and pans.
        if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right)
        {
            _drag = Drag.Pan;
            _dragStart = e.Location;
            _dragOriginStart = _origin;
            _autoFit = false;
            Cursor = Cursors.Hand;
            return;
        }

        if (e.Button != MouseButtons.Left) return;

        _pendingCollapse = null;
        int h = HitHandle(e.Location);
        // A handle always wins over an element body, so a handle on top of another element still
        // resizes.
        if (h >= 0 && _selected != null) { _drag = Drag.Resize; _handle = h; }
        else
        {
            var hit = HitElement(e.Location);
            if ((ModifierKeys & Keys.Control) != 0)
            {
                // Ctrl+click toggles the element in/out of the selection (no move).
                if (hit != null) ToggleInSelection(hit);
                _drag = Drag.None;
                return;
            }
            else if (hit != null && IsMulti && Selection.Contains(hit))
            {
                // Already multi-selected: keep the set — the
                // click collapses to `hit` only on mouse-up if there was no real drag.
                _pendingCollapse = hit;
                _drag = Drag.Move;
            }
            else
            {
                Selected = hit;
                if (hit == null) { _drag = Drag.None; return; }
                else
                {
                    // Single click on an element → tell the host, which shows its properties.
                    ElementPicked?.Invoke(hit);
                    _drag = Drag.Move;
                }
            }
        }
        // Start positions are captured for every selected element, so a move applies one delta to
        // the whole group.
        _starts = Selection.Select(el => (el, el.X, el.Y)).ToList();
        _dragStart = e.Location;
        _dragMoved = false;
        // Safe to dereference because every path that reaches here has a selected element; the
        // null-hit case returned above.
        _startX = _selected!.X; _startY = _selected.Y;
        _startW = _selected.Width; _startH = _selected.Height;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_doc == null) return;
        // inline text editor: drag extends the selection; hover decides the I-beam cursor
        if (_txt != null)
        {
            TextPoint(e.Location, out int index, out bool inside);
            if (_selDrag) { _caret = index; RestartBlink(); }
            else Cursor = inside ? Cursors.IBeam : Cursors.Default;
            return;
        }
        if (_drag == Drag.Pan)
        {
            _origin = new PointF(_dragOriginStart.X + (e.X - _dragStart.X), _dragOriginStart.Y + (e.Y - _dragStart.Y));
            ClampOrigin();
            UpdateScrollBars();
            Invalidate();
            return;
        }

        if (_drag == Drag.None)
        {
            int h = HitHandle(e.Location);
            Cursor = h >= 0 ? HandleCursor(h) : (HitElement(e.Location) != null ? Cursors.SizeAll : Cursors.Default);
            return;
        }

        if (_selected == null) return;
        double dx = (e.X - _dragStart.X) / _zoom, dy = (e.Y - _dragStart.Y) / _zoom;
        // Movement under 2 px is treated as a click, which keeps a plain click from nudging an
        // element and lets a pending collapse happen.
        if (!_dragMoved && Math.Abs(e.X - _dragStart.X) < 2 && Math.Abs(e.Y - _dragStart.Y) < 2) return;
        _dragMoved = true;
        if (_drag == Drag.Move)
        {
            // Uniform delta (snapped on the ANCHOR) so the group keeps its layout.
            double rdx = Math.Round(Snap(_startX + dx), 3) - _startX;
            double rdy = Math.Round(Snap(_startY + dy), 3) - _startY;
            foreach (var (el, sx, sy) in _starts!)
            {
                el.X = Math.Round(sx + rdx, 3);
                el.Y = Math.Round(sy + rdy, 3);
            }
        }
        else
        {
            double x = _startX, y = _startY, r = _startX + _startW, b = _startY + _startH;
            // Each edge being dragged is clamped to at least 0.5 mm from the opposite edge, so the
            // box never flips or collapses.
            if (_handle is 0 or 6 or 7) x = Math.Min(Snap(_startX + dx), r - MinSizeMm);
            if (_handle is 2 or 3 or 4) r = Math.Max(Snap(_startX + _startW + dx), x + MinSizeMm);
            if (_handle is 0 or 1 or 2) y = Math.Min(Snap(_startY + dy), b - MinSizeMm);
            if (_handle is 4 or 5 or 6) b = Math.Max(Snap(_startY + _startH + dy), y + MinSizeMm);
            // Shift: lock the element's aspect ratio, scaling AROUND the handle's
            // opposite anchor (corners anchor the opposite corner, edge handles anchor
            // the opposite edge).
            if ((ModifierKeys & Keys.Shift) != 0 && _startW > 0 && _startH > 0)
            {
                double ratio = _startW / _startH;
                double curW = r - x, curH = b - y;
                if (_handle is 0 or 2 or 4 or 6)
                {
                    // Takes the larger of the two scale factors, so the box grows to cover the
                    // cursor on both axes.
                    double s = Math.Max(curW / _startW, curH / _startH);
                    // Keeps both sides at least 0.5 mm after scaling.
                    s = Math.Max(s, Math.Max(MinSizeMm / _startW, MinSizeMm / _startH));
                    double nw = _startW * s, nh = _startH * s;
                    if (_handle is 0 or 6) x = r - nw; else r = x + nw;
                    if (_handle is 0 or 2) y = b - nh; else b = y + nh;
                }
                else if (_handle is 3 or 7) // width drives; centre height on the element's mid
                {
                    double nw = curW, nh = Math.Max(MinSizeMm, nw / ratio);
                    // Recomputing the width keeps the exact ratio after the height was clamped to
                    // 0.5.
                    nw = nh * ratio;
                    double cy = _startY + _startH / 2.0;
                    if (_handle == 7) x = r - nw; else r = x + nw;
                    y = cy - nh / 2; b = y + nh;
                }
                else // 1 or 5: height drives; centre width
                {
                    double nh = curH, nw = Math.Max(MinSizeMm, nh * ratio);
                    nh = nw / ratio;
                    double cx = _startX + _startW / 2.0;
                    if (_handle == 1) y = b - nh; else b = y + nh;
                    x = cx - nw / 2; r = x + nw;
                }
            }
            _selected.X = Math.Round(x, 3);
            _selected.Y = Math.Round(y, 3);
            _selected.Width = Math.Round(r - x, 3);
            _selected.Height = Math.Round(b - y, 3);
        }
        Invalidate();
        // false means the edit is still in progress; OnMouseUp raises the final Edited(true).
        Edited?.Invoke(false);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _selDrag = false; // end any text-editor caret drag selection
        // The context menu opens on mouse-up so a right-drag on empty space can still pan.
        if (e.Button == MouseButtons.Right && _ctxPending is { } ctx)
        {
            _ctxPending = null;
            ElementContextMenu?.Invoke(ctx, e.Location);
            return;
        }
        // Read before the state is reset below.
        bool changed = _dragMoved && (_drag == Drag.Move || _drag == Drag.Resize);
        // Plain click (no drag) on an element that was part of a multi-selection →
        // collapse to just that element (the pending pick deferred in MouseDown).
        if (_pendingCollapse != null && !_dragMoved && e.Button == MouseButtons.Left)
        {
            var p = _pendingCollapse; _pendingCollapse = null;
            _drag = Drag.None;
            Selected = p;
            Cursor = Cursors.Default;
            return;     // a click doesn't dirty the design
        }
        _pendingCollapse = null;
        _drag = Drag.None;
        _dragMoved = false;
        Cursor = Cursors.Default;
        if (changed) Edited?.Invoke(true);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_doc == null || e.Button != MouseButtons.Left) return;
        // double-click inside the text being edited → select all of it
        if (_txt != null && TextPoint(e.Location, out _, out bool inside) && inside)
        {
            _anchor = 0;
            // Sets the anchor to the start and the caret to the end, selecting all the text.
            _caret = (_txt.Text ?? "").Length;
            RestartBlink();
            return;
        }
        var hit = HitElement(e.Location);
        if (hit == null) return;
        Selected = hit;
        BeginEditSelected();
    }

    /// <summary>
    /// F2 / Enter: edit the selected element's text content in place — text with the
    /// caret editor, a barcode's value in an overlay field.
    /// </summary>
    public void BeginEditSelected()
    {
        if (_doc == null || _selected == null || IsMulti) return;
        switch (_selected)
        {
            case TextElement te: BeginTextEdit(te); break;
            // Every non-text element goes to the overlay, which does nothing for types other than
            // barcodes.
            default: BeginOverlayEdit(); break;
        }
    }

    private void BeginTextEdit(TextElement te)
    {
        EndEdit(commit: true);
        _txt = te;
        GrowToFit(te);
        _txtStart = te.Text ?? "";
        _txtStartBox = (te.Y, te.Height);
        _caret = _anchor = _txtStart.Length;
        Focus();
        RestartBlink();
    }

    // --- Overlay editor (text box over the element) ----------------------------

    private InlineTextBox? _editor;
    private LabelElement? _editing;
    private string? _editStart;

    private void BeginOverlayEdit()
    {
        if (_doc == null || _selected == null) return;
        string text;
        string fontName = "Plus Jakarta Sans";
        FontStyle style = FontStyle.Regular;
        float size;
        HorizontalAlignment align = HorizontalAlignment.Center;
        var sr = ElementScreenRect(_selected);
        switch (_selected)
        {
            case TextElement te:
                text = te.Text;
                fontName = te.FontName;
                style = (te.Bold ? FontStyle.Bold : FontStyle.Regular) | (te.Italic ? FontStyle.Italic : FontStyle.Regular);
                // Converts points to screen pixels: pt * 25.4 / 72 gives mm, times zoom gives px.
                // Example: 12 pt at 8 px/mm is about 33.9 px.
                size = te.FontSizePt > 0
                    ? (float)(te.FontSizePt * 25.4 / 72 * _zoom)
                    : (float)(Math.Min(te.Width, te.Height) * _zoom * 0.5);
                align = te.HAlign switch
                {
                    HAlign.Left => HorizontalAlignment.Left,
                    HAlign.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center,
                };
                break;
            case BarcodeElement bc:
                text = bc.Content;
                fontName = "Consolas";
                size = 14f;
                align = HorizontalAlignment.Left;
                break;
            default:
                return;
        }

        // Closes any earlier overlay before creating a new one, so only one is ever open.
        EndOverlayEdit(commit: true);
        size = Math.Clamp(size, 10f, 120f);
        Font font;
        try { font = AppFonts.Create(fontName, size, style, GraphicsUnit.Pixel); }
        catch { font = new Font("Segoe UI", size, style, GraphicsUnit.Pixel); }

        int w = Math.Max((int)sr.Width + 8, 120);
        int h = Math.Max((int)sr.Height + 4, (int)(font.Height * 1.6));
        int x = (int)(sr.X + sr.Width / 2 - w / 2);
        int y = (int)(sr.Y + sr.Height / 2 - h / 2);
        // Keeps the box inside the control; if it is wider than the control it is pinned to 0.
        x = Math.Clamp(x, 0, Math.Max(0, Width - w));
        y = Math.Clamp(y, 0, Math.Max(0, Height - h));

        _editing = _selected;
        _editStart = text;
        _editor = new InlineTextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            WordWrap = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = font,
            TextAlign = align,
            BackColor = Color.White,
            ForeColor = Color.Black,
            Bounds = new Rectangle(x, y, w, h),
            ScrollBars = ScrollBars.None,
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        _editor.CommitRequested += () => EndOverlayEdit(commit: true);
        _editor.CancelRequested += () => EndOverlayEdit(commit: false);
        // Losing focus commits, so clicking elsewhere keeps what was typed.
        _editor.LostFocus += (_, _) => EndOverlayEdit(commit: true);
        Controls.Add(_editor);
        _editor.BringToFront();
        _editor.Focus();
        _editor.SelectAll();
    }

    private void EndEdit(bool commit)
    {
        EndTextEdit(commit);
        EndOverlayEdit(commit);
    }

    private void EndTextEdit(bool commit)
    {
        var t = _txt;
        if (t == null) return;
        // Cleared before Edited is raised, so handlers see that editing has ended.
        _txt = null;
        _selDrag = false;
        _blink.Stop();
        string now = t.Text ?? "";
        if (commit)
        {
            if (now != _txtStart) Edited?.Invoke(true);
        }
        else if (now != _txtStart)
        {
            // Cancel restores the original text and the box that typing grew. Edited(false) tells
            // listeners the live changes were undone.
            t.Text = _txtStart;
            (t.Y, t.Height) = _txtStartBox;
            Edited?.Invoke(false);
        }
        Invalidate();
    }

    private void EndOverlayEdit(bool commit)
    {
        var editor = _editor;
        if (editor == null) return;
        var target = _editing;
        // Cleared before Dispose and Focus, because both can raise LostFocus and call back into
        // this method; the null check above then returns.
        _editor = null;
        _editing = null;
        string text = editor.Text.Replace("\r\n", "\n");
        Controls.Remove(editor);
        editor.Dispose();
        editor.Font.Dispose(); // made for this editor; the text box does not free it
        if (!IsDisposed) Focus();
        // Unchanged text raises no Edited event, so an edit that changes nothing leaves the design
        // clean.
        if (!commit || target == null || text == _editStart) { Invalidate(); return; }
        switch (target)
        {
            case TextElement te: te.Text = text; break;
            case BarcodeElement bc: bc.Content = text; break;
        }
        Invalidate();
        Edited?.Invoke(true);
    }

    // --- Keyboard -----------------------------------------------------------

    protected override bool IsInputChar(char charCode) => _txt != null || base.IsInputChar(charCode);

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Claims the arrow keys and Delete so WinForms does not use them to move focus between
        // controls.
        if (key is Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.Delete) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_doc != null && e.Control && !e.Shift && e.KeyCode == Keys.A)
        {
            // Ctrl+A selects every element; the last one in the list becomes the primary.
            SetSelection(_doc.Elements);
            e.Handled = true;
            return;
        }
        if (_doc == null || _selected == null) return;
        // Each arrow press nudges by 0.25 mm, or 1 mm with Shift.
        double step = e.Shift ? 1.0 : 0.25;
        double dx = 0, dy = 0;
        switch (e.KeyCode)
        {
            case Keys.Left: dx = -step; break;
            case Keys.Right: dx = step; break;
            case Keys.Up: dy = -step; break;
            case Keys.Down: dy = step; break;
            case Keys.Delete:
                DeleteSelected();
                e.Handled = true;
                return;
            default:
                return;
        }
        foreach (var el in Selection)
        {
            el.X = Math.Round(el.X + dx, 3);
            el.Y = Math.Round(el.Y + dy, 3);
        }
        e.Handled = true;
        Invalidate();
        Edited?.Invoke(true);
    }

    // --- Inline text editing ---------------------------------------------------
    // Text is edited AS the label (no overlay separate from the design): the committed text is
    // rendered normally by LabelRenderer, and we draw the caret / selection ourselves from
    // the same layout as the renderer (LabelRenderer.BuildCaretMap). Click to place the caret, drag /
    // shift-click to select, type; Enter commits and Esc cancels.
    private (double Y, double Height) _txtStartBox;
    private TextElement? _txt; private string? _txtStart; private int _caret, _anchor; private bool _caretOn, _selDrag;
    private readonly System.Windows.Forms.Timer _blink;
    private string? _mapKey; private TextCaretMap? _mapCache;
    private int SelMin => Math.Min(_caret, _anchor);
    private int SelMax => Math.Max(_caret, _anchor);
    private bool HasSel => _caret != _anchor;

    private void RestartBlink()
    {
        _caretOn = true;
        _blink.Stop();
        _blink.Start();
        Invalidate();
    }

    /// <summary>Wrap/caret metrics of the CURRENT text — the renderer's exact map, cached and
    /// rebuilt only when its inputs (text, font, rect, zoom) change.</summary>
    private TextCaretMap MapFor(out System.Drawing.Drawing2D.Matrix matrix, out Rectangle content)
    {
        // Both zoom and dots per millimetre feed into k, so a change to either invalidates the
        // cached map.
        var t = _txt!; double dpm = _protocol.DotsPerMm; float k = (float)(_zoom / dpm);
        matrix = LabelRenderer.ElementMatrix(t, dpm, out content);
        // The cache key holds every input that affects wrapping, so any change rebuilds the map.
        string key = (t.Text ?? "") + "|" + content.Width + "|" + content.Height + "|" + t.FontName + "|" + t.FontSizePt + "|" + t.Bold + "|"
            + t.Italic + "|" + t.HAlign + "|" + t.VAlign + "|" + dpm + "|" + k;
        if (_mapCache == null || key != _mapKey) { _mapCache = LabelRenderer.BuildCaretMap(t, content, dpm, k); _mapKey = key; }
        return _mapCache;
    }

    /// <summary>Map a screen point into the element's un-rotated local coords and hit-test it.</summary>
    private bool TextPoint(Point p, out int index, out bool inside)
    {
        index = 0; inside = false; if (_txt == null) return false;
        double dpm = _protocol.DotsPerMm; float k = (float)(_zoom / dpm);
        var map = MapFor(out var m, out var content); using (m) {
            if (!m.IsInvertible) return false; // degenerate (zero-size) element
            m.Invert();
            // Converts screen pixels to label dots. The inverse element matrix then undoes
            // rotation and offset.
            var pts = new[] { new PointF((p.X - _origin.X) / k, (p.Y - _origin.Y) / k) };
            m.TransformPoints(pts);
            var c = RectangleF.Inflate(content, 4f, 4f); // small slack so clicks at the very edge still land
            inside = c.Contains(pts[0]);
            index = Math.Clamp(map.IndexAt(pts[0]), 0, (_txt.Text ?? "").Length);
        }
        return true;
    }

    private void DrawTextCaret(Graphics g, double dpm, float k)
    {
        var gs = g.Save();
        try
        {
            // The caret and selection are drawn through the same element matrix as the text, so
            // they follow its rotation.
            var map = MapFor(out var m, out _); using (m) g.MultiplyTransform(m);
            using (var hi = new SolidBrush(Color.FromArgb(110, 0, 120, 215)))
                foreach (var r in map.SelectionRects(_anchor, _caret)) g.FillRectangle(hi, r);
            if (_caretOn)
            {
                var c = map.CaretPoint(_caret); float w = Math.Max(1f, 1.5f / k);
                using (var cb = new SolidBrush(_txt!.Invert ? Color.White : Color.Black))
                    g.FillRectangle(cb, c.X - w / 2, c.Y, w, map.LineHeight);
            }
        }
        catch { } finally { g.Restore(gs); }
    }

    private void ReplaceSelection(string insert)
    {
        var t = _txt!; string s = t.Text ?? ""; int a = SelMin, b = SelMax;
        // SelMin and SelMax come from MoveCaret, which clamps to the text length, so Substring
        // stays within range.
        t.Text = s.Substring(0, a) + insert + s.Substring(b);
        _caret = _anchor = a + insert.Length;
        GrowToFit(t);          // grow the element so the typed text still fits
        RestartBlink(); Edited?.Invoke(false);
    }

    /// <summary>Grow a freshly-selected text element to fit its text, measuring it as
    /// if it were the element being edited.</summary>
    private void GrowOnSelect(TextElement te)
    {
        var keep = _txt;           // grow against the element being selected, not a stale _txt
        // MapFor reads _txt, so it is pointed at te for the measurement and then restored.
        _txt = te; try { GrowToFit(te); } finally { _txt = keep; }
    }

    private void GrowToFit(TextElement t)
    {
        // Fixed font size only. Rotated text is skipped because its height would not match its
        // line height.
        if (t.FontSizePt <= 0 || t.Orientation % 180 != 0) return;
        try
        {
            double dpm = _protocol.DotsPerMm;
            var map = MapFor(out var m, out _); m.Dispose();
            // Lines times line height in dots, divided by dots per millimetre, gives the height
            // needed in mm.
            double needMm = Math.Round(map.LineCount * map.LineHeight / dpm, 2);
            double delta = needMm - t.Height;
            if (delta <= 0.01) return;
            t.Height = Math.Round(needMm, 3);
            // Top-aligned text grows downward, bottom-aligned grows upward, and centred text grows
            // half each way.
            t.Y = Math.Round(t.Y - delta * (t.VAlign == VAlign.Top ? 0 : t.VAlign == VAlign.Bottom ? 1 : 0.5), 3);
        }
        catch { } // metrics mid-mutation must never break editing
    }

    private void MoveCaret(int to, bool extend)
    {
        _caret = Math.Clamp(to, 0, (_txt!.Text ?? "").Length);
        if (!extend) _anchor = _caret;
        RestartBlink();
    }

    private bool HandleEditKey(Keys keyData)
    {
        var t = _txt!; string s = t.Text ?? "";
        var key = keyData & Keys.KeyCode; bool shift = (keyData & Keys.Shift) != 0;
        bool ctrl = (keyData & Keys.Control) != 0; bool alt = (keyData & Keys.Alt) != 0;
        // AltGr arrives as Ctrl+Alt. Returning false lets it reach WM_CHAR, so typed symbols still
        // arrive through OnKeyPress.
        if (ctrl && alt) return false;
        switch (key)
        {
            case Keys.Escape: EndEdit(commit: false); return true;
            case Keys.Enter:
                // Ctrl+Enter inserts a line break; a plain Enter commits.
                if (ctrl) ReplaceSelection("\n"); else EndEdit(commit: true); return true;
            case Keys.Tab: return true; // swallow Tab
            case Keys.Left: if (!shift && HasSel) MoveCaret(SelMin, false); else MoveCaret(_caret - 1, shift); return true;
            case Keys.Right: if (!shift && HasSel) MoveCaret(SelMax, false); else MoveCaret(_caret + 1, shift); return true;
            case Keys.Up: case Keys.Down:
            { // move to the same x on the previous/next wrapped line
                var map = MapFor(out var vm, out _); vm.Dispose();
                var p = map.CaretPoint(_caret); int line = map.LineOf(_caret) + (key == Keys.Up ? -1 : 1);
                if (line < 0) MoveCaret(0, shift); else if (line >= map.LineCount) MoveCaret(s.Length, shift);
                else MoveCaret(map.IndexAt(new PointF(p.X, p.Y + (key == Keys.Up ? -1 : 1) * map.LineHeight + map.LineHeight / 2)), shift);
                return true;
            }
            case Keys.Home: case Keys.End:
            { // Ctrl+Home/End jump to the text's ends; otherwise the wrapped line's ends
                var map = MapFor(out var vm, out _); vm.Dispose();
                int to = ctrl ? (key == Keys.Home ? 0 : s.Length) : (key == Keys.Home ? map.LineStart(_caret) : map.LineEnd(_caret));
                MoveCaret(to, shift); return true;
            }
            // With no selection, a one-character selection is made first, so Backspace and Delete
            // share ReplaceSelection.
            case Keys.Back: if (!HasSel && _caret > 0) { _anchor = _caret - 1; } if (HasSel) ReplaceSelection(""); return true;
            case Keys.Delete: if (!HasSel && _caret < s.Length) { _anchor = _caret + 1; } if (HasSel) ReplaceSelection(""); return true;
            default:
                if (ctrl && !alt)
                {
                    switch (key)
                    {
                        case Keys.A: _anchor = 0; MoveCaret(s.Length, true); break;
                        case Keys.C: case Keys.X:
                            // Clipboard access can fail while another process holds the clipboard;
                            // the failure is ignored.
                            if (HasSel) { try { Clipboard.SetText(s.Substring(SelMin, SelMax - SelMin).Replace("\n", "\r\n")); } catch { } if (key == Keys.X) ReplaceSelection(""); }
                            break;
                        case Keys.V:
                            try { if (Clipboard.ContainsText()) ReplaceSelection(Clipboard.GetText().Replace("\r\n", "\n").Replace("\r", "\n")); } catch { }
                            break;
                    }
                    // All other Ctrl shortcuts are swallowed so they do not act on the design
                    // while text is being edited.
                    return true;
                }
                return false;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While editing text, editing keys go to the caret editor first.
        if (_txt != null && HandleEditKey(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Control characters are skipped here because Enter, Tab and Back are handled in
        // HandleEditKey.
        if (_txt != null && !char.IsControl(e.KeyChar)) { ReplaceSelection(e.KeyChar.ToString()); e.Handled = true; }
    }

    /// <summary>
    /// Only the caret editor ends here. The overlay editor handles its own LostFocus.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); EndTextEdit(commit: true); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _blink.Dispose();
        base.Dispose(disposing);
    }

    public void DeleteSelected()
    {
        if (_doc == null || _selected == null) return;
        foreach (var el in Selection) _doc.Elements.Remove(el);
        // Fields are set directly rather than through Selected, because the deleted elements must
        // not go through commit or GrowOnSelect.
        _selected = null; _extra.Clear(); Invalidate();
        SelectionChanged?.Invoke();
        Edited?.Invoke(true);
    }
}
