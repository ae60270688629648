using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix.Encoder;
using ZXing.QrCode.Internal;

namespace RollSmith;

// Outcome of LabelRenderer: the 1-bit print bitmap, its packed rows, render
// warnings, and hard errors (e.g. missing font glyph) that block printing.
public sealed class RenderedLabel : IDisposable
{
    /// <summary>
    /// Dispose releases only this bitmap; Rows stays usable afterwards.
    /// </summary>
    public required Bitmap Sent { get; init; }
    public required byte[][] Rows { get; init; }
    public required int WidthPx { get; init; }
    public string? Warning { get; init; }
    /// <summary>
    /// A non-empty list blocks printing, while Warning alone does not.
    /// </summary>
    public required List<string> Errors { get; init; }
    public void Dispose() => Sent.Dispose();
}

// Printer layout for a label: canvas size, rotation, whether the cross axis
// is the height, the roll's printable rect, the crop, and an optional warning.
internal sealed record LabelLayout(int W, int H, int Rot, bool CrossIsHeight,
                                   Rectangle Printable, int Crop, string? Warning);

// The one renderer: the canvas, the preview and printing all draw the design through it, so
// what the editor shows is what prints. Everything is drawn in printer dots.
internal static class LabelRenderer
{
    /// <summary>The D110's head: 96 dots, 12 mm across the roll.</summary>
    private const double HeadMm = 12;
    /// <summary>Rows and width go to the printer as 16-bit numbers; no roll comes near this.</summary>
    private const int MaxDots = 10000;
    private static readonly System.Text.RegularExpressions.Regex Token = new(@"\{\w+\}");

    /// <summary>On only while the canvas paints: marks elements that have no ink.</summary>
    public static bool EditorMode { get; set; }

    /// <summary>The text being edited inline: drawn raw, so the caret matches its characters.</summary>
    public static TextElement? RawTextElement { get; set; }

    private static int Dots(double mm, double dpm) => (int)Math.Round(mm * dpm);

    private static Rectangle Box(LabelElement e, double dpm) =>
        new(Dots(e.X, dpm), Dots(e.Y, dpm), Dots(e.Width, dpm), Dots(e.Height, dpm));

    public static LabelLayout Layout(LabelDocument doc, ProtocolSettings protocol)
    {
        double dpm = protocol.DotsPerMm;
        int w = Dots(doc.WidthMm, dpm), h = Dots(doc.HeightMm, dpm);
        if (!(dpm > 0) || w < 1 || h < 1 || w > MaxDots || h > MaxDots)
            throw new InvalidOperationException(Loc.T("render.badSize", doc.WidthMm, doc.HeightMm));
        // The roll's height side runs across the head, so a landscape design is turned a quarter.
        int rot = ((doc.Orientation == LabelOrientation.Landscape ? 90 : 0) + (doc.UpsideDown ? 180 : 0)
                   + (int)doc.PrintRotation * 90) % 360;
        bool crossIsHeight = rot % 180 == 90;
        // A design wider than the head prints its middle band; the rest is cut on both sides.
        int cross = crossIsHeight ? h : w, band = Math.Min(cross, Dots(HeadMm, dpm)), crop = (cross - band) / 2;
        var printable = crossIsHeight ? new Rectangle(0, crop, w, band) : new Rectangle(crop, 0, band, h);
        bool cut = doc.Elements.Any(e => !printable.Contains(Box(e, dpm)));
        return new LabelLayout(w, h, rot, crossIsHeight, printable, crop, cut ? Loc.T("render.cutOff") : null);
    }

    /// <summary>
    /// Element space to label dots: the box's centre, its rotation and mirroring. content is
    /// the unturned box in element space, its top-left at 0, 0.
    /// </summary>
    public static Matrix ElementMatrix(LabelElement el, double dotsPerMm, out Rectangle content)
    {
        var box = Box(el, dotsPerMm);
        bool quarter = el.Orientation % 180 == 90;
        content = new Rectangle(0, 0, quarter ? box.Height : box.Width, quarter ? box.Width : box.Height);
        var m = new Matrix();
        m.Translate(box.X + box.Width / 2f, box.Y + box.Height / 2f);
        m.Rotate(el.Orientation);
        m.Scale(el.FlipH ? -1 : 1, el.FlipV ? -1 : 1);
        m.Translate(-content.Width / 2f, -content.Height / 2f);
        return m;
    }

