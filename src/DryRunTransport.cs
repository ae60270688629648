namespace RollSmith;

/// <summary>
/// Geen echte printer: vangt alle verzonden bytes op in een geheugenbuffer om een pakket te
/// testen zonder iets te printen.
/// </summary>
internal sealed class DryRunTransport : IPrinterTransport
{
    private readonly MemoryStream _capture = new();

    public string Name => "Droog";
    public bool ExpectsReplies => false;
    /// <summary>
    /// This transport raises no events. Subscriptions are accepted and discarded.
    /// </summary>
    public event Action<byte[]>? DataReceived { add { } remove { } }
    public event Action<string>? Disconnected { add { } remove { } }

    /// <summary>
    /// There is nothing to connect to. Any address succeeds immediately.
    /// </summary>
    public Task ConnectAsync(ulong address) => Task.CompletedTask;

    public Task WriteAsync(byte[] data)
    {
        _capture.Write(data, 0, data.Length);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The file holds every byte written since construction, concatenated without chunk boundaries.
    /// </summary>
    public void SaveCapture(string path) => File.WriteAllBytes(path, _capture.ToArray());

    public void Dispose() => _capture.Dispose();
}
