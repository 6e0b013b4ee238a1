/*
 * Runs the helper's tethering commands through Windows Mobile Hotspot for the Galrovio tunnel's
 * connection profile and no other. Each public method hands RunAsync a lambda; RunAsync matches
 * connection profiles to network interfaces by adapter GUID, has GatewayTunnelProfileSelector pick
 * the tunnel, creates a tethering manager for that profile and then runs the lambda. Nothing is
 * kept between calls, so every request finds the tunnel again and gets a new manager. RunAsync
 * logs every response and turns any exception into a WindowsApiFailed error.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using GalrovioVpn.Agent.Core;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace CalveLia;

internal sealed class GatewayTetheringController
{
    /// <summary>
    /// Ok here is the capability verdict itself, not the observed-state check that Status uses, and
    /// MaxClientCount is always filled.
    /// </summary>
    public Task<GatewayHelperResponse> CapabilityAsync(string requestId, CancellationToken cancellationToken)
    {
        return RunAsync("capability", requestId, tunnel =>
        {
            GatewayCapability capability = Capability(tunnel.Profile);
            return Task.FromResult(new GatewayHelperResponse(
                GatewayHelperProtocol.Version,
                requestId,
                capability.Supported,
                ToHelperState(tunnel.Manager.TetheringOperationalState.ToString()),
                capability.Reason,
                tunnel.Profile.ProfileName,
                tunnel.Selection.AdapterId,
                MaxClientCount: (int)tunnel.Manager.MaxClientCount));
        });
    }

    public Task<GatewayHelperResponse> StatusAsync(
        string requestId,
        CancellationToken cancellationToken,
        bool includeDiagnostics = false)
    {
        return RunAsync("status", requestId, tunnel => Task.FromResult(Status(requestId, tunnel, includeDiagnostics)));
    }

    /// <summary>
    /// The ! operators only silence nullability warnings; this method does not check Ssid or
    /// Password itself.
    /// </summary>
    public Task<GatewayHelperResponse> ConfigureAsync(GatewayHelperRequest request, CancellationToken cancellationToken)
    {
        return RunAsync("configure", request.RequestId, async tunnel =>
        {
            (string ssid, string passphrase) = GatewayHelperStatePolicy.PreserveConfiguredCredentials(
                request.Ssid!,
                request.Password!);
            // Starting from the current configuration keeps its other settings; only the SSID and
            // passphrase are replaced before it is written back.
            NetworkOperatorTetheringAccessPointConfiguration configuration =
                tunnel.Manager.GetCurrentAccessPointConfiguration();
            configuration.Ssid = ssid;
            configuration.Passphrase = passphrase;
            await tunnel.Manager.ConfigureAccessPointAsync(configuration);
            return Status(request.RequestId, tunnel, includeDiagnostics: true);
        });
    }

    /// <summary>
    /// Capability is checked before the upstream index and both before the hotspot state, so an
    /// unsupported profile is refused first.
    /// </summary>
    public Task<GatewayHelperResponse> StartAsync(GatewayHelperRequest request, CancellationToken cancellationToken)
    {
        return RunAsync("start", request.RequestId, async tunnel =>
        {
            GatewayCapability capability = Capability(tunnel.Profile);
            if (!capability.Supported)
            {
                return Error(request.RequestId, capability.Reason);
            }

            // The hotspot shares the Galrovio tunnel and nothing else.
            if (request.UpstreamInterfaceIndex != tunnel.Interface?.GetIPProperties().GetIPv4Properties().Index)
            {
                // The pipe test sends the tunnel's IPv4 index plus 1000 and gets this reason.
                return Error(request.RequestId, GatewayHelperReason.UpstreamInterfaceMismatch);
            }

            string operationalState = tunnel.Manager.TetheringOperationalState.ToString();
            // Windows is asked to start only when ShouldStartTethering allows it, and the
            // operation becomes the name of its result status; otherwise it is AlreadyOn,
            // OperationInProgress or the raw state name, and IsStartOperationAccepted decides
            // which of these names count as success.
            string operation = GatewayHelperProtocol.ShouldStartTethering(operationalState)
                ? (await tunnel.Manager.StartTetheringAsync()).Status.ToString()
                : GatewayHelperProtocol.IsTetheringOn(operationalState)
                    ? "AlreadyOn"
                    : GatewayHelperProtocol.IsTetheringTransitioning(operationalState)
                        ? "OperationInProgress"
                        : operationalState;
            return GatewayHelperProtocol.IsStartOperationAccepted(operation)
                ? Status(request.RequestId, tunnel, includeDiagnostics: false)
                : Error(request.RequestId, GatewayHelperReason.TetheringStartRejected);
        });
    }

    /// <summary>
    /// Unlike start, stop checks neither capability nor upstream index, so it runs for any usable
    /// tunnel selection.
    /// </summary>
    public Task<GatewayHelperResponse> StopAsync(string requestId, CancellationToken cancellationToken)
    {
        return RunAsync("stop", requestId, async tunnel =>
        {
            string operationalState = tunnel.Manager.TetheringOperationalState.ToString();
            // As in start: a real stop only when ShouldStopTethering allows it, AlreadyStopped
            // when the hotspot is off, else the raw state name for IsStopOperationAccepted to
            // judge.
            string operation = GatewayHelperProtocol.ShouldStopTethering(operationalState)
                ? (await tunnel.Manager.StopTetheringAsync()).Status.ToString()
                : GatewayHelperProtocol.IsTetheringOff(operationalState)
                    ? "AlreadyStopped"
                    : operationalState;
            return GatewayHelperProtocol.IsStopOperationAccepted(operation)
                ? Status(requestId, tunnel, includeDiagnostics: false)
                : Error(requestId, GatewayHelperReason.TetheringStopRejected);
        });
    }

    /// <summary>
    /// operation only names the log events, tethering_&lt;operation&gt; and
    /// tethering_&lt;operation&gt;_failed; the action runs only for a usable selection.
    /// </summary>
    private static async Task<GatewayHelperResponse> RunAsync(
        string operation,
        string requestId,
        Func<GalrovioTunnel, Task<GatewayHelperResponse>> action)
    {
        GatewayHelperResponse response;
        try
        {
            // The Galrovio tunnel's connection profile, found the way MainPage finds it.
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            // A profile whose adapter matches no interface keeps a null Interface and an empty
            // alias, so the selector never chooses it.
            var candidates = NetworkInformation.GetConnectionProfiles()
                .Select(profile =>
                {
                    Guid adapterId = profile.NetworkAdapter.NetworkAdapterId;
                    NetworkInterface? networkInterface = networkInterfaces
                        .FirstOrDefault(candidateInterface =>
                            Guid.TryParse(candidateInterface.Id.Trim('{', '}'), out Guid interfaceId) &&
                            interfaceId == adapterId);
                    // IsConnected is always true, so galrovio_tunnel_disconnected never comes from
                    // this path; the D format, hyphens without braces, is the key matched again
                    // below.
                    return (Profile: profile, Interface: networkInterface, Candidate: new GatewayTunnelProfileCandidate(
                        networkInterface?.Name ?? string.Empty,
                        adapterId.ToString("D"),
                        true));
                })
                .ToArray();
            GatewayTunnelProfileSelection selection = GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile(
                candidates.Select(candidate => candidate.Candidate));
            if (!selection.IsUsable)
            {
                response = Error(requestId, selection.Reason);
            }
            else
            {
                // Single cannot find two: candidates sharing an adapter id share the same
                // first-matched interface and alias, so two of them named GalrovioVPN would
                // already have made the selection ambiguous.
                var selected = candidates.Single(candidate => candidate.Candidate.AdapterId == selection.AdapterId);
                response = await action(new GalrovioTunnel(
                    selection,
                    selected.Profile,
                    selected.Interface,
                    NetworkOperatorTetheringManager.CreateFromConnectionProfile(selected.Profile))).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Profile lookup, manager creation and the action all fail into one WindowsApiFailed
            // error, logged with the exception.
            GatewayHelperDiagnostics.Warn("tethering_" + operation + "_failed", exception);
            response = Error(requestId, GatewayHelperReason.WindowsApiFailed);
        }

        // This line is written for errors as well as successes; a null reason or tethering state
        // is logged as none.
        GatewayHelperDiagnostics.Info(
            "tethering_" + operation,
            $"ok={response.Ok} state={response.State} reason={response.Reason ?? "none"} " +
            $"tetheringState={response.TetheringOperationalState ?? "none"}");
        return response;
    }

    /// <summary>
    /// Hands the capability enum's name to the mapper, so DisabledByGroupPolicy becomes the reason
    /// disabled_by_group_policy.
    /// </summary>
    private static GatewayCapability Capability(ConnectionProfile profile)
    {
        return GatewayCapabilityMapper.FromTetheringCapability(
            NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile).ToString());
    }

    private static GatewayHelperResponse Status(string requestId, GalrovioTunnel tunnel, bool includeDiagnostics)
    {
        // Read once, so State and TetheringOperationalState in the answer describe the same
        // reading.
        string operationalState = tunnel.Manager.TetheringOperationalState.ToString();
        string state = ToHelperState(operationalState);
        // Ok combines a non-Error state with the selection's usability and reason through
        // IsObservedStatusOk; the uint counts are cast to int.
        return new GatewayHelperResponse(
            GatewayHelperProtocol.Version,
            requestId,
            GatewayHelperProtocol.IsObservedStatusOk(
                state != GatewayHelperState.Error,
                tunnel.Selection.IsUsable,
                tunnel.Selection.Reason),
            state,
            ProfileName: tunnel.Profile.ProfileName,
            AdapterId: tunnel.Selection.AdapterId,
            ClientCount: (int)tunnel.Manager.ClientCount,
            TetheringOperationalState: operationalState,
            AccessPointSsid: includeDiagnostics ? tunnel.Manager.GetCurrentAccessPointConfiguration().Ssid : null,
            MaxClientCount: includeDiagnostics ? (int)tunnel.Manager.MaxClientCount : 0);
    }

    /// <summary>
    /// Checked as On, then Off, then transitioning; a state that none of the three predicates
    /// accepts becomes Error.
    /// </summary>
    private static string ToHelperState(string operationalState)
    {
        return GatewayHelperProtocol.IsTetheringOn(operationalState) ? GatewayHelperState.Running
            : GatewayHelperProtocol.IsTetheringOff(operationalState) ? GatewayHelperState.Stopped
            : GatewayHelperProtocol.IsTetheringTransitioning(operationalState) ? GatewayHelperState.Transitioning
            : GatewayHelperState.Error;
    }

    private static GatewayHelperResponse Error(string requestId, string? reason)
    {
        return new GatewayHelperResponse(
            GatewayHelperProtocol.Version,
            requestId,
            false,
            GatewayHelperState.Error,
            reason);
    }

    private sealed record GalrovioTunnel(
        GatewayTunnelProfileSelection Selection,
        ConnectionProfile Profile,
        NetworkInterface? Interface,
        NetworkOperatorTetheringManager Manager);
}
