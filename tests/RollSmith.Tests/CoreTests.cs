/*
 * Tests the core without a printer or a network. It covers a dry-run print parsed back packet by
 * packet, the parser's joining and resyncing, the parsing of update-server replies, and the
 * language fallback chain. The Loc test writes into the data folder's lang directory and restores
 * English in finally, so later tests see the normal strings.
 */
using Xunit;

namespace RollSmith.Tests;

public class CoreTests
{
    [Fact]
    public async Task DryPrintSendsThePacketStreamInOrder()
    {
        // Two rows of 16 px: one with ink, one all white.
        var rows = new[] { new byte[] { 0xFF, 0x00 }, new byte[] { 0x00, 0x00 } };
        var path = Path.Combine(Scratch.Dir, "dry.bin");
        using (var t = new DryRunTransport())
        using (var p = new NiimbotPrinter(t, new ProtocolSettings()))
        {
            await p.PrintAsync(new PrintJob(rows, 16, 3, 1, 2));
            t.SaveCapture(path);
        }
        var packets = new PacketParser().Feed(File.ReadAllBytes(path)).ToList();
        // Two rows give two row packets. 0x85 carries the inked row's bytes, while 0x84 is only
        // three bytes long and sends no pixel bytes.
        Assert.Equal(new byte[] { 0x21, 0x23, 0x01, 0x03, 0x13, 0x85, 0x84, 0xE3, 0xF3 }, packets.Select(x => x.Cmd));
        Assert.Equal(new byte[] { 3 }, packets[0].Data);
        // Dimensions: rows, width, copies.
        Assert.Equal(new byte[] { 0, 2, 0, 16, 0, 2 }, packets[4].Data);
        // The row's two pixel bytes, 0xFF and 0x00, come last and unchanged, after six leading
        // bytes.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 1, 0xFF, 0x00 }, packets[5].Data);
        Assert.Equal(new byte[] { 0, 1, 1 }, packets[6].Data);
    }

    [Fact]
    public void ParserJoinsSplitPacketsAndDropsBadChecksums()
    {
        var bytes = new NiimbotPacket(0xDD, new byte[] { 1, 2, 3 }).ToBytes();
        var parser = new PacketParser();
        // Four bytes are not a whole packet, so nothing comes out until the rest is fed. The
        // parser keeps the partial bytes between calls.
        Assert.Empty(parser.Feed(bytes.Take(4).ToArray()));
        var joined = Assert.Single(parser.Feed(bytes.Skip(4).ToArray()));
        Assert.Equal(0xDD, joined.Cmd);
        Assert.Equal(new byte[] { 1, 2, 3 }, joined.Data);

        var bad = (byte[])bytes.Clone();
        // Flipping one byte spoils the copy's checksum, and the leading 0x00,0x12 form no packet.
        // The parser must skip both and still return the good packet that follows.
        bad[5] ^= 0xFF;
        var good = new NiimbotPacket(0x31, new byte[] { 1 }).ToBytes();
        var rx = parser.Feed(new byte[] { 0x00, 0x12 }.Concat(bad).Concat(good).ToArray()).ToList();
        Assert.Equal(0x31, Assert.Single(rx).Cmd);
    }

    [Fact]
    public void UpdateRepliesParseByKind()
    {
        var text = UpdateClient.Parse("TEXT|CHKMARK|You have the latest version.");
        Assert.Equal((UpdateReplyKind.Text, UpdateIcon.CheckMark, "You have the latest version."), (text.Kind, text.Icon, text.Text));
        // A leading byte-order mark is ignored, and a CHANGELOG reply keeps everything after the
        // first bar, newline included.
        var log = UpdateClient.Parse("\uFEFFCHANGELOG|1.1\nFixes");
        Assert.Equal((UpdateReplyKind.Changelog, "1.1\nFixes"), (log.Kind, log.Text));
        var dl = UpdateClient.Parse("DOWNLOAD|INFO|Version 2 is out|https://example.org/setup.exe");
        Assert.Equal((UpdateReplyKind.Download, "Version 2 is out", "https://example.org/setup.exe"), (dl.Kind, dl.Text, dl.Url));
        Assert.Equal(UpdateIcon.Error, UpdateClient.Parse("TEXT|ERROR|Unknown program").Icon);
        var html = Assert.Throws<UpdateException>(() => UpdateClient.Parse("<html><body>Not found</body></html>"));
        Assert.Equal(Loc.T("upd.err.html"), html.Message);
        Assert.Throws<UpdateException>(() => UpdateClient.Parse("DOWNLOAD|INFO|no link|ftp://host/x.exe"));
        // An installer over plain http only from the update script's own server (here the stand-in's http://localhost).
        Assert.Throws<UpdateException>(() => UpdateClient.Parse("DOWNLOAD|INFO|no TLS|http://example.org/setup.exe"));
        // A relative download path is resolved against UpdateSettings.BaseUrl, so /dl/setup.exe on
        // the update server is accepted.
        Assert.Equal(new Uri(new Uri(UpdateSettings.BaseUrl), "/dl/setup.exe").AbsoluteUri, UpdateClient.Parse("DOWNLOAD|INFO|on the server|/dl/setup.exe").Url);
    }

    [Fact]
    public void LocFallsBackToEnglishThenToTheKey()
    {
        var dir = Path.Combine(AppInfo.DataDir, "lang");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "xx.json"), "{ \"_name\": \"Test\", \"menu.file\": \"Fichier\" }");
        var english = Loc.T("menu.edit");
        // The key must have an English text, or the fallback check below could not tell English
        // apart from the raw key.
        Assert.NotEqual("menu.edit", english);
        try
        {
            Loc.Load();
            Loc.SetLanguage("xx");
            Assert.Equal("Fichier", Loc.T("menu.file"));
            Assert.Equal(english, Loc.T("menu.edit"));
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
        }
        finally
        {
            File.Delete(Path.Combine(dir, "xx.json"));
            Loc.Load();
            Loc.SetLanguage("en");
        }
    }
}
