using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RollSmith;

/// <summary>
/// Localization layer.
///
/// Any UI string is referenced by its <b>key</b>, for example: <c>"status.ready"</c>. The
/// <see cref="T"/> function resolves the current language's value for that key.
///
/// Language files are embedded resources (<c>lang/*.json</c>) or <c>&lt;code&gt;.json</c> files
/// dropped next to the exe or into the <c>lang</c> folder of the data directory – no source is changed.
/// </summary>
internal static class Loc
{
    /// <summary>"Automatic" – follow the system's UI language.</summary>
    public const string Auto = "auto";

    private const string ResourcePrefix = "RollSmith.lang.";

    /// <summary>All known languages: code → (key → text).</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Languages =
        new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> _english = new();
    private static Dictionary<string, string> _current = new();

    /// <summary>The language code currently in effect (for example "de").</summary>
    public static string CurrentCode { get; private set; } = "en";

    /// <summary>
    /// Raised when the UI language changes, so every open window can update itself.
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>Folders scanned for language files.</summary>
    public static IEnumerable<string> ExternalDirs()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "lang");            // next to the exe
        yield return Path.Combine(AppInfo.DataDir, "lang");                    // data folder
    }

    /// <summary>
    /// Reads all language files: first the embedded ones, then on top the external ones –
    /// so anything on disk wins. Safe to call again.
    /// </summary>
    public static void Load()
    {
        Languages.Clear();
        var asm = typeof(Loc).Assembly;

        // 1) embedded language resources
        foreach (var res in asm.GetManifestResourceNames())
        {
            if (!res.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!res.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var s = asm.GetManifestResourceStream(res);
                if (s is null) continue;
                using var r = new StreamReader(s, Encoding.UTF8);
                // Strips prefix and extension: "RollSmith.lang.de.json" gives "de" as the code
                // when the file has no _code entry.
                var fromName = res[ResourcePrefix.Length..^".json".Length];
                Merge(r.ReadToEnd(), fromName);
            }
            catch (Exception ex) { DebugLog.Info("LANG", $"Embedded language file {res} not readable: {ex.Message}"); }
        }

        // 2) external language files (override embedded and earlier files)
        foreach (var dir in ExternalDirs())
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    try { Merge(File.ReadAllText(file, Encoding.UTF8), Path.GetFileNameWithoutExtension(file)); }
                    catch (Exception ex) { DebugLog.Info("LANG", $"Language file {file} not readable: {ex.Message}"); }
                }
            }
            catch (Exception ex) { DebugLog.Info("LANG", $"Language folder {dir} not readable: {ex.Message}"); }
        }

        // Missing English leaves an empty fallback table, so TOr then returns the caller's
        // fallback (for T, the key itself).
        _english = Languages.TryGetValue("en", out var en) ? en : new();
        DebugLog.Info("LANG", "Languages found: " + string.Join(", ", Languages.Keys.OrderBy(k => k)));
    }

    /// <summary>Reloads files (useful after the user placed a new file) and re-applies <paramref name="setting"/>.</summary>
    public static void Reload(string setting)
    {
        Load();
        // Blanking the code makes the comparison in SetLanguage see a change even when the
        // resolved code is the same, so windows refresh with the reloaded texts.
        CurrentCode = "";
        SetLanguage(setting);
    }

    /// <summary>A file's language code from its <c>_code</c> entry, or null.</summary>
    public static string? ReadLanguageCode(string file)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (doc.RootElement.TryGetProperty("_code", out var cv) && cv.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(cv.GetString())) return cv.GetString()!.Trim();
        }
        catch { }
        return null;
    }

    /// <summary>Merges one language file (keys include the <c>_name</c> / <c>_code</c> metadata).</summary>
    private static void Merge(string json, string fallbackCode)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return;

        var code = fallbackCode;
        // The _code entry wins over the file or resource name; with several _code entries the last
        // non-blank one is used.
        foreach (var p in doc.RootElement.EnumerateObject())
            if (p.Name == "_code" && p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                code = p.Value.GetString()!.Trim();

        // Codes are matched ignoring case, so "DE.json" and a file whose _code is "de" merge into
        // one table; later files overwrite single keys, not the whole language.
        if (!Languages.TryGetValue(code, out var dict)) Languages[code] = dict = new(StringComparer.Ordinal);
        foreach (var p in doc.RootElement.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String && p.Name != "_code")
                dict[p.Name] = p.Value.GetString() ?? "";
    }

    /// <summary>Languages to offer, shown as their native names ("Deutsch"), sorted by name.</summary>
    public static IReadOnlyList<LanguageInfo> Available() =>
        Languages.Select(kv =>
            new LanguageInfo(kv.Key, kv.Value.TryGetValue("_name", out var n) && n.Length > 0 ? n : kv.Key))
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Switches to a language: a file name ("en", "de"), "auto" for the system language.</summary>
    public static void SetLanguage(string? setting)
    {
        var code = Resolve(setting);
        Languages.TryGetValue(code, out var dict);
        // An unknown code still sets CurrentCode, but texts come from English.
        _current = dict ?? _english;
        var changed = !string.Equals(CurrentCode, code, StringComparison.OrdinalIgnoreCase);
        CurrentCode = code;

        try
        {
            // Language codes that are not valid culture names throw here; the UI culture is then
            // left unchanged.
            var ci = CultureInfo.GetCultureInfo(code);
            CultureInfo.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
        catch { }

        DebugLog.Info("LANG", $"Language: {code} (setting '{setting}')");
        // Fires only on an actual code change, so re-applying the same setting does not redraw
        // every window.
        if (changed) LanguageChanged?.Invoke();
    }

    /// <summary>Maps the setting onto a language that actually exists.</summary>
    private static string Resolve(string? setting)
    {
        if (!string.IsNullOrWhiteSpace(setting) && !string.Equals(setting, Auto, StringComparison.OrdinalIgnoreCase))
        {
            var wanted = setting.Trim();
            if (Languages.ContainsKey(wanted))
                return Languages.Keys.First(k => string.Equals(k, wanted, StringComparison.OrdinalIgnoreCase));
        }

        // Automatic: the system's UI language – its exact name ("de-DE"), then its family
        // ("de"), else English.
        var ci = CultureInfo.InstalledUICulture;
        var full = ci.Name;
        var two  = ci.TwoLetterISOLanguageName;
        // Exact culture first, then the two-letter family: with "de-AT" installed and only "de"
        // loaded, "de" is chosen.
        foreach (var candidate in new[] { full, two })
        {
            var hit = Languages.Keys.FirstOrDefault(k => string.Equals(k, candidate, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }
        // Returned even when no English file was loaded; SetLanguage then falls back to the empty
        // English table.
        return "en";
    }

    /// <summary>The text for a key in the current language, falling back to English. Format args: "{0}".</summary>
    public static string T(string key, params object[] args)
    {
        // An unknown key returns the key itself, which keeps missing translations visible in the
        // UI.
        var t = TOr(key, key);
        if (args.Length == 0) return t;
        // The format uses CurrentCulture (numbers, dates), not the UI culture set by SetLanguage.
        // A translation with bad placeholders returns the unformatted text instead of throwing.
        try { return string.Format(CultureInfo.CurrentCulture, t, args); }
        catch (FormatException) { return t; }
    }

    /// <summary>The text for a key, or <paramref name="fallback"/> when unknown.</summary>
    public static string TOr(string key, string fallback)
    {
        // Empty strings count as missing, so a language file can leave a key blank and English is
        // shown instead.
        if (_current.TryGetValue(key, out var v) && v.Length > 0) return v;
        if (_english.TryGetValue(key, out v) && v.Length > 0) return v;
        return fallback;
    }
}

/// <summary>A language found on disk.</summary>
internal sealed record LanguageInfo(string Code, string Name)
{
    public override string ToString() => Name;
}

// ---------------------------------------------------------------------------
// Localization for PropertyGrid-based windows.
//
// "L*" attributes reference localization keys; the converters answer
// ConvertTo/ConvertFrom in the current language, and a wrapping
// ICustomTypeDescriptor rewrites the names/descriptions the grid displays –
// as soon as the user switches the language while one of these windows is
// open, the texts update themselves.
// ---------------------------------------------------------------------------

/// <summary>Name (header text of the grid) from the localization file.</summary>
[AttributeUsage(AttributeTargets.All)]
internal sealed class LNameAttribute : DisplayNameAttribute
{
    private readonly string _key;
    /// <summary>
    /// The key is passed to the base as well, so code that reads the base value sees the key.
    /// </summary>
    public LNameAttribute(string key) : base(key) => _key = key;
    /// <summary>The underlying localization key.</summary>
    public string Key => _key;
    public override string DisplayName => Loc.T(_key);
}

/// <summary>Description (status line of the grid) from the localization file.</summary>
[AttributeUsage(AttributeTargets.All)]
internal sealed class LDescAttribute : DescriptionAttribute
{
    private readonly string _key;
    public LDescAttribute(string key) : base(key) => _key = key;
    /// <summary>The underlying localization key.</summary>
    public string Key => _key;
    public override string Description => Loc.T(_key);
}

/// <summary>Category from the localization file; <see cref="LocWrapper"/> reads the key on every query.</summary>
[AttributeUsage(AttributeTargets.All)]
internal sealed class LCatAttribute : CategoryAttribute
{
    public LCatAttribute(string key) : base(key) => Key = key;
    /// <summary>The underlying localization key.</summary>
    public string Key { get; }
    /// <summary>
    /// The base class calls this with the key passed to the constructor.
    /// </summary>
    protected override string GetLocalizedString(string value) => Loc.T(value);
}

/// <summary>Localized enum dropdown: key "enum.BarcodeKind.Code128" in the language file, automatic fallback to the raw names.</summary>
internal sealed class LocEnumConverter : EnumConverter
{
    private readonly Type _type;
    public LocEnumConverter(Type type) : base(type) => _type = type;

    public override object ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is not null && _type.IsInstanceOfType(value))
            return Loc.TOr($"enum.{_type.Name}.{value}", value.ToString() ?? "");
        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string s)
        {
            // Reverse lookup by comparing each member's displayed text; two members translated
            // alike resolve to the first one declared.
            foreach (var v in Enum.GetValues(_type))
                if (string.Equals(Loc.TOr($"enum.{_type.Name}.{v}", v.ToString() ?? ""), s, StringComparison.OrdinalIgnoreCase))
                    return v;
        }
        // Falls back to the base parse for raw member names and non-string input.
        return base.ConvertFrom(context, culture, value);
    }
}

