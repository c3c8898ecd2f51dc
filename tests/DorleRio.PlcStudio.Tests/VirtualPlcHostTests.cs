using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Communication;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public class VirtualPlcHostTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task HostServesSessionDownloadsOverFxPortAndRestoresProject()
    {
        var logic = TestPrograms.Compile("LD X0", "OUT Y0", "END");
        var project = Guid.NewGuid();
        var dataHome = Directory.CreateTempSubdirectory("vplc-host-").FullName;
        try
        {
            string hash;
            await using (var first = await HostSession.StartAsync(dataHome))
            {
                var hello = await first.SendAsync(new("hello"));
                Assert.True(hello.Success, hello.Message);
                Assert.StartsWith("127.0.0.", hello.ProgrammingAddress);
                Assert.InRange(hello.ProgrammingPort, 1, 65535);
                Assert.False((await first.SendAsync(new("bogus"))).Success);
                Assert.False((await first.SendAsync(new("hello") { Version = 2 })).Success);
                Assert.False((await first.SendAsync(new("input") { Input = 192, Value = true })).Success);
                await first.OkAsync(new("restore") { ProjectId = project });
                await first.OkAsync(new("validate") { Program = logic });

                using (var tcp = new TcpClient())
                {
                    await tcp.ConnectAsync(hello.ProgrammingAddress!, hello.ProgrammingPort).WaitAsync(Timeout);
                    var port = tcp.GetStream();
                    await FxAckAsync(port, "77"); // 解锁下载
                    // Logic follows the 92-byte parameter header: program offset 92 is address 0x805C.
                    for (var offset = 0; offset < logic.Length; offset += 64)
                    {
                        var block = logic.AsSpan(offset, Math.Min(64, logic.Length - offset));
                        await FxAckAsync(port, $"11{0x805C + offset:X4}{block.Length:X2}{Convert.ToHexString(block)}");
                    }
                    await FxAckAsync(port, "87"); // 下载结束
                }

                await first.OkAsync(new("run"));
                await first.OkAsync(new("input") { Input = 0, Value = true });
                await first.OkAsync(new("step") { ScanCount = 2 });
                var state = (await first.SendAsync(new("snapshot"))).State!;
                Assert.True(state.Running);
                Assert.True(state.Outputs[0]);
                Assert.Equal(logic.Length, state.ProgramBytes);
                hash = state.ProgramHash;
                await first.OkAsync(new("persist"));
                await first.ExitAsync();
            }

            await using var second = await HostSession.StartAsync(dataHome);
            await second.OkAsync(new("restore") { ProjectId = project });
            var restored = (await second.SendAsync(new("snapshot"))).State!;
            Assert.False(restored.Running);
            Assert.Equal((logic.Length, hash), (restored.ProgramBytes, restored.ProgramHash));
            await second.ExitAsync();
        }
        finally
        {
            Directory.Delete(dataHome, true);
        }
    }

    [Fact]
    public async Task ConfigureStartsChannelServiceAndRefusesBadSettings()
    {
        var dataHome = Directory.CreateTempSubdirectory("vplc-host-").FullName;
        try
        {
            await using var host = await HostSession.StartAsync(dataHome);
            var address = (await host.SendAsync(new("hello"))).ProgrammingAddress!;
            var probe = new TcpListener(System.Net.IPAddress.Parse(address), 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Ethernet channel 1 as Modbus TCP slave on the slot address.
            await host.OkAsync(new("configure") { Channel = new() { Number = 1, Mode = 3, Bound = true, BindAddress = address, LocalPort = port } });
            var channel = (await host.SendAsync(new("snapshot"))).State!.Channels.Single(c => !c.Configuration.Serial && c.Configuration.Number == 1);
            Assert.Equal((3, port), (channel.Configuration.Mode, channel.Configuration.LocalPort));
            Assert.StartsWith("监听中", channel.Status);
            using (var client = new TcpClient()) await client.ConnectAsync(address, port).WaitAsync(Timeout);
            // A Modbus master without a target is refused; the session goes on.
            Assert.False((await host.SendAsync(new("configure") { Channel = new() { Number = 2, Mode = 2, Bound = true } })).Success);
            await host.ExitAsync();
        }
        finally
        {
            Directory.Delete(dataHome, true);
        }
    }

    /// <summary>
    /// Sends one FX programming frame (STX, 'E', payload, ETX, sum of command..ETX as two hex
    /// characters) and expects ACK.
    /// </summary>
    private static async Task FxAckAsync(NetworkStream port, string payload)
    {
        var body = Encoding.ASCII.GetBytes("E" + payload + "\u0003");
        var sum = (byte)body.Sum(b => b);
        await port.WriteAsync(Encoding.ASCII.GetBytes($"\u0002{Encoding.ASCII.GetString(body)}{sum:X2}")).AsTask().WaitAsync(Timeout);
        var answer = new byte[1];
        await port.ReadExactlyAsync(answer).AsTask().WaitAsync(Timeout);
        Assert.True(answer[0] == 0x06, "E" + payload[..2] + " NAK");
    }

    private sealed class HostSession : IAsyncDisposable
    {
        private readonly Process process;
        private readonly NamedPipeClientStream pipe;

        private HostSession(Process process, NamedPipeClientStream pipe) => (this.process, this.pipe) = (process, pipe);

        /// <summary>
        /// Starts the built host under dotnet with a new guid and this process as parent; its
        /// LocalApplicationData (XDG_DATA_HOME) points into the test's folder.
        /// </summary>
        public static async Task<HostSession> StartAsync(string dataHome)
        {
            var guid = Guid.NewGuid().ToString("N");
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
            foreach (var argument in new[] { HostDll(), guid, Environment.ProcessId.ToString() }) start.ArgumentList.Add(argument);
            start.Environment["XDG_DATA_HOME"] = dataHome;
            var process = Process.Start(start)!;
            var pipe = new NamedPipeClientStream(".", "DorleRio.VirtualPlc." + guid, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                using var connect = new CancellationTokenSource(Timeout);
                await pipe.ConnectAsync(connect.Token);
                return new HostSession(process, pipe);
            }
            catch
            {
                await pipe.DisposeAsync();
                process.Kill(true);
                process.Dispose();
                throw;
            }
        }

        public async Task<VirtualPlcReply> SendAsync(VirtualPlcRequest request)
        {
            using var timeout = new CancellationTokenSource(Timeout);
            await VirtualPlcWire.WriteAsync(pipe, request, timeout.Token);
            return await VirtualPlcWire.ReadAsync<VirtualPlcReply>(pipe, timeout.Token);
        }

        public async Task OkAsync(VirtualPlcRequest request)
        {
            var reply = await SendAsync(request);
            Assert.True(reply.Success, request.Command + ": " + reply.Message);
        }

        public async Task ExitAsync()
        {
            await OkAsync(new("exit"));
            using var timeout = new CancellationTokenSource(Timeout);
            await process.WaitForExitAsync(timeout.Token);
            Assert.Equal(0, process.ExitCode);
        }

        public async ValueTask DisposeAsync()
        {
            await pipe.DisposeAsync();
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }

        // The host is built by the test project's reference into 011_DorleRio/bin/<configuration>/<framework>.
        private static string HostDll()
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var (framework, configuration) = (output.Name, output.Parent!.Name);
            for (var folder = output; folder is not null; folder = folder.Parent)
            {
                var path = Path.Combine(folder.FullName, "011_DorleRio", "bin", configuration, framework, "DorleRio.VirtualPlc.Host.dll");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("DorleRio.VirtualPlc.Host.dll not built");
        }
    }
}
