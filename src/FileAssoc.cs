using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RollSmith;

/// <summary>
/// Opens .rslbl files with this exe through the per-user classes (HKCU\Software\Classes), which
/// need no administrator rights. Every call answers false on failure instead of throwing.
/// </summary>
internal static class FileAssoc
{
    private const string Ext = ".rslbl";
    private const string ProgId = "RollSmith.Label";
    private const string Classes = @"Software\Classes\";

    public static string ExePath =>
        Assembly.GetEntryAssembly()?.Location is { Length: > 0 } loc
            ? loc : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RollSmith.exe");

    private static string Command => $"\"{ExePath}\" \"%1\"";

    /// <summary>The extension points at our class and that class has an open command.</summary>
    public static bool IsRegistered()
    {
        try
        {
            using var ext = Registry.CurrentUser.OpenSubKey(Classes + Ext);
            return ext?.GetValue("") as string == ProgId && RegisteredCommand() != null;
        }
        catch { return false; }
    }

    /// <summary>Registered, but for an exe at another path (the program moved).</summary>
    public static bool NeedsPathUpdate()
    {
        try { return IsRegistered() && !string.Equals(RegisteredCommand(), Command, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static string? RegisteredCommand()
    {
        using var cmd = Registry.CurrentUser.OpenSubKey(Classes + ProgId + @"\shell\open\command");
        return cmd?.GetValue("") as string;
    }

    public static bool Register()
    {
        try
        {
            using (var ext = Registry.CurrentUser.CreateSubKey(Classes + Ext)) ext.SetValue("", ProgId);
            using (var cls = Registry.CurrentUser.CreateSubKey(Classes + ProgId)) cls.SetValue("", Loc.T("assoc.fileType"));
            using (var icon = Registry.CurrentUser.CreateSubKey(Classes + ProgId + @"\DefaultIcon")) icon.SetValue("", $"\"{ExePath}\",0");
            using (var cmd = Registry.CurrentUser.CreateSubKey(Classes + ProgId + @"\shell\open\command")) cmd.SetValue("", Command);
            NotifyShell();
            return true;
        }
        catch (Exception ex) { DebugLog.Error("ASSOC", ex); return false; }
    }

    public static bool Unregister()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgId, false);
            // The extension key is left alone when another program has taken it over since.
            bool ours;
            using (var ext = Registry.CurrentUser.OpenSubKey(Classes + Ext)) ours = ext?.GetValue("") as string == ProgId;
            if (ours) Registry.CurrentUser.DeleteSubKeyTree(Classes + Ext, false);
            NotifyShell();
            return true;
        }
        catch (Exception ex) { DebugLog.Error("ASSOC", ex); return false; }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>Explorer caches associations; this makes it read them again (Windows only).</summary>
    private static void NotifyShell()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
    }
}
