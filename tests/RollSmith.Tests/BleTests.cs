using Xunit;

namespace RollSmith.Tests;

/// <summary>Runs the BLE code against the simulated D110 of stubs/WindowsRuntime.</summary>
public class BleTests
{
    [Fact]
    public async Task ConnectingWhereNoPrinterIsFails()
    {
        using var t = new BleTransport(new ProtocolSettings());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => t.ConnectAsync(0x0000112233445566));
        Assert.Equal(Loc.T("err.deviceNotFound"), ex.Message);
    }
}
