namespace RollSmith;

/// <summary>Panel around the right tab area whose border flashes, to show where a tab opened.</summary>
internal sealed class FlashFrame : Panel
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    private DateTime _until;
    private bool _on;

    public FlashFrame()
    {
        // The children fill the client area; the padding keeps a strip free for the border.
        Padding = new Padding(3);
        DoubleBuffered = true;
        ResizeRedraw = true;
        _timer.Tick += (_, _) =>
        {
            _on = !_on && DateTime.UtcNow < _until;
            if (DateTime.UtcNow >= _until) _timer.Stop();
            Invalidate();
        };
    }

    /// <summary>Blinks the border for about <paramref name="seconds"/>.</summary>
    public void Flash(double seconds)
    {
        _until = DateTime.UtcNow.AddSeconds(seconds);
        _on = true;
        _timer.Start();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_on) return;
        int w = Math.Max(1, Padding.Left);
        using var pen = new Pen(SystemColors.Highlight, w);
        e.Graphics.DrawRectangle(pen, w / 2f, w / 2f, ClientSize.Width - w, ClientSize.Height - w);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Battery symbol with up to four bars; nothing is drawn while the level is unknown.</summary>
internal sealed class BatteryIcon : Control
{
    private int _level = -1;

    public BatteryIcon()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override Size DefaultSize => new(26, 14);

    /// <summary>-1 = unknown (not drawn), 0..4 = that many bars.</summary>
    public int Level
    {
        get => _level;
        set
        {
            value = Math.Clamp(value, -1, 4);
            if (value == _level) return;
            _level = value;
            Visible = value >= 0;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_level < 0) return;
        int h = ClientSize.Height - 1, nib = Math.Max(2, ClientSize.Width / 10);
        var body = new Rectangle(0, 0, ClientSize.Width - nib - 1, h);
        using var pen = new Pen(ForeColor);
        using var fill = new SolidBrush(_level <= 1 ? Color.OrangeRed : ForeColor);
        using var nibBrush = new SolidBrush(ForeColor);
        e.Graphics.DrawRectangle(pen, body);
        e.Graphics.FillRectangle(nibBrush, body.Right + 1, h / 3, nib, h - 2 * (h / 3) + 1);
        // Four equal slots inside the outline, 2 px apart.
        const int gap = 2;
        float slot = (body.Width - gap) / 4f;
        for (int i = 0; i < _level; i++)
            e.Graphics.FillRectangle(fill, body.X + gap + i * slot, body.Y + gap, slot - gap, body.Height - 2 * gap + 1);
    }
}

/// <summary>
/// Mono's NumericUpDown leaves a typed number unread (until Enter) once an earlier one was taken;
/// Windows takes the shown text whenever the value is read.
/// </summary>
internal static class NumberBox
{
    /// <summary>The number the box shows, committed as its value.</summary>
    public static decimal ShownValue(this NumericUpDown n)
    {
        if (decimal.TryParse(n.Text, out var v)) n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        return n.Value;
    }
}

/// <summary>Thin gauge of the labels left on the roll.</summary>
internal sealed class LabelBar : Control
{
    private double? _fraction;

    public LabelBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw, true);
    }

    protected override Size DefaultSize => new(100, 6);

    /// <summary>Remaining / total in 0..1; null draws an empty track.</summary>
    public void SetFraction(double? fraction)
    {
        _fraction = fraction is { } f ? Math.Clamp(f, 0, 1) : null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var track = new SolidBrush(Color.FromArgb(224, 224, 224)))
            e.Graphics.FillRectangle(track, ClientRectangle);
        if (_fraction is not { } f) return;
        // Orange warns that the roll is nearly used up.
        using var bar = new SolidBrush(f < 0.1 ? Color.DarkOrange : Color.FromArgb(0, 120, 215));
        e.Graphics.FillRectangle(bar, 0, 0, (float)(ClientSize.Width * f), ClientSize.Height);
    }
}

