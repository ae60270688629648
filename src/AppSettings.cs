using System.Text.Json;
using System.Text.Json.Serialization;

namespace RollSmith;

/// <summary>
/// The user's settings, kept as settings.json in the data folder. Loaded once at start-up and
/// saved explicitly by the code that changes them.
/// </summary>
internal sealed class AppSettings
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string FilePath => Path.Combine(AppInfo.DataDir, "settings.json");

    public string Language { get; set; } = Loc.Auto;
    public int Copies { get; set; } = 1;
    public bool AutoConnect { get; set; } = true;
    public bool ShowUnnamedDevices { get; set; }
    public bool AutoAdaptRoll { get; set; } = true;
    public bool AutoFitBarcodeWidth { get; set; } = true;
    public bool ResetCopiesAfterPrint { get; set; }
    public OrientationOutsideMode OrientationOutside { get; set; } = OrientationOutsideMode.Ask;

    public ulong LastAddress { get; set; }
    public string LastName { get; set; } = "";
    public string LastTemplate { get; set; } = "";
    public List<string>? RecentFiles { get; set; } = new();

    public bool CheckUpdatesOnStartup { get; set; } = true;
    public bool UpdateBeta { get; set; }
    public bool UpdateAlpha { get; set; }
    public bool FileAssocAsked { get; set; }

    public int LogKeepCount { get; set; } = 20;
    public int LogKeepDays { get; set; } = 30;

    public bool ShowGuides { get; set; } = true;
    public bool SnapToGrid { get; set; } = true;
    public bool ShowCenterH { get; set; }
    public bool ShowCenterV { get; set; }

    public bool ShowTabProperties { get; set; } = true;
    public bool ShowTabLayers { get; set; } = true;
    public bool ShowTabPrinter { get; set; } = true;
    public bool ShowTabTemplates { get; set; } = true;
    public bool ShowLog { get; set; }
    public Dictionary<string, string>? TabAreas { get; set; }
    public List<string>? TabOrder { get; set; }

    /// <summary>Panel sizes at 96 DPI; 0 = never saved, the window uses its defaults.</summary>
    public int LeftPanelWidth { get; set; }
    public int RightPanelWidth { get; set; }
    public int LogHeight { get; set; }

    public ProtocolSettings? Protocol { get; set; } = new();

    /// <summary>Rolls older versions kept here; RollCatalog.Load absorbs them into rolls.json.</summary>
    public Dictionary<string, RollSize>? KnownRolls { get; set; }

    /// <summary>The saved settings; the defaults when the file is absent or unreadable.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception ex) { DebugLog.Info("SETTINGS", $"{FilePath} not readable, defaults used: {ex.Message}"); }
        return new();
    }

    /// <summary>Writes the settings; a failure is logged, never thrown (it runs on closing, too).</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppInfo.DataDir);
            // Written beside and then moved, so a crash mid-write never leaves a half file.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }
        catch (Exception ex) { DebugLog.Error("SETTINGS", ex); }
    }

    /// <summary>A deep copy, for the settings dialog to edit without touching the live settings.</summary>
    public AppSettings Clone() =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, Json), Json)!;
}
