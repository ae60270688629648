using System.Runtime.CompilerServices;

namespace RollSmith.Tests;

/// <summary>Points the program's data folder at a scratch folder before any test runs.</summary>
internal static class Scratch
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "rollsmith-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        // Mono reads the user's data folder from XDG_CONFIG_HOME on every call.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Loc.Load();
        Loc.SetLanguage("en");
    }
}
