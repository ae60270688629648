namespace RollSmith;

/// <summary>The bitmap that goes to the printer, enlarged pixel-exact, with its details.</summary>
internal sealed class PreviewForm : Form
{
    /// <param name="image">Owned by the caller, which disposes it after the dialog.</param>
    public PreviewForm(Bitmap image, string info)
    {
        DialogButtons.Setup(this, Loc.T("preview.title"));
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        // A whole-number zoom keeps every printer dot the same size on screen; at most 4x, and
        // small enough to fit in about 900 x 600.
        int scale = Math.Max(1, Math.Min(4, Math.Min(900 / Math.Max(1, image.Width), 600 / Math.Max(1, image.Height))));
        var box = new PixelBox
        {
            Image = image,
            SizeMode = PictureBoxSizeMode.StretchImage,
            Size = new Size(image.Width * scale, image.Height * scale),
            Location = new Point(12, 12),
            BorderStyle = BorderStyle.FixedSingle,
        };
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = SystemColors.ControlDark };
        // The empty margin right and below keeps the border visible when scrolled to the end.
        scroll.Controls.Add(box);
        scroll.Controls.Add(new Label { Location = new Point(box.Right + 12, box.Bottom + 12), Size = new Size(1, 1) });
        var text = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8),
            UseMnemonic = false,
            Text = info + Environment.NewLine + Loc.T("preview.scale", scale),
        };
        Controls.Add(scroll);
        Controls.Add(text);
        Controls.Add(DialogButtons.Row(this, null, cancel: false, okKey: "dlg.close"));
        ClientSize = new Size(Math.Max(360, Math.Min(940, box.Width + 40)), Math.Min(760, box.Height + 150));
    }
}
