using System.Configuration;
using System.Diagnostics;

namespace RollSmith;

/// <summary>
/// Help: the documentation pages on the website (appSetting "WebsiteUrl" in App.config), one page
/// per topic under &lt;website&gt;/docs/, opened in the browser; F1 opens the page of the focused tab.
/// </summary>
internal static class Docs
{
    public static string Website => (ConfigurationManager.AppSettings["WebsiteUrl"] ?? "").Trim().TrimEnd('/');

    /// <summary>The website's host name, for the menu text.</summary>
    public static string WebsiteHost =>
        Uri.TryCreate(Website, UriKind.Absolute, out var u) ? u.Host : Website;

    /// <summary>Opens the documentation page of a topic, or its start page when there is none.</summary>
    public static void Open(string? topic = null) =>
        Browse(Website.Length == 0 ? "" : Website + "/docs/" + (topic is { Length: > 0 } ? Uri.EscapeDataString(topic) : ""));

    public static void OpenWebsite() => Browse(Website);

    private static void Browse(string url)
    {
        if (url.Length == 0) { DebugLog.Info("DOCS", "No WebsiteUrl in App.config"); return; }
        try { Process.Start(OpenerFor(url))?.Dispose(); }
        catch (Exception ex) { DebugLog.Error("DOCS", ex); }
    }

    /// <summary>
    /// The start of an address or folder in the desktop's handler. Mono's shell-execute no longer
    /// hands them to the desktop, so off Windows xdg-open is started with the address.
    /// </summary>
    public static ProcessStartInfo OpenerFor(string target) =>
        Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false };

    /// <summary>F1 while a tab strip has the focus opens the topic of its selected page.</summary>
    public static void AttachToTabs(TabControl tabs, Func<TabPage, string?> topicOf)
    {
        tabs.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.F1 || e.Modifiers != Keys.None) return;
            e.Handled = true;
            Open(tabs.SelectedTab is { } page ? topicOf(page) : null);
        };
    }

    /// <summary>F1 anywhere else in the form opens the topic the form names (null = start page).</summary>
    public static void WireF1(Form form, Func<string?> topic)
    {
        form.KeyPreview = true;
        form.KeyDown += (_, e) =>
        {
            // The form sees keys first; a focused tab strip is left to AttachToTabs.
            if (e.KeyCode != Keys.F1 || e.Modifiers != Keys.None || Focused(form) is TabControl) return;
            e.Handled = true;
            Open(topic());
        };
    }

    private static Control? Focused(Form form)
    {
        Control? c = form.ActiveControl;
        while (c is ContainerControl { ActiveControl: { } inner }) c = inner;
        return c;
    }
}
