/*
 * Finds PLCs by sending the programming-port ENQ on each serial port, and over TCP to sixteen
 * loopback slots and to the neighbours of every up IPv4 interface address, keeping each target
 * that answers with a bare ACK. Probes run in parallel, each with its own port or socket, and add
 * hits to a concurrent bag. Expected failures are swallowed, so one dead port or host does not end
 * the scan. The results are sorted and returned as a success whose message gives the count.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Communication;

namespace DorleRio.PlcStudio.Device;

/// <summary>
/// Finds PLCs that answer the FX programming handshake (ENQ → ACK): on every serial port, and over
/// TCP on the virtual CPU slots 127.0.0.1–127.0.0.16 and the hosts of each local IPv4 network
/// (at most a /24 around the interface).
/// </summary>
public sealed class FxPlcDiscoveryService : IPlcDiscoveryService
{
    /// <summary>
    /// Bounds both the TCP connect and every handshake exchange of a probe.
    /// </summary>
    private const int ProbeMilliseconds = 500;

    public async Task<PlcDiscoveryResult> ScanSerialAsync(int baudRate, CancellationToken token)
    {
        var found = new ConcurrentBag<PlcDiscoveredDevice>();
        await Parallel.ForEachAsync(SerialPort.GetPortNames(), token, async (name, cancel) =>
        {
            try
            {
                // 7 data bits, even parity and one stop bit; the link strips the parity bit from
                // each byte it reads.
                using var port = new SerialPort(name, baudRate, Parity.Even, 7, StopBits.One);
                port.Open();
                // EnquireAsync throws unless the reply is a bare ACK, so reaching the next line
                // means a PLC answered; NAK raises InvalidOperationException, which the filter
                // below catches.
                await new FxProgrammingLink(port.BaseStream, ProbeMilliseconds).EnquireAsync(cancel).ConfigureAwait(false);
                found.Add(new PlcDiscoveredDevice(name, 0, null, $"{name} · {baudRate} · 7E1"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { }
        }).ConfigureAwait(false);
        // Ordering by length first puts COM2 before COM10.
        PlcDiscoveredDevice[] devices = [.. found.OrderBy(d => d.Address.Length).ThenBy(d => d.Address, StringComparer.OrdinalIgnoreCase)];
        return new PlcDiscoveryResult(new OperationResult(true, "Scanned", devices.Length == 0 ? "未在任何串口发现可握手的 PLC。" : $"扫描到 {devices.Length} 个 PLC 串口。"), devices);
    }

    public async Task<PlcDiscoveryResult> ScanAutomationTerminalsAsync(int port, CancellationToken token)
    {
        var found = new ConcurrentBag<PlcDiscoveredDevice>();
        await Parallel.ForEachAsync(Candidates(), new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = 64 }, async (candidate, cancel) =>
        {
            // Binding to the candidate's local address sends the probe through that interface,
            // which is then reported as LocalAddress.
            using var client = new TcpClient(new IPEndPoint(candidate.Local, 0));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Limits only the connect; the handshake uses the link's own timeout.
            timeout.CancelAfter(ProbeMilliseconds);
            try
            {
                // A timeout cancellation is swallowed as "no device", but cancelling the whole
                // scan still propagates.
                await client.ConnectAsync(candidate.Remote, port, timeout.Token).ConfigureAwait(false);
                await new FxProgrammingLink(client.GetStream(), ProbeMilliseconds).EnquireAsync(cancel).ConfigureAwait(false);
                found.Add(new PlcDiscoveredDevice(candidate.Remote.ToString(), port, candidate.Local.ToString(), $"{candidate.Remote}:{port} · 本机 {candidate.Local}"));
            }
            catch (Exception ex) when (ex is IOException or SocketException or InvalidOperationException
                or OperationCanceledException && !cancel.IsCancellationRequested) { }
        }).ConfigureAwait(false);
        PlcDiscoveredDevice[] devices = [.. found.OrderBy(d => new Version(d.Address))];
        return new PlcDiscoveryResult(new OperationResult(true, "Scanned", devices.Length == 0 ? $"未在端口 {port} 发现可握手的 PLC。" : $"扫描到 {devices.Length} 个 PLC。"), devices);
    }

    private static IEnumerable<(IPAddress Local, IPAddress Remote)> Candidates()
    {
        for (int slot = 1; slot <= 16; slot++) yield return (IPAddress.Loopback, IPAddress.Parse("127.0.0." + slot));
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address)) continue;
                byte[] own = unicast.Address.GetAddressBytes();
                // Covers hosts 1–254 sharing the first three bytes of the interface address,
                // skipping the interface's own host byte.
                for (int host = 1; host < 255; host++)
                    if (host != own[3]) yield return (unicast.Address, new IPAddress([own[0], own[1], own[2], (byte)host]));
            }
        }
    }
}
