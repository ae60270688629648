/*
 * Keeps an ordered list of LabelElement rows and a selection set, lets the host paint each row
 * through DrawRow, and turns mouse and key input into selection changes and reorder requests. A
 * left press records the pressed row and updates the selection. Moving past the system drag
 * threshold starts a drag, which tracks a drop slot and auto-scrolls. On release the list either
 * collapses a multi-selection or raises RowMoved; a right press and release raises RowContextMenu
 * instead. RowMoved leaves _items untouched, because the row order only changes through SetItems.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace RollSmith;

/// <summary>
/// Vertical list of owner-drawn rows (painted through <see cref="DrawRow"/>): click to
/// select, ctrl+click to toggle one item, shift+click to extend a range, drag to
/// reorder; double-click and right-click raise their own events. A vertical
/// scrollbar appears whenever the rows are taller than the control.
/// </summary>
internal sealed class LayerList : Control
{
    /// <summary>
    /// Rows in display order; row n spans y = n * _itemHeight minus the scroll offset.
    /// </summary>
    private readonly List<LabelElement> _items = [];
    private readonly VScrollBar _scroll = new() { Dock = DockStyle.Right, Visible = false };
    /// <summary>
    /// The full selection; _selected is the primary item that shift-ranges and arrow keys start
    /// from.
    /// </summary>
    private readonly HashSet<LabelElement> _sel = [];
    private int _itemHeight = 26;
    private LabelElement? _selected;
    /// <summary>
    /// Row under the left press, or -1 when no drag may start (empty space, ctrl or shift clicks);
    /// _drop is the insertion slot 0..Count during a drag, else -1.
    /// </summary>
    private int _from = -1;
    private int _drop = -1;
    /// <summary>
    /// Element the selection shrinks to if the left button is released without dragging.
    /// </summary>
    private LabelElement? _collapseOnUp;
    /// <summary>
    /// Press point, compared against SystemInformation.DragSize to decide when a drag starts.
    /// </summary>
    private Point _down;
    private bool _dragging;
    /// <summary>
    /// Cursor y clamped to the client area, used to centre the drag ghost.
    /// </summary>
    private int _mouseY;
    // Marks the pending mouse-up as a context-menu request rather than a plain click/drag.
    private bool _ctxPending;

    public event Action<Graphics, Rectangle, LabelElement, bool>? DrawRow;
    public event Action? SelectionChanged;
    /// <summary>
    /// Arguments are the pressed row and the slot counted before the move, e.g. dragging row 0 to
    /// just below row 2 gives (0, 3).
    /// </summary>
    public event Action<int, int>? RowMoved;
    public event Action<int>? RowDoubleClicked;
    public event Action<Point>? RowContextMenu;

    public LayerList()
    {
        // UserPaint with double buffering lets OnPaint draw everything without flicker during drag
        // repaints; Selectable with TabStop lets the control take focus for arrow keys.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable
                 | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
        TabStop = true;
        BackColor = SystemColors.Window;
        // Scrolling only changes Offset, so a repaint is all that is needed.
        _scroll.Scroll += (_, _) => Invalidate();
        Controls.Add(_scroll);
    }

    /// <summary>
    /// Kept at 10 or more so the divisions in IndexFromPoint and OnMouseMove never divide by zero.
    /// </summary>
    public int ItemHeight { get => _itemHeight; set { _itemHeight = Math.Max(10, value); UpdateScroll(); Invalidate(); } }

    public int Count => _items.Count;

    public LabelElement? ItemAt(int index) => index >= 0 && index < _items.Count ? _items[index] : null;

    public IReadOnlyList<LabelElement> Items => _items;

    public LabelElement? Selected
    {
        get => _selected;
        // An element not in the list, or null, clears the selection; SelectionChanged is not
        // raised.
        set { _selected = value != null && _items.Contains(value) ? value : null; _sel.Clear(); if (_selected != null) _sel.Add(_selected); EnsureVisible(); Invalidate(); }
    }

    /// <summary>
    /// Filtered through _items so the result follows row order, not the order items were selected.
    /// </summary>
    public IReadOnlyList<LabelElement> Selection => _items.Where(_sel.Contains).ToList();

    public void SetSelection(IEnumerable<LabelElement> selection)
    {
        _sel.Clear();
        foreach (var el in selection) if (_items.Contains(el)) _sel.Add(el);
        // The last listed element that is in the list becomes primary, e.g. [A, X, B] with X
        // absent selects {A, B} with B primary.
        _selected = selection.LastOrDefault(el => _sel.Contains(el));
        EnsureVisible();
        Invalidate();
    }

    /// <summary>
    /// Replaces rows and selection together; selection entries missing from the new rows are
    /// dropped, and no scrolling to the primary happens.
    /// </summary>
    public void SetItems(IEnumerable<LabelElement> items, IEnumerable<LabelElement> selection)
    {
        _items.Clear();
        _items.AddRange(items);
        _sel.Clear();
        foreach (var el in selection) if (_items.Contains(el)) _sel.Add(el);
        _selected = selection.LastOrDefault(el => _sel.Contains(el));
        UpdateScroll();
        Invalidate();
    }

    private int ViewWidth => ClientSize.Width - (_scroll.Visible ? _scroll.Width : 0);

    private void UpdateScroll()
    {
        var total = _items.Count * _itemHeight;
        var need = total > ClientSize.Height;
        _scroll.Visible = need;
        if (need)
        {
            _scroll.Minimum = 0;
            _scroll.SmallChange = _itemHeight;
            _scroll.LargeChange = Math.Max(1, ClientSize.Height);
            _scroll.Maximum = total - 1;
            if (_scroll.Value > total - ClientSize.Height) _scroll.Value = Math.Max(0, total - ClientSize.Height);
        }
        else _scroll.Value = 0;
    }

    /// <summary>
    /// Ignores a stale Value while the bar is hidden.
    /// </summary>
    private int Offset => _scroll.Visible ? _scroll.Value : 0;

    public Rectangle GetItemRectangle(int index) => new(0, index * _itemHeight - Offset, ViewWidth, _itemHeight);

    /// <summary>Index of the item under a client-space point, or -1.</summary>
    public int IndexFromPoint(Point p)
    {
        if (p.X >= ViewWidth) return -1;
        // With 26 px rows and Offset 40, y = 15 maps to 55 / 26 = row 2.
        var i = (p.Y + Offset) / _itemHeight;
        // Integer division truncates toward zero, so y + Offset of -25..-1 would give row 0; the
        // explicit sign check rejects it.
        return p.Y + Offset < 0 || i < 0 || i >= _items.Count ? -1 : i;
    }

    /// <summary>
    /// Scrolls as little as possible: a row above the top is aligned to the top, a row below the
    /// bottom to the bottom, e.g. row 10 in a 200 px view gives Value 286 - 200 = 86.
    /// </summary>
    private void EnsureVisible()
    {
        var i = _selected is null ? -1 : _items.IndexOf(_selected);
        if (i < 0 || !_scroll.Visible) return;
        var r = GetItemRectangle(i);
        if (r.Top < 0) _scroll.Value = Math.Max(0, i * _itemHeight);
        else if (r.Bottom > ClientSize.Height) _scroll.Value = Math.Clamp(i * _itemHeight + _itemHeight - ClientSize.Height, 0, Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1));
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!_scroll.Visible) return;
        var max = Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1);
        // Each wheel event moves two rows in the direction of Delta's sign, whatever its size.
        _scroll.Value = Math.Clamp(_scroll.Value - Math.Sign(e.Delta) * _itemHeight * 2, 0, max);
        Invalidate();
    }

    /// <summary>The system DPI: Mono's Control has no DeviceDpi.</summary>
    private new int DeviceDpi { get { using var g = CreateGraphics(); return (int)Math.Round(g.DpiX); } }

    // Height of the drop-position bar, scaled with the control's DPI.
    private int BarHeight => Math.Max(5, (int)Math.Round(6 * DeviceDpi / 96f));

    /// <summary>
    /// During a drag, rows at or after the drop slot shift down by BarHeight to open a gap for the
    /// bar. Selected rows are drawn, then veiled with a translucent background scrim. The pressed
    /// row alone is then drawn again as a ghost under the cursor.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var gap = _dragging && _drop >= 0 ? BarHeight : 0;
        for (var n = 0; n < _items.Count; n++)
        {
            var r = GetItemRectangle(n);
            if (gap > 0 && n >= _drop) r.Y += gap;
            // Rows entirely outside the client area are skipped.
            if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;
            // Muted (ghost) only while it IS the active dragged set: a plain
            // click-select must draw undimmed.
            var muted = _dragging && _sel.Contains(_items[n]);
            DrawRow?.Invoke(g, r, _items[n], _sel.Contains(_items[n]));
            if (muted)
            {
                using var scrim = new SolidBrush(Color.FromArgb(150, BackColor));
                g.FillRectangle(scrim, r);
            }
        }
        if (_dragging)
        {
            if (_drop >= 0)
            {
                using var bar = new SolidBrush(Color.FromArgb(0, 120, 215));
                // The bar sits at the unshifted top of slot _drop, exactly where the gap opened.
                g.FillRectangle(bar, new Rectangle(2, _drop * _itemHeight - Offset, Math.Max(1, ViewWidth - 4), gap));
            }
            if (_from >= 0 && _from < _items.Count && ViewWidth > 0)
            {
                var ghostRect = new Rectangle(0, _mouseY - _itemHeight / 2, ViewWidth, _itemHeight);
                using var ghost = new Bitmap(ghostRect.Width, ghostRect.Height);
                using (var sg = Graphics.FromImage(ghost))
                {
                    DrawRow?.Invoke(sg, new Rectangle(0, 0, ghostRect.Width, ghostRect.Height), _items[_from], true);
                    using var border = new Pen(Color.FromArgb(0, 120, 215));
                    sg.DrawRectangle(border, 0, 0, ghostRect.Width - 1, ghostRect.Height - 1);
                }
                // Matrix33 scales alpha, so the ghost is drawn at 55% opacity.
                var dim = new ColorMatrix { Matrix33 = .55f };
                using var attrs = new ImageAttributes();
                attrs.SetColorMatrix(dim);
                g.DrawImage(ghost, ghostRect, 0, 0, ghost.Width, ghost.Height, GraphicsUnit.Pixel, attrs);
            }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();

        // A right press on an unselected row makes it the only selection, while one on a selected
        // row keeps the whole selection for the menu. The menu itself waits for mouse-up.
        if (e.Button == MouseButtons.Right)
        {
            var row = IndexFromPoint(e.Location);
            if (row < 0) return;
            if (!_sel.Contains(_items[row]))
            {
                _sel.Clear();
                _sel.Add(_items[row]);
                _selected = _items[row];
                Invalidate();
                SelectionChanged?.Invoke();
            }
            _ctxPending = true;
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        // _from is set before branching; the ctrl and shift branches reset it so those clicks
        // never start a drag.
        var index = IndexFromPoint(e.Location);
        _from = index;
        _down = e.Location;
        _dragging = false;
        _collapseOnUp = null;
        if (index < 0) return;
        var element = _items[index];
        var ctrl = (ModifierKeys & Keys.Control) != 0;
        var shift = (ModifierKeys & Keys.Shift) != 0;
        if (ctrl)
        {
            // Ctrl toggles the row; removing the primary moves primary to the last remaining
            // selected row in list order, or null.
            if (!_sel.Remove(element)) { _sel.Add(element); _selected = element; }
            else if (ReferenceEquals(_selected, element)) _selected = _items.LastOrDefault(_sel.Contains);
            _from = -1;
        }
        else if (shift && _selected is not null)
        {
            // Shift selects the inclusive range between primary and clicked row without changing
            // primary, e.g. primary 5 and click 2 select rows 2..5.
            var a = _items.IndexOf(_selected);
            var b = index;
            _sel.Clear();
            for (var k = Math.Min(a, b); k <= Math.Max(a, b); k++) _sel.Add(_items[k]);
            _from = -1;
        }
        else if (_sel.Count > 1 && _sel.Contains(element))
        {
            // Plain click inside an existing multi-selection: a drag moves the whole
            // selection, a click without motion collapses it on mouse-up.
            _collapseOnUp = element;
            _selected = element;
        }
        else if (!_sel.Contains(element) || _sel.Count != 1)
        {
            _sel.Clear();
            _sel.Add(element);
            _selected = element;
        }
        else return;
        Invalidate();
        SelectionChanged?.Invoke();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only a left-button move after a draggable press is handled.
        if (_from < 0 || (e.Button & MouseButtons.Left) == 0) return;
        if (!_dragging)
        {
            var size = SystemInformation.DragSize;
            if (Math.Abs(e.X - _down.X) < size.Width && Math.Abs(e.Y - _down.Y) < size.Height) return;
            _dragging = true;
            Cursor = Cursors.SizeAll;
        }
        _mouseY = Math.Clamp(e.Y, 0, ClientSize.Height);
        // Rounds to the nearest row boundary, e.g. y 70 with 26 px rows and no offset gives slot
        // 3.
        _drop = Math.Clamp((int)Math.Round((double)(e.Y + Offset) / _itemHeight), 0, _items.Count);
        if (_scroll.Visible)
        {
            var max = Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1);
            // Within half a row of either edge, each move scrolls half a row that way, clamped to
            // the reachable range.
            if (e.Y < _itemHeight / 2) _scroll.Value = Math.Max(0, _scroll.Value - _itemHeight / 2);
            else if (e.Y > ClientSize.Height - _itemHeight / 2) _scroll.Value = Math.Min(max, _scroll.Value + _itemHeight / 2);
        }
        Invalidate();
        // Paints the invalidated area at once instead of waiting for the next paint message.
        Update();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right && _ctxPending)
        {
            _ctxPending = false;
            RowContextMenu?.Invoke(e.Location);
            return;
        }
        // Copied before the reset below clears them, since RowMoved needs the values.
        var dragging = _dragging;
        var from = _from;
        var drop = _drop;
        if (!dragging && _collapseOnUp is { } collapse && e.Button == MouseButtons.Left)
        {
            _collapseOnUp = null;
            _from = -1;
            _sel.Clear();
            _sel.Add(collapse);
            _selected = collapse;
            Invalidate();
            SelectionChanged?.Invoke();
            return;
        }
        _collapseOnUp = null;
        _dragging = false;
        _from = -1;
        _drop = -1;
        Cursor = Cursors.Default;
        Invalidate();
        // Raised only after drag state is cleared and only for a real left-button drag that
        // reached a slot.
        if (dragging && e.Button == MouseButtons.Left && from >= 0 && drop >= 0) RowMoved?.Invoke(from, drop);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture mid-drag with no button held cancels the drag without raising RowMoved.
        if (_dragging && !Capture && MouseButtons == MouseButtons.None)
        {
            _dragging = false;
            _from = -1;
            _drop = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        var index = IndexFromPoint(e.Location);
        // Reports the row index, or nothing when the point is off any row.
        if (index >= 0) RowDoubleClicked?.Invoke(index);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Delete counts as an input key but falls to the default branch of OnKeyDown, leaving it
        // to KeyDown subscribers.
        return key is Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.Delete || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_items.Count == 0) return;
        // With no primary (-1), Up and Down both land on row 0; e.Handled is set for navigation
        // keys even when the target equals the current row.
        var index = _selected is null ? -1 : _items.IndexOf(_selected);
        var target = index;
        switch (e.KeyCode)
        {
            case Keys.Up: target = Math.Max(0, index - 1); break;
            case Keys.Down: target = Math.Min(_items.Count - 1, index + 1); break;
            case Keys.Home: target = 0; break;
            case Keys.End: target = _items.Count - 1; break;
            default: return;
        }
        e.Handled = true;
        if (target != index && target >= 0)
        {
            _selected = _items[target];
            _sel.Clear();
            _sel.Add(_selected);
            EnsureVisible();
            Invalidate();
            SelectionChanged?.Invoke();
        }
    }
}
