namespace RollSmith;

/// <summary>
/// One Niimbot protocol packet: 0x55 0x55, cmd, length, data, checksum, 0xAA 0xAA.
/// </summary>
internal sealed class NiimbotPacket
{
    public byte Cmd { get; }
    public byte[] Data { get; }

    public NiimbotPacket(byte cmd, byte[] data)
    {
        Cmd = cmd;
        Data = data;
    }

    /// <summary>XOR of cmd, length and every data byte, as the printer checks it.</summary>
    public static byte Checksum(byte cmd, byte[] data, int offset, int count)
    {
        byte x = (byte)(cmd ^ count);
        for (int i = 0; i < count; i++) x ^= data[offset + i];
        return x;
    }

    public byte[] ToBytes()
    {
        var b = new byte[Data.Length + 7];
        b[0] = b[1] = 0x55;
        b[2] = Cmd;
        b[3] = (byte)Data.Length;
        Array.Copy(Data, 0, b, 4, Data.Length);
        b[4 + Data.Length] = Checksum(Cmd, Data, 0, Data.Length);
        b[5 + Data.Length] = b[6 + Data.Length] = 0xAA;
        return b;
    }

    public override string ToString() => $"0x{Cmd:X2} [{Data.Length}] {DebugLog.Hex(Data)}";
}

/// <summary>
/// Joins received bytes into packets. BLE notifications may split a packet or carry several,
/// so bytes are kept across calls.
/// </summary>
internal sealed class PacketParser
{
    private readonly List<byte> _buf = new();

    public IEnumerable<NiimbotPacket> Feed(byte[] data)
    {
        _buf.AddRange(data);
        var found = new List<NiimbotPacket>();
        while (true)
        {
            // Skip noise up to the next frame start.
            int start = 0;
            while (start + 1 < _buf.Count && !(_buf[start] == 0x55 && _buf[start + 1] == 0x55)) start++;
            if (start > 0) _buf.RemoveRange(0, start);
            if (_buf.Count < 7) break;
            int len = _buf[3];
            if (_buf.Count < len + 7) break;
            var frame = _buf.GetRange(0, len + 7).ToArray();
            bool ok = frame[len + 5] == 0xAA && frame[len + 6] == 0xAA
                      && NiimbotPacket.Checksum(frame[2], frame, 4, len) == frame[len + 4];
            if (!ok)
            {
                // A damaged frame: drop its start marker and look for the next one.
                _buf.RemoveRange(0, 2);
                continue;
            }
            found.Add(new NiimbotPacket(frame[2], frame.Skip(4).Take(len).ToArray()));
            _buf.RemoveRange(0, len + 7);
        }
        return found;
    }
}
