/*
 * Chooses the one adapter the gateway may share: candidates whose alias equals GalrovioVPN,
 * ignoring case, are accepted only if there is exactly one and it is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalrovioVpn.Agent.Core;

public sealed record GatewayTunnelProfileCandidate(string AdapterAlias, string AdapterId, bool IsConnected);

/// <summary>
/// When IsUsable is true AdapterId is set and Reason is null; otherwise the reverse.
/// </summary>
public sealed record GatewayTunnelProfileSelection(bool IsUsable, string? AdapterId, string? Reason);

public static class GatewayTunnelProfileSelector
{
    public const string GalrovioTunnelAlias = "GalrovioVPN";

    // Fails closed: the home gateway shares the Galrovio tunnel and never falls back to another adapter.
    public static GatewayTunnelProfileSelection SelectGalrovioTunnelProfile(
        IEnumerable<GatewayTunnelProfileCandidate> candidates)
    {
        GatewayTunnelProfileCandidate[] tunnels = candidates
            .Where(candidate => string.Equals(candidate.AdapterAlias, GalrovioTunnelAlias, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (tunnels.Length == 0)
        {
            return new GatewayTunnelProfileSelection(false, null, "galrovio_tunnel_not_found");
        }

        // Ambiguity is checked before connection, so two tunnels give ambiguous even if only one
        // of them is connected.
        if (tunnels.Length > 1)
        {
            return new GatewayTunnelProfileSelection(false, null, "galrovio_tunnel_ambiguous");
        }

        return tunnels[0].IsConnected
            ? new GatewayTunnelProfileSelection(true, tunnels[0].AdapterId, null)
            : new GatewayTunnelProfileSelection(false, null, "galrovio_tunnel_disconnected");
    }
}
