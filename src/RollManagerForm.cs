/*
 * Lists every roll in RollCatalog with its key, size, name and one-line note, and lets the user
 * change or delete the selected roll. RollManagerForm shows the list alone in a sizable window
 * with only a Close button. Each edit is written to the catalogue at once, then the list is
 * rebuilt from RollCatalog.All. Besides the selection, the only state the list keeps is the key of
 * the roll in the printer.
 */
namespace RollSmith;

/// <summary>The roll catalogue in a window of its own.</summary>
internal sealed class RollManagerForm : Form
{
    /// <param name="currentRollKey">The roll in the printer, marked in the list; null when none.</param>
    public RollManagerForm(string? currentRollKey)
    {
        DialogButtons.Setup(this, Loc.T("rolls.title"));
        FormBorderStyle = FormBorderStyle.Sizable;
        ClientSize = new Size(620, 380);
        Controls.Add(new RollList(currentRollKey) { Dock = DockStyle.Fill });
        Controls.Add(DialogButtons.Row(this, null, cancel: false, okKey: "dlg.close"));
    }
}

/// <summary>
/// The roll catalogue as a list (key, size, name, note) with change and delete; shared by
/// <see cref="RollManagerForm"/> and the rolls tab of <see cref="SettingsForm"/>. Every change goes
/// straight to <see cref="RollCatalog"/>.
/// </summary>
internal sealed class RollList : UserControl
{
    /// <summary>
    /// Key of the roll in the printer. Its row is bold, shows the rolls.current text, and is
    /// selected when no other key is asked for.
    /// </summary>
    private readonly string? _current;
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
    };
    private readonly Button _change = new() { AutoSize = true, Enabled = false };
    private readonly Button _delete = new() { AutoSize = true, Enabled = false };

    public RollList(string? currentRollKey)
    {
        _current = currentRollKey;
        Padding = new Padding(8);
        foreach (var (key, width) in new[] { ("rolls.col.key", 170), ("rolls.col.size", 100), ("rolls.col.name", 150), ("rolls.col.note", 170) })
            _list.Columns.Add(Loc.T(key), width);
        _change.Text = Loc.T("rolls.change");
        _delete.Text = Loc.T("rolls.delete");
        _change.Click += (_, _) => ChangeSelected();
        _delete.Click += (_, _) => DeleteSelected();
        _list.DoubleClick += (_, _) => ChangeSelected();
        _list.SelectedIndexChanged += (_, _) => _change.Enabled = _delete.Enabled = _list.SelectedItems.Count > 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        buttons.Controls.Add(_change);
        buttons.Controls.Add(_delete);
        Controls.Add(_list);
        Controls.Add(buttons);
        Fill();
    }

    /// <summary>
    /// Tag holds the plain catalogue key, because the shown text of the current roll is decorated
    /// and cannot serve as a key.
    /// </summary>
    private string? SelectedKey => _list.SelectedItems.Count > 0 ? (string)_list.SelectedItems[0].Tag : null;

    /// <summary>
    /// Rebuilds every row and selects the one for select, or for the current roll when select is
    /// null. DeleteSelected calls this without a key, so the selection falls back to the current
    /// roll. If the current roll itself was deleted, no row is selected.
    /// </summary>
    private void Fill(string? select = null)
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var kv in RollCatalog.All())
        {
            bool current = kv.Key == _current;
            var item = new ListViewItem(current ? Loc.T("rolls.current", kv.Key) : kv.Key) { Tag = kv.Key };
            item.SubItems.Add(Mm(kv.Value.WidthMm) + " x " + Mm(kv.Value.HeightMm) + " mm");
            item.SubItems.Add(kv.Value.Name ?? "");
            // The list shows one line; the full note is in the change dialog.
            item.SubItems.Add((kv.Value.Note ?? "").Replace("\r", "").Replace('\n', ' '));
            if (current) item.Font = new Font(_list.Font, FontStyle.Bold);
            _list.Items.Add(item);
            if (kv.Key == (select ?? _current)) { item.Selected = true; item.EnsureVisible(); }
        }
        _list.EndUpdate();
        _change.Enabled = _delete.Enabled = _list.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Shows at most one decimal, in the user's culture: 62.0 shows as 62 and 12.34 as 12.3.
    /// </summary>
    private static string Mm(double v) => v.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

    private void ChangeSelected()
    {
        // Does nothing when no row is selected or the key is no longer in the catalogue.
        if (SelectedKey is not { } key || !RollCatalog.TryGet(key, out var size)) return;
        using var dlg = new RollSizeForm(Loc.T("roll.change", key), size, allowCancel: true);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Set replaces the entry under the same key. Fill(key) then reselects that row.
        RollCatalog.Set(key, dlg.Result);
        Fill(key);
    }

    private void DeleteSelected()
    {
        if (SelectedKey is not { } key) return;
        if (MessageBox.Show(FindForm(), Loc.T("rolls.deleteAsk", key), "RollSmith",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        RollCatalog.Remove(key);
        Fill();
    }
}
