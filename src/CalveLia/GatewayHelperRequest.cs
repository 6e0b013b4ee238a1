/*
 * A decoded pipe request; interface index, SSID and password are optional and default to null.
 */
namespace CalveLia;

public sealed record GatewayHelperRequest(
    int ProtocolVersion,
    string RequestId,
    GatewayHelperCommand Command,
    int? UpstreamInterfaceIndex = null,
    string? Ssid = null,
    string? Password = null);
