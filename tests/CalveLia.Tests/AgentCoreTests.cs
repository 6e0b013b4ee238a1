/*
 * Unit tests of the tunnel selector and the capability mapper, run on plain inputs without any
 * network or Windows API.
 */
using GalrovioVpn.Agent.Core;
using Xunit;

namespace CalveLia.Tests;

public sealed class AgentCoreTests
{
    [Fact]
    public void SelectsTheConnectedGalrovioTunnelOnly()
    {
        // Ethernet comes first and is connected, yet only the lower-case galroviovpn entry is
        // chosen, since alias matching ignores case.
        GatewayTunnelProfileSelection selection = GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile(
        [
            new GatewayTunnelProfileCandidate("Ethernet", "e", true),
            new GatewayTunnelProfileCandidate("galroviovpn", "g", true),
        ]);

        Assert.Equal(new GatewayTunnelProfileSelection(true, "g", null), selection);
    }

    [Fact]
    public void SelectionFailsClosedWithoutFallback()
    {
        var ethernet = new GatewayTunnelProfileCandidate("Ethernet", "e", true);
        var tunnel = new GatewayTunnelProfileCandidate("GalrovioVPN", "g", true);

        Assert.Equal(
            new GatewayTunnelProfileSelection(false, null, "galrovio_tunnel_not_found"),
            GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile([ethernet]));
        // The with copy differs only in AdapterId, so two aliases match and no adapter is picked.
        Assert.Equal(
            new GatewayTunnelProfileSelection(false, null, "galrovio_tunnel_ambiguous"),
            GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile([tunnel, tunnel with { AdapterId = "h" }]));
        // A connected Ethernet beside a disconnected tunnel still fails instead of being used as a
        // fallback.
        Assert.Equal(
            new GatewayTunnelProfileSelection(false, null, "galrovio_tunnel_disconnected"),
            GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile([ethernet, tunnel with { IsConnected = false }]));
    }

    [Fact]
    public void EnabledCapabilityIsSupported()
    {
        Assert.Equal(new GatewayCapability(true, null), GatewayCapabilityMapper.FromTetheringCapability("Enabled"));
    }

    [Fact]
    public void OtherCapabilitiesAreUnsupportedWithTheirReason()
    {
        Assert.Equal(
            new GatewayCapability(false, "disabled_by_group_policy"),
            GatewayCapabilityMapper.FromTetheringCapability("DisabledByGroupPolicy"));
        Assert.Equal(
            new GatewayCapability(false, "tethering_capability_unknown"),
            GatewayCapabilityMapper.FromTetheringCapability("Unknown"));
        // The empty string does not start with Disabled, so it maps to unknown rather than to an
        // empty reason.
        Assert.Equal(
            new GatewayCapability(false, "tethering_capability_unknown"),
            GatewayCapabilityMapper.FromTetheringCapability(string.Empty));
    }
}
