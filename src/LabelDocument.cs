using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RollSmith;

/// <summary>
/// The design: its size in mm, how it goes to the printer, and its elements. A .rslbl file is
/// this object's JSON.
/// </summary>
internal sealed class LabelDocument
{
    // Enums as names and non-ASCII text unescaped, so a saved file stays readable.
    internal static readonly JsonSerializerOptions Json = Options(false);
    private static readonly JsonSerializerOptions JsonIndented = Options(true);

    private static JsonSerializerOptions Options(bool indented) => new()
    {
        WriteIndented = indented,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    [LCat("pc.label"), LName("p.WidthMm"), LDesc("p.WidthMm.d")]
    public double WidthMm { get; set; } = 40;

    [LCat("pc.label"), LName("p.HeightMm"), LDesc("p.HeightMm.d")]
    public double HeightMm { get; set; } = 12;

    /// <summary>Portrait runs the design across the roll: its width is the roll's height.</summary>
    [LCat("pc.label"), LName("p.Orientation"), LDesc("p.Orientation.d")]
    public LabelOrientation Orientation { get; set; }

    /// <summary>The roll's size (width along the feed, height across the head) this design needs.</summary>
    [Browsable(false), JsonIgnore]
    public double RollWidthMm => Orientation == LabelOrientation.Portrait ? HeightMm : WidthMm;

    [Browsable(false), JsonIgnore]
    public double RollHeightMm => Orientation == LabelOrientation.Portrait ? WidthMm : HeightMm;

    /// <summary>Sizes the design for a roll of this size in the current orientation.</summary>
    public void SetRollSize(double widthMm, double heightMm)
    {
        bool portrait = Orientation == LabelOrientation.Portrait;
        WidthMm = portrait ? heightMm : widthMm;
        HeightMm = portrait ? widthMm : heightMm;
    }

    [LCat("pc.print"), LName("p.Density"), LDesc("p.Density.d"), SliderRange(1, 5)]
    public int Density { get; set; } = 3;

    /// <summary>Brightness (0-255) below which an image pixel prints black.</summary>
    [LCat("pc.print"), LName("p.Threshold"), LDesc("p.Threshold.d"), SliderRange(1, 255)]
    public int Threshold { get; set; } = 128;

    [LCat("pc.print"), LName("p.UpsideDown"), LDesc("p.UpsideDown.d")]
    public bool UpsideDown { get; set; }

    [LCat("pc.print"), LName("p.PrintRotation"), LDesc("p.PrintRotation.d")]
    public LabelRotation PrintRotation { get; set; }

    /// <summary>Drawing order: the last element is on top.</summary>
    [Browsable(false)]
    public List<LabelElement> Elements { get; init; } = new();

    /// <summary>A 40 x 12 mm label (a common D110 roll) holding one text.</summary>
    public static LabelDocument CreateDefault() => new()
    {
        Elements = { new TextElement { Text = Loc.T("default.text"), X = 1, Y = 1, Width = 38, Height = 10 } },
    };

    /// <summary>Same document, same string: undo compares these snapshots as text.</summary>
    public string ToJson(bool indented = false) => JsonSerializer.Serialize(this, indented ? JsonIndented : Json);

    public static LabelDocument FromJson(string json)
    {
        var d = JsonSerializer.Deserialize<LabelDocument>(json, Json);
        // "null", a null element list or null elements would only fail later, far from the file.
        if (d?.Elements is null || d.Elements.Any(e => e is null)) throw new InvalidDataException(Loc.T("doc.invalid"));
        return d;
    }
}
