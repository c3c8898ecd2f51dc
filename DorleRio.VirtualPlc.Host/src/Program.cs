/*
 * Host process entry point. It checks for a GUID in N format plus a parent process id, then serves
 * request/reply pairs over a per-GUID named pipe while the CPU scan loop runs alongside. It stops
 * on an exit command, parent exit, pipe or JSON errors, or no connection within 20 seconds.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Communication;

namespace DorleRio.VirtualPlc.Host;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Bad arguments exit with code 2 before anything is created. All other paths return 0.
        if (args.Length != 2 || !Guid.TryParseExact(args[0], "N", out _) || !int.TryParse(args[1], CultureInfo.InvariantCulture, out var parentId))
            return 2;
        using var lifetime = new CancellationTokenSource();
        using var parent = Process.GetProcessById(parentId);
        // Allows one client, restricted to the current user, on a pipe named after the GUID.
        using var server = new NamedPipeServerStream("DorleRio.VirtualPlc." + args[0], PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var host = new CpuHost(args[0]);
        // Both tasks start before the connection wait, so scanning runs even while no client is
        // connected.
        var parentWatch = WatchParentAsync(parent, lifetime);
        var scanning = host.RunScansAsync(lifetime.Token);
        try
        {
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // If no client connects in 20 seconds, the resulting OperationCanceledException is
            // caught below and the process shuts down.
            startup.CancelAfter(TimeSpan.FromSeconds(20));
            await server.WaitForConnectionAsync(startup.Token).ConfigureAwait(false);
            while (!lifetime.IsCancellationRequested)
            {
                var request = await VirtualPlcWire.ReadAsync<VirtualPlcRequest>(server, lifetime.Token).ConfigureAwait(false);
                VirtualPlcReply reply;
                // Listed handler exceptions become failure replies and the loop continues. Other
                // exception types escape Main.
                try { reply = host.Handle(request); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or FormatException or UnauthorizedAccessException)
                {
                    host.Log(ex.Message);
                    reply = new(false, ex.Message);
                }
                await VirtualPlcWire.WriteAsync(server, reply, lifetime.Token).ConfigureAwait(false);
                // The exit command breaks only after its reply has been written, so the client
                // still receives it.
                if (request.Command == "exit") break;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException)
        {
            host.Log(ex.Message);
        }
        finally
        {
            // Cancelling first is what lets the scan and parent-watch tasks complete; otherwise
            // these awaits would not return.
            await lifetime.CancelAsync().ConfigureAwait(false);
            await scanning.ConfigureAwait(false);
            await parentWatch.ConfigureAwait(false);
        }
        return 0;
    }

    private static async Task WatchParentAsync(Process parent, CancellationTokenSource lifetime)
    {
        // Parent exit cancels lifetime, which aborts the pending pipe read in Main. If shutdown
        // cancels lifetime first, the wait is cancelled and the exception is swallowed.
        try { await parent.WaitForExitAsync(lifetime.Token).ConfigureAwait(false); await lifetime.CancelAsync().ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