/// <summary>
/// String converter for font names.
/// </summary>
internal sealed class FontNameConverter : StringConverter
{
}

/// <summary>
/// Bool dropdown with freely chosen words: [LBool("onoff")], [LBool("visible")] or
/// [LBool("active")] in the settings model – the style is part of the keys
/// "bool.&lt;style&gt;.true" / "bool.&lt;style&gt;.false", and <see cref="LocWrapper"/>
/// picks it up for the grid.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class LBoolAttribute : Attribute
{
    public LBoolAttribute(string style) => Style = style;
    /// <summary>The chosen localization word style for the bool dropdown.</summary>
    public string Style { get; }
}

/// <summary>Bool converter for <see cref="LBoolAttribute"/> styles: the dropdown shows the words of the style from the language file ("On"/"Off"/"Visible"/"Hidden"/...); ConvertFrom accepts these words and otherwise falls back to the standard "true"/"false".</summary>
internal sealed class LocBoolConverter : BooleanConverter
{
    private readonly string _style;
    public LocBoolConverter(string style) => _style = style;

    /// <summary>
    /// Keys are "bool.&lt;style&gt;.true" and "bool.&lt;style&gt;.false"; a missing key shows the
    /// key itself.
    /// </summary>
    private string Text(bool v) => Loc.T("bool." + _style + "." + (v ? "true" : "false"));

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is bool b) return Text(b);
        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string s)
        {
            // Trimmed so words with stray spaces still match; unmatched text goes to the standard
            // "true"/"false" parsing.
            s = s.Trim();
            if (string.Equals(s, Text(true), StringComparison.CurrentCultureIgnoreCase)) return true;
            if (string.Equals(s, Text(false), StringComparison.CurrentCultureIgnoreCase)) return false;
        }
        return base.ConvertFrom(context, culture, value);
    }
}

