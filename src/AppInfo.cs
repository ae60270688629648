using System.Configuration;

namespace RollSmith;

/// <summary>Application-wide paths and build constants.</summary>
internal static class AppInfo
{
    /// <summary>The user's data folder; read on each call, so it follows the environment.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RollSmith");

    public static string LogDir => Path.Combine(DataDir, "logs");

    private static Version AssemblyVersion => typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static string VersionNumber => AssemblyVersion.ToString(3);

    /// <summary>This build's version id at the update script: 1.2.3 gives 10203.</summary>
    public static int UpdateVersionId => AssemblyVersion.Major * 10000 + AssemblyVersion.Minor * 100 + AssemblyVersion.Build;

    /// <summary>The update script's address, with its query begun (App.config).</summary>
    public static string UpdateBaseUrl => ConfigurationManager.AppSettings["UpdateBaseUrl"] ?? "";

    /// <summary>The program id at the update script; 0 when not configured.</summary>
    public static int UpdateProgId => int.TryParse(ConfigurationManager.AppSettings["UpdateProgId"], out var id) ? id : 0;
}
