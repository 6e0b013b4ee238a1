/*
 * Unit tests of request validation and of the pipe retry delays, calling GatewayHelperProtocol and
 * GatewayHelperPipeRetryPolicy directly.
 */
using System;
using Xunit;

namespace CalveLia.Tests;

public sealed class HelperProtocolTests
{
    [Fact]
    public void ValidateNamesWhatIsWrongWithARequest()
    {
        // A Health request needs only version, id and command, and a valid request yields null
        // rather than a reason.
        Assert.Null(GatewayHelperProtocol.Validate(new GatewayHelperRequest(1, "r1", GatewayHelperCommand.Health)));
        Assert.Equal("invalid_request", GatewayHelperProtocol.Validate(null));
        Assert.Equal("invalid_request", GatewayHelperProtocol.Validate(new GatewayHelperRequest(1, "", GatewayHelperCommand.Health)));
        Assert.Equal(
            "unsupported_protocol_version",
            GatewayHelperProtocol.Validate(new GatewayHelperRequest(2, "r1", GatewayHelperCommand.Health)));
        // Casting 42 gives an enum value outside the defined commands, which Validate names
        // invalid_command.
        Assert.Equal(
            "invalid_command",
            GatewayHelperProtocol.Validate(new GatewayHelperRequest(1, "r1", (GatewayHelperCommand)42)));
        Assert.Equal(
            "invalid_request",
            GatewayHelperProtocol.Validate(new GatewayHelperRequest(1, "r1", GatewayHelperCommand.Configure, Ssid: "Home")));
        Assert.Equal(
            "invalid_request",
            GatewayHelperProtocol.Validate(new GatewayHelperRequest(1, "r1", GatewayHelperCommand.Start)));
    }

    [Fact]
    public void RetryDelaysGrowToAFiveSecondCapAndRefuseZeroFailures()
    {
        Assert.Equal(250, GatewayHelperPipeRetryPolicy.DelayMilliseconds(1));
        Assert.Equal(500, GatewayHelperPipeRetryPolicy.DelayMilliseconds(2));
        // Six failures would pass the cap, so the delay is held at 5000 ms; zero failures is out
        // of range and throws.
        Assert.Equal(5000, GatewayHelperPipeRetryPolicy.DelayMilliseconds(6));
        Assert.Throws<ArgumentOutOfRangeException>(() => GatewayHelperPipeRetryPolicy.DelayMilliseconds(0));
    }
}