    public static void DrawElements(Graphics g, LabelDocument doc, double dotsPerMm, List<string> errors, Dictionary<string, Bitmap>? imageCache)
    {
        var outer = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        try
        {
            foreach (var el in doc.Elements)
            {
                var state = g.Save();
                try
                {
                    using (var m = ElementMatrix(el, dotsPerMm, out var c))
                    {
                        g.MultiplyTransform(m);
                        bool ink = el switch
                        {
                            TextElement t => DrawText(g, t, c, dotsPerMm, errors),
                            BarcodeElement b => DrawBarcode(g, b, c, errors),
                            ImageElement i => DrawImage(g, i, c, doc.Threshold, errors, imageCache),
                            ShapeElement s => DrawShape(g, s, c, dotsPerMm),
                            _ => false,
                        };
                        // Otherwise an empty text or a failed code would be invisible to click on.
                        if (!ink && EditorMode)
                            using (var pen = new Pen(Color.Silver, 1) { DashStyle = DashStyle.Dash })
                                g.DrawRectangle(pen, c.X, c.Y, Math.Max(0, c.Width - 1), Math.Max(0, c.Height - 1));
                    }
                }
                catch (Exception ex) { AddError(errors, Loc.T(el.KindKey) + ": " + ex.Message); }
                finally { g.Restore(state); }
            }
        }
        finally { g.Restore(outer); }
    }

    private static void AddError(List<string>? errors, string e)
    {
        if (errors != null && !errors.Contains(e)) errors.Add(e);
    }

    /// <summary>Variables expanded; a {token} left over is an error, as it would print literally.</summary>
    private static string Expand(string s, List<string> errors)
    {
        var x = TextVars.Apply(s);
        foreach (System.Text.RegularExpressions.Match m in Token.Matches(x)) AddError(errors, Loc.T("render.unknownVar", m.Value));
        return x;
    }

    /// <summary>The font of a text as drawn: its fixed size, else the size that fits the box.</summary>
    private static Font TextFont(TextElement t, string s, Rectangle c, double dpm)
    {
        var style = (t.Bold ? FontStyle.Bold : FontStyle.Regular) | (t.Italic ? FontStyle.Italic : FontStyle.Regular);
        Font Make(float px)
        {
            try { return AppFonts.Create(t.FontName, Math.Max(1f, px), style, GraphicsUnit.Pixel); }
            catch (ArgumentException) { return new Font(FontFamily.GenericSansSerif, Math.Max(1f, px), style, GraphicsUnit.Pixel); }
        }
        // Points to mm to dots: 10 pt at 8 dots/mm is 28.2 dots.
        return t.FontSizePt > 0 ? Make((float)(t.FontSizePt * 25.4 / 72 * dpm)) : TextLayout.Fit(s, Make, c.Width, c.Height);
    }

    private static bool DrawText(Graphics g, TextElement t, Rectangle c, double dpm, List<string> errors)
    {
        var expanded = Expand(t.Text, errors);
        var s = ReferenceEquals(t, RawTextElement) ? t.Text : expanded;
        using var font = TextFont(t, s, c, dpm);
        var lines = TextLayout.Layout(s, font, c.Width, c.Height, t.HAlign, t.VAlign, t.FontSizePt > 0, out _);
        if (t.Invert) g.FillRectangle(Brushes.Black, c);
        foreach (var l in lines) TextLayout.DrawLine(g, s, l, font, t.Invert ? Brushes.White : Brushes.Black);
        return t.Invert || s.Any(ch => !char.IsWhiteSpace(ch));
    }

    /// <summary>
    /// The caret map of a text, made by the layout that draws it. The layout is in dots at every
    /// zoom, so the screen scale k changes nothing in it.
    /// </summary>
    public static TextCaretMap BuildCaretMap(TextElement t, Rectangle content, double dotsPerMm, float k)
    {
        using var font = TextFont(t, t.Text, content, dotsPerMm);
        var lines = TextLayout.Layout(t.Text, font, content.Width, content.Height, t.HAlign, t.VAlign, t.FontSizePt > 0, out var lh);
        return new TextCaretMap(lines, lh);
    }

