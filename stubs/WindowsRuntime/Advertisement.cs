// Stand-in for the Windows Runtime API (Windows.Devices.Bluetooth.Advertisement) and a Niimbot printer: only what RollSmith calls.
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using WindowsRuntimeStub;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode { Passive, Active }

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string? localName) => LocalName = localName;

    public string? LocalName { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEAdvertisement advertisement, ulong address, short rssi)
    {
        Advertisement = advertisement;
        BluetoothAddress = address;
        RawSignalStrengthInDBm = rssi;
    }

    public BluetoothLEAdvertisement Advertisement { get; }
    public ulong BluetoothAddress { get; }
    public short RawSignalStrengthInDBm { get; }
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
    public BluetoothError Error => BluetoothError.Success;
}

/// <summary>While started, hears the simulated printer advertise about once a second.</summary>
public sealed class BluetoothLEAdvertisementWatcher
{
    private readonly object _gate = new();
    private Timer? _timer;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        // Timer callbacks run on thread-pool threads, like the real watcher's events.
        lock (_gate) _timer ??= new Timer(_ => Advertise(), null, 100, 1000);
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_timer is null) return;
            _timer.Dispose();
            _timer = null;
        }
        Task.Run(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs()));
    }

    private void Advertise()
    {
        // A tick already queued when Stop ran is dropped.
        lock (_gate) if (_timer is null) return;
        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(
            new BluetoothLEAdvertisement(D110.Name), D110.Address, D110.Rssi));
    }
}
