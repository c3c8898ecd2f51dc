/*
 * Listens on a TCP port and serves each accepted client on its own task, reading MBAP-framed
 * requests, passing the PDU to VirtualPlcModbusSlave.Process and sending the reply back with the
 * request's transaction id, protocol id and unit id. StartAsync opens the listener once, and
 * Dispose cancels the token that the accept loop and every client loop share before stopping the
 * listener. The client and frame counters are changed with Interlocked from many tasks and read
 * without the lock. Process turns a request PDU into a response or exception PDU through
 * VirtualPlcMemory's Modbus bit and word accessors.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 的 Modbus TCP 从站：MBAP 帧，按单元号应答，数据来自 VirtualPlcMemory 的 Modbus 映射。
/// </summary>
public sealed class VirtualPlcModbusTcpServer : IDisposable
{
    private readonly VirtualPlcMemory _memory;
    /// <summary>
    /// Guards _listener, _cts and _unitId across StartAsync, Dispose and IsRunning.
    /// </summary>
    private readonly object _sync = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private byte _unitId;
    private int _connectedClients;
    private long _rxFrames;
    private long _txFrames;
    private long _errorFrames;

    public VirtualPlcModbusTcpServer(VirtualPlcMemory memory) => _memory = memory;

    public event Action<string>? Log;

    public bool IsRunning
    {
        get { lock (_sync) return _listener is not null; }
    }

    public int ConnectedClients => Volatile.Read(ref _connectedClients);
    public long RxFrames => Interlocked.Read(ref _rxFrames);
    public long TxFrames => Interlocked.Read(ref _txFrames);
    public long ErrorFrames => Interlocked.Read(ref _errorFrames);

    public Task StartAsync(IPAddress bindAddress, int port, byte unitId)
    {
        lock (_sync)
        {
            // A second start while running keeps the first address, port and unit id.
            if (_listener is not null) return Task.CompletedTask;
            var listener = new TcpListener(bindAddress, port);
            // If Start throws, no field has been set yet, so the server stays stopped.
            listener.Start();
            _listener = listener;
            _unitId = unitId;
            _cts = new CancellationTokenSource();
            // The accept loop is not awaited; its socket errors reach only the Log event.
            _ = AcceptLoopAsync(listener, _cts.Token);
        }
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cancellation or disposal ends the loop; any other SocketException is logged and
                // accepting goes on.
                var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                client.NoDelay = true;
                // Every client loop gets the same token, so Dispose also ends sessions at their
                // next read or write.
                _ = Task.Run(() => ClientLoopAsync(client, ct), ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { break; }
            catch (SocketException ex) { Log?.Invoke("Modbus TCP 监听异常：" + ex.Message); }
        }
    }

    private async Task ClientLoopAsync(TcpClient client, CancellationToken ct)
    {
        Interlocked.Increment(ref _connectedClients);
        Log?.Invoke("Modbus TCP 客户端接入：" + client.Client.RemoteEndPoint);
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[7];
                while (!ct.IsCancellationRequested)
                {
                    // A peer closing mid-header makes ReadExactlyAsync throw EndOfStreamException,
                    // which ends this session below.
                    await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                    // MBAP: transaction id, protocol id 0, length (unit id + PDU), unit id.
                    int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                    // The length counts the unit id plus the PDU, so 2 is one function byte. A bad
                    // length or non-zero protocol id closes the connection, because the byte
                    // stream can no longer be split into frames.
                    if (length is < 2 or > 254 || BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) != 0)
                    {
                        Interlocked.Increment(ref _errorFrames);
                        break;
                    }
                    // Example: length 6 gives a 5-byte PDU, such as function 3 with address and
                    // count.
                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _rxFrames);
                    // Unit 0 and 255 are accepted as well as the configured station.
                    if (header[6] != _unitId && header[6] is not (0 or 255)) continue;
                    var reply = VirtualPlcModbusSlave.Process(_memory, pdu);
                    if (reply[0] >= 0x80) Interlocked.Increment(ref _errorFrames);
                    var frame = new byte[7 + reply.Length];
                    header.AsSpan(0, 4).CopyTo(frame);
                    // Reply length is the PDU plus the unit id byte.
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                    frame[6] = header[6];
                    reply.CopyTo(frame, 7);
                    await stream.WriteAsync(frame, ct).ConfigureAwait(false);
                    Interlocked.Increment(ref _txFrames);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or EndOfStreamException) { }
            finally
            {
                Interlocked.Decrement(ref _connectedClients);
                Log?.Invoke("Modbus TCP 客户端断开");
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Cancel comes before Stop so the accept loop sees cancellation when its pending
            // accept fails.
            _cts?.Cancel();
            _listener?.Stop();
            _cts?.Dispose();
            _cts = null;
            _listener = null;
        }
    }
}

/// <summary>
/// Modbus 从站 PDU 处理（功能码 1、2、3、4、5、6、15、16），TCP 与 RTU 共用。
/// </summary>
internal static class VirtualPlcModbusSlave
{
    /// <summary>
    /// Every request starts with the function, a big-endian address and a big-endian count or
    /// value; shorter input gives exception 3, and an empty PDU gives function byte 0x80. Exception
    /// codes follow Modbus: 1 illegal function, 2 illegal address, 3 illegal value.
    /// </summary>
    public static byte[] Process(VirtualPlcMemory memory, ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length < 5) return Exception(pdu.Length > 0 ? pdu[0] : (byte)0, 3);
        var function = pdu[0];
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu[1..]);
        var count = BinaryPrimitives.ReadUInt16BigEndian(pdu[3..]);
        switch (function)
        {
            case 1:
            case 2:
            {
                if (count is < 1 or > 2000) return Exception(function, 3);
                // Bits pack least significant first; count 10 gives 2 data bytes, with bit 9 in
                // bit 1 of the second byte.
                var reply = new byte[2 + (count + 7) / 8];
                reply[0] = function;
                reply[1] = (byte)(reply.Length - 2);
                for (var i = 0; i < count; i++)
                {
                    // Addresses wrap as ushort, so address 65535 plus 1 reads 0; one unreadable
                    // address turns the whole reply into exception 2.
                    if (!memory.TryReadModbusBit((ushort)(address + i), out var bit)) return Exception(function, 2);
                    if (bit) reply[2 + i / 8] |= (byte)(1 << (i % 8));
                }
                return reply;
            }
            case 3:
            case 4:
            {
                // At most 125 registers keeps the byte count at 250, within its single byte.
                if (count is < 1 or > 125) return Exception(function, 3);
                var reply = new byte[2 + count * 2];
                reply[0] = function;
                reply[1] = (byte)(count * 2);
                for (var i = 0; i < count; i++)
                {
                    if (!memory.TryReadModbusWord((ushort)(address + i), out var word)) return Exception(function, 2);
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2), word);
                }
                return reply;
            }
            case 5:
                // For function 5 the count field is the coil value: 0xFF00 switches on, 0x0000
                // off; the reply echoes the request.
                if (count is not (0xFF00 or 0x0000)) return Exception(function, 3);
                return memory.TryWriteModbusBit(address, count == 0xFF00) ? pdu[..5].ToArray() : Exception(function, 2);
            case 6:
                // For function 6 the count field is the register value, written unchanged.
                return memory.TryWriteModbusWord(address, count) ? pdu[..5].ToArray() : Exception(function, 2);
            case 15:
            case 16:
            {
                // Example: function 15 with count 10 needs 2 data bytes, function 16 with count 3
                // needs 6; the request's byte count must equal this.
                var size = function == 15 ? (count + 7) / 8 : count * 2;
                if (count < 1 || pdu.Length < 6 || pdu[5] != size || pdu.Length < 6 + size) return Exception(function, 3);
                for (var i = 0; i < count; i++)
                {
                    var ok = function == 15
                        ? memory.TryWriteModbusBit((ushort)(address + i), (pdu[6 + i / 8] >> (i % 8) & 1) != 0)
                        : memory.TryWriteModbusWord((ushort)(address + i), BinaryPrimitives.ReadUInt16BigEndian(pdu[(6 + i * 2)..]));
                    // A failed write stops here; elements before it stay written.
                    if (!ok) return Exception(function, 2);
                }
                // The reply echoes function, start address and count.
                return pdu[..5].ToArray();
            }
            default:
                return Exception(function, 1);
        }
    }

    /// <summary>
    /// Exception PDU: the function with its high bit set, then the code.
    /// </summary>
    private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];
}