    /// <summary>The symbol without quiet zone, one matrix cell per module; null with the reason when it can't be encoded.</summary>
    private static BitMatrix? Encode(BarcodeKind kind, string content, QrLevel level, out string error)
    {
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 };
        if (kind == BarcodeKind.QrCode)
        {
            hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
            hints[EncodeHintType.ERROR_CORRECTION] = level switch
            {
                QrLevel.L => ErrorCorrectionLevel.L, QrLevel.Q => ErrorCorrectionLevel.Q,
                QrLevel.H => ErrorCorrectionLevel.H, _ => ErrorCorrectionLevel.M,
            };
        }
        if (kind == BarcodeKind.DataMatrix) hints[EncodeHintType.DATA_MATRIX_SHAPE] = SymbolShapeHint.FORCE_SQUARE;
        var format = kind switch
        {
            BarcodeKind.QrCode => BarcodeFormat.QR_CODE, BarcodeKind.DataMatrix => BarcodeFormat.DATA_MATRIX,
            BarcodeKind.Code128 => BarcodeFormat.CODE_128, BarcodeKind.Code39 => BarcodeFormat.CODE_39,
            BarcodeKind.Ean13 => BarcodeFormat.EAN_13, BarcodeKind.Ean8 => BarcodeFormat.EAN_8,
            _ => BarcodeFormat.UPC_A,
        };
        error = "";
        try { return new MultiFormatWriter().encode(content, format, 0, 0, hints); }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    /// <summary>Modules across the code; 0 when the content can't be encoded as this kind.</summary>
    public static int ModuleCount(BarcodeKind kind, string content, QrLevel level) => Encode(kind, content, level, out _)?.Width ?? 0;

    public static string SampleFor(BarcodeKind kind) => kind switch
    {
        BarcodeKind.Ean13 => "590123412345",
        BarcodeKind.Ean8 => "9638507",
        BarcodeKind.UpcA => "03600029145",
        BarcodeKind.Code39 => "ROLLSMITH",
        _ => "RollSmith",
    };

    private static bool DrawBarcode(Graphics g, BarcodeElement b, Rectangle c, List<string> errors)
    {
        var m = Encode(b.Kind, Expand(b.Content, errors), b.QrLevel, out var error);
        if (m == null) { AddError(errors, Loc.T("kind.barcode") + ": " + error); return false; }
        bool square = b.Kind is BarcodeKind.QrCode or BarcodeKind.DataMatrix;
        // Whole dots per module where the box allows, so every bar prints the same width.
        float unit = (square ? Math.Min(c.Width, c.Height) : c.Width) / (float)m.Width;
        if (unit >= 1) unit = (float)Math.Floor(unit);
        float mh = square ? unit : c.Height;
        float x0 = (float)Math.Floor((c.Width - unit * m.Width) / 2), y0 = square ? (float)Math.Floor((c.Height - unit * m.Height) / 2) : 0;
        g.SmoothingMode = SmoothingMode.None;
        for (int y = 0; y < (square ? m.Height : 1); y++)
            for (int x = 0; x < m.Width; x++)
            {
                if (!m[x, y]) continue;
                int run = x;
                while (run < m.Width && m[run, y]) run++;
                g.FillRectangle(Brushes.Black, x0 + x * unit, y0 + y * mh, (run - x) * unit, mh);
                x = run;
            }
        return true;
    }

    private static Bitmap Decode(string base64)
    {
        using var ms = new MemoryStream(Convert.FromBase64String(base64));
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }

    private static bool DrawImage(Graphics g, ImageElement im, Rectangle c, int threshold, List<string> errors, Dictionary<string, Bitmap>? cache)
    {
        if (im.ImageData.Length == 0 || c.Width < 1 || c.Height < 1) return false;
        Bitmap? src = null;
        try
        {
            if (cache == null || !cache.TryGetValue(im.ImageData, out src))
            {
                src = Decode(im.ImageData);
                if (cache != null) cache[im.ImageData] = src;
            }
        }
        catch (Exception) { AddError(errors, Loc.T("render.badImage")); return false; }
        try
        {
            using var bw = BlackWhite(src, c.Width, c.Height, im.ImageMode, threshold);
            // One image pixel per dot, unsmoothed, so the canvas shows the dots that print.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(bw, c);
        }
        finally { if (cache == null) src.Dispose(); }
        return true;
    }

