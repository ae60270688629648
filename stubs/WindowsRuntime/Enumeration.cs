// Stand-in for the Windows Runtime API (Windows.Devices.Enumeration) and a Niimbot printer: only what RollSmith calls.
using System.Collections.Generic;
using Windows.Foundation;
using WindowsRuntimeStub;

namespace Windows.Devices.Enumeration;

public sealed class DeviceInformationPairing
{
    /// <summary>
    /// Always true in this stub; the Windows Runtime reports the device's actual pairing state.
    /// </summary>
    public bool IsPaired => true;
}

public sealed class DeviceInformation
{
    private const string SignalKey = "System.Devices.Aep.SignalStrength";

    private DeviceInformation(string id, IReadOnlyDictionary<string, object> properties)
    {
        Id = id;
        Properties = properties;
    }

    public string Id { get; }
    public DeviceInformationPairing Pairing { get; } = new();
    public IReadOnlyDictionary<string, object> Properties { get; }

    internal static DeviceInformation ForPrinter(bool withSignal) => new(D110.DeviceId,
        withSignal ? new Dictionary<string, object> { [SignalKey] = (int)D110.Rssi } : new Dictionary<string, object>());

    /// <summary>The printer is the only paired device, whatever the filter asks for.</summary>
    public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter) =>
        AsyncOperation.Done<IReadOnlyList<DeviceInformation>>([ForPrinter(withSignal: false)]);

    /// <summary>
    /// additionalProperties is ignored here, whereas the Windows Runtime fills Properties with the
    /// requested keys.
    /// </summary>
    public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string id, IEnumerable<string> additionalProperties) =>
        AsyncOperation.Done(id == D110.DeviceId
            ? ForPrinter(withSignal: true)
            : new DeviceInformation(id, new Dictionary<string, object>()));
}
