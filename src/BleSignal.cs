using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace RollSmith;

/// <summary>
/// Leest de ruwe dBm waarde van een al verbonden BLE apparaat uit (de
/// eigenschap System.Devices.Aep.SignalStrength die Windows voor verbonden
/// apparaten bijhoudt). Geeft null als het niet beschikbaar is of niet in
/// het -127..-1 bereik valt.
/// </summary>
internal static class BleSignal
{
    /// <summary>
    /// Property key, requested explicitly from Windows because it is not in the default property
    /// set.
    /// </summary>
    private const string Key = "System.Devices.Aep.SignalStrength";

    public static async Task<short?> TryReadAsync(ulong address)
    {
        try
        {
            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device is null) return null;

            // Loaded on its own because the device object does not expose signal strength.
            var info = await DeviceInformation.CreateFromIdAsync(device.DeviceId, [Key]);
            if (info.Properties.TryGetValue(Key, out var value) && value is not null)
            {
                var dbm = Convert.ToInt32(value);
                // Only -127..-1 dBm is accepted. Zero, positive values and anything at -128 or
                // below give null.
                if (dbm < 0 && dbm > -128) return (short)dbm;
            }
        }
        catch (Exception ex)
        {
            // A value that cannot be converted throws here too and also ends as null.
            DebugLog.Info("BLE", "Signal strength not available: " + ex.Message);
        }
        return null;
    }
}
