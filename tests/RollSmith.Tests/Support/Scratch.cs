using System.Reflection;
using System.Runtime.CompilerServices;

// Under Mono a test on another thread can start while the module initializer below still runs
// (and before the data folder is redirected); tests therefore run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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
        // Mono keeps the per-user registry under $HOME/.mono/registry and reads HOME only once, at
        // start-up, so its store is pointed at the scratch folder directly, before any key opens.
        RegistryStore?.SetValue(null, Path.Combine(Dir, "registry"));
        Loc.Load();
        Loc.SetLanguage("en");
    }

    /// <summary>Mono's per-user registry folder; null off Mono, where nothing redirects HKCU.</summary>
    internal static readonly FieldInfo? RegistryStore = typeof(Microsoft.Win32.Registry).Assembly
        .GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic);
}
