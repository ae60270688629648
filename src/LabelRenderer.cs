using System.Drawing;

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
