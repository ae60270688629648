// Stand-in for the Windows Runtime API (Windows.Storage.Streams) and a Niimbot printer: only what RollSmith calls.
namespace Windows.Storage.Streams;

public interface IBuffer
{
}

/// <summary>The buffers here are plain byte arrays.</summary>
internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;
}

public sealed class DataReader
{
    private readonly byte[] _bytes;
    private int _pos;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public uint UnconsumedBufferLength => (uint)(_bytes.Length - _pos);

    public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

    public void ReadBytes(byte[] value)
    {
        System.Array.Copy(_bytes, _pos, value, 0, value.Length);
        _pos += value.Length;
    }
}

public sealed class DataWriter
{
    private readonly System.IO.MemoryStream _data = new();

    public void WriteBytes(byte[] value) => _data.Write(value, 0, value.Length);

    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer(_data.ToArray());
        _data.SetLength(0);
        return buffer;
    }
}
