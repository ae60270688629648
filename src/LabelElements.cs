using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RollSmith;

/// <summary>
/// One element of the design: a box in mm on the label, turned in steps of 90 degrees about
/// its centre and mirrored inside it. "Type" in the JSON names the kind.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(TextElement), "text")]
[JsonDerivedType(typeof(BarcodeElement), "barcode")]
[JsonDerivedType(typeof(ImageElement), "image")]
[JsonDerivedType(typeof(ShapeElement), "shape")]
internal abstract class LabelElement
{
    private string _name = "";
    private int _orientation;

    /// <summary>"" = the layer list makes a label from the kind and content.</summary>
    [LCat("pc.layout"), LName("p.Name"), LDesc("p.Name.d")]
    public string Name { get => _name; set => _name = value ?? ""; }

    [LCat("pc.layout"), LName("p.X"), LDesc("p.X.d")]
    public double X { get; set; }

    [LCat("pc.layout"), LName("p.Y"), LDesc("p.Y.d")]
    public double Y { get; set; }

    [LCat("pc.layout"), LName("p.Width"), LDesc("p.Width.d")]
    public double Width { get; set; } = 10;

    [LCat("pc.layout"), LName("p.Height"), LDesc("p.Height.d")]
    public double Height { get; set; } = 5;

    /// <summary>Rotation in degrees, kept to 0, 90, 180 or 270.</summary>
    [LCat("pc.layout"), LName("p.Rotation"), LDesc("p.Rotation.d")]
    public int Orientation
    {
        get => _orientation;
        set => _orientation = ((int)Math.Round(value / 90.0) * 90 % 360 + 360) % 360;
    }

    [LCat("pc.layout"), LName("p.FlipH"), LDesc("p.FlipH.d")]
    public bool FlipH { get; set; }

    [LCat("pc.layout"), LName("p.FlipV"), LDesc("p.FlipV.d")]
    public bool FlipV { get; set; }

    /// <summary>Text key of the kind, for the layer list.</summary>
    [Browsable(false), JsonIgnore]
    public abstract string KindKey { get; }

    /// <summary>Turns the element; a quarter turn also turns its box about the centre.</summary>
    public void RotateBy(int degrees)
    {
        if (Math.Abs(degrees) % 180 == 90)
        {
            double cx = X + Width / 2, cy = Y + Height / 2;
            (Width, Height) = (Height, Width);
            X = cx - Width / 2;
            Y = cy - Height / 2;
        }
        Orientation += degrees;
    }

    /// <summary>A deep copy, made through the same JSON as the file so no property is missed.</summary>
    public LabelElement CloneElement() =>
        JsonSerializer.Deserialize<LabelElement>(JsonSerializer.Serialize(this, LabelDocument.Json), LabelDocument.Json)!;
}

internal sealed class TextElement : LabelElement
{
    private string _text = "", _font = AppFonts.DefaultFamily;

    /// <summary>Lines break at "\n"; {var} tokens are expanded when drawn.</summary>
    [Browsable(false)]
    public string Text { get => _text; set => _text = value ?? ""; }

    [LCat("pc.text"), LName("p.FontName"), LDesc("p.FontName.d"), TypeConverter(typeof(FontNameConverter))]
    public string FontName { get => _font; set => _font = value ?? ""; }

    /// <summary>0 or less fits the text to its box.</summary>
    [LCat("pc.text"), LName("p.FontSizePt"), LDesc("p.FontSizePt.d"), SliderRange(0, 72)]
    public double FontSizePt { get; set; }

    [LCat("pc.text"), LName("p.Bold"), LDesc("p.Bold.d")]
    public bool Bold { get; set; }

    [LCat("pc.text"), LName("p.Italic"), LDesc("p.Italic.d")]
    public bool Italic { get; set; }

    [LCat("pc.text"), LName("p.HAlign"), LDesc("p.HAlign.d")]
    public HAlign HAlign { get; set; } = HAlign.Center;

    [LCat("pc.text"), LName("p.VAlign"), LDesc("p.VAlign.d")]
    public VAlign VAlign { get; set; } = VAlign.Middle;

    /// <summary>White text on a black box.</summary>
    [LCat("pc.text"), LName("p.Invert"), LDesc("p.Invert.d")]
    public bool Invert { get; set; }

    public override string KindKey => "kind.text";
}

internal sealed class BarcodeElement : LabelElement
{
    private string _content = "";

    [LCat("pc.barcode"), LName("p.BarcodeKind"), LDesc("p.BarcodeKind.d")]
    public BarcodeKind Kind { get; set; }

    [Browsable(false)]
    public string Content { get => _content; set => _content = value ?? ""; }

    [LCat("pc.barcode"), LName("p.QrLevel"), LDesc("p.QrLevel.d")]
    public QrLevel QrLevel { get; set; } = QrLevel.M;

    public override string KindKey => "kind.barcode";
}

internal sealed class ImageElement : LabelElement
{
    private string _data = "";

    /// <summary>Base64 PNG.</summary>
    [Browsable(false)]
    public string ImageData { get => _data; set => _data = value ?? ""; }

    [LCat("pc.image"), LName("p.ImageMode"), LDesc("p.ImageMode.d")]
    public ImageMode ImageMode { get; set; } = ImageMode.Dither;

    public override string KindKey => "kind.image";
}

internal sealed class ShapeElement : LabelElement
{
    [LCat("pc.shape"), LName("p.ShapeKind"), LDesc("p.ShapeKind.d")]
    public ShapeKind Kind { get; set; }

    public override string KindKey => "kind.shape";
}
