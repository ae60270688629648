using System.Globalization;
using System.Text;

namespace RollSmith;

/// <summary>
/// Log lines to a dated file in <see cref="AppInfo.LogDir"/>, kept in memory too so the log
/// panel can show what was written before it opened.
/// </summary>
internal static class DebugLog
{
    private const int BufferLines = 2000;
    private static readonly object Gate = new();
    private static readonly Queue<string> Recent = new();
    private static StreamWriter? _file;

    public static event Action<string>? LineWritten;

    public static void Init()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AppInfo.LogDir);
                var path = Path.Combine(AppInfo.LogDir, $"rollsmith-{DateTime.Now:yyyyMMdd}.log");
                _file = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch { _file = null; }   // no log file is no reason to stop the program
        }
        Info("APP", $"RollSmith {AppInfo.VersionNumber} started");
    }

    public static void Info(string tag, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {message}";
        lock (Gate)
        {
            Recent.Enqueue(line);
            while (Recent.Count > BufferLines) Recent.Dequeue();
            try { _file?.WriteLine(line); } catch { }
        }
        LineWritten?.Invoke(line);
    }

    public static void Error(string tag, Exception ex) => Info(tag, "ERROR " + ex);

    public static IEnumerable<string> Buffered()
    {
        lock (Gate) return Recent.ToArray();
    }

    public static string Hex(byte[] data) =>
        string.Join(" ", data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>Deletes log files past the newest keepCount and older than keepDays (0 = no limit).</summary>
    public static void Cleanup(int keepCount, int keepDays)
    {
        try
        {
            if (!Directory.Exists(AppInfo.LogDir)) return;
            var files = new DirectoryInfo(AppInfo.LogDir).GetFiles("rollsmith-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                bool tooMany = keepCount > 0 && i >= keepCount;
                bool tooOld = keepDays > 0 && files[i].LastWriteTimeUtc < DateTime.UtcNow.AddDays(-keepDays);
                // The open file of today is never deleted.
                if ((tooMany || tooOld) && files[i].LastWriteTime.Date != DateTime.Today) files[i].Delete();
            }
        }
        catch (Exception ex) { Info("LOG", "Cleanup failed: " + ex.Message); }
    }
}
