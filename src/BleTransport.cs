/*
 * Connects to a BLE printer and handles its traffic. ConnectAsync reads every GATT service without
 * using the cache and picks a characteristic: the known one if present, otherwise the first that
 * can notify and write. It then sets the write mode and the chunk size and turns on notifications.
 * ConnectAsync must finish before WriteAsync is called, because it sets _ch, _chunk and
 * _writeWithResponse. Incoming notifications are raised as DataReceived. BleAddressWatcher listens
 * passively for advertisements and raises Seen when the stored address appears.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace RollSmith;

/// <summary>
/// BLE-transport: gebruikt de bekende Niimbot-characteristic (bef8d6c9-...); anders
/// de eerste die notificeerbaar en schrijfbaar is. Schrijft in blokken van de
/// PDU-grootte min 3, met of zonder bevestiging (configureerbaar).
/// </summary>
internal sealed class BleTransport : IPrinterTransport
{
    /// <summary>
    /// If this UUID is found, it wins over any fallback, whatever order the services are enumerated
    /// in.
    /// </summary>
    private static readonly Guid NiimbotCharacteristic = Guid.Parse("bef8d6c9-9c21-4c9e-b632-bd58c1009f9f");

    private readonly ProtocolSettings _p;
    /// <summary>
    /// Every enumerated service is kept here, even one whose characteristics could not be read, so
    /// Dispose can release them all.
    /// </summary>
    private readonly List<GattDeviceService> _services = [];
    private BluetoothLEDevice? _dev;
    private GattCharacteristic? _ch;
    private GattSession? _session;
    /// <summary>
    /// Stays at 20 bytes when no GattSession is available or MaxPduSize is 23 or less.
    /// </summary>
    private int _chunk = 20;
    private bool _writeWithResponse;

    public BleTransport(ProtocolSettings p) => _p = p;

    public string Name => "BLE";
    public bool ExpectsReplies => true;
    public event Action<byte[]>? DataReceived;
    public event Action<string>? Disconnected;

    public async Task ConnectAsync(ulong address)
    {
        DebugLog.Info("BLE", $"Verbinden met {BtDevice.FormatAddress(address)}...");
        _dev = await BluetoothLEDevice.FromBluetoothAddressAsync(address)
               ?? throw new InvalidOperationException(Loc.T("err.deviceNotFound"));
        DebugLog.Info("BLE", $"Apparaat: naam='{_dev.Name}' id={_dev.DeviceId} status={_dev.ConnectionStatus} gekoppeld={_dev.DeviceInformation.Pairing.IsPaired}");
        // Only the Disconnected status raises the Disconnected event; any other status change is
        // only logged.
        _dev.ConnectionStatusChanged += (s, _) =>
        {
            DebugLog.Info("BLE", $"Verbindingsstatus gewijzigd: {s.ConnectionStatus}");
            if (s.ConnectionStatus == BluetoothConnectionStatus.Disconnected) Disconnected?.Invoke("BLE-verbinding verbroken");
        };

        var svcResult = await _dev.GetGattServicesAsync(BluetoothCacheMode.Uncached);
        DebugLog.Info("BLE", $"GATT-services opvragen: {svcResult.Status} (protocolfout: {svcResult.ProtocolError}) - {svcResult.Services.Count} service(s)");
        if (svcResult.Status != GattCommunicationStatus.Success)
            throw new IOException(Loc.T("err.services", svcResult.Status));

        // The fallback is set only once, so it keeps the first match; a later known characteristic
        // still replaces it.
        GattCharacteristic? known = null, fallback = null;
        foreach (var svc in svcResult.Services)
        {
            _services.Add(svc);
            DebugLog.Info("BLE", $"Service {svc.Uuid}");
            var chars = await svc.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            if (chars.Status != GattCommunicationStatus.Success)
            {
                DebugLog.Info("BLE", $"  characteristics niet op te halen: {chars.Status}");
                continue;
            }
            foreach (var ch in chars.Characteristics)
            {
                var props = ch.CharacteristicProperties;
                DebugLog.Info("BLE", $"  Characteristic {ch.Uuid} eigenschappen: {props}");
                if (ch.Uuid == NiimbotCharacteristic) known = ch;
                else if (fallback is null && (props & GattCharacteristicProperties.Notify) != 0
                    && ((props & GattCharacteristicProperties.Write) != 0 || (props & GattCharacteristicProperties.WriteWithoutResponse) != 0))
                    fallback = ch;
            }
        }
        _ch = known ?? fallback ?? throw new InvalidOperationException(Loc.T("err.noCharacteristic"));
        DebugLog.Info("BLE", $"Gekozen characteristic: {_ch.Uuid} ({(known != null ? "bekend Niimbot-adres" : "automatisch gekozen")})");

        // Bepaal hoe er geschreven moet worden: met schrijfbevestiging of zonder.
        var wprops = _ch.CharacteristicProperties;
        // Writes use a response when the settings ask for it or when the characteristic lacks
        // WriteWithoutResponse. For example, a characteristic that only supports Write always uses
        // a response, whatever the setting says.
        _writeWithResponse = _p.BleWriteWithResponse || (wprops & GattCharacteristicProperties.WriteWithoutResponse) == 0;
        DebugLog.Info("BLE", "Schrijfmodus: " + (_writeWithResponse ? "met bevestiging" : "zonder bevestiging"));

        try
        {
            _session = await GattSession.FromDeviceIdAsync(_dev.BluetoothDeviceId);
            // This asks Windows to keep the link open instead of letting it drop when idle.
            _session.MaintainConnection = true;
            DebugLog.Info("BLE", $"MaxPduSize: {_session.MaxPduSize}");
            // Subtracts 3 bytes of overhead and caps the result at 244. For example, MaxPduSize
            // 185 gives 182, and 517 gives min(514, 244) = 244.
            if (_session.MaxPduSize > 23) _chunk = Math.Min(_session.MaxPduSize - 3, 244);
        }
        catch (Exception ex) { DebugLog.Info("BLE", "GattSession niet beschikbaar: " + ex.Message + "; blokgrootte 20"); }
        // A positive setting replaces the computed size completely, even above the 244 cap.
        if (_p.WriteChunkSize > 0) _chunk = _p.WriteChunkSize;
        DebugLog.Info("BLE", $"Blokgrootte schrijven: {_chunk} bytes");

        // Abonneer op notificaties voordat we naar de printer schrijven.
        _ch.ValueChanged += OnValueChanged;
        // The handler is attached before this CCCD write, so the first notifications after
        // enabling are not lost.
        var cccd = await _ch.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
        DebugLog.Info("BLE", $"Notificaties aanzetten: {cccd}");
        if (cccd != GattCommunicationStatus.Success) throw new IOException(Loc.T("err.notify", cccd));
    }

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // Copies the whole notification payload into a new array before raising the event.
        var reader = DataReader.FromBuffer(args.CharacteristicValue);
        var buf = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(buf);
        DataReceived?.Invoke(buf);
    }

    public async Task WriteAsync(byte[] data)
    {
        if (_ch is null) throw new InvalidOperationException(Loc.T("err.notConnected"));
        // The data is sent in order, one chunk at a time. For example, 50 bytes with _chunk 20 are
        // written as 20, 20 and 10 bytes. An empty array sends nothing.
        for (int off = 0; off < data.Length; off += _chunk)
        {
            var len = Math.Min(_chunk, data.Length - off);
            var buffer = new byte[len];
            Array.Copy(data, off, buffer, 0, len);
            var writer = new DataWriter();
            writer.WriteBytes(buffer);
            var op = _ch.WriteValueWithResultAsync(writer.DetachBuffer(), _writeWithResponse
                ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse).AsTask();
            // Each chunk gets 5 seconds. On timeout an exception is thrown, but the pending write
            // is not cancelled.
            if (await Task.WhenAny(op, Task.Delay(5000)) != op)
                throw new IOException(Loc.T("err.bleWriteTimeout"));
            var result = await op;
            if (result.Status != GattCommunicationStatus.Success)
                throw new IOException(Loc.T("err.bleWrite", result.Status, (object?)result.ProtocolError ?? "-"));
        }
    }

    public void Dispose()
    {
        // Opruimen van WinRT-objecten kan blokkeren; doe dat op de achtergrond
        // zodat opruimen nooit vastloopt.
        var ch = _ch;
        // The fields are copied and cleared at once, so any later WriteAsync fails as not
        // connected even while cleanup is still running.
        var svcs = _services.ToList();
        var session = _session;
        var dev = _dev;
        _services.Clear(); _ch = null; _dev = null; _session = null;
        // Fire-and-forget: each cleanup step swallows its own exception, so one failure does not
        // skip the rest.
        _ = Task.Run(() =>
        {
            try { if (ch is not null) ch.ValueChanged -= OnValueChanged; } catch { }
            foreach (var svc in svcs) { try { svc.Dispose(); } catch { } }
            try { session?.Dispose(); } catch { }
            try { dev?.Dispose(); } catch { }
        });
    }
}

/// <summary>
/// Wacht via een Windows-advertentiewatcher tot het opgeslagen adres in een
/// advertentie opduikt en meldt dan Seen; de aanroeper kan dan verbinden.
/// Roep Start opnieuw aan om op een ander adres te wachten.
/// </summary>
internal sealed class BleAddressWatcher : IDisposable
{
    private BluetoothLEAdvertisementWatcher? _watcher;

    /// <summary>Wordt gemeld zodra het gezochte adres in een advertentie wordt ontvangen.</summary>
    public event Action? Seen;

    public bool IsRunning => _watcher is not null;

    public void Start(ulong address)
    {
        // Stops any earlier watcher first, so at most one watcher belongs to this instance.
        Stop();
        try
        {
            // Passive scanning only listens to advertisements and sends no scan requests.
            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Passive
            };
            watcher.Received += (_, e) =>
            {
                // The address is captured when Start is called. Seen fires for every matching
                // advertisement, so it can fire many times.
                if (e.BluetoothAddress == address) Seen?.Invoke();
            };
            watcher.Stopped += (_, e) => DebugLog.Info("BLE", $"Auto-connect watcher stopped: {e.Error}");
            watcher.Start();
            _watcher = watcher;
            DebugLog.Info("BLE", "Auto-connect: waiting for " + BtDevice.FormatAddress(address));
        }
        catch (Exception ex)
        {
            DebugLog.Info("BLE", "Auto-connect watcher could not start: " + ex.Message);
            // If starting fails, IsRunning reports false.
            _watcher = null;
        }
    }

    public void Stop()
    {
        var watcher = _watcher;
        // The field is cleared before calling Stop, so IsRunning is false even if Stop throws, and
        // a second call returns early.
        _watcher = null;
        if (watcher is null) return;
        try { watcher.Stop(); } catch { }
    }

    public void Dispose() => Stop();
}
