/*
 * End-to-end tests that run the built helper as its own process and talk to it over its named
 * pipe, one JSON line per request and one per answer. They need exactly one interface named
 * GalrovioVPN on the machine, whose IPv4 index is the upstream the helper must accept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace CalveLia.Tests;

// Each test starts the helper as the README does and stops it with SIGTERM, as a service manager would.
public sealed class HelperPipeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test launches and later stops its own
    /// helper process.
    /// </summary>
    private readonly Process helper = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "CalveLia.dll"));

    /// <summary>
    /// Single throws unless exactly one interface is named GalrovioVPN, which fails every test in
    /// the class.
    /// </summary>
    private static readonly int TunnelIndex = NetworkInterface.GetAllNetworkInterfaces()
        .Single(networkInterface => networkInterface.Name == "GalrovioVPN")
        .GetIPProperties().GetIPv4Properties().Index;

    [Fact]
    public void HealthAnswersRunning()
    {
        GatewayHelperResponse response = Send("Health");

        // Record equality means every other field of the Health answer must keep its default
        // value.
        Assert.Equal(new GatewayHelperResponse(1, "t1", true, "running"), response);
    }

    [Fact]
    public void CapabilityNamesTheGalrovioTunnel()
    {
        GatewayHelperResponse response = Send("Capability");

        Assert.True(response.Ok);
        Assert.Equal("GalrovioVPN", response.ProfileName);
        Assert.NotNull(response.AdapterId);
    }

    [Fact]
    public void StatusReportsTheHotspotOff()
    {
        GatewayHelperResponse response = Send("Status");

        Assert.True(response.Ok);
        Assert.Equal(("stopped", "Off"), (response.State, response.TetheringOperationalState));
    }

    [Fact]
    public void ConfigureSetsTheSsid()
    {
        // fields starts with a comma because Send splices it into the JSON object right after
        // command.
        GatewayHelperResponse response = Send("Configure", ",\"ssid\":\"CalveLiaTest\",\"password\":\"secret-passphrase\"");

        Assert.True(response.Ok);
        Assert.Equal("CalveLiaTest", response.AccessPointSsid);
    }

    [Fact]
    public void StartSharesTheTunnel()
    {
        GatewayHelperResponse response = Send("Start", $",\"upstreamInterfaceIndex\":{TunnelIndex}");

        Assert.True(response.Ok);
        Assert.Equal(("running", "On"), (response.State, response.TetheringOperationalState));
    }

    [Fact]
    public void StopTurnsTheHotspotOff()
    {
        // Starting first means the Stop answer follows a hotspot that was turned on.
        Send("Start", $",\"upstreamInterfaceIndex\":{TunnelIndex}");
        GatewayHelperResponse response = Send("Stop");

        Assert.True(response.Ok);
        Assert.Equal(("stopped", "Off"), (response.State, response.TetheringOperationalState));
    }

    [Fact]
    public void RefusalsNameTheirReason()
    {
        Assert.Equal("invalid_request", Send("Configure", ",\"password\":\"secret-passphrase\"").Reason);
        Assert.Equal(
            "upstream_interface_mismatch",
            Send("Start", $",\"upstreamInterfaceIndex\":{TunnelIndex + 1000}").Reason);
        Assert.Equal(
            new GatewayHelperResponse(1, "invalid", false, "error", "invalid_json"),
            SendLine("not json"));
    }

    public void Dispose()
    {
        // The helper must exit on its own with code 0 within ten seconds of SIGTERM.
        Process.Start("kill", $"-TERM {helper.Id}").WaitForExit();
        Assert.True(helper.WaitForExit(10000));
        Assert.Equal(0, helper.ExitCode);
    }

    private static GatewayHelperResponse Send(string command, string fields = "")
    {
        // Doubled braces are literal braces in the interpolated string; requestId is always t1.
        return SendLine($"{{\"protocolVersion\":1,\"requestId\":\"t1\",\"command\":\"{command}\"{fields}}}");
    }

    // On Linux a client that connects while the server is between two connections can be reset: it tries again.
    private static GatewayHelperResponse SendLine(string line)
    {
        // At most five tries, 200 ms apart, each allowing up to ten seconds to connect; after that
        // the test fails with an IOException.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", "GalrovioVpn.HomeGateway.Helper.v1", PipeDirection.InOut);
                pipe.Connect(10000);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                writer.WriteLine(line);
                // A null answer means the connection closed without a reply, which is retried like
                // an IOException.
                string? answer = new StreamReader(pipe).ReadLine();
                if (answer is not null)
                {
                    // JsonSerializerOptions.Web reads camelCase names case-insensitively, which
                    // matches the helper's camelCase JSON.
                    return JsonSerializer.Deserialize<GatewayHelperResponse>(answer, JsonSerializerOptions.Web)!;
                }
            }
            catch (IOException)
            {
            }

            Thread.Sleep(200);
        }

        throw new IOException("helper_did_not_answer");
    }
}
