/*
 * Edits one roll's width, height, name and note. Accept builds a new RollSize in Result and closes
 * with OK, but only once both sizes are above zero. The starting values are first clamped to what
 * the number boxes accept. With allowCancel false, neither a Cancel button nor the close box is
 * offered.
 */
namespace RollSmith;

/// <summary>Asks the size, name and note of a label roll.</summary>
internal sealed class RollSizeForm : Form
{
    private readonly NumericUpDown _width = Number();
    private readonly NumericUpDown _height = Number();
    private readonly TextBox _name = new() { Width = 260 };
    private readonly TextBox _note = new() { Width = 260, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _error = new() { AutoSize = true, ForeColor = Color.Firebrick, Visible = false };

    /// <summary>The entered roll, valid after DialogResult.OK.</summary>
    public RollSize Result { get; private set; } = new();

    /// <param name="allowCancel">Without it the dialog has no Cancel button and no close box.</param>
    public RollSizeForm(string title, RollSize start, bool allowCancel)
    {
        DialogButtons.Setup(this, title);
        ControlBox = allowCancel;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _width.Value = Clamp(start.WidthMm);
        _height.Value = Clamp(start.HeightMm);
        _name.Text = start.Name ?? "";
        _note.Text = start.Note ?? "";
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        void Row(string key, Control c)
        {
            int r = table.RowCount++;
            table.Controls.Add(new Label { Text = Loc.T(key), AutoSize = true, Margin = new Padding(0, 6, 12, 0) }, 0, r);
            table.Controls.Add(c, 1, r);
        }
        Row("rollsize.width", _width);
        Row("rollsize.height", _height);
        Row("rollsize.name", _name);
        Row("rollsize.note", _note);
        // The error label gets its own row under the value column and stays hidden until Accept
        // rejects a size.
        table.Controls.Add(_error, 1, table.RowCount++);
        Controls.Add(table);
        Controls.Add(DialogButtons.Row(this, Accept, allowCancel));
    }

    private static NumericUpDown Number() =>
        new() { DecimalPlaces = 1, Minimum = 0, Maximum = 1000, Increment = 1, Width = 90 };

    /// <summary>
    /// Rounds to the box's single decimal and keeps the value within 0–1000, since setting
    /// NumericUpDown.Value outside that range throws. For example, 1234.56 becomes 1000 and -3
    /// becomes 0.
    /// </summary>
    private static decimal Clamp(double mm) => (decimal)Math.Clamp(Math.Round(mm, 1), 0, 1000);

    private void Accept()
    {
        // A roll without a width or length cannot be laid out or printed.
        if (_width.Value <= 0 || _height.Value <= 0)
        {
            _error.Text = Loc.T("rollsize.invalid");
            _error.Visible = true;
            return;
        }
        // A blank or whitespace-only name or note is stored as null; any other text is trimmed.
        Result = new RollSize
        {
            WidthMm = (double)_width.Value,
            HeightMm = (double)_height.Value,
            Name = string.IsNullOrWhiteSpace(_name.Text) ? null : _name.Text.Trim(),
            Note = string.IsNullOrWhiteSpace(_note.Text) ? null : _note.Text.Trim(),
        };
        DialogResult = DialogResult.OK;
    }
}
