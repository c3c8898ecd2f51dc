using System.Diagnostics;
using System.IO.Pipes;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Communication;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

/// <summary>
/// The virtual CPU's communication channels, driven through the built host process and its
/// configure command. Serial channels run over socat pty pairs (ComPort for the host, PeerPort for the test).
/// </summary>
public class VirtualPlcChannelTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task ModbusTcpSlaveAndMcProtocolServeProgramMemory()
    {
        await using var host = await Host.StartAsync();
        await host.DownloadAndRunAsync("LD M0", "OUT Y0", "LD M8000", "MOV D0 D1", "LD X0", "ADPRW H601 K3 K0 K2 D200", "END");
        int modbusPort = host.FreePort(), mcPort = host.FreePort();
        await host.OkAsync(new("configure") { Channel = new() { Number = 1, Mode = 3, Bound = true, BindAddress = host.Address, LocalPort = modbusPort } });
        await host.OkAsync(new("configure") { Channel = new() { Number = 2, Mode = 4, Bound = true, BindAddress = host.Address, LocalPort = mcPort } });

        using var modbus = new TcpClient();
        await modbus.ConnectAsync(host.Address, modbusPort).WaitAsync(Timeout);
        var stream = modbus.GetStream();
        async Task<byte[]> Modbus(params byte[] pdu)
        {
            await stream.WriteAsync((byte[])[0, 1, 0, 0, 0, (byte)(pdu.Length + 1), 1, .. pdu]);
            var header = new byte[7];
            await stream.ReadExactlyAsync(header).AsTask().WaitAsync(Timeout);
            var reply = new byte[header[5] - 1];
            await stream.ReadExactlyAsync(reply).AsTask().WaitAsync(Timeout);
            return reply;
        }
        // D0 = H1234 and coil M0 on; the program copies D0 to D1 and drives Y0 (coil 13056) from M0.
        Assert.Equal([16, 0, 0, 0, 1], await Modbus(16, 0, 0, 0, 1, 2, 0x12, 0x34));
        Assert.Equal([5, 0, 0, 0xFF, 0], await Modbus(5, 0, 0, 0xFF, 0));
        await host.WaitAsync(s => s.Outputs[0]);
        Assert.Equal([3, 2, 0x12, 0x34], await Modbus(3, 0, 1, 0, 1));
        Assert.Equal([1, 1, 1], await Modbus(1, 0x33, 0, 0, 1));

        // MC 1E batch word read of D0..D1: 01 FF, timer, head device 0, "D ", 2 points, 00.
        using var mc = new TcpClient();
        await mc.ConnectAsync(host.Address, mcPort).WaitAsync(Timeout);
        await mc.GetStream().WriteAsync((byte[])[0x01, 0xFF, 0x0A, 0x00, 0, 0, 0, 0, 0x20, 0x44, 2, 0]);
        var answer = new byte[6];
        await mc.GetStream().ReadExactlyAsync(answer).AsTask().WaitAsync(Timeout);
        Assert.Equal([0x81, 0, 0x34, 0x12, 0x34, 0x12], answer);
        var channels = (await host.SendAsync(new("snapshot"))).State!.Channels.Where(c => !c.Configuration.Serial).ToArray();
        Assert.Equal((4L, 4L), (channels[0].Received, channels[0].Sent));
        Assert.StartsWith("监听中", channels[1].Status);

        // Channel 3 as Modbus TCP master (K6) to channel 1: ADPRW H601 reads D0..D1 of station 1 into D200.
        await host.OkAsync(new("configure") { Channel = new() { Number = 3, Mode = 2, Bound = true, RemoteHost = host.Address, RemotePort = modbusPort } });
        await host.OkAsync(new("input") { Input = 0, Value = true });
        for (var clock = Stopwatch.StartNew(); !(await Modbus(3, 0, 200, 0, 2)).SequenceEqual((byte[])[3, 4, 0x12, 0x34, 0x12, 0x34]); await Task.Delay(20))
            Assert.True(clock.Elapsed < Timeout, "ADPRW 未读到 D0..D1");
        await host.ExitAsync();
    }

    /// <summary>
    /// The ladder echoes what arrives on K4 (Ethernet channel 1) with its two words swapped, as
    /// RS2 slave (mode 6, the test connects) and as RS2 master (mode 5, the host connects).
    /// </summary>
    [Theory]
    [InlineData(6)]
    [InlineData(5)]
    public async Task Rs2OverTcpMovesDataThroughLadder(int mode)
    {
        await using var host = await Host.StartAsync();
        await host.DownloadAndRunAsync("LD M8000", "RS2 D0 K2 D100 K2 K4", "LD M8423", "MOV D101 D0", "MOV D100 D1", "RST M8423", "SET M8422", "END");
        var peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        try
        {
            var port = mode == 6 ? host.FreePort() : ((IPEndPoint)peer.LocalEndpoint).Port;
            await host.OkAsync(new("configure") { Channel = new() { Number = 1, Mode = mode, Bound = true, BindAddress = host.Address, LocalPort = port, RemoteHost = "127.0.0.1", RemotePort = port } });
            using var client = mode == 6 ? new TcpClient() : await peer.AcceptTcpClientAsync().WaitAsync(Timeout);
            if (mode == 6) await client.ConnectAsync(host.Address, port).WaitAsync(Timeout);
            var stream = client.GetStream();
            // Bytes that arrive before the RS2 rung has taken the channel are dropped, so the frame
            // is sent again until the echo comes.
            var echo = new byte[4];
            for (var attempt = 0; ; attempt++)
            {
                await stream.WriteAsync((byte[])[1, 2, 3, 4]);
                using var wait = new CancellationTokenSource(500);
                try { await stream.ReadExactlyAsync(echo, wait.Token); break; }
                catch (OperationCanceledException) when (attempt < 20) { }
            }
            Assert.Equal([3, 4, 1, 2], echo);
        }
        finally
        {
            peer.Stop();
        }
        await host.ExitAsync();
    }

    [SocatFact]
    public async Task SerialModbusRtuAndProgrammingPortAnswerOverPty()
    {
        var folder = Directory.CreateTempSubdirectory("vplc-pty-").FullName;
        var socats = new List<Process>();
        try
        {
            foreach (var pair in new[] { "0", "1", "2" })
            {
                var start = new ProcessStartInfo("socat") { UseShellExecute = false, RedirectStandardError = true };
                foreach (var argument in new[] { $"pty,raw,echo=0,link={folder}/a{pair}", $"pty,raw,echo=0,link={folder}/b{pair}" }) start.ArgumentList.Add(argument);
                socats.Add(Process.Start(start)!);
            }
            for (var i = 0; i < 100 && !new[] { "a0", "b0", "a1", "b1", "a2", "b2" }.All(n => File.Exists(Path.Combine(folder, n))); i++) await Task.Delay(50);

            await using var host = await Host.StartAsync();
            await host.DownloadAndRunAsync("LD M8000", "RS2 D10 K1 D110 K1 K2", "LD M8403", "ADD D110 K1 D10", "RST M8403", "SET M8402", "END");
            await host.OkAsync(new("configure") { Channel = new() { Serial = true, Number = 0, Mode = 1, Bound = true, ComPort = $"{folder}/a0", PeerPort = $"{folder}/b0" } });
            await host.OkAsync(new("configure") { Channel = new() { Serial = true, Number = 1, Mode = 3, Station = 5, Bound = true, ComPort = $"{folder}/a1", PeerPort = $"{folder}/b1" } });

            // Modbus RTU station 5: a frame with a bad CRC and a broadcast (station 0) write get no
            // answer, so the next reply read belongs to the next request; the CRC closes every reply.
            using (var rtu = OpenPeer($"{folder}/b1"))
            {
                void Write(byte[] request)
                {
                    var crc = Crc16(request);
                    rtu.Write([.. request, (byte)crc, (byte)(crc >> 8)], 0, request.Length + 2);
                }
                byte[] Exchange(byte[] request, int replyLength)
                {
                    Write(request);
                    var reply = new byte[replyLength];
                    rtu.BaseStream.ReadExactly(reply);
                    Assert.Equal(Crc16(reply.AsSpan(0, replyLength - 2)), reply[^2] | reply[^1] << 8);
                    return reply[..^2];
                }
                Assert.Equal([5, 6, 0, 0, 0x12, 0x34], Exchange([5, 6, 0, 0, 0x12, 0x34], 8));
                rtu.Write([5, 3, 0, 0, 0, 1, 0, 0], 0, 8);
                Write([0, 6, 0, 1, 0x56, 0x78]);
                Assert.Equal([5, 3, 4, 0x12, 0x34, 0x56, 0x78], Exchange([5, 3, 0, 0, 0, 2], 9));
            }

            // FX programming port: ENQ gets ACK; reading 2 bytes at H1000 (D0) returns them as hex.
            using (var fx = OpenPeer($"{folder}/b0"))
            {
                fx.Write([0x05], 0, 1);
                Assert.Equal(0x06, fx.BaseStream.ReadByte());
                var body = "0100002\u0003";
                fx.Write($"\u0002{body}{(byte)body.Sum(c => c):X2}");
                var answer = new byte[8];
                fx.BaseStream.ReadExactly(answer);
                Assert.Equal($"\u00023412\u0003{(byte)"3412\u0003".Sum(c => c):X2}", Encoding.ASCII.GetString(answer));
            }
            // Serial channel 2 as RS2 port (mode 5, K2): the ladder answers each word with the word plus one.
            await host.OkAsync(new("configure") { Channel = new() { Serial = true, Number = 2, Mode = 5, Bound = true, ComPort = $"{folder}/a2", PeerPort = $"{folder}/b2" } });
            using (var rs2 = OpenPeer($"{folder}/b2"))
            {
                rs2.ReadTimeout = 300;
                var echo = new byte[2];
                for (var attempt = 0; ; attempt++)
                {
                    rs2.Write([0x41, 0x12], 0, 2);
                    try { rs2.BaseStream.ReadExactly(echo); break; }
                    catch (TimeoutException) when (attempt < 30) { }
                }
                Assert.Equal([0x42, 0x12], echo);
            }
            var serial = (await host.SendAsync(new("snapshot"))).State!.Channels.Where(c => c.Configuration.Serial).ToArray();
            Assert.Equal((3L, 2L, 1L), (serial[1].Received, serial[1].Sent, serial[1].Errors));
            await host.ExitAsync();
        }
        finally
        {
            foreach (var socat in socats)
            {
                if (!socat.HasExited) socat.Kill();
                socat.Dispose();
            }
            Directory.Delete(folder, true);
        }
    }

    private static SerialPort OpenPeer(string name)
    {
        var port = new SerialPort(name, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 5000, WriteTimeout = 5000 };
        port.Open();
        return port;
    }

    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var octet in data)
        {
            crc ^= octet;
            for (var i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    /// <summary>
    /// Skips the serial test when socat (the null-modem stand-in) is not installed.
    /// </summary>
    private sealed class SocatFactAttribute : FactAttribute
    {
        public SocatFactAttribute()
        {
            if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "socat"))))
                Skip = "socat 未安装：串口通道测试需要 socat 的 pty 对（apt-get install socat）。";
        }
    }

    /// <summary>
    /// The built host started as in VirtualPlcHostTests, with its own data folder.
    /// </summary>
    private sealed class Host : IAsyncDisposable
    {
        private readonly Process process;
        private readonly NamedPipeClientStream pipe;
        private readonly string dataHome;
        private VirtualPlcReply hello = new(false, "");

        private Host(Process process, NamedPipeClientStream pipe, string dataHome) => (this.process, this.pipe, this.dataHome) = (process, pipe, dataHome);

        public string Address => hello.ProgrammingAddress!;

        public static async Task<Host> StartAsync()
        {
            var dataHome = Directory.CreateTempSubdirectory("vplc-channel-").FullName;
            var guid = Guid.NewGuid().ToString("N");
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
            foreach (var argument in new[] { HostDll(), guid, Environment.ProcessId.ToString() }) start.ArgumentList.Add(argument);
            start.Environment["XDG_DATA_HOME"] = dataHome;
            var host = new Host(Process.Start(start)!, new NamedPipeClientStream(".", "DorleRio.VirtualPlc." + guid, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly), dataHome);
            try
            {
                using var connect = new CancellationTokenSource(Timeout);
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

        public int FreePort()
        {
            var probe = new TcpListener(IPAddress.Parse(Address), 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Compiles the lines, downloads them over the FX programming endpoint behind the 92-byte
        /// parameter header (address H805C) and puts the CPU in RUN.
        /// </summary>
        public async Task DownloadAndRunAsync(params string[] lines)
        {
            var logic = TestPrograms.Compile(lines);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(Address, hello.ProgrammingPort).WaitAsync(Timeout);
            var port = tcp.GetStream();
            async Task Ack(string payload)
            {
                var body = "E" + payload + "\u0003";
                await port.WriteAsync(Encoding.ASCII.GetBytes($"\u0002{body}{(byte)body.Sum(c => c):X2}"));
                var answer = new byte[1];
                await port.ReadExactlyAsync(answer).AsTask().WaitAsync(Timeout);
                Assert.True(answer[0] == 0x06, "E" + payload[..2] + " NAK");
            }
            await Ack("77");
            for (var offset = 0; offset < logic.Length; offset += 64)
                await Ack($"11{0x805C + offset:X4}{Math.Min(64, logic.Length - offset):X2}{Convert.ToHexString(logic.AsSpan(offset, Math.Min(64, logic.Length - offset)))}");
            await Ack("87");
            await OkAsync(new("run"));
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

        public async Task WaitAsync(Func<VirtualPlcState, bool> condition)
        {
            for (var clock = Stopwatch.StartNew(); !condition((await SendAsync(new("snapshot"))).State!); await Task.Delay(20))
                Assert.True(clock.Elapsed < Timeout, "等待快照条件超时");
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
            try { Directory.Delete(dataHome, true); } catch (IOException) { }
        }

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
