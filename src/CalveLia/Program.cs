/*
 * Runs a pipe server around a tethering controller until SIGINT or SIGTERM, restarting it after
 * each failure with a delay chosen from the running failure count. Both signals cancel one shared
 * token, which ends the current run's wait and any retry sleep, then the server is stopped once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLia;

public enum GatewayHelperCommand
{
    Capability,
    Status,
    Configure,
    Start,
    Stop,
    Health
}

internal static class Program
{
    public static async Task Main()
    {
        using var stopping = new CancellationTokenSource();
        void Stop(PosixSignalContext context)
        {
            // Setting Cancel suppresses default termination, so the loop can exit and StopAsync
            // still runs.
            context.Cancel = true;
            stopping.Cancel();
        }

        using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        var server = new GatewayHelperPipeServer(new GatewayTetheringController());
        GatewayHelperDiagnostics.Info("helper_started");
        int failures = 0;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // WaitAsync lets cancellation abandon the wait even if RunAsync itself never
                // observes the token.
                await server.RunAsync().WaitAsync(stopping.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (!stopping.IsCancellationRequested)
            {
                failures++;
                GatewayHelperDiagnostics.Warn("pipe_server_failed", exception, $"failures={failures}");
                // Waiting on the token's handle lets a shutdown signal cut the delay short;
                // failures is never reset.
                stopping.Token.WaitHandle.WaitOne(GatewayHelperPipeRetryPolicy.DelayMilliseconds(failures));
            }
            catch (OperationCanceledException)
            {
            }
        }

        await server.StopAsync().ConfigureAwait(false);
        GatewayHelperDiagnostics.Info("helper_stopped");
    }
}
