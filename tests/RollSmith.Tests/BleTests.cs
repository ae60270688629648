using Xunit;

namespace RollSmith.Tests;

/// <summary>Runs the BLE code against the simulated D110 of stubs/WindowsRuntime.</summary>
public class BleTests
{
    [Fact]
    public async Task ScanListsThePrinterWithNameAndSignal()
    {
        var d110 = Assert.Single(await BtDiscovery.ScanBleAsync(1), d => d.Name.Contains("D110"));
        Assert.True(d110.Rssi < 0);
        Assert.Equal(d110.Rssi, await BleSignal.TryReadAsync(d110.Address));
    }

    [Fact]
    public async Task ReadsRollAndInfoAndPrintsTwoCopies()
    {
        var settings = new ProtocolSettings();
        using var t = new BleTransport(settings);
        await t.ConnectAsync(await FindPrinterAsync());
        using var p = new NiimbotPrinter(t, settings);

        var before = await p.QueryRollAsync();
        Assert.NotNull(before);
        Assert.Equal("D110", (await p.QueryInfoAsync()).Model);

        // 40 rows of 96 px (12 bytes), half of them white; row packets span two BLE writes.
        var rows = Enumerable.Range(0, 40).Select(y => Enumerable.Repeat((byte)(y % 2 == 0 ? 0xF0 : 0), 12).ToArray()).ToArray();
        var progress = new List<int>();
        await p.PrintAsync(new PrintJob(rows, 96, 3, 1, 2), new Reporter(r => progress.Add(r.Percent)));
        Assert.Equal(100, progress.Last());

        Assert.Equal(before!.Used + 2, (await p.QueryRollAsync())!.Used);
    }

    [Fact]
    public async Task AutoPowerOffAndSoundsAreReadBack()
    {
        var settings = new ProtocolSettings();
        using var t = new BleTransport(settings);
        await t.ConnectAsync(await FindPrinterAsync());
        using var p = new NiimbotPrinter(t, settings);

        Assert.True(await p.SetAutoShutdownAsync(45));
        Assert.Equal(45, (await p.QueryInfoAsync()).ShutdownMinutes);
        Assert.True(await p.SetSoundAsync(2, false));
        Assert.False(await p.GetSoundAsync(2));
        Assert.True(await p.SetSoundAsync(2, true));
        Assert.True(await p.GetSoundAsync(2));
    }

    [Fact]
    public async Task ConnectingWhereNoPrinterIsFails()
    {
        using var t = new BleTransport(new ProtocolSettings());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => t.ConnectAsync(0x0000112233445566));
        Assert.Equal(Loc.T("err.deviceNotFound"), ex.Message);
    }

    private static async Task<ulong> FindPrinterAsync() =>
        (await BtDiscovery.ScanBleAsync(1)).First(d => d.Name.Contains("D110")).Address;

    /// <summary>Reports at once, unlike Progress&lt;T&gt;, which posts to a context.</summary>
    private sealed class Reporter(Action<PrintProgress> report) : IProgress<PrintProgress>
    {
        public void Report(PrintProgress value) => report(value);
    }
}
