/*
 * Checks that the VpnManager singleton loads a saved state file, repairs bad port values, and
 * saves what UpdateState changes. The fixture points XDG_DATA_HOME at a temp dir and writes a
 * state file there. It then touches VpnManager for the first time and keeps what it loaded, before
 * any test can change it. The tests share that one instance and state file, so they run one at a
 * time in a single collection.
 */
using App.Services;
using Resources;
using tabletka.Models;
using Xunit;

namespace tabletka.Tests;

// VpnManager is one instance that loads its state from LocalApplicationData when first used; on
// Linux that folder is $XDG_DATA_HOME, pointed here at a temp dir holding a saved state.
public sealed class VpnManagerFixture : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put back the caller's value; a null restores it as unset.
    /// </summary>
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public readonly string DataHome = Directory.CreateTempSubdirectory("vpn-").FullName;
    public readonly string StatePath;
    public readonly VpnNodeEntry Node = SubscriptionParser.ParseVlessLink("vless://u-1@nl.node.example:8443?security=reality&pbk=K#NL")!;
    public readonly PcVpnState Loaded;
    public readonly VpnRoutingMode LoadedMode;
    public readonly VpnNodeEntry? LoadedNode;

    public VpnManagerFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Must be the same path VpnManager loads from, or Loaded would hold default state.
        StatePath = Path.Combine(DataHome, UiStrings.fuy(), UiStrings.gaw(), UiStrings.gax());
        // UiStrings.gbb() is VpnManager.ModeFullTunnelGlobal; naming that would start VpnManager
        // before the file is written.
        JsonFileStore.Save(StatePath, new PcVpnState
        {
            Nodes = [Node], ActiveNodeId = Node.Id, RoutingMode = UiStrings.gbb(),
            AllowLan = true, SocksPort = 80, HttpPort = 70000
        });
        // These three reads are the first use of Instance, so they see the file just saved. They
        // are copied now because later tests overwrite the shared state.
        Loaded = VpnManager.Instance.Snapshot;
        LoadedMode = VpnManager.Instance.GetRoutingMode();
        LoadedNode = VpnManager.Instance.GetActiveNode();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        try { Directory.Delete(DataHome, true); } catch { }
    }
}

/// <summary>
/// Parallel runs would race on the process-wide variable and the single instance.
/// </summary>
[CollectionDefinition(nameof(VpnManagerCollection), DisableParallelization = true)]
public sealed class VpnManagerCollection : ICollectionFixture<VpnManagerFixture>;

[Collection(nameof(VpnManagerCollection))]
public class VpnManagerTests(VpnManagerFixture fixture)
{
    [Fact]
    public void LoadsTheSavedStateAndResetsOutOfRangePorts()
    {
        // Ports 80 and 70000 were saved and come back as 10808 and 10809, while AllowLan keeps the
        // saved true.
        Assert.Equal((10808, 10809, true), (fixture.Loaded.SocksPort, fixture.Loaded.HttpPort, fixture.Loaded.AllowLan));
        Assert.Equal(VpnRoutingMode.FullVpn, fixture.LoadedMode);
        Assert.Equal(fixture.Node.Id, fixture.LoadedNode?.Id);
    }

    /// <summary>
    /// The first case clamps 0 up to 1025 and 70000 down to 65000.
    /// </summary>
    [Theory]
    [InlineData(0, 70000, 1025, 65000)]
    [InlineData(20000, 20000, 20000, 20001)]  // equal ports move the HTTP one up
    [InlineData(65000, 65000, 65000, 64999)]  // or down at the top
    public void UpdateStateClampsAndSavesThePorts(int socks, int http, int expectedSocks, int expectedHttp)
    {
        // Expects UpdateState to change the live snapshot and also write it to StatePath.
        VpnManager.Instance.UpdateState(s => { s.SocksPort = socks; s.HttpPort = http; });

        var saved = JsonFileStore.Load<PcVpnState>(fixture.StatePath)!;
        Assert.Equal((expectedSocks, expectedHttp), (VpnManager.Instance.Snapshot.SocksPort, VpnManager.Instance.Snapshot.HttpPort));
        Assert.Equal((expectedSocks, expectedHttp), (saved.SocksPort, saved.HttpPort));
        // The proxy endpoint has to end with the clamped HTTP port.
        Assert.Equal($"{UiStrings.gbd()}{UiStrings.fxn()}{expectedHttp}", VpnManager.Instance.GetProxyEndpoint());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheSettingsTabsRoutingModeIsTheModeTheConfigGets(bool fullTunnel)
    {
        // Setting the string constant must come back as the matching enum value from
        // GetRoutingMode.
        VpnManager.Instance.UpdateState(s => s.RoutingMode = fullTunnel ? VpnManager.ModeFullTunnelGlobal : VpnManager.ModeSmartRuDirect);

        Assert.Equal(fullTunnel ? VpnRoutingMode.FullVpn : VpnRoutingMode.SmartRuDirect, VpnManager.Instance.GetRoutingMode());
    }
}
