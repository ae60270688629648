/*
 * Handles the main window's file commands and element editing. Documents are read and written as
 * JSON through OpenPath and SaveTo, which update _docPath, LastTemplate and the recent-files list
 * together. New text, barcode, shape and image elements are centred on the label. Selection
 * commands move, flip, centre, duplicate and restack elements, and most of them end with Commit.
 * The layer panel lists elements in the reverse of document order, and DropLayer reverses its list
 * back before writing. Layer rows draw a thumbnail and a label taken from the element's name or
 * content, an inline box renames them, and a context menu wires these commands to the selection.
 */
using System.Drawing.Drawing2D;

namespace RollSmith;

/// <summary>Main window: menu, canvas, element list, properties grid,
/// status bar.</summary>
internal sealed partial class MainForm : Form
{
    private void OpenDocument()
    {
        // A false answer from ConfirmDiscard cancels before any dialog opens. The title reuses the
        // Open menu text with ampersands and trailing dots removed, so "&Open..." becomes "Open".
        if (!ConfirmDiscard()) return;
        using OpenFileDialog dlg = new()
        {
            Filter = Loc.T("dlg.filter"),
            Title = Loc.T("menu.open").Replace("&", "").TrimEnd('.'),
        };
        // Only an OK result loads anything; OpenPath catches its own read and parse errors.
        if (dlg.ShowDialog(this) == DialogResult.OK) OpenPath(dlg.FileName);
    }

    /// <summary>
    /// Keeps the list most-recent-first with no case-insensitive duplicates, so reopening a file
    /// moves it to the top instead of listing it twice. Null or empty paths are ignored, and
    /// settings are not saved here.
    /// </summary>
    private void AddRecent(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // The stored list may be null, so it is created on first use.
        _s.RecentFiles ??= [];
        _s.RecentFiles.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        _s.RecentFiles.Insert(0, path);
        // Everything past index MaxRecent - 1 is cut, so the oldest entries are the ones dropped.
        if (_s.RecentFiles.Count > MaxRecent)
            _s.RecentFiles.RemoveRange(MaxRecent, _s.RecentFiles.Count - MaxRecent);
    }

    /// <summary>Rebuilds the File > Recent submenu from settings.</summary>
    private void BuildRecentMenu()
    {
        // Cleared on every rebuild so entries do not pile up.
        _miRecent.DropDownItems.Clear();
        // Copies the stored list capped at MaxRecent and treats a null list as empty.
        List<string> items = [.. (_s.RecentFiles ?? []).Take(MaxRecent)];
        if (items.Count == 0)
        {
            _miRecent.DropDownItems.Add(new ToolStripMenuItem(Loc.T("menu.recentNone")) { Enabled = false });
            return;
        }

        for (int i = 0; i < items.Count; i++)
        {
            string path = items[i];
            // Ampersands are doubled so a name like "A&B.rslbl" shows literally instead of turning
            // B into an access key.
            string name = Path.GetFileName(path).Replace("&", "&&");

            // The tenth entry shows 0, matching the keyboard row. Only the
            // first nine get an access key.
            ToolStripMenuItem item = new($"{(i + 1) % 10}  {name}");
            item.ToolTipText = path;
            if (i < 9) item.Text = $"&{(i + 1) % 10}  {name}";
            // Each iteration has its own path local, so every item's click opens its own file.
            item.Click += (_, _) => OpenRecent(path);
            _miRecent.DropDownItems.Add(item);
        }

        _miRecent.DropDownItems.Add(new ToolStripSeparator());
        var clear = new ToolStripMenuItem(Loc.T("menu.recentClear"));
        // Empties the stored list and saves settings at once.
        clear.Click += (_, _) => { _s.RecentFiles?.Clear(); _s.Save(); };
        _miRecent.DropDownItems.Add(clear);
    }