/// <summary>
/// Wraps an object so that the PropertyGrid sees LName/LDesc texts in the
/// CURRENT language and re-reads them on each query – thus a language
/// switch while the window is open is applied in real time.
/// </summary>
internal sealed class LocWrapper : ICustomTypeDescriptor
{
    private readonly object _inner;
    private LocWrapper(object inner) => _inner = inner;

    /// <summary>
    /// Null is passed through and an already wrapped object is not wrapped twice.
    /// </summary>
    public static object Wrap(object? o) => o is null || o is LocWrapper ? o! : new LocWrapper(o);
    /// <summary>
    /// Non-wrapped objects come back as they are, so callers can unwrap without checking.
    /// </summary>
    public static object Unwrap(object? o) => o is LocWrapper w ? w._inner : o!;

    /// <summary>
    /// The true argument asks for the default descriptor, skipping any custom descriptor of the
    /// inner object.
    /// </summary>
    public AttributeCollection GetAttributes() => TypeDescriptor.GetAttributes(_inner, true);
    public string? GetClassName() => TypeDescriptor.GetClassName(_inner, true);
    public string? GetComponentName() => TypeDescriptor.GetComponentName(_inner, true);
    public TypeConverter GetConverter() => TypeDescriptor.GetConverter(_inner, true);
    public EventDescriptor? GetDefaultEvent() => TypeDescriptor.GetDefaultEvent(_inner, true);
    public PropertyDescriptor? GetDefaultProperty() => TypeDescriptor.GetDefaultProperty(_inner, true);
    public object? GetEditor(Type editorBaseType) => TypeDescriptor.GetEditor(_inner, editorBaseType, true);
    public EventDescriptorCollection GetEvents() => TypeDescriptor.GetEvents(_inner, true);
    public EventDescriptorCollection GetEvents(Attribute[]? attributes) => TypeDescriptor.GetEvents(_inner, attributes, true);
    public PropertyDescriptorCollection GetProperties() => GetProperties(null);

