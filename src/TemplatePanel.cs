/*
 * Sidebar that shows saved templates and built-in library pages as thumbnails in two groups, and
 * passes the chosen document to the host through TemplateChosen. The host supplies its current
 * document through CurrentDocument. Its roll size filters the own templates unless "show all" is
 * checked, and each built-in page is built to match it. Reload rebuilds the whole list on handle
 * creation, language change, checkbox toggle, and after save, rename or delete. Thumbnails are
 * rendered once and cached in the ImageList, keyed by file path and write time, or by built-in id,
 * size and language.
 */
using System.Drawing.Drawing2D;

namespace RollSmith;

/// <summary>
/// De sjablonen-bibliotheek als zijbalk-paneel. Eigen ontwerpen en ingebouwde bibliotheek-pagina's
/// staan in één thumbnail-lijst. Hernoemen = direct in de lijst (F2 / rechts-klik).
/// </summary>
sealed class TemplatePanel : UserControl
{
    /// <summary>
    /// LabelEdit enables in-place renaming with F2, but AfterLabelEdit cancels the control's own
    /// text change and lets the library rename instead.
    /// </summary>
    readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.LargeIcon, MultiSelect = false, LabelEdit = true, HideSelection = false, ShowGroups = true, BorderStyle = BorderStyle.FixedSingle };
    readonly Button _btnSave = new() { Dock = DockStyle.Top, Height = 32 };
    readonly Label _hint = new() { Dock = DockStyle.Top, AutoSize = false, Height = 48, ForeColor = SystemColors.GrayText, Padding = new Padding(2, 4, 2, 0) };
    readonly CheckBox _chkAll = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(2, 2, 2, 2) };
    readonly ContextMenuStrip _menu = new();
    readonly ToolStripMenuItem _miOpen = new(), _miRename = new(), _miDelete = new();
    readonly ImageList _images = new() { ColorDepth = ColorDepth.Depth32Bit };
    /// <summary>
    /// Maps a cache key to the stamp it was rendered for and its ImageList index; a different stamp
    /// means the thumbnail is rendered again.
    /// </summary>
    readonly Dictionary<string, (DateTime Stamp, int Idx)> _thumbs = new();

    /// <summary>
    /// Set by Choose: the built-in id of the last chosen item, or null when an own template was
    /// chosen.
    /// </summary>
    public string? LastBuiltInId { get; private set; }
    /// <summary>
    /// When null, Reload and Choose fall back to the default document and SaveCurrent does nothing.
    /// </summary>
    public Func<LabelDocument>? CurrentDocument { get; set; }
    public event Action<LabelDocument>? TemplateChosen;

    public TemplatePanel()
    {
        Dock = DockStyle.Fill;
        _images.ImageSize = new Size(96, 64);
        _list.LargeImageList = _images;

        // The menu is shown from MouseUp only when the click hits an item, after selecting that
        // item.
        _list.ContextMenuStrip = null; // rechts-klik hieronder zelf behandelen

        _btnSave.Click += (_, _) => SaveCurrent();

        _menu.Items.AddRange(new ToolStripItem[] { _miOpen, _miRename, _miDelete });
        _miOpen.Click += (_, _) => Choose();
        _miRename.Click += (_, _) => _list.SelectedItems.OfType<ListViewItem>().FirstOrDefault()?.BeginEdit();
        _miDelete.Click += (_, _) => DeleteSelected();
        // With nothing selected the menu is cancelled; rename and delete are hidden for built-in
        // pages.
        _menu.Opening += (_, e) =>
        {
            var item = _list.SelectedItems.OfType<ListViewItem>().FirstOrDefault();
            if (item == null) { e.Cancel = true; return; }
            bool own = !((TemplateEntry)item.Tag!).IsBuiltIn;
            _miRename.Visible = own; _miDelete.Visible = own;
        };
        _list.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var item = _list.GetItemAt(e.X, e.Y);
            if (item == null) return;
            item.Selected = true;
            _menu.Show(_list, e.Location);
        };
        _list.ItemActivate += (_, _) => Choose();                                  // dubbel-klik / Enter = openen

        _list.BeforeLabelEdit += (_, e) => { if (((TemplateEntry)_list.Items[e.Item].Tag!).IsBuiltIn) e.CancelEdit = true; };
        _list.AfterLabelEdit += (_, e) =>
        {
            // Cancelling keeps the old label in all cases; an empty or all-whitespace name is
            // simply ignored.
            e.CancelEdit = true;                                                   // wij hernoemen zelf
            var item = _list.Items[e.Item];
            string newName = (e.Label ?? "").Trim();
            if (newName.Length == 0) return;
            var entry = (TemplateEntry)item.Tag!;
            // The library returns the new path. The reload is posted with BeginInvoke so the list
            // is rebuilt only after this label-edit event has finished.
            try { entry.Path = TemplateLibrary.Rename(entry, newName); entry.Name = newName; BeginInvoke(new Action(Reload)); }
            catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };

        _chkAll.CheckedChanged += (_, _) => Reload();

        // Docked controls added last are docked first, so from the top this gives the save button,
        // the checkbox and the hint, with the list filling the rest.
        Controls.Add(_list); Controls.Add(_hint); Controls.Add(_chkAll); Controls.Add(_btnSave);

        ApplyTexts();
        Loc.LanguageChanged += OnLanguageChanged;
    }

    void OnLanguageChanged()
    {
        // Skips the work once the panel is disposed.
        if (IsDisposed) return;
        ApplyTexts();
        Reload();
    }

    void ApplyTexts()
    {
        _btnSave.Text = Loc.T("tpl.saveCurrent");
        _hint.Text = Loc.T("tpl.hint");
        _chkAll.Text = Loc.T("tpl.showAll");
        _miOpen.Text = Loc.T("tpl.open");
        _miRename.Text = Loc.T("tpl.rename");
        _miDelete.Text = Loc.T("tpl.delete");
    }

    /// <summary>
    /// The first Reload waits for the handle because Reload can call BeginInvoke, which needs one.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    { base.OnHandleCreated(e); Reload(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Loc.LanguageChanged -= OnLanguageChanged;
            _images.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// On a cache miss the document delegate is invoked and rendered. A clone goes into the
    /// ImageList because the rendered bitmap is disposed by the using. The new image is appended,
    /// and any older image for the same key stays in the list unused.
    /// </summary>
    int ThumbFor(string key, DateTime stamp, Func<LabelDocument> doc)
    {
        if (_thumbs.TryGetValue(key, out var cached) && cached.Stamp == stamp) return cached.Idx;
        using var bmp = TemplateLibrary.Thumbnail(doc(), _images.ImageSize.Width, _images.ImageSize.Height);
        _images.Images.Add((Image)bmp.Clone());
        int idx = _images.Images.Count - 1;
        _thumbs[key] = (stamp, idx);
        return idx;
    }

    public void Reload()
    {
        // This document supplies the roll size for filtering and the base for the built-in pages.
        var current = CurrentDocument?.Invoke() ?? LabelDocument.CreateDefault();
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            _list.Groups.Clear();
            var groupOwn = new ListViewGroup(Loc.T("tpl.groupOwn"));
            var groupBuiltIn = new ListViewGroup(Loc.T("tpl.groupBuiltIn"));
            _list.Groups.Add(groupOwn);
            _list.Groups.Add(groupBuiltIn);

            foreach (var entry in TemplateLibrary.Own())
            {
                int idx;
                // A template that fails to load or render is logged and left out of the list.
                try
                {
                    var doc = TemplateLibrary.Load(entry);
                    // Own templates are shown only when both roll dimensions are within 0.05 mm of
                    // the current ones, e.g. 62.04 against 62.0 is shown, 62.1 is hidden.
                    if (!_chkAll.Checked &&
                        (Math.Abs(doc.RollWidthMm - current.RollWidthMm) > 0.05 ||
                         Math.Abs(doc.RollHeightMm - current.RollHeightMm) > 0.05))
                        continue;
                    // The file's write time is the stamp, so a saved change to the file renders a
                    // new thumbnail.
                    var stamp = File.GetLastWriteTimeUtc(entry.Path);
                    idx = ThumbFor(entry.Path, stamp, () => doc);
                }
                catch (Exception x) { DebugLog.Error("TEMPLATES", x); continue; }
                _list.Items.Add(new ListViewItem(entry.Name, idx) { Group = groupOwn, Tag = entry });
            }

            foreach (var entry in TemplateLibrary.BuiltIns())
            {
                var doc = TemplateLibrary.BuildBuiltIn(entry.BuiltInId!, current);
                // A built-in page depends on the current size and language, so both are part of
                // the key; with the constant MinValue stamp, the key alone decides whether the
                // cache is reused.
                string key = "b:" + entry.BuiltInId + ":" + doc.WidthMm + "x" + doc.HeightMm + ":" + Loc.CurrentCode;
                int idx = ThumbFor(key, DateTime.MinValue, () => doc);
                _list.Items.Add(new ListViewItem(entry.Name, idx) { Group = groupBuiltIn, Tag = entry });
            }
        }
        finally
        {
            _list.EndUpdate();
        }
        // ImageList entries are only ever appended, so stale thumbnails pile up; past 200 images
        // the cache is dropped and a fresh reload refills it with only the images still in use.
        // Not when all of them are in use: that reload would refill past 200 again, for ever.
        if (_images.Images.Count > Math.Max(200, _list.Items.Count))
        {
            _images.Images.Clear();
            _thumbs.Clear();
            BeginInvoke(new Action(Reload));
        }
    }

    void Choose()
    {
        var item = _list.SelectedItems.OfType<ListViewItem>().FirstOrDefault();
        if (item == null) return;
        var entry = (TemplateEntry)item.Tag!;
        try
        {
            // A built-in page is built again for the current document at the moment it is chosen.
            var doc = entry.IsBuiltIn
                ? TemplateLibrary.BuildBuiltIn(entry.BuiltInId!, CurrentDocument?.Invoke() ?? LabelDocument.CreateDefault())
                : TemplateLibrary.Load(entry);
            LastBuiltInId = entry.IsBuiltIn ? entry.BuiltInId : null;
            TemplateChosen?.Invoke(doc);
        }
        catch (Exception ex) { MessageBox.Show(FindForm(), Loc.T("msg.openFailed", ex.Message), "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    void DeleteSelected()
    {
        var item = _list.SelectedItems.OfType<ListViewItem>().FirstOrDefault();
        if (item == null) return;
        var entry = (TemplateEntry)item.Tag!;
        // Built-in pages are never deleted, even if this is reached without the menu.
        if (entry.IsBuiltIn) return;
        if (MessageBox.Show(FindForm(), Loc.T("tpl.confirmDelete", entry.Name), "RollSmith",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { File.Delete(entry.Path); Reload(); }
        catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    void SaveCurrent()
    {
        if (CurrentDocument == null) return;
        var name = PromptForm.Ask(FindForm(), Loc.T("tpl.saveTitle"), Loc.T("tpl.saveName"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        // Confirmation is asked only when a template with this name already exists.
        if (TemplateLibrary.Exists(name) &&
            MessageBox.Show(FindForm(), Loc.T("tpl.overwrite", name), "RollSmith",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // The current document is fetched again at save time; the list reloads only when saving
        // succeeds.
        try { TemplateLibrary.Save(name, CurrentDocument()); Reload(); }
        catch (Exception ex) { MessageBox.Show(FindForm(), Loc.T("msg.saveFailed", ex.Message), "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
