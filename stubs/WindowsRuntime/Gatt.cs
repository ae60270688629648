// Stand-in for the Windows Runtime API (Windows.Devices.Bluetooth.GenericAttributeProfile) and a Niimbot printer: only what RollSmith calls.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;
using WindowsRuntimeStub;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

[Flags]
public enum GattCharacteristicProperties
{
    None = 0,
    WriteWithoutResponse = 4,
    Write = 8,
    Notify = 16,
}

public enum GattCommunicationStatus { Success }

public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) => Services = services;

    /// <summary>
    /// Status is always Success in this stub; the Windows Runtime can also report Unreachable,
    /// ProtocolError or AccessDenied.
    /// </summary>
    public GattCommunicationStatus Status => GattCommunicationStatus.Success;
    public byte? ProtocolError => null;
    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) => Characteristics = characteristics;

    public GattCommunicationStatus Status => GattCommunicationStatus.Success;
    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattWriteResult
{
    public GattCommunicationStatus Status => GattCommunicationStatus.Success;
    public byte? ProtocolError => null;
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattDeviceService : IDisposable
{
    private readonly GattCharacteristic _characteristic;

    internal GattDeviceService(Guid uuid, GattCharacteristic characteristic)
    {
        Uuid = uuid;
        _characteristic = characteristic;
    }

    public Guid Uuid { get; }

    /// <summary>
    /// cacheMode is ignored, and the single characteristic is always returned.
    /// </summary>
    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
        AsyncOperation.Done(new GattCharacteristicsResult([_characteristic]));

    /// <summary>The service belongs to the printer, which outlives every connection.</summary>
    public void Dispose() { }
}

/// <summary>Writes go to the simulated printer; its answers come back as ValueChanged.</summary>
public sealed class GattCharacteristic
{
    private readonly Action<byte[]> _write;

    internal GattCharacteristic(Guid uuid, GattCharacteristicProperties properties, Action<byte[]> write)
    {
        Uuid = uuid;
        CharacteristicProperties = properties;
        _write = write;
    }

    public Guid Uuid { get; }
    public GattCharacteristicProperties CharacteristicProperties { get; }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    /// <summary>
    /// The value is ignored, and ValueChanged fires whether or not notifications were enabled. A
    /// real device notifies only after the descriptor is set to Notify.
    /// </summary>
    public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value) =>
        AsyncOperation.Done(GattCommunicationStatus.Success);

    /// <summary>
    /// writeOption is ignored. The stub also casts the buffer to its own ByteBuffer, so any other
    /// IBuffer throws.
    /// </summary>
    public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
    {
        _write(((ByteBuffer)value).Bytes);
        return AsyncOperation.Done(new GattWriteResult());
    }

    internal void Notify(byte[] value) => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
}

public sealed class GattSession : IDisposable
{
    private GattSession() { }

    /// <summary>The ATT minimum, so BleTransport keeps 20-byte chunks and longer packets arrive split.</summary>
    public ushort MaxPduSize => 23;
    public bool MaintainConnection { get; set; }

    public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) => AsyncOperation.Done(new GattSession());

    public void Dispose() { }
}
