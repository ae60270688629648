// Stand-in for the maker's update web script, which can't be had here: answers RollSmith's update requests
// from a data file (updates.json), and any other path with a plain page naming it.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;

namespace UpdateServer;

/// <summary>HttpListener on localhost:port; the data file is read again for every request, so edits apply at once.</summary>
internal sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataFile;

    public StandInServer(int port, string dataFile)
    {
        _dataFile = dataFile;
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        try
        {
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
            var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(_dataFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            string path = ctx.Request.Url.AbsolutePath;
            if (data.Files.TryGetValue(path, out var file))
                Send(ctx, "application/octet-stream", File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(_dataFile)!, file)));
            else if (path == data.Script)
                Send(ctx, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ScriptReply(data, ctx.Request.QueryString)));
            else
                Send(ctx, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("RollSmith stand-in server. This page is: " + path));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try { ctx.Response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally { ctx.Response.Close(); }
    }

    private static void Send(HttpListenerContext ctx, string type, byte[] body)
    {
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>The script's reply: DOWNLOAD / TEXT for a version check, CHANGELOG for the changelog.</summary>
    private static string ScriptReply(StandInData data, NameValueCollection q)
    {
        // Without &taal=en the script speaks Dutch.
        string lang = q["taal"] ?? "nl";
        string T(Dictionary<string, string> texts) =>
            texts.TryGetValue(lang, out var t) || texts.TryGetValue("en", out t) ? t : texts.Values.FirstOrDefault() ?? "";

        if (!data.Programs.TryGetValue(q["progid"] ?? "", out var channels) || !channels.ContainsKey("stable"))
            return "TEXT|ERROR|" + T(data.UnknownProgram);
        // The newest release among the stable channel and the channels asked for (&beta=1, &alpha=1).
        var release = channels.Where(c => c.Key == "stable" || q[c.Key] == "1")
                              .Select(c => c.Value).OrderByDescending(r => r.Version).First();
        int.TryParse(q["versie"], out int versie);
        return q["actie"] switch
        {
            "versiecontrole" when versie < release.Version => $"DOWNLOAD|INFO|{T(release.Message)}|{release.Link}",
            "versiecontrole" => "TEXT|CHKMARK|" + T(data.UpToDate),
            "changelog" => "CHANGELOG|" + T(release.Changelog),
            _ => "TEXT|ERROR|" + T(data.UnknownAction)
        };
    }
}

/// <summary>updates.json: texts are keyed by language ("nl", "en"); Files maps URL paths to files beside the data file.</summary>
internal sealed class StandInData
{
    public string Script { get; set; } = "/update.php";
    public Dictionary<string, Dictionary<string, Release>> Programs { get; set; } = new();
    public Dictionary<string, string> UpToDate { get; set; } = new();
    public Dictionary<string, string> UnknownProgram { get; set; } = new();
    public Dictionary<string, string> UnknownAction { get; set; } = new();
    public Dictionary<string, string> Files { get; set; } = new();
}

/// <summary>One channel's latest release.</summary>
internal sealed class Release
{
    public int Version { get; set; }
    public Dictionary<string, string> Message { get; set; } = new();
    public string Link { get; set; } = "";
    public Dictionary<string, string> Changelog { get; set; } = new();
}
