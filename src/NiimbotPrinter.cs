/*
 * Drives a label printer over an IPrinterTransport by sending NiimbotPacket commands and matching
 * the replies that arrive asynchronously. Bytes from the transport's DataReceived event are split
 * into packets by a PacketParser and queued in an unbounded channel. SendAsync drains stale
 * packets, writes one command, then reads that queue until an expected reply, a timeout or a
 * disconnect. The query and setting methods build on SendAsync, while PrintAsync runs setup steps,
 * streams the image rows, polls status and ends the job. A disconnect cancels a shared token that
 * stops any pending wait, and a 0xDB packet seen while printing aborts with PrinterErrorException.
 */
using System.Text;
using System.Threading.Channels;

namespace RollSmith;

internal sealed class NiimbotPrinter : IDisposable
{
    private readonly IPrinterTransport _t;
    private readonly ProtocolSettings _p;
    /// <summary>
    /// Keeps partial input between Feed calls, so a packet split across several transport reads is
    /// still produced once it is complete.
    /// </summary>
    private readonly PacketParser _parser = new();
    /// <summary>
    /// Unbounded, so OnData's TryWrite never blocks or drops a packet; SendAsync and
    /// CheckForPrinterError are the readers that empty it.
    /// </summary>
    private readonly Channel<NiimbotPacket> _rx = Channel.CreateUnbounded<NiimbotPacket>();
    /// <summary>
    /// Cancelled once by OnLost and linked into every reply wait, so a disconnect ends a pending
    /// ReadAsync at once instead of waiting for the timeout.
    /// </summary>
    private readonly CancellationTokenSource _lostCts = new();
    /// <summary>
    /// Set only for the duration of a quiet QueryInfoAsync or QueryRollAsync, and it mutes the RX
    /// and TX packet logging.
    /// </summary>
    private volatile bool _quiet;

    // Voor de PrinterErrorException bij afdrukken
    private volatile bool _printing;
    /// <summary>
    /// Stays -1 until the status poll in PrintAsync reports a page number; it is passed into
    /// PrinterErrorException so the error can tell how far the job got.
    /// </summary>
    private int _pagesDone = -1;
    private int _copies;
    /// <summary>
    /// Zero means use ProtocolSettings.ResponseTimeoutMs; PrintAsync raises it for one step and
    /// resets it in a finally block.
    /// </summary>
    private int _timeoutOverrideMs; // tijdelijke verlenging van de antwoordtijd (bv. "einde pagina")

    public NiimbotPrinter(IPrinterTransport transport, ProtocolSettings settings)
    {
        _t = transport;
        _p = settings;
        // Subscribing in the constructor means replies are queued from the first byte on; Dispose
        // removes both handlers again.
        _t.DataReceived += OnData;
        _t.Disconnected += OnLost;
    }

    /// <summary>
    /// Cancel can throw if the source is already disposed, which happens when the transport reports
    /// a loss after Dispose, so any exception is swallowed.
    /// </summary>
    private void OnLost(string reason) { try { _lostCts.Cancel(); } catch { } }

    private void ThrowIfLost()
    {
        // Reports a lost connection as an IOException, which QuerySoundsAsync deliberately lets
        // through while it hides other failures.
        if (_lostCts.IsCancellationRequested) throw new IOException(Loc.T("err.lost"));
    }

    private void OnData(byte[] data)
    {
        if (!_quiet) DebugLog.Info("RX", $"{data.Length} bytes: {DebugLog.Hex(data)}");
        // Feed may return zero, one or several packets for one chunk, and each is queued in
        // arrival order.
        foreach (var pkt in _parser.Feed(data))
        {
            if (!_quiet) DebugLog.Info("RX", $"  => {pkt}");
            _rx.Writer.TryWrite(pkt);
        }
    }

    private async Task TxAsync(NiimbotPacket pkt, bool log = true)
    {
        var bytes = pkt.ToBytes();
        if (log && !_quiet) DebugLog.Info("TX", $"{pkt} | {bytes.Length} bytes: {DebugLog.Hex(bytes)}");
        await _t.WriteAsync(bytes);
    }

