/*
 * Checks a web update script for new versions, fetches its changelog and downloads the installer
 * it points to. UpdateSettings builds the query URLs. CheckAsync and ChangelogAsync fetch the
 * reply text through one shared HttpClient with size and encoding limits, and Parse turns that
 * text into an UpdateReply. For a Download reply, Parse has already resolved and vetted the link.
 * DownloadAsync then fetches it into a temporary folder and keeps it only if it starts with 'MZ'.
 * Every failure surfaces as an UpdateException with a localized message, so callers can show
 * Message as is.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace RollSmith;

/// <summary>Web update settings.</summary>
internal static class UpdateSettings
{
    /// <summary>Web script URL; the query parameters are appended with '&amp;'.</summary>
    public static string BaseUrl => AppInfo.UpdateBaseUrl;
    /// <summary>Program ID at the update script.</summary>
    public static int ProgId => AppInfo.UpdateProgId;
    /// <summary>This build's version ID.</summary>
    public static int VersionId => AppInfo.UpdateVersionId;
    /// <summary>
    /// Sent as the User-Agent on every request of the shared client: "RollSmith/" followed by
    /// AppInfo.VersionNumber.
    /// </summary>
    public static string UserAgent => "RollSmith/" + AppInfo.VersionNumber;
    /// <summary>Asks for English text unless the UI language is Dutch (&amp;taal=en).</summary>
    private static string LanguageParam => Loc.CurrentCode.StartsWith("nl", StringComparison.OrdinalIgnoreCase) ? "" : "&taal=en";
    /// <summary>
    /// Every URL is BaseUrl plus progid, actie and versie; since these begin with '&amp;', BaseUrl
    /// must already carry a query string.
    /// </summary>
    private static string Common(string action) => $"{BaseUrl}&progid={ProgId}&actie={action}&versie={VersionId}";
    /// <summary>
    /// The beta and alpha flags are added independently, and the language parameter comes last;
    /// CheckUrl(true, false) ends in "&amp;versie=&lt;VersionId&gt;&amp;beta=1", plus
    /// "&amp;taal=en" unless the UI is Dutch.
    /// </summary>
    public static string CheckUrl(bool beta, bool alpha) => Common("versiecontrole") + (beta ? "&beta=1" : "") + (alpha ? "&alpha=1" : "") + LanguageParam;
    /// <summary>
    /// Same layout as CheckUrl; only the actie value differs.
    /// </summary>
    public static string ChangelogUrl(bool beta, bool alpha) => Common("changelog") + (beta ? "&beta=1" : "") + (alpha ? "&alpha=1" : "") + LanguageParam;
}

/// <summary>
/// Which command Parse found; Download is the only kind that carries a Url.
/// </summary>
internal enum UpdateReplyKind
{
    Text,
    Download,
    Changelog
}

/// <summary>
/// Taken from the icon field of TEXT and DOWNLOAD replies; CHANGELOG replies always use Info.
/// </summary>
internal enum UpdateIcon
{
    Info,
    CheckMark,
    Error
}

/// <summary>Talks to the update web script.</summary>
internal static class UpdateClient
{
    /// <summary>
    /// One client for the whole process, shared by the text requests and the installer download, so
    /// its 30-second timeout and User-Agent apply to all of them.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Limit for a text reply, in bytes (1,000,000, not 1 MiB), checked against both the
    /// Content-Length header and the bytes actually read.
    /// </summary>
    private const long MaxTextBytes = 1 * 1000 * 1000;

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(UpdateSettings.UserAgent);
        return c;
    }

    /// <summary>Check for updates; beta/alpha are the opt-in channel flags.</summary>
    public static async Task<UpdateReply> CheckAsync(bool beta, bool alpha, CancellationToken ct = default)
    {
        // The configuration check runs before any request, so an unconfigured build fails without
        // network traffic; a ProgId of zero or below counts as unconfigured.
        if (string.IsNullOrWhiteSpace(UpdateSettings.BaseUrl) || UpdateSettings.ProgId <= 0)
            throw new UpdateException(Loc.T("upd.err.notConfigured"));
        // Parse does not check that the reply kind matches the request, so a version check can
        // return a Download, Text or Changelog reply.
        return Parse(await GetTextAsync(UpdateSettings.CheckUrl(beta, alpha), ct));
    }

    /// <summary>Fetch the changelog as plain text.</summary>
    public static async Task<UpdateReply> ChangelogAsync(bool beta, bool alpha, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(UpdateSettings.BaseUrl) || UpdateSettings.ProgId <= 0)
            throw new UpdateException(Loc.T("upd.err.notConfigured"));
        // As in CheckAsync, the kind returned comes from the reply itself, not from the request.
        return Parse(await GetTextAsync(UpdateSettings.ChangelogUrl(beta, alpha), ct));
    }

    /// <summary>Parses one web reply (DOWNLOAD/TEXT/CHANGELOG command). Anything else throws.</summary>
    public static UpdateReply Parse(string? raw)
    {
        // Strip a UTF-8 BOM and surrounding whitespace.
        string s = (raw ?? "").TrimStart('\uFEFF').Trim();
        // Null, empty and whitespace-only replies all end here.
        if (s.Length == 0) throw new UpdateException(Loc.T("upd.err.empty"));

        // A plain text or HTML error page has no command.
        var begins = new[] { "DOWNLOAD", "TEXT", "CHANGELOG" }
            .Select(k => (key: k, pos: s.IndexOf(k + "|", StringComparison.Ordinal)))
            .Where(x => x.pos >= 0)
            .OrderBy(x => x.pos)
            .ToList();
        // No command anywhere: a reply starting with '<' or containing "<html" gets the HTML
        // message, and anything else gets the generic one.
        if (begins.Count == 0)
            throw new UpdateException(Loc.T(s.StartsWith("<", StringComparison.Ordinal) || s.Contains("<html", StringComparison.OrdinalIgnoreCase)
                ? "upd.err.html" : "upd.err.unexpected"));

        // The earliest command wins and anything before it is skipped; in "x TEXT|INFO|Hi" the
        // match is TEXT at position 2, and rest becomes "INFO|Hi".
        var (kind, pos) = begins[0];
        string rest = s[(pos + kind.Length + 1)..];

        switch (kind)
        {
            // CHANGELOG: the rest (CRLF or LF) is plain text for a multiline field.
            case "CHANGELOG":
                // Trim removes only outer whitespace; inner line breaks stay as sent.
                return new UpdateReply(UpdateReplyKind.Changelog, UpdateIcon.Info, rest.Trim(), null);

            // TEXT: a following TEXT| command is cut off.
            case "TEXT":
                {
                    int cut = rest.IndexOf("TEXT|", StringComparison.Ordinal);
                    if (cut >= 0) rest = rest[..cut];
                    // Only the first bar splits: "CHKMARK|Up to date" gives icon CHKMARK and
                    // message "Up to date", while "Up to date" alone gives the Info icon with the
                    // whole text as message.
                    int bar = rest.IndexOf('|');
                    string icon = bar < 0 ? "INFO" : rest[..bar];
                    string msg = (bar < 0 ? rest : rest[(bar + 1)..]).Trim();
                    return new UpdateReply(UpdateReplyKind.Text, IconOf(icon), msg, null);
                }

            // DOWNLOAD|ICON|MESSAGE|LINK
            default:
                {
                    // The icon ends at the first bar and the link starts after the last, so bars
                    // inside the message survive; "INFO|New | better|x.exe" gives the message "New
                    // | better". Fewer than two bars rejects the reply.
                    int b1 = rest.IndexOf('|');
                    int b2 = rest.LastIndexOf('|');
                    if (b1 < 0 || b2 <= b1)
                        throw new UpdateException(Loc.T("upd.err.unexpected"));
                    string icon = rest[..b1];
                    string msg  = rest[(b1 + 1)..b2].Trim();
                    // Only the first whitespace-separated token after the last bar is the link, so
                    // trailing words or lines are dropped; an empty token makes ResolveUrl throw.
                    string link = rest[(b2 + 1)..].Trim().Split(new[] { '\r', '\n', ' ', '\t' },
                                                                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    return new UpdateReply(UpdateReplyKind.Download, IconOf(icon), msg, ResolveUrl(link));
                }
        }
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; unknown or empty names fall back to Info.
    /// </summary>
    private static UpdateIcon IconOf(string name) => name.Trim().ToUpperInvariant() switch
    {
        "ERROR" => UpdateIcon.Error,
        "CHKMARK" => UpdateIcon.CheckMark,
        _ => UpdateIcon.Info
    };

    /// <summary>
    /// The DOWNLOAD link is allowed to be a full URL OR a path ON THE SAME SERVER.
    /// → Absolute http(s) URL; plain http only on the update script's own server (its scheme, host and port).
    /// </summary>
    private static string ResolveUrl(string link)
    {
        // A link that is not an absolute URI, or that parses as a file URI, is resolved against
        // BaseUrl, so "/files/setup.exe" lands on the script's own server.
        if (link.Length == 0) throw new UpdateException(Loc.T("upd.err.badLink"));
        // Mono reads a "/path" link as an absolute file:// URI: that one too is a path on the server.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.IsFile)
            if (!Uri.TryCreate(new Uri(UpdateSettings.BaseUrl), link, out uri))
                throw new UpdateException(Loc.T("upd.err.badLink"));
        // A relative link inherits BaseUrl's scheme, so it passes this check whenever BaseUrl is
        // http or https.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) // never blindly fetch a file:// or ftp:// link
            throw new UpdateException(Loc.T("upd.err.badLink"));
        // An installer is run: it is not fetched without TLS from a server other than the script's.
        if (uri.Scheme != Uri.UriSchemeHttps && Uri.Compare(uri, new Uri(UpdateSettings.BaseUrl), UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            throw new UpdateException(Loc.T("upd.err.badLink"));
        // Returned absolute and escaped: https links may point to any host, while plain http links
        // survive only if their scheme, host and port equal BaseUrl's.
        return uri.AbsoluteUri;
    }

    // ------------------------------------------------------------------ HTTP

    private static async Task<string> GetTextAsync(string url, CancellationToken ct)
    {
        // The full URL, query included, goes to the debug log.
        DebugLog.Info("UPDATE", "GET " + url);
        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be size-limited
            // while streaming. A cancellation while the caller's token is not cancelled comes from
            // the client's own timeout and becomes the timeout message; a caller cancellation
            // passes through unchanged.
            resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new UpdateException(Loc.T("upd.err.timeout")); }
        catch (HttpRequestException ex) { throw new UpdateException(Translate(ex), ex); }

        using (resp)
        {
            // Any non-2xx status ends the request with a localized status message, and the using
            // block still disposes the response.
            if (!resp.IsSuccessStatusCode)
                throw new UpdateException(StatusMessage(resp.StatusCode));

            // A declared length over the limit fails before any body is read; a missing length is
            // handled by ReadLimitedAsync instead.
            if (resp.Content.Headers.ContentLength is { } cl && cl > MaxTextBytes)
                throw new UpdateException(Loc.T("upd.err.tooLarge"));

            try
            {
                using (Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                {
                    // Errors while reading are mapped as for the request itself, and an
                    // IOException from the stream becomes the connection message.
                    byte[] bytes = await ReadLimitedAsync(stream, MaxTextBytes, ct).ConfigureAwait(false);
                    // The charset may be null, in which case Decode tries UTF-8 and then Latin-1.
                    string text = Decode(bytes, resp.Content.Headers.ContentType?.CharSet);
                    // Replacing each CR and LF with one space keeps the length, so the
                    // 400-character slice stays in range; longer replies get "..." appended.
                    DebugLog.Info("UPDATE", "Reply: " + text.Replace("\r", " ").Replace("\n", " ")[..Math.Min(400, text.Length)] + (text.Length > 400 ? "..." : ""));
                    return text;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new UpdateException(Loc.T("upd.err.timeout")); }
            catch (HttpRequestException ex) { throw new UpdateException(Translate(ex), ex); }
            catch (IOException ex) { throw new UpdateException(Loc.T("upd.err.connection"), ex); }
        }
    }

    /// <summary>
    /// Copies in 8 KB chunks and fails once the total exceeds max; because the check follows each
    /// write, up to max plus one chunk is held before failing.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(Stream s, long max, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        int n;
        while ((n = await s.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buf, 0, n);
            // With max at 1,000,000, a reply of exactly 1,000,000 bytes passes, and one byte more
            // throws.
            if (ms.Length > max) throw new UpdateException(Loc.T("upd.err.tooLarge"));
        }
        return ms.ToArray();
    }

    /// <summary>
    /// A header charset naming a known encoding wins. A missing or unknown one falls to strict
    /// UTF-8, which throws on invalid bytes, and then to Latin-1, which decodes any byte. Every
    /// path strips a leading BOM and outer whitespace.
    /// </summary>
    private static string Decode(byte[] bytes, string? charset)
    {
        Encoding? enc = null;
        if (!string.IsNullOrWhiteSpace(charset))
            try { enc = Encoding.GetEncoding(charset.Trim().Trim('"')); } catch { enc = null; }
        if (enc is not null) return enc.GetString(bytes).TrimStart('\uFEFF').Trim();
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF').Trim();
        }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes).TrimStart('\uFEFF').Trim(); }
    }

    /// <summary>
    /// For example, 502 and 503 both get the 5xx message with their code, while 401 gets the
    /// generic one with 401.
    /// </summary>
    private static string StatusMessage(HttpStatusCode code) => (int)code switch
    {
        404 => Loc.T("upd.err.http404"),
        403 => Loc.T("upd.err.http403"),
        >= 500 => Loc.T("upd.err.http5xx", (int)code),
        _ => Loc.T("upd.err.httpOther", (int)code)
    };

    /// <summary>
    /// Walks the inner-exception chain from the outermost exception: the first TLS authentication
    /// error or socket error decides the message, and anything else gets the connection message.
    /// </summary>
    private static string Translate(HttpRequestException ex)
    {
        for (Exception? x = ex; x is not null; x = x.InnerException)
        {
            if (x is AuthenticationException) return Loc.T("upd.err.tls");
            if (x is SocketException) return Loc.T("upd.err.connection");
        }
        return Loc.T("upd.err.connection");
    }

    /// <summary>
    /// Downloads the installer from a DOWNLOAD reply LINK to %TEMP% and verifies
    /// that the file really is a Windows program ('MZ' check before starting anything).
    /// → Path of the downloaded file.
    /// </summary>
    public static async Task<string> DownloadAsync(string url, IProgress<int> progress, CancellationToken ct)
    {
        // A fixed folder under the temp path, deleted wholesale first so that only the newest
        // download stays there; a failed delete is only logged.
        string dir = Path.Combine(Path.GetTempPath(), "RollSmith-update");
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { DebugLog.Info("UPDATE", "Old downloads not removed: " + ex.Message); }
        Directory.CreateDirectory(dir);
        DebugLog.Info("UPDATE", "Download " + url);

        HttpResponseMessage resp;
        // Same request and error mapping as GetTextAsync, including the timeout case.
        try { resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new UpdateException(Loc.T("upd.err.timeout")); }
        catch (HttpRequestException ex) { throw new UpdateException(Translate(ex), ex); }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode) throw new UpdateException(StatusMessage(resp.StatusCode));

            // A text (HTML) reply instead of the program.
            string? mime = resp.Content.Headers.ContentType?.MediaType;
            if (mime is not null && (mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || mime.Contains("html", StringComparison.OrdinalIgnoreCase)))
                throw new UpdateException(Loc.T("upd.err.notProgram"));

            string name = FileNameFrom(resp, url);
            string path = Path.Combine(dir, name);
            // Set to -1 when the server sends no length; in that case no percentages are reported
            // until the final 100.
            long total = resp.Content.Headers.ContentLength ?? -1;

            // A caller cancellation removes the partial file and rethrows the original exception;
            // HTTP and IO failures remove it too and become the connection message.
            try
            {
                using (Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    long done = 0;
                    int last = -1, n;
                    while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        done += n;
                        if (total > 0)
                        {
                            // Integer percent of bytes so far, capped at 100 if more arrives than
                            // declared; for example, 81,920 of 2,000,000 bytes gives 4. A value is
                            // reported only when it changes.
                            int pct = (int)Math.Min(100, done * 100 / total);
                            if (pct != last) { last = pct; progress.Report(pct); }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { TryDelete(path); throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            { TryDelete(path); throw new UpdateException(Loc.T("upd.err.connection"), ex); }

            // Runs after both streams are closed; a file that is too short or unreadable fails the
            // check and is deleted.
            if (!StartsWithMz(path))
            {
                TryDelete(path);
                throw new UpdateException(Loc.T("upd.err.notProgram"));
            }
            // Sent even when no percentages were reported because the length was unknown.
            progress.Report(100);
            DebugLog.Info("UPDATE", "Downloaded: " + path);
            return path;
        }
    }

    /// <summary>
    /// ReadByte returns -1 at end of file, so files under two bytes never match; any open or read
    /// error also counts as no match.
    /// </summary>
    private static bool StartsWithMz(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            return f.ReadByte() == 'M' && f.ReadByte() == 'Z';
        }
        catch { return false; }
    }

    /// <summary>
    /// Deletion errors are ignored so that the caller's own error is what propagates.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    /// <summary>Filename from Content-Disposition, then from the URL; never path junk.</summary>
    private static string FileNameFrom(HttpResponseMessage resp, string url)
    {
        // FileNameStar takes priority over the plain filename; without either, the last segment of
        // the URL path is used.
        string? name = resp.Content.Headers.ContentDisposition?.FileNameStar
                    ?? resp.Content.Headers.ContentDisposition?.FileName;
        if (string.IsNullOrWhiteSpace(name))
            try { name = Path.GetFileName(new Uri(url).AbsolutePath); } catch { name = null; }
        name = (name ?? "").Trim().Trim('"');
        // Directory parts are dropped, so "a/b/setup.exe" becomes "setup.exe".
        name = Path.GetFileName(name); // basename only
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), "");
        // Anything not ending in .exe, such as "setup.msi" or an empty name, is replaced by the
        // fixed name RollSmith-Setup.exe.
        if (name.Length == 0 || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = "RollSmith-Setup.exe";
        return name;
    }
}

/// <summary>One parsed reply of the update script; Url is the absolute download link.</summary>
internal sealed record UpdateReply(UpdateReplyKind Kind, UpdateIcon Icon, string Text, string? Url);

/// <summary>An update failure whose message is already in the user's language.</summary>
internal sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying HTTP, IO or TLS error as InnerException.
    /// </summary>
    public UpdateException(string message, Exception inner) : base(message, inner) { }
}
