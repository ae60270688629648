using System.Drawing;

namespace RollSmith;

/// <summary>
/// Caret (I-beam) geometry for a word-wrapped, tab-justified string rendered with
/// <see cref="TextLayout.DrawLine"/> / <see cref="TextLayout.DrawLineJustified"/>.
/// Built once from identical layout math so the editor hit-testing (click, select,
/// arrow-key movement) matches painting exactly.
/// </summary>
internal sealed class TextCaretMap
{
    // X = left edge of the line; Y = top of the line; Offsets[k] ~ x when the caret is
    // before string[Start + k]; Hard = line ended with a real '\n' (not a wrap boundary).
    internal sealed record Line(int Start, int Length, float X, float Y, float[] Offsets, bool Hard);

    private readonly List<Line> _lines;

    public float LineHeight { get; }

    public TextCaretMap(List<Line> lines, float lineHeight)
    {
        _lines = lines;
        LineHeight = lineHeight;
    }

    public int LineCount => _lines.Count;

    public int LineOf(int index)
    {
        // Scans from the last line back, so an index on a wrap boundary belongs to the line that
        // starts there; an index before every start falls back to line 0.
        for (var i = _lines.Count - 1; i >= 0; i--)
        {
            if (index >= _lines[i].Start) return i;
        }
        return 0;
    }

    /// <summary>Caret top-left coordinate for a character index (0..length inclusive).</summary>
    public PointF CaretPoint(int index)
    {
        var line = _lines[LineOf(index)];
        // Clamping keeps the lookup inside Offsets, which holds Length + 1 entries, so an index
        // past the line's end sits at its right edge.
        var off = Math.Clamp(index - line.Start, 0, line.Length);
        return new PointF(line.X + line.Offsets[off], line.Y);
    }

    public int LineStart(int index) => _lines[LineOf(index)].Start;

    /// <summary>
    /// End of the visible content of the caret's visual line: the '\n' position for a hard
    /// break (so Down never jumps into the next paragraph, nor Up into the previous one),
    /// the wrap/end boundary otherwise.
    /// </summary>
    public int LineEnd(int index)
    {
        var line = _lines[LineOf(index)];
        var end = line.Start + line.Length;
        // A soft-wrapped line ends one short of Start + Length, so the caret stays on this visual
        // line instead of the start of the next one.
        return end - ((line.Hard || line.Length <= 0) ? 0 : 1);
    }

    /// <summary>Nearest caret index for a client point (clamps to the nearest visual line).</summary>
    public int IndexAt(PointF p)
    {
        // Takes the last line whose top is at or above the point; a point above every line stays
        // on line 0, one below the last stays on the last.
        var line = 0;
        for (var i = 0; i < _lines.Count; i++)
        {
            if (_lines[i].Y <= p.Y) line = i;
        }

        var l = _lines[line];
        var x = p.X - l.X;
        var best = 0;
        var bestDist = float.MaxValue;
        // Mirrors LineEnd: on a soft-wrapped line the final boundary belongs to the next line, so
        // it is not offered as a hit.
        var last = l.Hard || l.Length <= 0 ? l.Length : l.Length - 1;
        for (var k = 0; k <= last; k++)
        {
            var d = Math.Abs(l.Offsets[k] - x);
            if (d < bestDist)
            {
                bestDist = d;
                best = k;
            }
        }
        return l.Start + best;
    }

    /// <summary>
    /// Highlight rectangles for the selection range [from, to]: one per covered visual
    /// line, including blank lines strictly inside the range (a drag across an empty line
    /// must read as a contiguous band).
    /// </summary>
    public IEnumerable<RectangleF> SelectionRects(int from, int to)
    {
        // Callers may pass anchor and caret in either order.
        if (from > to) (from, to) = (to, from);

        foreach (var l in _lines)
        {
            var a = Math.Max(from, l.Start);
            var b = Math.Min(to, l.Start + l.Length);
            // A '\n' at the very end of a hard line occupies real index space
            // (offsets[Length] maps onto it) but lies past l.Length, so a
            // range whose interior covers that break must still highlight the
            // line even though a > b here.
            var cover = l.Hard && from <= l.Start + l.Length && to > l.Start + l.Length;
            if (a > b && !cover) continue;
            // A line reached only through its covered break collapses to its end, so the band
            // starts at the break and gets only the marker width.
            if (a > b) a = b = l.Start + l.Length;

            var left = l.X + l.Offsets[a - l.Start];
            // A covered hard break adds a quarter-line marker so a selected
            // empty line still shows in the band.
            var right = l.X + l.Offsets[b - l.Start] + (cover ? LineHeight * .25f : 0);
            // Skips slivers under one pixel, which drops empty covered ranges on lines that have
            // no hard break.
            if (right - left < 1) continue;

            yield return new RectangleF(left, l.Y, right - left, LineHeight);
        }
    }
}