    private async Task<NiimbotPacket?> SendAsync(byte cmd, byte[] data, params byte[] expected)
    {
        // Leeg de ontvangstwachtrij (bv. onverwachte/verlate antwoorden)
        while (_rx.Reader.TryRead(out var leftover))
        {
            DebugLog.Info("WARN", "Onverwacht pakket in wachtrij weggegooid: " + leftover);
            // A stale packet is not simply dropped during printing: if it is a 0xDB error it stops
            // the job before the next command is sent.
            ThrowIfPrinterError(leftover, expected);
        }
        ThrowIfLost();
        await TxAsync(new NiimbotPacket(cmd, data));

        // When the transport gives no replies, every caller receives null and must treat it as
        // success or as "unknown".
        if (!_t.ExpectsReplies) return null; // transport zonder antwoorden (USB): niet wachten

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lostCts.Token);
        // The linked source ends the wait on whichever comes first, disconnect or timeout;
        // ThrowIfLost in the catch tells the two apart.
        cts.CancelAfter(_timeoutOverrideMs > 0 ? _timeoutOverrideMs : _p.ResponseTimeoutMs);
        NiimbotPacket? first = null;
        try
        {
            while (true)
            {
                var rx = await _rx.Reader.ReadAsync(cts.Token);
                if (rx.Cmd == 0xD3) continue; // meldingspakket tijdens het wachten
                ThrowIfPrinterError(rx, expected); // elk pakket kan een printerfout zijn
                // Keeps the first non-notification packet, so on a timeout the caller still gets
                // something to inspect instead of null.
                first ??= rx;
                // With no expected codes, as from SendRawAsync, the first reply that is neither a
                // notification nor an error is returned.
                if (expected.Length == 0 || expected.Contains(rx.Cmd)) return rx;
                DebugLog.Info("WARN", $"Ander antwoord dan verwacht (verwacht {string.Join("/", expected.Select(e => "0x" + e.ToString("X2")))}): 0x{rx.Cmd:X2}");
            }
        }
        catch (OperationCanceledException)
        {
            ThrowIfLost();
            DebugLog.Info("WARN", first is not null
                ? $"Geen verwacht antwoord op 0x{cmd:X2}; eerste ontvangen pakket was 0x{first.Cmd:X2}"
                : $"Geen antwoord op 0x{cmd:X2} binnen {(_timeoutOverrideMs > 0 ? _timeoutOverrideMs : _p.ResponseTimeoutMs)} ms");
            // Returns null only when nothing but notifications, or nothing at all, arrived before
            // the timeout.
            return first;
        }
    }

    // Een foutpakket 0xDB tijdens het afdrukken stopt de afdruk,
    // tenzij 0xDB juist als antwoord verwacht wordt.
    private void ThrowIfPrinterError(NiimbotPacket r, byte[] expected)
    {
        if (!_printing || r.Cmd != 0xDB || expected.Contains((byte)0xDB)) return;
        // A 0xDB packet without data is reported with code -1.
        int code = r.Data.Length > 0 ? r.Data[0] : -1;
        DebugLog.Info("ERROR", $"Printer meldt fout 0x{code:X2} ({code}); afdruk wordt gestopt");
        throw new PrinterErrorException(code, _pagesDone, _copies);
    }

    /// <summary>Handmatig pakket sturen (zelfde wachtlogica als andere opdrachten).</summary>
    public async Task<NiimbotPacket?> SendRawAsync(byte cmd, byte[] data)
    {
        DebugLog.Info("RAW", $"Handmatig commando 0x{cmd:X2}");
        return await SendAsync(cmd, data);
    }

    /// <summary>
    /// Wraps SendAsync for the print sequence, turning a missing reply into an IOException when
    /// replies are expected.
    /// </summary>
    private async Task Step(string name, byte cmd, byte[] data, params byte[] acks)
    {
        DebugLog.Info("PRINT", "Stap: " + name);
        var resp = await SendAsync(cmd, data, acks);
        if (_t.ExpectsReplies)
        {
            if (resp is null) throw new IOException(Loc.T("err.noReply", name));
            // A first data byte of 0 counts as a refusal, but outside printing, or for other
            // commands, it is only logged and the sequence goes on.
            if (resp.Data.Length > 0 && resp.Data[0] == 0)
            {
                DebugLog.Info("WARN", $"Stap '{name}': printer antwoordt met 0 (mogelijk geweigerd).");
                // Weigert de printer tijdens het afdrukken "start print" of
                // "start pagina", dan is hij waarschijnlijk nog bezig met een
                // vorige afdruk.
                if (_printing && (cmd == 1 || cmd == 3))
                {
                    DebugLog.Info("ERROR", $"Printer weigert '{name}': nog bezig met een vorige afdruk?");
                    // Code 9 with pages -1 marks a refused start before any page was printed.
                    throw new PrinterErrorException(9, -1, _copies);
                }
            }
        }
    }

    public async Task HeartbeatAsync() => await SendAsync(0xDC, new byte[] { 0x01 }, 0xDD);

    public async Task<DeviceInfo> QueryInfoAsync(bool quiet = false)
    {
        _quiet = quiet;
        try
        {
            if (!quiet) DebugLog.Info("INFO", "Printerinformatie opvragen");

            // Eerst een heartbeat
            await SendAsync(0xDC, new byte[] { 0x01 }, 0xDD);

            (byte Key, string Name)[] keys =
            {
                (0x01, "dichtheid"), (0x03, "labeltype"), (0x07, "uitschakeltijd"),
                (0x08, "apparaattype"), (0x09, "softwareversie"), (0x0A, "batterij"),
                (0x0B, "serienummer"), (0x0C, "hardwareversie")
            };

            var raw = new Dictionary<byte, byte[]>();
            foreach (var (key, name) in keys)
            {
                // Accepts three reply codes; for key 0x0A these are 0x4A, 0x0A and 0x40, so
                // differing firmware answers are all taken as the value.
                var resp = await SendAsync(0x40, new[] { key }, (byte)(0x40 + key), key, 0x40);
                // A key without reply is left out of raw, and ParseDeviceInfo then leaves that
                // field null.
                if (resp is null) continue;
                raw[key] = resp.Data;

                if (quiet) continue;

                string extra = "";
                if (key == 0x08 && resp.Data.Length == 2)
                    extra = " | model: " + ModelName((resp.Data[0] << 8) | resp.Data[1]);
                if (key == 0x0A)
                    extra = " | batterijniveau (schaal onbekend, waarschijnlijk 1-4)";

                DebugLog.Info("INFO", $"{name} (sleutel {key}): {Interpret(resp.Data)}{extra}");
            }

            if (!quiet)
            {
                // RFID-gegevens van de labelrol
                var rfid = await SendAsync(0x1A, new byte[] { 0x01 }, 0x1B);
                if (rfid is not null)
                {
                    DebugLog.Info("INFO", "RFID/labelgegevens: " + Interpret(rfid.Data));
                    DebugLog.Info("INFO", DescribeRoll(rfid.Data));
                }

                DebugLog.Info("INFO", "Klaar met opvragen");
            }

            return ParseDeviceInfo(raw);
        }
        finally { _quiet = false; }
    }

    private static DeviceInfo ParseDeviceInfo(Dictionary<byte, byte[]> raw)
    {
        long BigEndian(byte[] n)
        {
            long v = 0;
            // Uses at most eight bytes, so the shift cannot push data out of the long; for example
            // 0x01 0x2C gives 300, which is shown as "3.00".
            foreach (var b in n.Take(8)) v = (v << 8) | b;
            return v;
        }
        bool IsText(byte[] v) => v.Length > 0
                                 && v.All(x => x >= 0x20 && x < 0x7F);

        string? model = null, sw = null, hw = null, serial = null;
        int? batt = null, shutdownMin = null;

        if (raw.TryGetValue(0x08, out var m) && m.Length == 2)
            model = ModelShortName((m[0] << 8) | m[1]) ?? $"({(m[0] << 8) | m[1]})";
        if (raw.TryGetValue(0x09, out var s) && s.Length > 0)
            sw = IsText(s) ? Encoding.ASCII.GetString(s) : (BigEndian(s) / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (raw.TryGetValue(0x0C, out var h) && h.Length > 0)
            hw = IsText(h) ? Encoding.ASCII.GetString(h) : (BigEndian(h) / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (raw.TryGetValue(0x0B, out var ser) && ser.Length > 0)
            serial = IsText(ser) ? Encoding.ASCII.GetString(ser) : Convert.ToHexString(ser);
        if (raw.TryGetValue(0x0A, out var b) && b.Length > 0)
            batt = b[^1]; // waarschijnlijk schaal 1-4; niet omrekenen
        if (raw.TryGetValue(0x07, out var sh) && sh.Length is > 0 and <= 4)
        {
            int v = (int)BigEndian(sh);
            // A raw value of 2 becomes 30 minutes, while any value outside 1-4, such as 30, is
            // taken as minutes already.
            shutdownMin = v is >= 1 and <= 4 ? v * 15 : v; // schaal 1-4 = ×15 min
        }
        return new DeviceInfo(model, sw, hw, serial, batt, shutdownMin);
    }

    public async Task<bool> SetAutoShutdownAsync(int minutes)
    {
        // Schaal 1-4 = 15-60 min.
        int scaled = Math.Clamp(minutes / 15, 1, 4);
        DebugLog.Info("SETTING", $"Auto power-off: {scaled * 15} min (value {scaled})");
        var r = await SendAsync(0x27, new byte[] { (byte)scaled }, 0x37);
        // Without replies the command counts as done; with replies, a missing answer counts as
        // failure.
        if (r is null) return !_t.ExpectsReplies;
        // Only an explicit first byte of 0 is read as a refusal; an empty reply counts as
        // accepted.
        return r.Data.Length == 0 || r.Data[0] != 0x00;
    }

    /// <summary>Sounds: 1 = on connecting, 2 = on switching on or off. Null when there is no reply.</summary>
    public async Task<bool?> GetSoundAsync(int item)
    {
        // The first data byte chooses the operation: 0x02 reads here, where SetSoundAsync sends
        // 0x01 with the new value.
        var r = await SendAsync(0x58, new byte[] { 0x02, (byte)item, 0x01 }, 0x68);
        if (r is null) return null;
        DebugLog.Info("SETTING", $"Sound {item} answer: {DebugLog.Hex(r.Data)}");
        // The last byte holds the state, nonzero meaning on; an empty reply gives null, not false.
        return r.Data.Length == 0 ? null : r.Data[^1] != 0;
    }

    /// <summary>Sounds on (true)/off (false) and confirms via the printer.</summary>
    public async Task<bool> SetSoundAsync(int item, bool on)
    {
        DebugLog.Info("SETTING", $"Sound {item}: {(on ? "on" : "off")}");
        var r = await SendAsync(0x58, new byte[] { 0x01, (byte)item, (byte)(on ? 1 : 0) }, 0x68);
        if (r is null) return !_t.ExpectsReplies;
        DebugLog.Info("SETTING", $"Sound {item} answer: {DebugLog.Hex(r.Data)}");
        // The printer echoes "changed to true/false" in the last byte
        return r.Data.Length == 0 || r.Data[^1] != 0x00;
    }

    public async Task<(bool? Connect, bool? Power)> QuerySoundsAsync()
    {
        bool? connect = null, power = null;
        // Each sound is read on its own, so a failure on the first still lets the second be read;
        // the other result stays null.
        try { connect = await GetSoundAsync(1); }
        catch (IOException) { throw; }
        catch { }
        try { power = await GetSoundAsync(2); }
        catch (IOException) { throw; }
        catch { }
        return (connect, power);
    }

    /// <summary>Reads label roll data; null if no RFID/roll is present.</summary>
    public async Task<RollInfo?> QueryRollAsync(bool quiet = false)
    {
        _quiet = quiet;
        try
        {
        var rfid = await SendAsync(0x1A, new byte[] { 0x01 }, 0x1B);
        if (rfid is null) return null;
        var roll = ParseRoll(rfid.Data);
        if (!quiet) DebugLog.Info("INFO", roll is null ? "Rol: geen leesbare gegevens" : DescribeRoll(rfid.Data));
        return roll;
        } finally { _quiet = false; }
    }

    private static RollInfo? ParseRoll(byte[] d)
    {
        try
        {
            // Fewer than nine bytes, or eight leading zero bytes, is taken as no roll present.
            if (d.Length < 9 || d.Take(8).All(b => b == 0)) return null;
            int p = 8;
            // Each text field is a length byte followed by that many ASCII bytes; a length that
            // runs past the array throws and the catch returns null.
            int n1 = d[p++]; string barcode = Encoding.ASCII.GetString(d, p, n1).Trim('\0', ' '); p += n1;
            int n2 = d[p++]; string serial = Encoding.ASCII.GetString(d, p, n2).Trim('\0', ' '); p += n2;
            // Totals are two-byte big-endian values: 0x00 0xC8 is 200 labels.
            int total = (d[p] << 8) | d[p + 1];
            int used = (d[p + 2] << 8) | d[p + 3];
            int type = d[p + 4];
            // A roll whose barcode and serial are both empty after trimming counts as unreadable.
            if (barcode.Length == 0 && serial.Length == 0) return null;
            return new RollInfo(barcode, serial, total, used, type);
        }
        catch { return null; }
    }

    private static string ModelName(int code) => code switch
    {
        0x0900 or 0x0901 => $"D110 (code {code})",
        0x0910 => $"D110_M (code {code})",
        _ => $"onbekend (code {code})",
    };

    /// <summary>Maakt een leesbare beschrijving van de rolgegevens.</summary>
    private static string DescribeRoll(byte[] d)
    {
        // Uses the same layout as ParseRoll but neither trims the strings nor rejects a zero
        // header, and any error becomes a message instead of null.
        try
        {
            // Layout: 8 bytes, dan barcodeLen(1), barcode, serialLen(1), serial, totaal(2), gebruikt(2), type(1).
            int p = 8;
            if (d.Length < p + 1) return "Rol: te weinig gegevens om te lezen";
            int n1 = d[p++];
            string barcode = Encoding.ASCII.GetString(d, p, n1); p += n1;
            int n2 = d[p++];
            string serial = Encoding.ASCII.GetString(d, p, n2); p += n2;
            int total = (d[p] << 8) | d[p + 1];
            int used = (d[p + 2] << 8) | d[p + 3];
            int type = d[p + 4];
            return $"Rol: {total} labels, {used} gebruikt, {total - used} over | barcode '{barcode}' | serie '{serial}' | type {type}";
        }
        catch (Exception e) { return "Rol: gegevens niet te ontleden (" + e.Message + ")"; }
    }

    // Leesbare interpretatie: hex + ASCII + big-endian getal waar zinvol
    private static string Interpret(byte[] d)
    {
        // Always starts with the hex dump, so an empty array still gives a usable string.
        var sb = new StringBuilder(DebugLog.Hex(d));

        // Korte waarden ook als big-endian getal tonen
        if (d.Length >= 1 && d.Length <= 8)
        {
            // An unsigned 64-bit value fits any length up to 8 bytes without overflow.
            ulong v = 0;
            foreach (var b in d) v = (v << 8) | b;
            sb.Append($" | getal (big-endian): {v}");
        }

        if (d.Length > 0 && d.All(b => b >= 32 && b < 127))
            sb.Append($" | tekst: \"{Encoding.ASCII.GetString(d)}\"");

        return sb.ToString();
    }

    private static string? ModelShortName(int code) => code switch
    {
        0x0900 or 0x0901 => "D110",
        0x0910 => "D110_M",
        _ => null,
    };

    /// <summary>Afdrukprotocol.</summary>
    public async Task PrintAsync(PrintJob job, IProgress<PrintProgress>? onProgress = null)
    {
        onProgress?.Report(new PrintProgress(0, "prog.prepare", null));
        int rows = job.Rows.Length;
        DebugLog.Info("PRINT", $"Start: {job.WidthPx} x {rows} px, dichtheid {job.Density}, type {job.LabelType}, {job.Copies}x | transport {_t.Name}");
        // Resets per-job state, because the same instance may print several jobs in a row.
        _pagesDone = -1;
        _copies = job.Copies;
        // Kept false during the pre-check, so a stray 0xDB there does not count as a print error.
        _printing = false;

        // Voorafcontrole (alleen als het transport antwoorden geeft): een geopende
        // klep of lege rol stopt de afdruk nu met een duidelijke fout in plaats van
        // een print tevergeefs te starten.
        if (_t.ExpectsReplies)
        {
            var preHb = await SendAsync(0xDC, new byte[] { 0x01 }, 0xDD);
            // Only a 10-byte heartbeat reply is checked; other lengths or no reply let printing
            // proceed.
            if (preHb is not null && preHb.Data.Length == 10 && preHb.Data[8] == 0)
            {
                DebugLog.Info("ERROR", "Heartbeat meldt klep open of geen rol; afdruk niet gestart");
                throw new PrinterErrorException(0, -1, job.Copies); // fout 0 = klep open
            }
        }

        try
        {
            _printing = true;

            // Dichtheid vóór start print
            await Step("dichtheid instellen", 0x21, new[] { (byte)job.Density }, 0x31, 0x22);

            // Labeltype vóór start print
            await Step("labeltype instellen", 0x23, new[] { (byte)job.LabelType }, 0x33, 0x24);

            // Start print: korte (1 byte) of lange variant
            var startData = _p.StartVariant == StartPrintVariant.Simple
                ? new byte[] { 0x01 }
                : new byte[] { 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // From here on Step treats a refusal of command 1, and later of command 3, as a busy
            // printer.
            await Step("start print", 0x01, startData, 0x02);

            // Allow print clear pas ná start print
            if (_p.SendAllowPrintClear)
                await Step("allow print clear", 0x20, new byte[] { 0x01 }, 0x30);

            await Step("start pagina", 0x03, new byte[] { 0x01 }, 0x04);

            // Afmetingen: byte-volgorde en aantalveld per model/driver
            ushort first = (ushort)rows;
            ushort second = (ushort)job.WidthPx;
            if (_p.DimensionOrder == DimensionOrder.ColumnsThenRows)
                (first, second) = (second, first);

            // Both values are sent as 16-bit big-endian: 240 rows by 96 px gives 00 F0 00 60, and
            // with two copies 00 02 is appended.
            var dimData = new List<byte> { (byte)(first >> 8), (byte)first, (byte)(second >> 8), (byte)second };
            if (_p.DimensionWithCopies)
            {
                dimData.Add((byte)(job.Copies >> 8));
                dimData.Add((byte)job.Copies);
            }
            await Step(
                "afmetingen (" + (_p.DimensionOrder == DimensionOrder.RowsThenColumns ? "regels, breedte" : "breedte, regels") + ")",
                0x13, dimData.ToArray(), 0x14);

            if (_p.SendSetQuantity)
                await Step("aantal instellen", 0x15, new byte[] { (byte)(job.Copies >> 8), (byte)job.Copies }, 0x16);

            DebugLog.Info("PRINT", $"Beeldregels versturen ({rows})...");
            bool noteShown = false;
            for (int y = 0; y < rows; y++)
            {
                byte[] row = job.Rows[y];
                // An all-zero row prints nothing, so it can be sent as a short command without
                // image data.
                bool allWhite = row.All(x => x == 0);

                NiimbotPacket pkt;
                if (_p.UseEmptyRowCommand && allWhite)
                {
                    // Row number in two bytes, then a count of 1.
                    pkt = new NiimbotPacket(0x84, new byte[] { (byte)(y >> 8), (byte)y, 0x01 });
                }
                else
                {
                    // Regelnummer, 00 00 00 01, daarna de 1-bit beeldregel
                    var data = new byte[6 + row.Length];
                    // For row 300 the first two bytes are 0x01 and 0x2C; bytes 2-4 remain zero
                    // from the new array.
                    data[0] = (byte)(y >> 8);
                    data[1] = (byte)y;
                    data[5] = 0x01;
                    Array.Copy(row, 0, data, 6, row.Length);
                    pkt = new NiimbotPacket(0x85, data);
                }

                // With row logging off, only the first three rows, every fiftieth and the last are
                // written to the log.
                bool logRow = _p.LogAllRows || y < 3 || y == rows - 1 || y % 50 == 0;
                if (!logRow && !noteShown)
                {
                    DebugLog.Info("TX", "(niet alle beeldregels worden gelogd; zie instellingen)");
                    noteShown = true;
                }
                // Rows are written without waiting for replies; only errors already in the queue
                // are checked.
                await TxAsync(pkt, logRow);
                // Checks every tenth row, so a printer error stops the stream within about ten
                // rows instead of at end page.
                if (y % 10 == 0) CheckForPrinterError();
                if (y % 5 == 0 || y == rows - 1)
                    onProgress?.Report(new PrintProgress(5 + (int)((y + 1) * 25L / rows), "prog.sending", new object[] { y + 1, rows }));
                if (_p.RowDelayMs > 0) await Task.Delay(_p.RowDelayMs);
            }
            CheckForPrinterError();

            // Eenmalig een langere wachttijd voor het antwoord op "einde pagina".
            _timeoutOverrideMs = Math.Max(_p.ResponseTimeoutMs, 15000);
            try { await Step("einde pagina", 0xE3, new byte[] { 0x01 }, 0xE4); }
            finally { _timeoutOverrideMs = 0; }

            onProgress?.Report(new PrintProgress(30, "prog.processing", null));

            // Voortgang volgen (alleen als het transport antwoorden geeft)
            if (_t.ExpectsReplies)
            {
                DebugLog.Info("PRINT", "Afdrukvoortgang volgen...");
                // Polls for a fixed time window; a job that has not reported its last page by then
                // still goes on to end print.
                var until = DateTime.Now.AddSeconds(Math.Max(1, _p.StatusPollSeconds));
                int lastPct = 30;
                while (DateTime.Now < until)
                {
                    var st = await SendAsync(0xA3, new byte[] { 0x01 }, 0xB3);
                    if (st is not null && st.Data.Length >= 2)
                    {
                        int pageNo = (st.Data[0] << 8) | st.Data[1];
                        string extra = st.Data.Length >= 4 ? $"voortgang {st.Data[2]}% / {st.Data[3]}%" : "";
                        if (st.Data.Length >= 4)
                        {
                            int p1 = Math.Clamp((int)st.Data[2], 0, 100), p2 = Math.Clamp((int)st.Data[3], 0, 100);
                            int copies = Math.Max(1, job.Copies);
                            // Voltooide kopieën + huidige pagina (eerste percentage telt 70%, tweede 30%)
                            double current = (p1 * 0.7 + p2 * 0.3) / 100.0;
                            // Finished copies plus the current page's share: with 2 copies, page
                            // 2, p1 50 and p2 0, done is 1.35, giving round(30 + 0.675 × 70) = 77.
                            double done = Math.Clamp(pageNo - 1, 0, copies - 1) + current;
                            // Never lets the reported percentage go down between polls.
                            int pct = Math.Max(lastPct, (int)Math.Round(30 + done / copies * 70));
                            pct = Math.Min(pct, 99); // 100% pas na einde print
                            lastPct = pct;
                            // Fase 1 zolang het tweede percentage nog 0 is, anders fase 2
                            onProgress?.Report(p2 == 0
                                ? new PrintProgress(pct, "prog.step1", new object[] { p1 })
                                : new PrintProgress(pct, "prog.step2", new object[] { p2 }));
                        }
                        _pagesDone = pageNo; // bijgehouden voor een mogelijke foutmelding
                        DebugLog.Info("PRINT", $"Status: pagina {pageNo} {extra}");
                        // Stops polling once the reported page number reaches the number of
                        // copies.
                        if (pageNo >= job.Copies) break;
                    }
                    await Task.Delay(300);
                }
            }

            await Step("einde print", 0xF3, new byte[] { 0x01 }, 0xF4);
            // 100% wordt pas gerapporteerd nadat einde print daadwerkelijk is bevestigd
            onProgress?.Report(new PrintProgress(100, "prog.done", null));
            DebugLog.Info("PRINT", "Klaar");
            _printing = false;
        }
        catch
        {
            // Cleared first so that the end print packet below, and any later command, is not
            // treated as part of the job.
            _printing = false;
            DebugLog.Info("PRINT", "Fout tijdens afdrukken; proberen de printer te ontgrendelen (einde print)");
            if (!_lostCts.IsCancellationRequested)
            {
                // Sent without waiting for a reply, so a silent printer cannot hide the original
                // exception, which is then rethrown.
                try { await TxAsync(new NiimbotPacket(0xF3, new byte[] { 0x01 })); }
                catch { /* best effort */ }
            }
            throw;
        }
    }

    // Tijdens het verzenden van beeldregels expliciet nog onverwerkte pakketten controleren
    // (bv. een spontane foutmelding).
    private void CheckForPrinterError()
    {
        // Drains the whole queue without waiting; only an error packet throws, other packets are
        // logged and dropped.
        while (_rx.Reader.TryRead(out var pkt))
        {
            if (pkt.Cmd == 0xD3) continue; // meldingspakketten zijn onschuldig
            DebugLog.Info("WARN", "Pakket ontvangen tijdens beeldregels: " + pkt);
            // An empty expected list means 0xDB is never accepted here as a normal reply.
            ThrowIfPrinterError(pkt, Array.Empty<byte>());
        }
    }

    public void Dispose()
    {
        _t.DataReceived -= OnData;
        _t.Disconnected -= OnLost;
        // The transport itself is left undisposed; only the handlers and this instance's token
        // source are released.
        _lostCts.Dispose();
    }
}
