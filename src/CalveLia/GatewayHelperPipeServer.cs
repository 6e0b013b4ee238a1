/*
 * Serves a local named pipe that takes one client at a time, reads one JSON request line,
 * validates it, hands it to the tethering controller and writes back one JSON response line. The
 * pipe's access list admits only the account running this process and LocalSystem. Configure also
 * requires the caller to be that same account, while Start and Stop require LocalSystem; both are
 * checked by impersonating the client. RunAsync starts the accept loop on the thread pool, and
 * StopAsync cancels that loop before stopping the controller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLia;

internal sealed class GatewayHelperPipeServer
{
    private readonly GatewayTetheringController controller;
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Read once from the process token at construction. It is used both in the pipe's access list
    /// and in the Configure caller check, and construction throws if the token has no user SID.
    /// </summary>
    private readonly SecurityIdentifier interactiveUser = WindowsIdentity.GetCurrent().User
        ?? throw new InvalidOperationException("interactive_user_identity_unavailable");

    public GatewayHelperPipeServer(GatewayTetheringController controller)
    {
        this.controller = controller;
    }

    public Task RunAsync()
    {
        return Task.Run(() => AcceptLoopAsync(shutdown.Token));
    }

    public async Task StopAsync()
    {
        // Cancelling first ends the wait for new clients. The controller stop then runs with
        // CancellationToken.None so that the same cancellation cannot abort it.
        shutdown.Cancel();

        try
        {
            await controller.StopAsync("shutdown", CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort cleanup during shutdown.
        }
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        // A new pipe instance is made for each connection and disposed after its single response,
        // because only one instance is allowed at a time.
        while (!cancellationToken.IsCancellationRequested)
        {
            using NamedPipeServerStream pipe = CreatePipe();
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            await HandleConnectionAsync(pipe, cancellationToken).ConfigureAwait(false);
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        // No rule is added for any other account, so only these two can open or create the pipe.
        var security = new PipeSecurity();
        security.AddAccessRule(
            new PipeAccessRule(
                interactiveUser,
                PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
                AccessControlType.Allow));
        security.AddAccessRule(
            new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
                AccessControlType.Allow));

        // With a maximum of one instance, a second client cannot connect until the current
        // connection is done. Both buffers are sized to the protocol's payload limit.
        return NamedPipeServerStreamAcl.Create(
            "GalrovioVpn.HomeGateway.Helper.v1",
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.WriteThrough,
            GatewayHelperProtocol.MaxPayloadBytes,
            GatewayHelperProtocol.MaxPayloadBytes,
            security,
            HandleInheritability.None);
    }

    private async Task HandleConnectionAsync(
        NamedPipeServerStream pipe,
        CancellationToken cancellationToken)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Both wrappers leave the pipe open because the loop's using disposes it. The writer sends
        // no BOM and flushes at once, so the client gets its line without waiting.
        using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true)
        {
            AutoFlush = true,
        };

        // Only one line is read per connection. It is null if the client closes without sending,
        // and if nothing arrives within ten seconds WaitAsync throws a TimeoutException, which is
        // not caught here.
        string line = await reader.ReadLineAsync(cancellationToken)
            .AsTask()
            .WaitAsync(TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false);
        GatewayHelperResponse response;
        string commandName = "invalid";

        // The size limit is measured in UTF-8 bytes, not characters, so 100 two-byte characters
        // count as 200.
        if (string.IsNullOrWhiteSpace(line)
            || System.Text.Encoding.UTF8.GetByteCount(line) > GatewayHelperProtocol.MaxPayloadBytes)
        {
            response = new GatewayHelperResponse(
                GatewayHelperProtocol.Version,
                "invalid",
                false,
                GatewayHelperState.Error,
                GatewayHelperReason.InvalidRequest);
        }
        else
        {
            try
            {
                GatewayHelperRequest? request = JsonSerializer.Deserialize(
                    line,
                    GatewayHelperJsonContext.Default.GatewayHelperRequest);
                string? validationReason = GatewayHelperProtocol.Validate(request);
                // When validation fails, the command and id are logged as "invalid" rather than
                // the client's text. The error response still returns the parsed id if there is
                // one.
                commandName = validationReason is null ? request!.Command.ToString() : "invalid";
                string safeRequestId = validationReason is null
                    ? SafeLogId(request!.RequestId)
                    : "invalid";
                GatewayHelperDiagnostics.Info(
                    "pipe_request_received",
                    $"command={commandName} requestId={safeRequestId}");
                response = validationReason is null
                    ? await DispatchAsync(request!, pipe, cancellationToken).ConfigureAwait(false)
                    : new GatewayHelperResponse(
                        GatewayHelperProtocol.Version,
                        request?.RequestId ?? "invalid",
                        false,
                        GatewayHelperState.Error,
                        validationReason);
            }
            catch (JsonException)
            {
                response = new GatewayHelperResponse(
                    GatewayHelperProtocol.Version,
                    "invalid",
                    false,
                    GatewayHelperState.Error,
                    GatewayHelperReason.InvalidJson);
            }
        }

        // Every path above leaves exactly one response, and it is written as a single line.
        await writer.WriteLineAsync(JsonSerializer.Serialize(response, GatewayHelperJsonContext.Default.GatewayHelperResponse))
            .ConfigureAwait(false);
        GatewayHelperDiagnostics.Info(
            "pipe_response_sent",
            $"command={commandName} requestId={SafeLogId(response.RequestId)} ok={response.Ok} " +
            $"state={response.State} reason={SafeReasonCode(response.Reason)} elapsedMs={stopwatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Keeps at most 16 characters and turns anything other than a letter, digit, hyphen or
    /// underscore into an underscore, so "ab c/d" becomes "ab_c_d". Null or blank values become
    /// "none".
    /// </summary>
    private static string SafeLogId(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "none"
            : new string(value.Take(16).Select(character => char.IsLetterOrDigit(character) ||
                character == '-' || character == '_'
                    ? character
                    : '_').ToArray());
    }

    /// <summary>
    /// A reason is logged unchanged only if it has 80 characters or fewer, all letters, digits,
    /// '-', '_' or '.'. Otherwise "other" is logged instead.
    /// </summary>
    private static string SafeReasonCode(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "none"
            : value.Length <= 80 &&
                value.All(character => char.IsLetterOrDigit(character) ||
                    character == '-' || character == '_' || character == '.')
                ? value
                : "other";
    }

    private async Task<GatewayHelperResponse> DispatchAsync(
        GatewayHelperRequest request,
        NamedPipeServerStream pipe,
        CancellationToken cancellationToken)
    {
        // Any connected client may use Status, Capability and Health, and Health reports Running
        // without asking the controller. Only Configure, Start and Stop check who the caller is.
        switch (request.Command)
        {
            case GatewayHelperCommand.Status:
                return await controller.StatusAsync(
                    request.RequestId,
                    cancellationToken,
                    includeDiagnostics: true).ConfigureAwait(false);
            case GatewayHelperCommand.Configure:
                return IsInteractiveUser(pipe)
                    ? await controller.ConfigureAsync(request, cancellationToken).ConfigureAwait(false)
                    : new GatewayHelperResponse(GatewayHelperProtocol.Version, request.RequestId, false, GatewayHelperState.Error, GatewayHelperReason.InteractiveUserRequired);
            case GatewayHelperCommand.Start:
                return IsLocalSystem(pipe)
                    ? await controller.StartAsync(request, cancellationToken).ConfigureAwait(false)
                    : new GatewayHelperResponse(GatewayHelperProtocol.Version, request.RequestId, false, GatewayHelperState.Error, GatewayHelperReason.LocalSystemRequired);
            case GatewayHelperCommand.Stop:
                return IsLocalSystem(pipe)
                    ? await controller.StopAsync(request.RequestId, cancellationToken).ConfigureAwait(false)
                    : new GatewayHelperResponse(GatewayHelperProtocol.Version, request.RequestId, false, GatewayHelperState.Error, GatewayHelperReason.LocalSystemRequired);
            case GatewayHelperCommand.Health:
                return new GatewayHelperResponse(GatewayHelperProtocol.Version, request.RequestId, true, GatewayHelperState.Running);
            case GatewayHelperCommand.Capability:
                return await controller.CapabilityAsync(request.RequestId, cancellationToken).ConfigureAwait(false);
            default:
                return new GatewayHelperResponse(GatewayHelperProtocol.Version, request.RequestId, false, GatewayHelperState.Error, GatewayHelperReason.InvalidCommand);
        }
    }

    private bool IsInteractiveUser(NamedPipeServerStream pipe)
    {
        bool result = false;
        // RunAsClient impersonates the connected client during the callback, so GetCurrent returns
        // the client's identity, which is copied out through the captured local.
        pipe.RunAsClient(() =>
        {
            result = WindowsIdentity.GetCurrent().User?.Equals(interactiveUser) == true;
        });
        return result;
    }

    private static bool IsLocalSystem(NamedPipeServerStream pipe)
    {
        bool result = false;
        pipe.RunAsClient(() =>
        {
            result = WindowsIdentity.GetCurrent().User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
        });
        return result;
    }
}
