using Xunit;
using System.Drawing;

namespace RollSmith.Tests;

public class RenderTests
{
    // A small red-green PNG, so an image element has real pixels.
    private static string Png()
    {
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
        doc.Elements.Add(new ShapeElement { Kind = ShapeKind.Ellipse, LineWidthMm = 1.25, Fill = true });
        var json = doc.ToJson(true);
        var back = LabelDocument.FromJson(json);
        Assert.Equal(json, back.ToJson(true));
        Assert.Equal(doc.ToJson(), back.ToJson());
        Assert.Equal(new[] { typeof(TextElement), typeof(BarcodeElement), typeof(ImageElement), typeof(ShapeElement) }, back.Elements.Select(e => e.GetType()));
        Assert.Equal(15, back.RollWidthMm);
        Assert.Throws<System.Text.Json.JsonException>(() => LabelDocument.FromJson("{\"Elements\":[{\"Type\":\"x\"}]"));
        Assert.ThrowsAny<Exception>(() => LabelDocument.FromJson("not json"));
        Assert.ThrowsAny<Exception>(() => LabelDocument.FromJson("null"));
    }
}