    private void OpenRecent(string path)
    {
        // A missing file is reported, and every case-insensitive match is removed from the list
        // and saved. The current document is left alone and the user is not asked to discard it.
        if (!File.Exists(path))
        {
            MessageBox.Show(this, Loc.T("msg.recentMissing", path), "RollSmith",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _s.RecentFiles!.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            _s.Save();
            return;
        }
        // Discard is only confirmed once the file is known to exist.
        if (!ConfirmDiscard()) return;
        OpenPath(path);
    }

    private void OpenPath(string path)
    {
        try
        {
            // Parsing comes first, so if the read or FromJson throws, the current document,
            // LastTemplate and the recent list stay as they were.
            LabelDocument doc = LabelDocument.FromJson(File.ReadAllText(path));
            SetDocument(doc, path);
            _s.LastTemplate = path;
            AddRecent(path);
            SetStatus(Loc.T("status.opened", Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            DebugLog.Error("TEMPLATE", ex);
            MessageBox.Show(this, Loc.T("msg.openFailed", ex.Message), "RollSmith",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Writes in place when the document already has a path, otherwise prompts as Save As. Returns
    /// true only when the file was written, so false means cancelled or failed.
    /// </summary>
    private bool Save()
    {
        if (!string.IsNullOrEmpty(_docPath)) return SaveTo(_docPath);
        return SaveAs();
    }

    private bool SaveAs()
    {
        using SaveFileDialog dlg = new()
        {
            Filter = Loc.T("dlg.filter"),
            DefaultExt = "rslbl",
            AddExtension = true,
            FileName = DocName(),
        };
        // Because of the short-circuit, a cancelled dialog returns false without writing.
        return dlg.ShowDialog(this) == DialogResult.OK && SaveTo(dlg.FileName);
    }

    private bool SaveTo(string path)
    {
        try
        {
            _contentTimer.Stop();
            Commit();
            File.WriteAllText(path, _doc.ToJson(true));
            // The path, recent list, clean flag and title change only after WriteAllText succeeds,
            // so a failed write leaves _dirty and _docPath untouched.
            _docPath = path;
            _s.LastTemplate = path;
            AddRecent(path);
            _dirty = false;
            UpdateTitle();
            SetStatus(Loc.T("status.saved", Path.GetFileName(path)));
            return true;
        }
        catch (Exception ex)
        {
            DebugLog.Error("TEMPLATE", ex);
            MessageBox.Show(this, Loc.T("msg.saveFailed", ex.Message), "RollSmith",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Centres the element, appends it, makes it the selection, commits, and gives the canvas
    /// focus. Callers only need to set size and content.
    /// </summary>
    private void AddElement(LabelElement el)
    {
        // Center of the label, snapped to a quarter millimetre.
        el.X = Math.Round((_doc.WidthMm - el.Width) / 2 * 4) / 4;
        // Example: label height 25.3 and element height 10 give (25.3 - 10) / 2 = 7.65, times 4 is
        // 30.6, rounded to 31, divided by 4 is 7.75. The result is negative when the element is
        // larger than the label.
        el.Y = Math.Round((_doc.HeightMm - el.Height) / 2 * 4) / 4;
        // Appending puts the element at the end of Elements, which ReorderSelected treats as the
        // front.
        _doc.Elements.Add(el);
        _canvas.Selected = el;
        _canvas.Invalidate();
        Commit();
        _canvas.Focus();
    }

    /// <summary>
    /// Sized at 80% of the label's width and 40% of its height, with floors of 3 and 2 for tiny
    /// labels. A 50 × 25 label gives 40 × 10.
    /// </summary>
    private void AddText() => AddElement(new TextElement
    {
        Text = Loc.T("default.text"),
        Width = Math.Max(3, _doc.WidthMm * 0.8),
        Height = Math.Max(2, _doc.HeightMm * 0.4),
    });

    /// <summary>
    /// A square of 80% of the shorter label side, at least 4. A 50 × 25 label gives 20 × 20.
    /// </summary>
    private void AddBarcode() => AddElement(new BarcodeElement
    {
        Width = Math.Max(4, Math.Min(_doc.WidthMm, _doc.HeightMm) * 0.8),
        Height = Math.Max(4, Math.Min(_doc.WidthMm, _doc.HeightMm) * 0.8),
        Content = "RollSmith",
    });

    /// <summary>
    /// An ellipse starts as a circle of 70% of the shorter side, rounded to 2 decimals, so a 50 ×
    /// 25 label gives 17.5. A line is 80% of the width and 1 high. Any other kind is 80% × 60%.
    /// </summary>
    private void AddShape(ShapeKind kind)
    {
        if (kind == ShapeKind.Ellipse)
        {
            double d = Math.Round(Math.Max(3, Math.Min(_doc.WidthMm, _doc.HeightMm) * 0.7), 2);
            AddElement(new ShapeElement { Kind = kind, Width = d, Height = d });
            return;
        }
        AddElement(kind == ShapeKind.Line
            ? new ShapeElement { Kind = kind, Width = Math.Max(3, _doc.WidthMm * 0.8), Height = 1 }
            : new ShapeElement { Kind = kind, Width = Math.Max(3, _doc.WidthMm * 0.8), Height = Math.Max(2, _doc.HeightMm * 0.6) });
    }

    private void AddImage()
    {
        string? path = AskImagePath();
        // A cancelled file dialog adds nothing.
        if (path == null) return;
        try
        {
            (string data, double aspect) = EncodeImage(path);
            /* Initial size keeps the image aspect ratio, fit to the label. */
            double w = Math.Max(3, _doc.WidthMm * 0.6);
            double h = w / aspect;
            double maxH = Math.Max(3, _doc.HeightMm * 0.8);
            // Example on a 50 × 25 label: w = 30 and maxH = 20. Aspect 2 gives h = 15, which fits.
            // Aspect 0.5 gives h = 60, so h becomes 20 and w becomes 10.
            if (h > maxH) { h = maxH; w = h * aspect; }
            AddElement(new ImageElement
            {
                ImageData = data,
                Width = Math.Round(w, 2),
                Height = Math.Round(h, 2),
            });
        }
        catch (Exception ex)
        {
            DebugLog.Error("IMAGE", ex);
            MessageBox.Show(this, Loc.T("msg.imageFailed", ex.Message), "RollSmith",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Replaces the selected image element's picture.</summary>
    private void PickImageForSelected()
    {
        // Acts only when the single Selected element is an image.
        if (_canvas.Selected is not ImageElement img) return;
        string? path = AskImagePath();
        if (path == null) return;
        try
        {
            // The element keeps its current width and height; the new aspect ratio is discarded,
            // so a differently shaped picture is stretched to the old box.
            img.ImageData = EncodeImage(path).data;
            _canvas.Invalidate();
            Commit();
        }
        catch (Exception ex)
        {
            DebugLog.Error("IMAGE", ex);
            MessageBox.Show(this, Loc.T("msg.imageFailed", ex.Message), "RollSmith",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string? AskImagePath()
    {
        using OpenFileDialog dlg = new() { Filter = Loc.T("dlg.imageFilter") };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>Loads an image, bounds it, and embeds it as a base64 PNG.
    /// Aspect ratio is preserved. Returns (base64 data, width / height).</summary>
    private static (string data, double aspect) EncodeImage(string path)
    {
        using Image src = Image.FromFile(path);
        // The longest side is capped at 1024 pixels and the image is never enlarged. A 4000 × 3000
        // source gives scale 0.256 and a 1024 × 768 result. The Max(1, …) floors stop an extreme
        // aspect ratio from producing a zero-sized bitmap.
        double scale = Math.Min(1d, 1024d / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)Math.Round(src.Width * scale));
        int h = Math.Max(1, (int)Math.Round(src.Height * scale));
        using Bitmap bmp = new(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Redrawing into a new 32-bit ARGB bitmap keeps transparency and makes the PNG
            // independent of the source format.
            g.DrawImage(src, 0, 0, w, h);
        }
        using MemoryStream ms = new();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // The aspect ratio comes from the rounded pixel sizes, not the source, so it can differ
        // slightly from the original.
        return (Convert.ToBase64String(ms.ToArray()), (double)w / h);
    }

    private void DuplicateSelected()
    {
        // Sorting by document index appends the copies in the same stacking order as their
        // sources.
        List<LabelElement> sel = [.. _canvas.Selection.OrderBy(e => _doc.Elements.IndexOf(e))];
        if (sel.Count == 0) return;
        List<LabelElement> copies = [];
        foreach (LabelElement src in sel)
        {
            LabelElement copy = src.CloneElement();
            // Each copy is offset by 1 in both directions so it does not sit exactly over its
            // source.
            copy.X += 1;
            copy.Y += 1;
            _doc.Elements.Add(copy);
            copies.Add(copy);
        }
        // A single copy goes through Selected and several through SetSelection; the copies replace
        // the old selection.
        if (copies.Count == 1) _canvas.Selected = copies[0]; else _canvas.SetSelection(copies);
        _canvas.Invalidate();
        Commit();
    }

    private void ReorderSelected(bool toFront)
    {
        List<LabelElement> sel = [.. _canvas.Selection.OrderBy(e => _doc.Elements.IndexOf(e))];
        if (sel.Count == 0) return;
        // Removes the whole selection, then appends it (front) or inserts it at index 0 (back),
        // keeping the relative order from the sort.
        foreach (LabelElement el in sel) _doc.Elements.Remove(el);
        if (toFront) _doc.Elements.AddRange(sel);
        else _doc.Elements.InsertRange(0, sel);
        _canvas.Invalidate();
        Commit();
    }

    /// <summary>
    /// Applies the change to every selected element, then repaints the canvas, refreshes the
    /// property grid so it shows the new values, commits, and refocuses the canvas. An empty
    /// selection changes nothing and skips the commit.
    /// </summary>
    private void ModifySelected(Action<LabelElement> change)
    {
        var sel = _canvas.Selection;
        if (sel.Count == 0) return;
        foreach (LabelElement el in sel) change(el);
        _canvas.Invalidate();
        _grid.Refresh();
        Commit();
        _canvas.Focus();
    }

    private void CenterH()
    {
        var sel = _canvas.Selection;
        if (sel.Count == 0) return;
        double left = sel.Min(e => e.X), right = sel.Max(e => e.X + e.Width);
        // Centres the selection's bounding box as a group, keeping the offsets between elements.
        // Example: on a label 50 wide, a selection spanning 5 to 25 gives shift = (50 - 20) / 2 -
        // 5 = 10, so the group ends up at 15 to 35.
        double shift = (_doc.WidthMm - (right - left)) / 2 - left;
        ModifySelected(e => e.X = Math.Round(e.X + shift, 3));
    }

    private void CenterV()
    {
        var sel = _canvas.Selection;
        if (sel.Count == 0) return;
        double top = sel.Min(e => e.Y), bottom = sel.Max(e => e.Y + e.Height);
        // Same as CenterH on the vertical axis, using Y and Height.
        double shift = (_doc.HeightMm - (bottom - top)) / 2 - top;
        ModifySelected(e => e.Y = Math.Round(e.Y + shift, 3));
    }

    /// <summary>
    /// Each element rotates on its own through RotateBy; no positions are rearranged here.
    /// </summary>
    private void RotateSelected(int degrees) => ModifySelected(e => e.RotateBy(degrees));

    private void FlipSelected(bool horizontal)
    {
        /* With several selected, flip their arrangement too: mirror each
           element's position within the group's bounding box. */
        var sel = _canvas.Selection;
        // The group bounds are computed once, before any element moves, so every mirrored position
        // uses the original box.
        double groupMin = 0, groupMax = 0;
        if (sel.Count > 1)
        {
            groupMin = horizontal ? sel.Min(e => e.X) : sel.Min(e => e.Y);
            groupMax = horizontal ? sel.Max(e => e.X + e.Width) : sel.Max(e => e.Y + e.Height);
        }
        bool multi = sel.Count > 1;
        ModifySelected(e =>
        {
            if (horizontal)
            {
                e.FlipH = !e.FlipH;
                // Example: group from 10 to 40 and an element at X 12 with width 5 give 10 + 40 -
                // 12 - 5 = 33. Its right edge, 38, ends up 2 from the group's right, as its left
                // edge was 2 from the group's left. A single element only toggles its flag.
                if (multi) e.X = Math.Round(groupMin + groupMax - e.X - e.Width, 3);
            }
            else
            {
                e.FlipV = !e.FlipV;
                if (multi) e.Y = Math.Round(groupMin + groupMax - e.Y - e.Height, 3);
            }
        });
    }

    /// <summary>Reorders the selection one step in the element list -
    /// forward = toward the front, i.e. up the layer panel.</summary>
    private void ReorderStep(int delta)
    {
        var sel = _canvas.Selection;
        if (sel.Count == 0) return;
        var set = new HashSet<LabelElement>(sel);
        var els = _doc.Elements;
        bool moved = false;
        if (delta > 0)
        {
            // Only the sign of delta matters. Scanning from the end swaps each selected element
            // with an unselected successor, so [A, B*, C*, D] becomes [A, D, B*, C*] and an
            // adjacent block moves together. A selected element already at the end, or behind
            // others at the end, stays put.
            for (int i = els.Count - 2; i >= 0; i--)
                if (set.Contains(els[i]) && !set.Contains(els[i + 1]))
                {
                    (els[i], els[i + 1]) = (els[i + 1], els[i]);
                    moved = true;
                }
        }
        else
        {
            // The mirror of the forward scan: selected elements swap with an unselected
            // predecessor while scanning from the start.
            for (int i = 1; i < els.Count; i++)
                if (set.Contains(els[i]) && !set.Contains(els[i - 1]))
                {
                    (els[i], els[i - 1]) = (els[i - 1], els[i]);
                    moved = true;
                }
        }
        // Nothing moved, so the canvas is not repainted and nothing is committed.
        if (!moved) return;
        _canvas.Invalidate();
        Commit();
    }

    private static string FirstLine(string text)
    {
        // A null text counts as empty, CR characters are dropped, and only the first line is kept.
        // "Hello\r\nWorld" gives "Hello", and anything longer than 28 characters is cut to 28 plus
        // "...".
        string flat = (text ?? "").Replace("\r", "").Split('\n')[0];
        return flat.Length <= 28 ? flat : flat[..28] + "...";
    }

    /// <summary>A row label: the element's name, else a guess from its
    /// content, else just its kind ("Text: Hello", "Box").</summary>
    private static string LayerText(LabelElement el)
    {
        // A name made only of whitespace counts as unset.
        if (!string.IsNullOrWhiteSpace(el.Name)) return el.Name;
        string kind = Loc.T(el.KindKey);
        // Only text and barcode elements contribute content; every other kind shows its kind name
        // alone.
        string content = el is TextElement t ? FirstLine(t.Text)
            : el is BarcodeElement b ? FirstLine(b.Content)
            : "";
        return content.Length == 0 ? kind : kind + ": " + content;
    }

    private void DrawLayerRow(Graphics g, Rectangle r, LabelElement el, bool sel)
    {
        // A selected row gets a light blue fill and a 3-pixel accent bar on its left edge.
        using (SolidBrush bg = new(sel ? Color.FromArgb(204, 228, 247) : _layers.BackColor))
            g.FillRectangle(bg, r);
        if (sel)
            using (SolidBrush bar = new(Color.FromArgb(0, 120, 215)))
                g.FillRectangle(bar, r.X, r.Y, 3, r.Height);

        /* Thumbnail: the element rendered. */
        int th = Math.Max(12, r.Height - 10);
        // The thumbnail square is the row height minus 10, at least 12, placed 10 pixels in and
        // vertically centred. When ForElement returns null the text keeps the same position.
        Bitmap? icon = Icons.ForElement(el, th);
        if (icon != null)
            g.DrawImage(icon, r.X + 10, r.Y + (r.Height - th) / 2, th, th);

        Rectangle textRect = new(r.X + th + 20, r.Y, Math.Max(10, r.Width - th - 24), r.Height);
        // NoPrefix makes an ampersand in a name show literally.
        TextRenderer.DrawText(g, LayerText(el), _layers.Font, textRect,
            SystemColors.ControlText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>Reorders by drag-drop.</summary>
    private void DropLayer(int from, int drop)
    {
        int n = _layers.Items.Count;
        // Indices refer to the layer list. drop may equal n, which means after the last row.
        if (from < 0 || from >= n || drop < 0 || drop > n) return;
        List<LabelElement> list = [.. _layers.Items];

        /* Several rows selected: carry them (in their relative order) to the
           drop spot; dragging a row that is not selected moves it alone. */
        List<LabelElement> moving = [.. _layers.Selection];
        if (moving.Count == 0 || !moving.Contains(list[from])) moving = [list[from]];

        List<LabelElement> rest = [.. list.Where(x => !moving.Contains(x))];
        // idx counts the non-moving rows above the drop point. Example: list [A, B, C, D], moving
        // [B] and drop 3 give rest [A, C, D] and idx 2, so the result is [A, C, B, D].
        int idx = list.Take(drop).Count(x => !moving.Contains(x));
        rest.InsertRange(idx, moving);
        // A drop that leaves the order unchanged returns without committing.
        if (rest.SequenceEqual(list)) return;

        // The layer list runs opposite to Elements, so it is reversed before being written back.
        rest.Reverse();
        _doc.Elements.Clear();
        _doc.Elements.AddRange(rest);
        if (moving.Count == 1) _canvas.Selected = moving[0];
        else _canvas.SetSelection(moving);
        _canvas.Invalidate();
        Commit();
    }

    /// <summary>Starts an inline text box over the clicked row to name
    /// the element.</summary>
    private void BeginRename(int index)
    {
        LabelElement? el = _layers.ItemAt(index);
        if (el == null) return;
        // Any rename already open is committed first, so there is only ever one box.
        EndRename(true);
        Rectangle row = _layers.GetItemRectangle(index);
        int th = Math.Max(12, row.Height - 10);
        // The offset places the box over the row's text, past the thumbnail drawn by DrawLayerRow.
        int left = row.X + th + 16;
        _lyRename = new TextBox
        {
            Text = LayerText(el),
            Bounds = new Rectangle(left, row.Y + 1, Math.Max(40, row.Width - left - 4), row.Height - 2),
            BorderStyle = BorderStyle.FixedSingle,
        };
        _lyRenaming = el;
        _lyRename.KeyDown += (_, e) =>
        {
            // Enter commits and Escape cancels. Both suppress the key and return focus to the
            // list.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; EndRename(true); _layers.Focus(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndRename(false); _layers.Focus(); }
        };
        // Clicking away also commits.
        _lyRename.LostFocus += (_, _) => EndRename(true);
        _layers.Controls.Add(_lyRename);
        _lyRename.Focus();
        _lyRename.SelectAll();
    }

    /// <summary>Saves or drops an active rename box; a typed name is stored
    /// on the element, an empty one clears it back to the automatic label.</summary>
    private void EndRename(bool commit)
    {
        TextBox? box = _lyRename;
        LabelElement? el = _lyRenaming;
        if (box == null) return;
        // The fields are cleared before anything else, so the LostFocus raised when focus moves
        // back to the list finds no box and returns at once.
        _lyRename = null;
        _lyRenaming = null;
        string typed = box.Text.Trim();
        _layers.Controls.Remove(box);
        box.Dispose();
        if (!commit || el == null) return;

        // The automatic label is worked out by clearing Name for a moment. Typing text equal to
        // that label stores no name, so a row that still shows "Text: Hello" stays automatic and
        // follows later content changes.
        string prev = el.Name;
        el.Name = "";
        string auto = LayerText(el);
        el.Name = prev;
        string value = typed == auto ? "" : typed; /* unchanged → no override */
        // If nothing changed, there is no commit and no repaint.
        if (value == el.Name) return;
        el.Name = value;
        Commit();
        _layers.Invalidate();
    }

    // ---------------------------------------------------- context menu

    /* Right-click menu for the current selection. */
    private void BuildContextMenu()
    {
        // The edit item is also kept in _ctxEdit so it can be reached from elsewhere.
        ToolStripMenuItem edit = _ctxEdit = new ToolStripMenuItem();
        Bind(edit, "ctx.edit");
        SetIcon(edit, G("\uE70F"), 16); /* pencil */
        edit.Click += (_, _) => EditFromMenu();

        /* Layers submenu: move the selection to the top or bottom, or one
           step at a time. */
        ToolStripMenuItem layers = new();
        Bind(layers, "ctx.layers");
        SetIcon(layers, G("\uE81E"), 16);

        _ctxTop = new ToolStripMenuItem(); Bind(_ctxTop, "layer.top");
        _ctxUp = new ToolStripMenuItem(); Bind(_ctxUp, "layer.up");
        _ctxDown = new ToolStripMenuItem(); Bind(_ctxDown, "layer.down");
        _ctxBottom = new ToolStripMenuItem(); Bind(_ctxBottom, "layer.bottom");
        SetIcon(_ctxTop, px => Icons.Order(px, true), 16);
        SetIcon(_ctxUp, G("\uE70E"), 16);
        SetIcon(_ctxDown, G("\uE70D"), 16);
        SetIcon(_ctxBottom, px => Icons.Order(px, false), 16);

        // Top and Bottom move the whole selection to an end of the list; Up and Down move it one
        // step.
        _ctxTop.Click += (_, _) => ReorderSelected(true);
        _ctxUp.Click += (_, _) => ReorderStep(+1);
        _ctxDown.Click += (_, _) => ReorderStep(-1);
        _ctxBottom.Click += (_, _) => ReorderSelected(false);

        layers.DropDownItems.AddRange([_ctxTop, _ctxUp, _ctxDown, _ctxBottom]);

        ToolStripMenuItem duplicate = Cmd("menu.duplicate", DuplicateSelected, G("\uE8C8"));
        // Deletion is left to the canvas.
        ToolStripMenuItem delete = Cmd("menu.delete", () => _canvas.DeleteSelected(), G("\uE74D"));

        ToolStripMenuItem position = Submenu("ctx.position", null,
            Cmd("menu.centerH", CenterH, px => Icons.Center(px, true)),
            Cmd("menu.centerV", CenterV, px => Icons.Center(px, false)));

        ToolStripMenuItem rotate = Submenu("ctx.rotate", G("\uE7AD"),
            Cmd("menu.rotateCcw", () => RotateSelected(-90), G("\uE7AD", mirror: true)),
            Cmd("menu.rotateCw", () => RotateSelected(90), G("\uE7AD")),
            Cmd("menu.rotate180", () => RotateSelected(180), G("\uE7AD", overlay: "180")));

        ToolStripMenuItem flip = Submenu("ctx.flip", G("\uE8AB"),
            Cmd("menu.flipH", () => FlipSelected(true), G("\uE8AB")),
            Cmd("menu.flipV", () => FlipSelected(false), G("\uE8AB", 90)));

        // Items are grouped as edit actions, then geometry, then stacking, with separators between
        // the groups.
        _ctx.Items.AddRange([
            edit, duplicate, delete,
            new ToolStripSeparator(),
            position, rotate, flip,
            new ToolStripSeparator(),
            layers,
        ]);
    }
}
