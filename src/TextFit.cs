namespace RollSmith;

internal static class TextFit
{
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    /// <summary>
    /// The text, cut and ended with "…" where it would pass maxWidthPx (measured as the caller
    /// draws it, with TextRenderer); cut tells whether it was shortened.
    /// </summary>
    public static string Ellipsize(string? text, Font font, int maxWidthPx, out bool cut)
    {
        text ??= "";
        cut = Width(text, font) > maxWidthPx;
        if (!cut) return text;
        // Binary search for the longest prefix that still fits with the ellipsis.
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Width(Cut(text, mid), font) <= maxWidthPx) lo = mid; else hi = mid - 1;
        }
        return Cut(text, lo);
    }

    private static string Cut(string text, int n)
    {
        // Never split a surrogate pair.
        if (n > 0 && char.IsHighSurrogate(text[n - 1])) n--;
        return text.Substring(0, n).TrimEnd() + "…";
    }

    private static int Width(string s, Font font) => TextRenderer.MeasureText(s, font, new Size(int.MaxValue, 0), Flags).Width;
}
