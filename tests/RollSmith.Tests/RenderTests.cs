/*
 * Checks the label model and renderer without opening a window. A document holding every element
 * kind must survive a JSON round trip with every property intact. Each kind must render into the
 * packed one-bit bitmap only inside its own box, and Render must report what blocks printing.
 * Rotation must turn element boxes and map a landscape label across the print head. Layout
 * supplies the printable size and rotation, and Render's RenderedLabel must match them in row
 * width and row count.
 */
using Xunit;
using System.Drawing;

namespace RollSmith.Tests;

public class RenderTests
{
    // A small black PNG, so an image element has real pixels.
    private static string Png()
    {
        // Builds the PNG in memory and returns it as Base64, the form ImageData stores.
        using var bmp = new Bitmap(4, 2);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    [Fact]
    public void JsonRoundTripKeepsEveryKindAndProperty()
    {
        var doc = new LabelDocument { WidthMm = 50, HeightMm = 15, Orientation = LabelOrientation.Portrait, Density = 4, Threshold = 90, UpsideDown = true, PrintRotation = LabelRotation.R270 };
        doc.Elements.Add(new TextElement { Name = "t", X = 1.5, Y = 2, Width = 20, Height = 6, Orientation = 90, FlipH = true, Text = "a\nb {date}", FontName = "DejaVu Serif", FontSizePt = 9.5, Bold = true, Italic = true, HAlign = HAlign.Right, VAlign = VAlign.Bottom, Invert = true });
        doc.Elements.Add(new BarcodeElement { Kind = BarcodeKind.Ean13, Content = "590123412345", QrLevel = QrLevel.H, FlipV = true });
        doc.Elements.Add(new ImageElement { ImageData = Png(), ImageMode = ImageMode.DitherCrisp });
        doc.Elements.Add(new ShapeElement { Kind = ShapeKind.Ellipse });
        var json = doc.ToJson(true);
        var back = LabelDocument.FromJson(json);
        // Serializing the parsed copy must give identical JSON. The reflection loops below then
        // compare every public property, so any property that is not written or not read back
        // fails here.
        Assert.Equal(json, back.ToJson(true));
        foreach (var p in typeof(LabelDocument).GetProperties().Where(p => p.Name != "Elements")) Assert.Equal(p.GetValue(doc), p.GetValue(back));
        foreach (var (x, y) in doc.Elements.Zip(back.Elements, (x, y) => (x, y)))
            foreach (var p in x.GetType().GetProperties()) Assert.Equal(p.GetValue(x), p.GetValue(y));
        // Element order and concrete types come back as saved.
        Assert.Equal(new[] { typeof(TextElement), typeof(BarcodeElement), typeof(ImageElement), typeof(ShapeElement) }, back.Elements.Select(e => e.GetType()));
        // RollWidthMm is not set in the document, yet after the round trip it equals the 15 mm
        // height.
        Assert.Equal(15, back.RollWidthMm);
        // An unknown element Type is a JsonException, and text that is not JSON or is "null" must
        // throw rather than return a document.
        Assert.Throws<System.Text.Json.JsonException>(() => LabelDocument.FromJson("{\"Elements\":[{\"Type\":\"x\"}]"));
        Assert.ThrowsAny<Exception>(() => LabelDocument.FromJson("not json"));
        Assert.ThrowsAny<Exception>(() => LabelDocument.FromJson("null"));
    }

    /// <summary>
    /// Rows are packed eight dots per byte with the first dot in the high bit. Dot x sits in byte x
    /// &gt;&gt; 3 under mask 0x80 &gt;&gt; (x &amp; 7); for x = 10 that is byte 1, mask 0x20.
    /// </summary>
    private static bool Ink(RenderedLabel r, int x, int y) => (r.Rows[y][x >> 3] & (0x80 >> (x & 7))) != 0;

    [Fact]
    public void EachKindRendersInkInItsBoxOnly()
    {
        // Portrait 12 x 40 mm is not turned, so row y, dot x is design dot x, y.
        var doc = new LabelDocument { Orientation = LabelOrientation.Portrait, WidthMm = 12, HeightMm = 40 };
        doc.Elements.Add(new TextElement { Text = "Hi", X = 1, Y = 1, Width = 10, Height = 8 });
        doc.Elements.Add(new BarcodeElement { Content = "RollSmith", X = 1, Y = 10, Width = 10, Height = 10 });
        doc.Elements.Add(new ImageElement { ImageData = Png(), ImageMode = ImageMode.Threshold, X = 1, Y = 21, Width = 10, Height = 8 });
        doc.Elements.Add(new ShapeElement { Kind = ShapeKind.Ellipse, X = 1, Y = 31, Width = 10, Height = 8 });
        // Layout gives the printable size that the rendered bitmap is checked against.
        var layout = LabelRenderer.Layout(doc, ProtocolSettings.Default);
        using var r = LabelRenderer.Render(doc, ProtocolSettings.Default, null);
        Assert.Empty(r.Errors);
        Assert.Equal(layout.Printable.Width, r.WidthPx);
        Assert.Equal(layout.Printable.Height, r.Rows.Length);
        // Each row is rounded up to whole bytes: 96 dots take 12 bytes, 97 dots would take 13.
        Assert.All(r.Rows, row => Assert.Equal((r.WidthPx + 7) / 8, row.Length));
        // Boxes are converted at 8 dots per mm. X = 1 mm becomes dot 8, and Width = 10 mm becomes
        // 80 dots.
        var boxes = doc.Elements.Select(e => new Rectangle((int)(e.X * 8), (int)(e.Y * 8), (int)(e.Width * 8), (int)(e.Height * 8))).ToList();
        foreach (var b in boxes)
            Assert.Contains(Enumerable.Range(b.Top, b.Height), y => Enumerable.Range(b.Left, b.Width).Any(x => Ink(r, x, y)));
        // No dot outside all the boxes is inked, so no element draws past its own box.
        for (int y = 0; y < r.Rows.Length; y++)
            for (int x = 0; x < r.WidthPx; x++)
                if (!boxes.Any(b => b.Contains(x, y))) Assert.False(Ink(r, x, y), $"ink at {x},{y}");
    }

    [Fact]
    public void RenderReportsWhatBlocksPrinting()
    {
        // Content an EAN-13 cannot encode gives a module count of 0. Every kind's SampleFor
        // content must give a positive count.
        Assert.Equal(0, LabelRenderer.ModuleCount(BarcodeKind.Ean13, "12345ABC", QrLevel.M));
        foreach (BarcodeKind k in Enum.GetValues(typeof(BarcodeKind)))
            Assert.True(LabelRenderer.ModuleCount(k, LabelRenderer.SampleFor(k), QrLevel.M) > 0, k.ToString());
        var doc = LabelDocument.CreateDefault();
        doc.Elements.Add(new BarcodeElement { Kind = BarcodeKind.Ean13, Content = "12345ABC" });
        doc.Elements.Add(new TextElement { Text = "{nope}" });
        using var r = LabelRenderer.Render(doc, ProtocolSettings.Default, null);
        // The barcode error starts with the localized kind name and ": ".
        Assert.Contains(r.Errors, e => e.StartsWith(Loc.T("kind.barcode") + ": "));
        // The unknown placeholder is reported with its own message naming it.
        Assert.Contains(Loc.T("render.unknownVar", "{nope}"), r.Errors);
    }

    [Fact]
    public void RotationTurnsTheBoxAndALandscapeLabelIsTurnedForTheHead()
    {
        var a = new ShapeElement { X = 3, Y = 2, Width = 10, Height = 4 };
        // The clone keeps the original box so one half turn can be compared with two quarter
        // turns.
        var b = (ShapeElement)a.CloneElement();
        a.RotateBy(90);
        // A 90° turn keeps the box centre and swaps the sides. The centre is (3 + 5, 2 + 2) = (8,
        // 4), so with a 4 x 10 box X = 8 − 2 = 6 and Y = 4 − 5 = −1.
        Assert.Equal((6, -1, 4, 10), (a.X, a.Y, a.Width, a.Height));
        a.RotateBy(90);
        b.RotateBy(180);
        string Json(LabelElement e) => System.Text.Json.JsonSerializer.Serialize(e, LabelDocument.Json);
        // Comparing the serialized forms checks every property at once.
        Assert.Equal(Json(b), Json(a));

        // 40 x 12 mm landscape: the 12 mm side runs across the 96-dot head.
        var doc = new LabelDocument();
        // A 2 x 2 mm shape at the design's top-left corner gives one dot to find after turning.
        doc.Elements.Add(new ShapeElement { Width = 2, Height = 2 });
        var layout = LabelRenderer.Layout(doc, ProtocolSettings.Default);
        // 40 mm x 8 = 320 and 12 mm x 8 = 96. Rot 90 with CrossIsHeight says the label's height
        // lies across the head.
        Assert.Equal((320, 96, 90, true), (layout.W, layout.H, layout.Rot, layout.CrossIsHeight));
        using var r = LabelRenderer.Render(doc, ProtocolSettings.Default, null);
        // The bitmap is the turned label: 96 dots wide and 320 rows long.
        Assert.Equal((96, 320), (r.WidthPx, r.Rows.Length));
        // Turned clockwise: the design's top-left corner ends at the right of the first row.
        Assert.True(Ink(r, 95, 0));
        // The left end of the first row stays blank, which tells a clockwise turn from a
        // counter-clockwise one.
        Assert.False(Ink(r, 0, 0));
    }
}
