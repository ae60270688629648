using System.Drawing.Drawing2D;

namespace RollSmith;

/// <summary>One item of the template library: an own template file or a built-in page.</summary>
internal sealed class TemplateEntry
{
    public string Name { get; set; } = "";
    /// <summary>The .rslbl file of an own template; "" for a built-in page.</summary>
    public string Path { get; set; } = "";
    public string? BuiltInId { get; init; }
    public bool IsBuiltIn => BuiltInId != null;
}

/// <summary>
/// Own templates are .rslbl files in the "templates" folder of the data folder, named as the
/// template; built-in pages are built in code, at the size of the current design.
/// </summary>
internal static class TemplateLibrary
{
    private const string Ext = ".rslbl";
    private const double ThumbDotsPerMm = 8;

    public static string Dir => Path.Combine(AppInfo.DataDir, "templates");

    // Characters a file name cannot hold become '_', so any typed name can be saved.
    private static string PathOf(string name) =>
        Path.Combine(Dir, string.Concat(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + Ext);

    public static IEnumerable<TemplateEntry> Own() =>
        !Directory.Exists(Dir) ? Enumerable.Empty<TemplateEntry>()
        : Directory.GetFiles(Dir, "*" + Ext)
            .Select(f => new TemplateEntry { Name = Path.GetFileNameWithoutExtension(f), Path = f })
            .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public static bool Exists(string name) => File.Exists(PathOf(name));

    public static LabelDocument Load(TemplateEntry entry) => LabelDocument.FromJson(File.ReadAllText(entry.Path));

    public static void Save(string name, LabelDocument doc)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(PathOf(name), doc.ToJson(true));
    }

    /// <summary>Renames the file and returns its new path; a name another template uses is refused.</summary>
    public static string Rename(TemplateEntry entry, string newName)
    {
        var target = PathOf(newName);
        // The same file under another case is no clash (Windows sees one file).
        if (File.Exists(target) && !string.Equals(target, entry.Path, StringComparison.OrdinalIgnoreCase))
            throw new IOException(Loc.T("tpl.nameInUse", newName.Trim()));
        if (target != entry.Path) File.Move(entry.Path, target);
        return target;
    }

    public static IEnumerable<TemplateEntry> BuiltIns()
    {
        yield return new TemplateEntry { Name = Loc.T("tpl.cable"), BuiltInId = "cable" };
    }

    /// <summary>
    /// A built-in page at the size and print settings of <paramref name="current"/>, its texts in
    /// the current language.
    /// </summary>
    public static LabelDocument BuildBuiltIn(string id, LabelDocument current)
    {
        if (id != "cable") throw new ArgumentException("Unknown built-in template: " + id, nameof(id));
        // A copy keeps size, orientation and print settings; only the content is new.
        var doc = LabelDocument.FromJson(current.ToJson());
        doc.Elements.Clear();
        // A cable flag wraps the cable at the vertical centre line: each half carries the text,
        // the right one turned 180°.
        double m = Math.Min(1, doc.WidthMm / 20), half = doc.WidthMm / 2;
        for (int i = 0; i < 2; i++)
        {
            doc.Elements.Add(new TextElement
            {
                Text = Loc.T("tpl.cable.text"),
                X = i * half + m, Y = m,
                Width = Math.Max(1, half - 2 * m), Height = Math.Max(1, doc.HeightMm - 2 * m),
                HAlign = HAlign.Center, VAlign = VAlign.Middle, Orientation = i * 180,
            });
        }
        return doc;
    }

    /// <summary>The design drawn by the label renderer, fitted into width × height with a frame.</summary>
    public static Bitmap Thumbnail(LabelDocument doc, int width, int height)
    {
        // Drawn at printer resolution, then scaled down smoothly: text and codes drawn at a few
        // dots per mm come out badly.
        int w = Math.Max(1, (int)Math.Round(doc.WidthMm * ThumbDotsPerMm));
        int h = Math.Max(1, (int)Math.Round(doc.HeightMm * ThumbDotsPerMm));
        using var full = new Bitmap(w, h);
        using (var g = Graphics.FromImage(full))
        {
            g.Clear(Color.White);
            LabelRenderer.DrawElements(g, doc, ThumbDotsPerMm, new List<string>(), imageCache: null);
        }
        double k = Math.Min((width - 2.0) / w, (height - 2.0) / h);
        var r = new Rectangle(0, 0, Math.Max(1, (int)(w * k)), Math.Max(1, (int)(h * k)));
        r.Offset((width - r.Width) / 2, (height - r.Height) / 2);
        var thumb = new Bitmap(width, height);
        using (var g = Graphics.FromImage(thumb))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(full, r);
            g.DrawRectangle(Pens.Silver, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
        return thumb;
    }
}
