using System.Drawing.Text;

namespace RollSmith;

/// <summary>
/// Fonts shipped beside the exe in a "fonts" folder come first, so a label prints the same on a
/// PC that lacks them; any other family comes from the system.
/// </summary>
internal static class AppFonts
{
    private static readonly PrivateFontCollection Shipped = new();
    private static string? _default;

    /// <summary>Family of a new text: the first shipped font, else the system's sans serif.</summary>
    public static string DefaultFamily => _default ??= Shipped.Families.FirstOrDefault()?.Name ?? FontFamily.GenericSansSerif.Name;

    public static void Load()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "fonts");
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext is not (".ttf" or ".otf")) continue;
            try { Shipped.AddFontFile(file); }
            catch (Exception ex) { DebugLog.Info("FONT", $"Font {file} not loaded: {ex.Message}"); }
        }
        _default = null;
    }

    /// <summary>
    /// A family that isn't there comes back as the system's substitute; callers compare
    /// Font.Name with the family to notice.
    /// </summary>
    public static Font Create(string family, float size, FontStyle style, GraphicsUnit unit)
    {
        var ff = Shipped.Families.FirstOrDefault(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase));
        if (ff is null) return new Font(family, size, style, unit);
        // A shipped family may lack a style file (no italic, say); GDI+ would throw for it.
        if (!ff.IsStyleAvailable(style))
            style = new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic }
                .FirstOrDefault(ff.IsStyleAvailable);
        return new Font(ff, size, style, unit);
    }
}