    public PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
    {
        // Each query builds fresh descriptors, so texts are read in the language current at that
        // moment.
        var src = attributes is null ? TypeDescriptor.GetProperties(_inner, true) : TypeDescriptor.GetProperties(_inner, attributes, true);
        var list = new List<PropertyDescriptor>();
        foreach (PropertyDescriptor p in src) list.Add(new LocProperty(p));
        return new PropertyDescriptorCollection(list.ToArray(), true);
    }

    /// <summary>
    /// Returns the inner object so the grid gets and sets values on the real settings object, not
    /// the wrapper.
    /// </summary>
    public object GetPropertyOwner(PropertyDescriptor? pd) => _inner;

    /// <summary>Property descriptor with localized name/description/category.</summary>
    private sealed class LocProperty : PropertyDescriptor
    {
        private readonly PropertyDescriptor _p;
        private readonly TypeConverter? _boolConverter;
        /// <summary>
        /// Passing p to the base copies its name and attributes, so filtering and sorting in the
        /// grid still work.
        /// </summary>
        public LocProperty(PropertyDescriptor p) : base(p)
        {
            _p = p;
            // [LBool("...")] chooses the word style – onoff is the default.
            if (p.PropertyType == typeof(bool))
            {
                var style = "onoff";
                // With several LBool attributes the last one listed wins.
                foreach (var a in p.Attributes) if (a is LBoolAttribute lb) style = lb.Style;
                // Every bool property gets a word converter; without LBool the "onoff" words are
                // used.
                _boolConverter = new LocBoolConverter(style);
            }
        }
        /// <summary>
        /// Reads the L* keys on every call instead of caching, so a language switch shows up at the
        /// next repaint.
        /// </summary>
        public override string Category { get { foreach (var a in _p.Attributes) if (a is LCatAttribute c) return Loc.T(c.Key); return _p.Category; } }
        public override string DisplayName { get { foreach (var a in _p.Attributes) if (a is LNameAttribute n) return Loc.T(n.Key); return _p.DisplayName; } }
        public override string Description { get { foreach (var a in _p.Attributes) if (a is LDescAttribute d) return Loc.T(d.Key); return _p.Description; } }
        // Localized bool dropdown instead of the boolean converter for bool properties.
        public override TypeConverter Converter => _boolConverter ?? _p.Converter;
        /// <summary>[SliderRange] → numeric slider (SliderEditor); everything else the type editor the PropertyGrid would actually use anyway.</summary>
        public override object? GetEditor(Type editorBaseType)
        {
            // The slider only replaces the standard UI editor; other editor base types keep the
            // original editor.
            if (editorBaseType == typeof(System.Drawing.Design.UITypeEditor)
                && _p.Attributes.OfType<SliderRangeAttribute>().Any())
                return new SliderEditor();
            return _p.GetEditor(editorBaseType);
        }
        public override Type ComponentType => _p.ComponentType;
        public override bool IsReadOnly => _p.IsReadOnly;
        public override Type PropertyType => _p.PropertyType;
        public override bool CanResetValue(object component) => _p.CanResetValue(component);
        public override object? GetValue(object? component) => _p.GetValue(component);
        public override void ResetValue(object component) => _p.ResetValue(component);
        public override void SetValue(object? component, object? value) => _p.SetValue(component, value);
        public override bool ShouldSerializeValue(object component) => _p.ShouldSerializeValue(component);
    }
}

/// <summary>
/// PictureBox with pixel-exact display: Nearest-Neighbour with pixel offset,
/// otherwise pixel art is smeared when upscaling.
/// </summary>
internal sealed class PixelBox : PictureBox
{
    protected override void OnPaint(PaintEventArgs pe)
    {
        pe.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // Half offset aligns pixel centers; without it nearest-neighbour scaling shifts edges by
        // half a pixel.
        pe.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        // Modes are set before the base paints the image, so they apply to it.
        base.OnPaint(pe);
    }
}
