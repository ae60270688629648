namespace RollSmith;

internal static class Program
{
    /// <summary>Start language from a --lang=xx launch argument, if given.</summary>
    public static string? LangArg { get; private set; }

    [STAThread]
    static void Main(string[] args)
    {
        DebugLog.Init();
        Application.ThreadException += (_, e) => DebugLog.Error("CRASH", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) DebugLog.Error("CRASH", ex);
        };
        // Takes the first non-empty --lang= value, lower-cased; "--lang=" with nothing after it is
        // skipped.
        LangArg = args.Select(a => a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase)
                                       ? a[7..].Trim().ToLowerInvariant() : null)
                      .FirstOrDefault(a => !string.IsNullOrEmpty(a));
        // Language is read before Loc.Load, so the launch argument can affect the loaded texts.
        Loc.Load();
        ApplicationConfiguration.Initialize();
        AppFonts.Load();
        // The first argument that is not an option and names an existing file is passed to the
        // form with its full path, so the recent list finds it from any folder; otherwise null.
        Application.Run(new MainForm(args.Where(a => !a.StartsWith("--") && File.Exists(a)).Select(Path.GetFullPath).FirstOrDefault()));
    }
}

/// <summary>Start-up settings that the .NET 6+ WinForms generator would emit; net48 lacks it.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
