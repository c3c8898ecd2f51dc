using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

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
        await using var host = await VirtualPlcHostProcess.StartAsync();
        await host.DownloadAndRunAsync("LD M0", "OUT Y0", "LD M8000", "MOV D0 D1", "LD X0", "ADPRW H601 K3 K0 K2 D200", "END");
        int modbusPort = host.FreePort(), mcPort = host.FreePort();
        await host.OkAsync(new("configure") { Channel = new() { Number = 1, Mode = 3, Bound = true, BindAddress = host.Address, LocalPort = modbusPort } });
        await host.OkAsync(new("configure") { Channel = new() { Number = 2, Mode = 4, Bound = true, BindAddress = host.Address, LocalPort = mcPort } });

        using var modbus = new TcpClient();
        await modbus.ConnectAsync(host.Address, modbusPort).WaitAsync(Timeout);
        var stream = modbus.GetStream();
        Task<byte[]> Modbus(params byte[] pdu) => VirtualPlcHostProcess.ModbusAsync(stream, pdu);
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
        Assert.Equal((1, 3, modbusPort), (channels[0].Configuration.Number, channels[0].Configuration.Mode, channels[0].Configuration.LocalPort));
        Assert.All(channels[..2], c => Assert.StartsWith("监听中", c.Status));

        // A Modbus master without a target is refused; the session goes on.
        Assert.False((await host.SendAsync(new("configure") { Channel = new() { Number = 3, Mode = 2, Bound = true } })).Success);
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
        await using var host = await VirtualPlcHostProcess.StartAsync();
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

            await using var host = await VirtualPlcHostProcess.StartAsync();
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
                fx.Write(VirtualPlcHostProcess.FxFrame("0100002"));
                var answer = new byte[8];
                fx.BaseStream.ReadExactly(answer);
                Assert.Equal(VirtualPlcHostProcess.FxFrame("3412"), Encoding.ASCII.GetString(answer));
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
}
