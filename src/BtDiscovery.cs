/*
 * Collects nearby Bluetooth LE devices by running an active advertisement watcher for a fixed
 * time, then adding the devices Windows already has paired, and returns them as records with name,
 * address and optional signal strength. Advertisements arrive on other threads, so the watcher
 * callback, the paired-device merge and the final snapshot all lock the same name dictionary,
 * which also guards the signal-strength dictionary. The result has one entry per address.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;

namespace RollSmith;

/// <summary>Gevonden Bluetooth-apparaat; een lege naam wordt als "naamloos" getoond.</summary>
sealed record BtDevice(string Name, ulong Address, short? Rssi = null)
{
    /// <summary>
    /// Takes the first six bytes BitConverter yields (the low-order ones on a little-endian
    /// machine) and reverses them so the most significant byte comes first, e.g. 0x001A7DDA7113
    /// becomes 00:1A:7D:DA:71:13.
    /// </summary>
    public static string FormatAddress(ulong a) =>
        string.Join(":", BitConverter.GetBytes(a).Take(6).Reverse().Select(b => b.ToString("X2")));
    public override string ToString() => (Name.Length > 0 ? Name : Loc.T("dev.unnamed")) + "  [" + FormatAddress(Address) + "]";
}

static class BtDiscovery
{
    /// <summary>
    /// Scant gedurende <paramref name="seconds"/> naar BLE-apparaten en voegt daarna de reeds
    /// in Windows gekoppelde BLE-apparaten toe (die adverteren niet altijd). Weergave "Naam  [XX:XX:...]".
    /// </summary>
    public static async Task<List<BtDevice>> ScanBleAsync(int seconds)
    {
        var found = new Dictionary<ulong, string>();
        var rssis = new Dictionary<ulong, short>();
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, e) =>
        {
            string name = e.Advertisement.LocalName ?? "";
            lock (found)
            {
                // The first name seen for an address is kept, and only a non-empty name may
                // replace an empty one, so a later advertisement without a local name never erases
                // a known name.
                if (!found.TryGetValue(e.BluetoothAddress, out var prev) || (prev.Length == 0 && name.Length > 0))
                    found[e.BluetoothAddress] = name;
                // Only negative readings are stored, so 0 or positive values are ignored; the
                // latest negative reading wins.
                if (e.RawSignalStrengthInDBm < 0) rssis[e.BluetoothAddress] = e.RawSignalStrengthInDBm;
            }
        };
        watcher.Stopped += (_, e) => DebugLog.Info("BLE", $"Zoeker gestopt: {e.Error}");
        DebugLog.Info("BLE", $"Zoeken naar BLE-apparaten ({seconds} s)...");
        watcher.Start();
        // Zero or negative seconds still give a one-second scan.
        await Task.Delay(Math.Max(1, seconds) * 1000);
        watcher.Stop();
        // If the paired lookup fails, the error is logged and the devices found by scanning are
        // still returned.
        try
        {
            // Gekoppelde apparaten adverteren niet altijd: via de Windows-pairingdatabase zijn ze ook te vinden.
            var paired = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            foreach (var info in paired)
            {
                BluetoothLEDevice? dev = null;
                try
                {
                    dev = await BluetoothLEDevice.FromIdAsync(info.Id);
                    if (dev != null)
                    {
                        // A paired device's name overwrites the advertised one, even when it is
                        // empty.
                        lock (found) found[dev.BluetoothAddress] = dev.Name ?? "";
                        DebugLog.Info("BLE", $"Gekoppeld BLE-apparaat: {dev.Name} [{BtDevice.FormatAddress(dev.BluetoothAddress)}]");
                    }
                }
                finally { dev?.Dispose(); }
            }
        }
        catch (Exception ex) { DebugLog.Error("BLE", ex); }
        List<BtDevice> list;
        // The snapshot is taken under the lock; devices that were only found as paired, or never
        // gave a negative reading, get a null signal strength.
        lock (found) list = found.Select(kv =>
            new BtDevice(kv.Value, kv.Key, rssis.TryGetValue(kv.Key, out short r) ? r : null)).ToList();
        DebugLog.Info("BLE", $"{list.Count} apparaat/apparaten gevonden ({list.Count(d => d.Name.Length > 0)} met naam)");
        foreach (var d in list.Where(d => d.Name.Length > 0)) DebugLog.Info("BLE", "  " + d);
        return list;
    }
}