/// <summary>
/// Roll name or note in the printer tab: one line, shortened with an ellipsis, plus a "more" link
/// only when the text had to be cut.
/// </summary>
internal sealed class RollTextCell : Control
{
    private readonly Label _text = new() { AutoSize = false, AutoEllipsis = false, UseMnemonic = false };
    private readonly LinkLabel _more = new() { AutoSize = true, Visible = false, Margin = Padding.Empty };
    private string _full = "";

    /// <summary>Raised by the "more" link.</summary>
    public event Action? MoreClicked;

    public RollTextCell()
    {
        AutoSize = true;
        Margin = new Padding(0, 2, 0, 2);
        _more.LinkClicked += (_, _) => MoreClicked?.Invoke();
        Controls.Add(_text);
        Controls.Add(_more);
        _text.Text = "-";
    }

    /// <summary>Null or blank shows "-".</summary>
    public void SetText(string? text, string moreText)
    {
        _full = text?.Trim() ?? "";
        _more.Text = moreText;
        PerformLayout();
        Parent?.PerformLayout();
    }

    private string FirstLine => _full.Replace("\r", "").Split('\n')[0];
    private bool MultiLine => _full.Contains('\n');
    private int TextWidth(string s) =>
        TextRenderer.MeasureText(s, Font, new Size(int.MaxValue, 0), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;

    public override Size GetPreferredSize(Size proposedSize)
    {
        int w = TextWidth(_full.Length == 0 ? "-" : FirstLine) + (MultiLine ? _more.PreferredWidth + 6 : 0);
        // MaximumSize caps the width; the text is then shortened in OnLayout.
        if (MaximumSize.Width > 0) w = Math.Min(w, MaximumSize.Width);
        return new Size(w, Math.Max(Font.Height, _more.PreferredHeight));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int avail = ClientSize.Width, h = ClientSize.Height;
        if (_full.Length == 0)
        {
            _text.Text = "-";
            _more.Visible = false;
            _text.SetBounds(0, 0, avail, h);
            return;
        }
        string shown = TextFit.Ellipsize(FirstLine, Font, avail, out bool cut);
        bool fits = !cut && !MultiLine;
        _more.Visible = !fits;
        int linkW = fits ? 0 : _more.PreferredWidth + 6;
        // With the link beside it, the text has less room and is shortened again.
        _text.Text = fits ? shown : TextFit.Ellipsize(FirstLine, Font, Math.Max(10, avail - linkW), out _);
        // The link follows the shortened text rather than the far edge.
        int textW = Math.Min(TextWidth(_text.Text), Math.Max(0, avail - linkW));
        _text.SetBounds(0, 0, textW, h);
        _more.Location = new Point(textW + 6, 0);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Parent?.PerformLayout();
    }
}

/// <summary>The OK / Cancel row that every dialog ends with.</summary>
internal static class DialogButtons
{
    /// <summary>
    /// A right-aligned row docked at the bottom. Without <paramref name="onOk"/> the OK button
    /// simply closes with DialogResult.OK; with it, the handler decides.
    /// </summary>
    public static FlowLayoutPanel Row(Form form, Action? onOk, bool cancel, string okKey = "dlg.ok")
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(6),
        };
        var ok = new Button { Text = Loc.T(okKey), AutoSize = true, MinimumSize = new Size(80, 0) };
        ok.Click += (_, _) =>
        {
            if (onOk != null) onOk();
            else form.DialogResult = DialogResult.OK;
        };
        row.Controls.Add(ok);
        form.AcceptButton = ok;
        if (cancel)
        {
            var c = new Button { Text = Loc.T("dlg.cancel"), AutoSize = true, MinimumSize = new Size(80, 0), DialogResult = DialogResult.Cancel };
            row.Controls.Add(c);
            form.CancelButton = c;
        }
        return row;
    }

    /// <summary>Common settings of a fixed dialog window.</summary>
    public static void Setup(Form form, string title)
    {
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.AutoScaleMode = AutoScaleMode.Font;
    }
}
