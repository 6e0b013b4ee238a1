using System;

namespace CalveLia;

public static class GatewayHelperProtocol
{
    public static bool IsObservedStatusOk(bool isObserved, bool checkPassed, string? observationError)
    {
        return isObserved && checkPassed && string.IsNullOrWhiteSpace(observationError);
    }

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
