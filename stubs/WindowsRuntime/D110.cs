// Stand-in for the Windows Runtime API and a Niimbot printer: the simulated D110 that the API types talk to.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace WindowsRuntimeStub;

/// <summary>
/// The one simulated D110, alive for the whole process. It reads the packets written to its
/// characteristic (55 55 cmd len data xor AA AA) and answers each as a notification.
/// </summary>
internal sealed class D110
{
    public const ulong Address = 0x03B74C219AE5;
    public const string Name = "D110-H1234567890";
    public const string DeviceId = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-03:b7:4c:21:9a:e5";
    public const short Rssi = -58;
    public static readonly D110 Instance = new();

    private const string Serial = "H1234567890";
    private const string RollBarcode = "6972842743589";
    private const string RollSerial = "PZ1G3129403571";
    private const int RollTotal = 160;
    private static readonly byte[] RollId = [0x88, 0x1D, 0x3A, 0x42, 0x7B, 0x00, 0x01, 0xE0];

    private readonly object _gate = new();
    private readonly List<byte> _inbox = [];
    private readonly GattCharacteristic _characteristic;
    private Task _outbox = Task.CompletedTask;
    private int _used = 23, _density = 3, _labelType = 1, _autoOff = 2;
    private int _copies = 1, _rows, _printed;
    // Indexed by sound item: 1 = on connecting, 2 = on switching on or off.
    private readonly byte[] _sounds = [0, 1, 1];

    private D110()
    {
        _characteristic = new GattCharacteristic(Guid.Parse("bef8d6c9-9c21-4c9e-b632-bd58c1009f9f"),
            GattCharacteristicProperties.Notify | GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse,
            Receive);
        Service = new GattDeviceService(Guid.Parse("e7810a71-73ae-499d-8c15-faa9aef0c3f2"), _characteristic);
    }

    public GattDeviceService Service { get; }

    /// <summary>Packets may arrive split over several writes or several in one write.</summary>
    private void Receive(byte[] bytes)
    {
        lock (_gate)
        {
            _inbox.AddRange(bytes);
            while (_inbox.Count >= 4)
            {
                int size = _inbox[3] + 7;
                // Not at a frame start (or no frame end where the length says): resynchronise.
                if (_inbox[0] != 0x55 || _inbox[1] != 0x55
                    || (_inbox.Count >= size && (_inbox[size - 2] != 0xAA || _inbox[size - 1] != 0xAA)))
                {
                    _inbox.RemoveAt(0);
                    continue;
                }
                if (_inbox.Count < size) return;
                byte cmd = _inbox[2], sum = _inbox[size - 3];
                var data = _inbox.GetRange(4, size - 7).ToArray();
                _inbox.RemoveRange(0, size);
                if (Checksum(cmd, data) == sum) Handle(cmd, data);
            }
        }
    }

    private void Handle(byte cmd, byte[] d)
    {
        byte arg = d.Length > 0 ? d[0] : (byte)0;
        switch (cmd)
        {
            // Heartbeat; byte 8 non-zero means lid shut and roll in.
            case 0xDC: Send(0xDD, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0); break;
            case 0x40 when Info(arg) is { } value: Send((byte)(0x40 + arg), value); break;
            case 0x1A: Send(0x1B, Roll()); break;
            case 0x21: _density = arg; Send(0x31, 1); break;
            case 0x23: _labelType = arg; Send(0x33, 1); break;
            case 0x01: _copies = 1; _printed = 0; Send(0x02, 1); break;
            case 0x20: Send(0x30, 1); break;
            case 0x03: _rows = 0; Send(0x04, 1); break;
            case 0x13:
                // Some drivers append the copy count to the dimensions.
                if (d.Length >= 6) _copies = Math.Max(1, d[4] << 8 | d[5]);
                Send(0x14, 1);
                break;
            case 0x15:
                if (d.Length >= 2) _copies = Math.Max(1, d[0] << 8 | d[1]);
                Send(0x16, 1);
                break;
            case 0x84 or 0x85: _rows++; break;
            case 0xE3:
                // Only a page with image rows feeds labels; all copies are done at once.
                if (_rows > 0) { _printed = _copies; _used += _copies; }
                Send(0xE4, 1);
                break;
            case 0xA3:
                byte pct = (byte)(_printed > 0 ? 100 : 0);
                Send(0xB3, (byte)(_printed >> 8), (byte)_printed, pct, pct);
                break;
            case 0xF3: Send(0xF4, 1); break;
            case 0x27: _autoOff = arg; Send(0x37, 1); break;
            // Sounds: [1, item, state] sets and answers 1 (changed); [2, item, 1] gets the state.
            case 0x58 when d.Length >= 3 && d[1] is 1 or 2:
                if (arg == 1) _sounds[d[1]] = d[2];
                Send(0x68, arg, d[1], arg == 1 ? (byte)1 : _sounds[d[1]]);
                break;
        }
    }

    private byte[]? Info(byte key) => key switch
    {
        0x01 => [(byte)_density],
        0x03 => [(byte)_labelType],
        0x07 => [(byte)_autoOff],
        0x08 => [0x09, 0x00],
        // Versions as big-endian hundredths: software 5.70, hardware 3.20.
        0x09 => [0x02, 0x3A],
        0x0A => [4],
        0x0B => Encoding.ASCII.GetBytes(Serial),
        0x0C => [0x01, 0x40],
        _ => null,
    };

    /// <summary>8 id bytes, barcode, serial, total (BE), used (BE), type.</summary>
    private byte[] Roll()
    {
        var roll = new List<byte>(RollId) { (byte)RollBarcode.Length };
        roll.AddRange(Encoding.ASCII.GetBytes(RollBarcode));
        roll.Add((byte)RollSerial.Length);
        roll.AddRange(Encoding.ASCII.GetBytes(RollSerial));
        roll.AddRange([(byte)(RollTotal >> 8), (byte)RollTotal, (byte)(_used >> 8), (byte)_used, 1]);
        return roll.ToArray();
    }

    private void Send(byte cmd, params byte[] data)
    {
        var frame = new byte[data.Length + 7];
        frame[0] = frame[1] = 0x55;
        frame[2] = cmd;
        frame[3] = (byte)data.Length;
        data.CopyTo(frame, 4);
        frame[data.Length + 4] = Checksum(cmd, data);
        frame[data.Length + 5] = frame[data.Length + 6] = 0xAA;
        // Chained so answers keep their order, and run later so the writer is not re-entered.
        _outbox = _outbox.ContinueWith(_ => _characteristic.Notify(frame), TaskScheduler.Default);
    }

    private static byte Checksum(byte cmd, byte[] data)
    {
        byte sum = (byte)(cmd ^ data.Length);
        foreach (var b in data) sum ^= b;
        return sum;
    }
}
