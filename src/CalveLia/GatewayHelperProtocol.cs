/*
 * Holds the shared contract for a helper process that starts and stops tethering: a protocol
 * version, request validation, the response shape, and string codes for states and failure
 * reasons. Validate checks an incoming request and returns either null or a GatewayHelperReason
 * code, which a GatewayHelperResponse can carry in Reason. The tethering predicates compare state
 * and operation-result strings case-insensitively to decide on starting or stopping. Nothing here
 * holds state; every member is a constant or a pure function.
 */
using System;

namespace CalveLia;

public static class GatewayHelperProtocol
{
    public const int Version = 1;

    public const int MaxPayloadBytes = 4096;

    /// <summary>
    /// Returns null when the request is usable, otherwise the first failing reason code. Checks run
    /// in this order: missing request or blank RequestId, protocol version, defined command, then
    /// per-command fields. So a version-2 request with an undefined command reports
    /// unsupported_protocol_version.
    /// </summary>
    public static string? Validate(GatewayHelperRequest? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.RequestId))
        {
            return GatewayHelperReason.InvalidRequest;
        }

        if (request.ProtocolVersion != Version)
        {
            return GatewayHelperReason.UnsupportedProtocolVersion;
        }

        if (!Enum.IsDefined(request.Command))
        {
            return GatewayHelperReason.InvalidCommand;
        }

        // Configure needs both Ssid and Password non-empty, and whitespace passes here, unlike
        // RequestId; Start needs UpstreamInterfaceIndex; other commands need nothing extra.
        // Example: Configure with Password "" gives invalid_request.
        bool incomplete = request.Command switch
        {
            GatewayHelperCommand.Configure => string.IsNullOrEmpty(request.Ssid) || string.IsNullOrEmpty(request.Password),
            GatewayHelperCommand.Start => request.UpstreamInterfaceIndex is null,
            _ => false,
        };
        return incomplete ? GatewayHelperReason.InvalidRequest : null;
    }

    /// <summary>
    /// True only when the observation happened, its check passed, and no error text is present; a
    /// whitespace-only error counts as no error.
    /// </summary>
    public static bool IsObservedStatusOk(bool isObserved, bool checkPassed, string? observationError)
    {
        return isObserved && checkPassed && string.IsNullOrWhiteSpace(observationError);
    }

    /// <summary>
    /// Both "On" and "InTransition" call for a stop, whereas ShouldStartTethering accepts only
    /// "Off"; any other value triggers neither.
    /// </summary>
    public static bool ShouldStopTethering(string tetheringState)
    {
        return string.Equals(tetheringState, "On", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(tetheringState, "InTransition", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTetheringOff(string tetheringState)
    {
        return string.Equals(tetheringState, "Off", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTetheringOn(string tetheringState)
    {
        return string.Equals(tetheringState, "On", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTetheringTransitioning(string tetheringState)
    {
        return string.Equals(tetheringState, "InTransition", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldStartTethering(string tetheringState)
    {
        return IsTetheringOff(tetheringState);
    }

    /// <summary>
    /// Counts results meaning tethering is running or about to be as accepted, not just Success;
    /// null or any other result is a rejection.
    /// </summary>
    public static bool IsStartOperationAccepted(string? operationResult)
    {
        return string.Equals(operationResult, "Success", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationResult, "AlreadyOn", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationResult, "AlreadyStarted", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationResult, "OperationInProgress", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsStopOperationAccepted(string? operationResult)
    {
        return string.Equals(operationResult, "Success", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationResult, "AlreadyStopped", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(operationResult, "OperationInProgress", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record GatewayHelperResponse(
    int ProtocolVersion,
    string RequestId,
    bool Ok,
    string State,
    string? Reason = null,
    string? ProfileName = null,
    string? AdapterId = null,
    int ClientCount = 0,
    string? TetheringOperationalState = null,
    string? AccessPointSsid = null,
    int MaxClientCount = 0,
    string? DownstreamSubnet = null,
    bool? DownstreamIpv6Available = null);

public static class GatewayHelperState
{
    public const string Running = "running";
    public const string Stopped = "stopped";
    public const string Transitioning = "transitioning";
    public const string Error = "error";
}

public static class GatewayHelperReason
{
    public const string InvalidRequest = "invalid_request";
    public const string InvalidJson = "invalid_json";
    public const string InvalidCommand = "invalid_command";
    public const string UnsupportedProtocolVersion = "unsupported_protocol_version";
    public const string InteractiveUserRequired = "interactive_user_required";
    public const string LocalSystemRequired = "local_system_required";
    public const string UpstreamInterfaceMismatch = "upstream_interface_mismatch";
    public const string TetheringStartRejected = "tethering_start_rejected";
    public const string TetheringStopRejected = "tethering_stop_rejected";
    public const string WindowsApiFailed = "windows_api_failed";
}
