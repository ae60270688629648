// Stand-in for the Windows Runtime API (Windows.Devices.Bluetooth) and a Niimbot printer: only what RollSmith calls.
using System;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using WindowsRuntimeStub;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode { Cached, Uncached }

public enum BluetoothConnectionStatus { Disconnected, Connected }

public enum BluetoothError { Success }

public sealed class BluetoothDeviceId
{
    internal BluetoothDeviceId() { }
}

/// <summary>Each lookup hands out a new handle on the one simulated printer.</summary>
public sealed class BluetoothLEDevice : IDisposable
{
    private BluetoothLEDevice() { }

    public ulong BluetoothAddress => D110.Address;
    public BluetoothDeviceId BluetoothDeviceId { get; } = new();
    public BluetoothConnectionStatus ConnectionStatus => BluetoothConnectionStatus.Connected;
    public string DeviceId => D110.DeviceId;
    public string Name => D110.Name;
    public DeviceInformation DeviceInformation { get; } = DeviceInformation.ForPrinter(withSignal: false);

    /// <summary>The simulated link never drops, so the event is never raised.</summary>
    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged { add { } remove { } }

    public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address) =>
        AsyncOperation.Done(address == D110.Address ? new BluetoothLEDevice() : null);

    public static IAsyncOperation<BluetoothLEDevice?> FromIdAsync(string id) =>
        AsyncOperation.Done(id == D110.DeviceId ? new BluetoothLEDevice() : null);

    public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
        // FindAllAsync lists the printer whatever the filter says.
        "System.Devices.Aep.IsPaired:=" + pairingState;

    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
        AsyncOperation.Done(new GattDeviceServicesResult([D110.Instance.Service]));

    public void Dispose() { }
}
