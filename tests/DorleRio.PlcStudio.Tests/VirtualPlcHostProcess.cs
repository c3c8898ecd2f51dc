using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Communication;

namespace DorleRio.PlcStudio.Tests;

/// <summary>
/// The built virtual CPU host as a real process, driven over its pipe; also the built-output
/// locator, free-port probe and FX/Modbus frames the process and channel tests share.
/// </summary>
internal sealed class VirtualPlcHostProcess : IAsyncDisposable
{
    private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(20);
    private readonly Process process;
    private readonly NamedPipeClientStream pipe;
    private readonly string? ownedData;
    private VirtualPlcReply hello = new(false, "");

    public VirtualPlcReply Hello => hello;

    private VirtualPlcHostProcess(Process process, NamedPipeClientStream pipe, string? ownedData) => (this.process, this.pipe, this.ownedData) = (process, pipe, ownedData);

    public string Address => hello.ProgrammingAddress!;

    /// <summary>
    /// Starts the built host under dotnet with a new guid and this process as parent, connects to
    /// its pipe and says hello; its LocalApplicationData (XDG_DATA_HOME) is the given folder, or a
    /// new temporary one that goes with the process.
    /// </summary>
    public static async Task<VirtualPlcHostProcess> StartAsync(string? dataFolder = null)
    {
        var dataHome = dataFolder ?? Directory.CreateTempSubdirectory("vplc-host-").FullName;
        var guid = Guid.NewGuid().ToString("N");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        foreach (var argument in new[] { HostDll(), guid, Environment.ProcessId.ToString() }) start.ArgumentList.Add(argument);
        start.Environment["XDG_DATA_HOME"] = dataHome;
        var host = new VirtualPlcHostProcess(Process.Start(start)!, new NamedPipeClientStream(".", "DorleRio.VirtualPlc." + guid, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly), dataFolder is null ? dataHome : null);
        try
        {
            using var connect = new CancellationTokenSource(TestTimeout);
            await host.pipe.ConnectAsync(connect.Token);
            host.hello = await host.SendAsync(new("hello"));
            return host;
        }
        catch
        {
            await host.DisposeAsync();
            throw;
        }
    }

    public int FreePort() => FreePort(IPAddress.Parse(Address));

    public static int FreePort(IPAddress address)
    {
        var probe = new TcpListener(address, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Compiles the lines, downloads them over the FX programming endpoint and puts the CPU in RUN.
    /// </summary>
    public async Task DownloadAndRunAsync(params string[] lines)
    {
        await DownloadAsync(TestPrograms.Compile(lines));
        await OkAsync(new("run"));
    }

    /// <summary>
    /// Unlocks, writes the logic behind the 92-byte parameter header (address H805C) in 64-byte
    /// blocks and commits, as the FX programming protocol does.
    /// </summary>
    public async Task DownloadAsync(byte[] logic)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(Address, hello.ProgrammingPort).WaitAsync(TestTimeout);
        var port = tcp.GetStream();
        async Task Ack(string payload)
        {
            await port.WriteAsync(Encoding.ASCII.GetBytes(FxFrame("E" + payload)));
            var answer = new byte[1];
            await port.ReadExactlyAsync(answer).AsTask().WaitAsync(TestTimeout);
            Assert.True(answer[0] == 0x06, "E" + payload[..2] + " NAK");
        }
        await Ack("77");
        for (var offset = 0; offset < logic.Length; offset += 64)
            await Ack($"11{0x805C + offset:X4}{Math.Min(64, logic.Length - offset):X2}{Convert.ToHexString(logic.AsSpan(offset, Math.Min(64, logic.Length - offset)))}");
        await Ack("87");
        // The host serves one programming client at a time, so the download ends once the host
        // has closed this connection and the next client can come in.
        tcp.Client.Shutdown(SocketShutdown.Send);
        while (await port.ReadAsync(new byte[64]).AsTask().WaitAsync(TestTimeout) > 0) { }
    }

    /// <summary>An FX programming-protocol frame: STX, the text, ETX and the two-digit sum of text and ETX.</summary>
    public static string FxFrame(string text)
    {
        var body = text + "\u0003";
        return $"\u0002{body}{(byte)body.Sum(c => c):X2}";
    }

    /// <summary>Sends one Modbus TCP request to unit 1 and returns the reply's PDU.</summary>
    public static async Task<byte[]> ModbusAsync(Stream stream, params byte[] pdu)
    {
        await stream.WriteAsync((byte[])[0, 1, 0, 0, 0, (byte)(pdu.Length + 1), 1, .. pdu]);
        var header = new byte[7];
        await stream.ReadExactlyAsync(header).AsTask().WaitAsync(TestTimeout);
        var reply = new byte[header[5] - 1];
        await stream.ReadExactlyAsync(reply).AsTask().WaitAsync(TestTimeout);
        return reply;
    }

    public async Task<VirtualPlcReply> SendAsync(VirtualPlcRequest request)
    {
        using var timeout = new CancellationTokenSource(TestTimeout);
        await VirtualPlcWire.WriteAsync(pipe, request, timeout.Token);
        return await VirtualPlcWire.ReadAsync<VirtualPlcReply>(pipe, timeout.Token);
    }

    public async Task OkAsync(VirtualPlcRequest request)
    {
        var reply = await SendAsync(request);
        Assert.True(reply.Success, request.Command + ": " + reply.Message);
    }

    public async Task WaitAsync(Func<VirtualPlcState, bool> condition)
    {
        for (var clock = Stopwatch.StartNew(); !condition((await SendAsync(new("snapshot"))).State!); await Task.Delay(20))
            Assert.True(clock.Elapsed < TestTimeout, "等待快照条件超时");
    }

    public async Task ExitAsync()
    {
        await OkAsync(new("exit"));
        using var timeout = new CancellationTokenSource(TestTimeout);
        await process.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, process.ExitCode);
    }

    public async ValueTask DisposeAsync()
    {
        await pipe.DisposeAsync();
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
        if (ownedData is not null) try { Directory.Delete(ownedData, true); } catch (IOException) { }
    }

    public static string HostDll() => BuiltDll("DorleRio.VirtualPlc.Host", "DorleRio.VirtualPlc.Host.dll");

    // The executables the test project references without their assembly (host, MCP server) are
    // built into <project folder>/bin/<configuration>/<framework>, with the tests' configuration.
    public static string BuiltDll(string projectFolder, string dll)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var (framework, configuration) = (output.Name, output.Parent!.Name);
        for (var folder = output; folder is not null; folder = folder.Parent)
        {
            var path = Path.Combine(folder.FullName, projectFolder, "bin", configuration, framework, dll);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException(dll + " not built");
    }
}
