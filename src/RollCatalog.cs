using System.Text.Json;

namespace RollSmith;

/// <summary>Size and description of a label roll in the roll catalogue.</summary>
internal sealed class RollSize
{
    /// <summary>Roll width in mm.</summary>
    public double WidthMm { get; set; }
    /// <summary>Label length in mm.</summary>
    public double HeightMm { get; set; }
    public string? Name { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Roll key (barcode, else serial) → size. The bundled catalogue ships inside the exe; the
/// user's rolls.json in the data folder lies over it and is the only file ever written.
/// </summary>
internal static class RollCatalog
{
    private const string Resource = "RollSmith.rolls.json";
    private static readonly object Gate = new();
    private static Dictionary<string, RollSize> _bundled = new(StringComparer.Ordinal);
    // A null value hides a bundled entry the user deleted.
    private static Dictionary<string, RollSize?> _user = new(StringComparer.Ordinal);

    public static string UserFile => Path.Combine(AppInfo.DataDir, "rolls.json");

    private static string BundledJson()
    {
        using var s = typeof(RollCatalog).Assembly.GetManifestResourceStream(Resource);
        if (s == null) return "{}";
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>Loads the bundled catalogue, the user's rolls.json over it, then the legacy rolls from settings.</summary>
    public static void Load(Dictionary<string, RollSize>? knownRolls)
    {
        lock (Gate)
        {
            _bundled = new(StringComparer.Ordinal);
            try { Fill(_bundled, BundledJson()); }
            catch (Exception ex) { DebugLog.Info("ROLLS", "Bundled catalogue not readable: " + ex.Message); }

            _user = new(StringComparer.Ordinal);
            try { if (File.Exists(UserFile)) Fill(_user, File.ReadAllText(UserFile)); }
            catch (Exception ex) { DebugLog.Info("ROLLS", $"{UserFile} not readable: {ex.Message}"); }

            // Saved at once, because the caller empties the legacy list in settings after this.
            if (knownRolls is { Count: > 0 })
            {
                foreach (var kv in knownRolls) _user[kv.Key] = kv.Value;
                SaveUser();
            }
        }
    }

    private static void Fill<T>(Dictionary<string, T> into, string json)
    {
        var read = JsonSerializer.Deserialize<Dictionary<string, T>>(json, AppSettings.Json);
        if (read != null) foreach (var kv in read) into[kv.Key] = kv.Value;
    }

    public static bool TryGet(string key, out RollSize size)
    {
        lock (Gate)
        {
            RollSize? found = _user.TryGetValue(key, out var u) ? u : _bundled.TryGetValue(key, out var b) ? b : null;
            size = found!;
            return found != null;
        }
    }

    /// <summary>Every known roll, sorted by key.</summary>
    public static SortedDictionary<string, RollSize> All()
    {
        lock (Gate)
        {
            var all = new SortedDictionary<string, RollSize>(_bundled, StringComparer.Ordinal);
            foreach (var kv in _user)
                if (kv.Value == null) all.Remove(kv.Key); else all[kv.Key] = kv.Value;
            return all;
        }
    }

    /// <summary>Stores or replaces a roll and saves the user's rolls.json.</summary>
    public static void Set(string key, RollSize size)
    {
        lock (Gate) { _user[key] = size; SaveUser(); }
    }

    /// <summary>Forgets a roll and saves; a bundled roll stays hidden by a null entry.</summary>
    public static void Remove(string key)
    {
        lock (Gate)
        {
            if (_bundled.ContainsKey(key)) _user[key] = null;
            else _user.Remove(key);
            SaveUser();
        }
    }

    private static void SaveUser()
    {
        // A failed write keeps the change for this session; it is logged, not thrown.
        try
        {
            Directory.CreateDirectory(AppInfo.DataDir);
            File.WriteAllText(UserFile, JsonSerializer.Serialize(_user, AppSettings.Json));
        }
        catch (Exception ex) { DebugLog.Error("ROLLS", ex); }
    }
}
