using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace RollSmith;

/// <summary>Menu and toolbar images, drawn at whatever pixel size is asked for.</summary>
internal static class Icons
{
    private static readonly Color Ink = Color.FromArgb(40, 40, 40);
    private static readonly Color Accent = Color.FromArgb(0, 120, 215);

    /// <summary>The icon font, or null when neither Windows icon font is installed.</summary>
    private static readonly FontFamily? IconFamily = Find("Segoe Fluent Icons") ?? Find("Segoe MDL2 Assets");

    private static FontFamily? Find(string name)
    {
        try
        {
            var f = new FontFamily(name);
            // Mono substitutes a default family instead of throwing, so the name tells.
            if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            f.Dispose();
        }
        catch (ArgumentException) { }
        return null;
    }

    /// <summary>
    /// An icon-font glyph, turned by <paramref name="rotate"/> degrees, mirrored, with a small
    /// overlay text at the bottom right; null without the icon font, so the button shows its text.
    /// </summary>
    public static Image? Glyph(string glyph, int px, int rotate = 0, bool mirror = false, string? overlay = null)
    {
        if (IconFamily is null || px <= 0) return null;
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(px / 2f, px / 2f);
        if (rotate != 0) g.RotateTransform(rotate);
        if (mirror) g.ScaleTransform(-1, 1);
        using (var font = new Font(IconFamily, px * 0.85f, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(Ink))
        using (var sf = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(glyph, font, brush, 0, 0, sf);
        g.ResetTransform();
        if (!string.IsNullOrEmpty(overlay))
        {
            // The overlay sits on a white patch so it stays readable over the glyph.
            using var small = new Font(SystemFonts.DefaultFont.FontFamily, Math.Max(5f, px * 0.4f), FontStyle.Bold, GraphicsUnit.Pixel);
            var size = g.MeasureString(overlay, small, PointF.Empty, StringFormat.GenericTypographic);
            var at = new PointF(px - size.Width, px - size.Height);
            g.FillRectangle(Brushes.White, at.X - 1, at.Y, size.Width + 1, size.Height);
            using var brush = new SolidBrush(Accent);
            g.DrawString(overlay, small, brush, at, StringFormat.GenericTypographic);
        }
        return bmp;
    }

    /// <summary>Bars of a 1D barcode.</summary>
    public static Image? Barcode(int px) => Draw(px, (g, s) =>
    {
        using var b = new SolidBrush(Ink);
        // Module widths of a made-up code; the bars span the middle 80 %.
        int[] widths = { 2, 1, 1, 3, 1, 2, 1, 1, 2, 3, 1, 2 };
        float unit = s * 0.8f / widths.Sum(), x = s * 0.1f;
        for (int i = 0; i < widths.Length; i++)
        {
            if (i % 2 == 0) g.FillRectangle(b, x, s * 0.18f, widths[i] * unit, s * 0.64f);
            x += widths[i] * unit;
        }
    });

    /// <summary>An ellipse outline.</summary>
    public static Image? Ellipse(int px) => Draw(px, (g, s) =>
    {
        using var pen = new Pen(Ink, Math.Max(1f, s / 12f));
        g.DrawEllipse(pen, s * 0.08f, s * 0.2f, s * 0.84f, s * 0.6f);
    });

    /// <summary>Two stacked squares; the coloured one is in front (to front) or behind (to back).</summary>
    public static Image? Order(int px, bool toFront) => Draw(px, (g, s) =>
    {
        var back = new RectangleF(s * 0.38f, s * 0.1f, s * 0.52f, s * 0.52f);
        var front = new RectangleF(s * 0.1f, s * 0.38f, s * 0.52f, s * 0.52f);
        using var pen = new Pen(Ink, Math.Max(1f, s / 14f));
        using var accent = new SolidBrush(Accent);
        // The coloured square is the one being moved; it is drawn last when it comes to the front.
        void Square(RectangleF r, bool coloured)
        {
            g.FillRectangle(coloured ? accent : Brushes.White, r);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }
        Square(back, !toFront);
        Square(front, toFront);
    });

    /// <summary>A box centred on a dashed axis: vertical axis for horizontal centring, and vice versa.</summary>
    public static Image? Center(int px, bool horizontal) => Draw(px, (g, s) =>
    {
        using var axis = new Pen(Accent, Math.Max(1f, s / 14f)) { DashStyle = DashStyle.Dash };
        using var pen = new Pen(Ink, Math.Max(1f, s / 14f));
        float m = s / 2f;
        if (horizontal)
        {
            g.DrawLine(axis, m, s * 0.05f, m, s * 0.95f);
            g.DrawRectangle(pen, s * 0.2f, s * 0.3f, s * 0.6f, s * 0.4f);
        }
        else
        {
            g.DrawLine(axis, s * 0.05f, m, s * 0.95f, m);
            g.DrawRectangle(pen, s * 0.3f, s * 0.2f, s * 0.4f, s * 0.6f);
        }
    });

    /// <summary>
    /// Layer-list thumbnail: the element alone, drawn by the label renderer on white and centred
    /// in a px square; null when it cannot be drawn.
    /// </summary>
    public static Bitmap? ForElement(LabelElement el, int px)
    {
        if (px <= 0) return null;
        var copy = el.CloneElement();
        copy.X = 0;
        copy.Y = 0;
        double w = Math.Max(0.1, el.Width), h = Math.Max(0.1, el.Height), dpm = px / Math.Max(w, h);
        var doc = new LabelDocument { WidthMm = w, HeightMm = h, Elements = { copy } };
        int bw = Math.Max(1, (int)Math.Round(w * dpm)), bh = Math.Max(1, (int)Math.Round(h * dpm));
        var bmp = new Bitmap(px, px);
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.TranslateTransform((px - bw) / 2, (px - bh) / 2);
            g.FillRectangle(Brushes.White, 0, 0, bw, bh);
            g.SetClip(new Rectangle(0, 0, bw, bh));
            // Errors (unknown variables, bad codes) belong to the canvas, not to the thumbnail.
            LabelRenderer.DrawElements(g, doc, dpm, new List<string>(), imageCache: null);
            return bmp;
        }
        catch (Exception ex)
        {
            DebugLog.Info("ICONS", "Thumbnail failed: " + ex.Message);
            bmp.Dispose();
            return null;
        }
    }

    private static Bitmap? Draw(int px, Action<Graphics, float> paint)
    {
        if (px <= 0) return null;
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        paint(g, px);
        return bmp;
    }
}
