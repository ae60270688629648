using System.Drawing.Text;
using Line = RollSmith.TextCaretMap.Line;

namespace RollSmith;

/// <summary>
/// Text laid out in a box: word-wrapped at spaces, lines broken at "\n", and a line with tabs
/// spread across the box (its parts at the left edge, the right edge and evenly between).
/// The same lines draw the text and make the caret map, so both always agree.
/// </summary>
internal static class TextLayout
{
    /// <summary>No padding and trailing spaces counted, so a prefix's width is where its next character starts.</summary>
    private static readonly StringFormat Format = MakeFormat();

    /// <summary>
    /// Measuring happens on one 1 x 1 bitmap per thread, never on the target, so the screen at
    /// any zoom and the print bitmap get the same layout.
    /// </summary>
    [ThreadStatic] private static Graphics? _measure;

    private static StringFormat MakeFormat()
    {
        var f = (StringFormat)StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        return f;
    }

    private static Graphics Measurer
    {
        get
        {
            if (_measure != null) return _measure;
            _measure = Graphics.FromImage(new Bitmap(1, 1));
            _measure.TextRenderingHint = TextRenderingHint.AntiAlias;
            return _measure;
        }
    }

    private static float Measure(string s, int a, int b, Font font) =>
        b <= a ? 0 : Measurer.MeasureString(s.Substring(a, b - a), font, PointF.Empty, Format).Width;

    /// <summary>Width a line needs: with tabs, its parts with a space between each.</summary>
    private static float Natural(string s, int a, int b, Font font)
    {
        int tabs = 0;
        float w = 0;
        for (int p = a; ; )
        {
            int t = s.IndexOf('\t', p, b - p);
            int end = t < 0 ? b : t;
            w += Measure(s, p, end, font);
            if (t < 0) break;
            tabs++;
            p = t + 1;
        }
        return w + tabs * Measure(" ", 0, 1, font);
    }

    private static int TrimEnd(string s, int a, int b)
    {
        while (b > a && s[b - 1] == ' ') b--;
        return b;
    }

    public static float LineHeight(Font font) => font.GetHeight(Measurer);

    /// <summary>
    /// The lines of s in a w x h box, in the box's coordinates. Without wrap only "\n" breaks a
    /// line. The last line of each paragraph is hard; a soft line keeps the spaces it broke at.
    /// </summary>
    public static List<Line> Layout(string s, Font font, float w, float h, HAlign ha, VAlign va, bool wrap, out float lineHeight)
    {
        var spans = new List<(int Start, int Length, bool Hard)>();
        for (int p = 0; ; )
        {
            int nl = s.IndexOf('\n', p);
            int end = nl < 0 ? s.Length : nl, a = p;
            while (wrap && Natural(s, a, end, font) > w)
            {
                // Break before the last word that still fits; a first word too long stays whole.
                int best = -1;
                for (int i = a + 1; i < end; i++)
                {
                    if (s[i - 1] != ' ' || s[i] == ' ') continue;
                    if (Natural(s, a, TrimEnd(s, a, i), font) > w) { if (best < 0) best = i; break; }
                    best = i;
                }
                if (best < 0) break;
                spans.Add((a, best - a, false));
                a = best;
            }
            spans.Add((a, end - a, true));
            if (nl < 0) break;
            p = nl + 1;
        }

        lineHeight = LineHeight(font);
        float total = spans.Count * lineHeight;
        float y = va switch { VAlign.Top => 0, VAlign.Bottom => h - total, _ => (h - total) / 2 };
        var lines = new List<Line>(spans.Count);
        foreach (var (start, len, hard) in spans)
        {
            var off = new float[len + 1];
            float x;
            if (s.IndexOf('\t', start, len) >= 0) { Justify(s, start, len, font, w, off); x = 0; }
            else
            {
                for (int k = 1; k <= len; k++) off[k] = Measure(s, start, start + k, font);
                // The spaces a soft line broke at don't count for its alignment.
                float lw = hard ? off[len] : off[TrimEnd(s, start, start + len) - start];
                x = ha switch { HAlign.Left => 0, HAlign.Right => w - lw, _ => (w - lw) / 2 };
            }
            lines.Add(new Line(start, len, x, y, off, hard));
            y += lineHeight;
        }
        return lines;
    }

    /// <summary>Caret offsets of a tabbed line whose parts are spread across the width w.</summary>
    private static void Justify(string s, int start, int len, Font font, float w, float[] off)
    {
        var parts = new List<(int A, int B)>();
        for (int p = start; ; )
        {
            int t = s.IndexOf('\t', p, start + len - p);
            parts.Add((p, t < 0 ? start + len : t));
            if (t < 0) break;
            p = t + 1;
        }
        var widths = parts.Select(q => Measure(s, q.A, q.B, font)).ToList();
        float gap = Math.Max(Measure(" ", 0, 1, font), (w - widths.Sum()) / (parts.Count - 1));
        float px = 0;
        for (int j = 0; j < parts.Count; j++)
        {
            var (a, b) = parts[j];
            for (int k = a; k <= b; k++) off[k - start] = px + Measure(s, a, k, font);
            // The caret after a tab stands where the next part begins.
            px += widths[j] + gap;
        }
    }

    /// <summary>
    /// The largest font (from make, by pixel size) at which every line of s fits the box
    /// unwrapped.
    /// </summary>
    public static Font Fit(string s, Func<float, Font> make, float w, float h)
    {
        var paras = s.Split('\n');
        float Widest(Font f) => paras.Max(p => Natural(p, 0, p.Length, f));
        bool Fits(Font f) => Widest(f) <= w && paras.Length * LineHeight(f) <= h;
        float size;
        // Widths grow about linearly with the size, so one probe gives a close first guess.
        using (var probe = make(100))
            size = 100 * Math.Min(w / Math.Max(1f, Widest(probe)), h / (paras.Length * LineHeight(probe)));
        for (int i = 0; ; i++)
        {
            var f = make(Math.Max(1f, size));
            if (i == 12 || size <= 1 || Fits(f)) return f;
            f.Dispose();
            size *= 0.94f;
        }
    }

    /// <summary>Draws one laid-out line; a line with tabs goes through DrawLineJustified.</summary>
    public static void DrawLine(Graphics g, string s, Line l, Font font, Brush brush)
    {
        if (s.IndexOf('\t', l.Start, l.Length) >= 0) { DrawLineJustified(g, s, l, font, brush); return; }
        g.DrawString(s.Substring(l.Start, l.Length), font, brush, l.X, l.Y, Format);
    }

    /// <summary>Draws each tab-separated part where the layout spread it.</summary>
    public static void DrawLineJustified(Graphics g, string s, Line l, Font font, Brush brush)
    {
        int end = l.Start + l.Length;
        for (int p = l.Start; p <= end; )
        {
            int t = s.IndexOf('\t', p, end - p);
            int b = t < 0 ? end : t;
            if (b > p) g.DrawString(s.Substring(p, b - p), font, brush, l.X + l.Offsets[p - l.Start], l.Y, Format);
            p = b + 1;
        }
    }
}