    /// <summary>
    /// The picture stretched to w x h dots over white, then black or transparent per dot: by the
    /// threshold, Floyd-Steinberg dithering, or Atkinson dithering (crisper: it passes on only
    /// three quarters of the error).
    /// </summary>
    private static Bitmap BlackWhite(Bitmap src, int w, int h, ImageMode mode, int threshold)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(src, new Rectangle(0, 0, w, h));
        }
        var px = Pixels(bmp);
        var lum = px.Select(Luma).Select(v => (float)v).ToArray();
        (int dx, int dy, float f)[] spread = mode switch
        {
            ImageMode.Dither => new[] { (1, 0, 7 / 16f), (-1, 1, 3 / 16f), (0, 1, 5 / 16f), (1, 1, 1 / 16f) },
            ImageMode.DitherCrisp => new[] { (1, 0, 1 / 8f), (2, 0, 1 / 8f), (-1, 1, 1 / 8f), (0, 1, 1 / 8f), (1, 1, 1 / 8f), (0, 2, 1 / 8f) },
            _ => Array.Empty<(int, int, float)>(),
        };
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                bool black = lum[i] < threshold;
                float err = lum[i] - (black ? 0 : 255);
                foreach (var (dx, dy, f) in spread)
                    if (x + dx >= 0 && x + dx < w && y + dy < h) lum[i + dy * w + dx] += err * f;
                px[i] = black ? unchecked((int)0xFF000000) : 0x00FFFFFF;
            }
        SetPixels(bmp, px);
        return bmp;
    }

    private static bool DrawShape(Graphics g, ShapeElement s, Rectangle c, double dpm)
    {
        // One fixed stroke of half a millimetre.
        float pw = Math.Max(1, (float)Math.Round(0.5 * dpm));
        switch (s.Kind)
        {
            case ShapeKind.Line:
                g.FillRectangle(Brushes.Black, 0, (float)Math.Round((c.Height - pw) / 2), c.Width, pw);
                break;
            case ShapeKind.Rectangle:
                // Four bands inside the box, so the outline never grows past it.
                float bx = Math.Min(pw, c.Width / 2f), by = Math.Min(pw, c.Height / 2f);
                g.FillRectangle(Brushes.Black, 0, 0, c.Width, by);
                g.FillRectangle(Brushes.Black, 0, c.Height - by, c.Width, by);
                g.FillRectangle(Brushes.Black, 0, 0, bx, c.Height);
                g.FillRectangle(Brushes.Black, c.Width - bx, 0, bx, c.Height);
                break;
            default:
                using (var pen = new Pen(Color.Black, pw))
                    g.DrawEllipse(pen, pw / 2, pw / 2, Math.Max(0, c.Width - pw), Math.Max(0, c.Height - pw));
                break;
        }
        return c.Width > 0 && c.Height > 0;
    }

    private static int[] Pixels(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new int[bmp.Width * bmp.Height];
        // Row by row: a stride may be padded.
        for (int y = 0; y < bmp.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * bmp.Width, bmp.Width);
        bmp.UnlockBits(data);
        return px;
    }

    private static void SetPixels(Bitmap bmp, int[] px)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < bmp.Height; y++) Marshal.Copy(px, y * bmp.Width, data.Scan0 + y * data.Stride, bmp.Width);
        bmp.UnlockBits(data);
    }

    /// <summary>Brightness 0-255 of an ARGB pixel, as seen over white.</summary>
    private static int Luma(int argb)
    {
        int a = (argb >> 24) & 255, r = (argb >> 16) & 255, gr = (argb >> 8) & 255, b = argb & 255;
        int l = (r * 299 + gr * 587 + b * 114) / 1000;
        return (l * a + 255 * (255 - a)) / 255;
    }

    /// <summary>
    /// The print: the design in dots, cut to the head's band, turned for the printer, then made
    /// 1-bit (half grey and darker prints) with its rows packed eight dots to a byte, MSB first.
    /// </summary>
    public static RenderedLabel Render(LabelDocument doc, ProtocolSettings protocol, Dictionary<string, Bitmap>? imageCache)
    {
        var layout = Layout(doc, protocol);
        var errors = new List<string>();
        Bitmap sent;
        using (var full = new Bitmap(layout.W, layout.H, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(full))
            {
                g.Clear(Color.White);
                DrawElements(g, doc, protocol.DotsPerMm, errors, imageCache);
            }
            sent = full.Clone(layout.Printable, PixelFormat.Format32bppArgb);
        }
        sent.RotateFlip(layout.Rot switch
        {
            90 => RotateFlipType.Rotate90FlipNone, 180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone,
        });
        int w = sent.Width, h = sent.Height;
        var px = Pixels(sent);
        var rows = new byte[h][];
        for (int y = 0; y < h; y++)
        {
            rows[y] = new byte[(w + 7) / 8];
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                bool black = Luma(px[i]) < 128;
                if (black) rows[y][x >> 3] |= (byte)(0x80 >> (x & 7));
                px[i] = black ? unchecked((int)0xFF000000) : -1;
            }
        }
        SetPixels(sent, px);
        return new RenderedLabel { Sent = sent, Rows = rows, WidthPx = w, Warning = layout.Warning, Errors = errors };
    }
}
