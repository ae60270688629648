using System.Configuration;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using UpdateServer;
using Xunit;

namespace RollSmith.Tests;

/// <summary>Update checks and downloads against the stand-in update script (stubs/UpdateServer), run in-process on a free port.</summary>
public sealed class UpdateTests : IClassFixture<UpdateTests.StandIn>
{
    // Program id as in src/App.config and the stand-in's shipped updates.json.
    private const int ProgId = 1;
    private static readonly int Port = FreePort();
    private static readonly string Dir = Path.Combine(Scratch.Dir, "update-server");
    private static string Base => $"http://localhost:{Port}/";

    /// <summary>Serves the data file in Dir; each test writes the data it needs (the tests of a class run one at a time).</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly StandInServer _server = new(Port, Path.Combine(Directory.CreateDirectory(Dir).FullName, "updates.json"));
        public void Dispose() => _server.Dispose();
    }

    // The program reads the update and website addresses from the running config file (here the test assembly's). Mono reads
    // that file once, at the first use of the config or of a socket, and ignores RefreshSection (which .NET
    // Framework needs): so the address goes in before any other code runs, with a port found without a socket.
    [ModuleInitializer]
    internal static void PointAtStandIn()
    {
        var cfg = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
        var s = cfg.AppSettings.Settings;
        s.Remove("UpdateBaseUrl");
        s.Add("UpdateBaseUrl", Base + "update.php?x=1");
        s.Remove("UpdateProgId");
        s.Add("UpdateProgId", ProgId.ToString());
        s.Remove("WebsiteUrl");
        s.Add("WebsiteUrl", Base);
        cfg.Save(ConfigurationSaveMode.Modified);
        ConfigurationManager.RefreshSection("appSettings");
    }

    private static int FreePort()
    {
        var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).ToList();
        int start = new Random().Next(20000, 30000);
        return Enumerable.Range(start, 10000).First(p => !used.Contains(p));
    }

    [Fact]
    public async Task ShippedDataOffersANewerVersionWhoseInstallerDownloads()
    {
        // The stand-in's own data file, whose links serve the stand-in exe as the installer.
        foreach (var f in new[] { "updates.json", "UpdateServer.exe" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(Dir, f), true);
        var reply = await UpdateClient.CheckAsync(false, false);
        Assert.Equal(UpdateReplyKind.Download, reply.Kind);
        Assert.StartsWith(Base, reply.Url);
        string path = await UpdateClient.DownloadAsync(reply.Url!, new Progress<int>(), default);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "UpdateServer.exe")), File.ReadAllBytes(path));
    }

    [Fact]
    public async Task DownloadThatIsNoProgramIsRefused()
    {
        // A newer release whose link serves a file that is no Windows program.
        File.WriteAllText(Path.Combine(Dir, "setup.exe"), "PK not a program");
        File.WriteAllText(Path.Combine(Dir, "updates.json"), $$"""
            { "programs": { "{{ProgId}}": { "stable": { "version": 20000, "message": { "en": "Stable" }, "link": "dl/stable.exe" } } },
              "files": { "/dl/stable.exe": "setup.exe" } }
            """);
        var reply = await UpdateClient.CheckAsync(false, false);
        await Assert.ThrowsAsync<UpdateException>(() => UpdateClient.DownloadAsync(reply.Url!, new Progress<int>(), default));
    }
}
