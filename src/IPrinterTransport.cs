/*
 * Disposable printer link: connect to a numeric address, write bytes, and get incoming data and
 * disconnects as events.
 */
namespace RollSmith;

internal interface IPrinterTransport : IDisposable
{
    string Name { get; }
    bool ExpectsReplies { get; }
    event Action<byte[]> DataReceived;
    event Action<string> Disconnected;
    Task ConnectAsync(ulong address);
    Task WriteAsync(byte[] data);
}
