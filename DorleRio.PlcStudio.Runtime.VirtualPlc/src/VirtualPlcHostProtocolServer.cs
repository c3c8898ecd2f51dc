/*
 * Serves a TCP request/response protocol that lets a host read and write a VirtualPlcMemory image.
 * StartAsync opens a listener under _sync and starts an accept loop, which hands each connection
 * to its own client loop; Stop cancels the shared token and stops the listener, which ends both
 * loops. Each client loop buffers incoming bytes, uses TryGetRequestLength to cut whole frames out
 * of the byte stream, and passes each frame to HandleRequest, which locks the memory's SyncRoot
 * and dispatches on the command byte. Handlers turn protocol addresses into memory positions with
 * MapBitAddress or MapWordByteOffset, and all multi-byte fields are little-endian. Client and
 * frame counters are updated with Interlocked so any thread can read them.
 */
using System.Net;
using System.Net.Sockets;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 真实监听的上位机协议（CMP）入口。
/// 保持硬件 512 字节收发边界，按命令码推算请求长度复帧。
/// </summary>
public sealed class VirtualPlcHostProtocolServer : IDisposable
{
    /// <summary>
    /// Read commands are exactly this long, and block write commands start their payload at this
    /// offset, so it is both the fixed request size and the header size.
    /// </summary>
    private const int MinimumHardwareFrameLength = 12;

    /// <summary>
    /// Used as the receive buffer size and as the largest frame accepted; a longer declared frame
    /// closes the connection.
    /// </summary>
    private const int MaximumHardwareFrameLength = 512;

    /// <summary>
    /// A client whose buffered, not-yet-framed bytes exceed this after a read is disconnected.
    /// </summary>
    private const int MaximumPendingBytes = 1024;

    /// <summary>
    /// Memory type codes come from the two bytes at request offset 8, or at offset 4 within a
    /// random-write entry, and they select the address mapping branch.
    /// </summary>
    private const ushort TypeD = 0x4420;

    private const ushort TypeTN = 0x544E;

    private const ushort TypeTS = 0x5453;

    private const ushort TypeTC = 0x5443;

    private const ushort TypeCN = 0x434E;

    private const ushort TypeCS = 0x4353;

    private const ushort TypeCC = 0x4343;

    private const ushort TypeX = 0x5820;

    private const ushort TypeY = 0x5920;

    private const ushort TypeM = 0x4D20;

    private const ushort TypeS = 0x5320;

    private readonly VirtualPlcMemory _memory;

    /// <summary>
    /// Guarded by _sync together with _cts and _port; null means the server is stopped, which is
    /// what IsRunning reports.
    /// </summary>
    private TcpListener? _listener;

    private CancellationTokenSource? _cts;

    /// <summary>
    /// Incremented by the accept loop and decremented in each client loop's finally block, so it
    /// counts connections whose loop has not yet finished.
    /// </summary>
    private int _connectedClients;

    private long _rxFrames;

    private long _txFrames;

    /// <summary>
    /// Counts listener and connection exceptions, oversize disconnects, and responses whose second
    /// byte is nonzero, so the error reply to an unknown command is counted too.
    /// </summary>
    private long _errorFrames;

    private int _port;

    private readonly object _sync = new();

    public VirtualPlcHostProtocolServer(VirtualPlcMemory memory)
    {
        _memory = memory;
    }

    /// <summary>是否正在监听。</summary>
    public bool IsRunning
    {
        get { lock (_sync) return _listener is not null; }
    }

    /// <summary>实际监听端口。</summary>
    public int Port
    {
        get { lock (_sync) return _port; }
    }

    /// <summary>当前已连接的上位机客户端数量。</summary>
    public int ConnectedClients => Volatile.Read(ref _connectedClients);

    /// <summary>收到的请求帧数量。</summary>
    public long RxFrames => Interlocked.Read(ref _rxFrames);

    /// <summary>发出的响应帧数量。</summary>
    public long TxFrames => Interlocked.Read(ref _txFrames);

    /// <summary>通信错误计数。</summary>
    public long ErrorFrames => Interlocked.Read(ref _errorFrames);

    /// <summary>日志回调。</summary>
    public event Action<string>? Log;

    /// <summary>
    /// 在指定端口监听上位机协议。
    /// </summary>
    public Task StartAsync(IPAddress bindAddress, int port)
    {
        lock (_sync)
        {
            // A call for the port already being served does nothing, even if bindAddress differs;
            // any other call tears down the current listener first.
            if (_listener is not null && _port == port)
            {
                return Task.CompletedTask;
            }

            StopLocked();

            _cts = new CancellationTokenSource();
            _listener = new TcpListener(bindAddress, port);
            _listener.ExclusiveAddressUse = true;
            _listener.Start();
            _port = port;
            // The loop receives this listener and token directly, so a later restart that replaces
            // the fields leaves the old loop tied to its own token and listener, which StopLocked
            // has already cancelled and stopped.
            _ = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));
        }

        Log?.Invoke($"虚拟 PLC 上位机协议（CMP）已启动：{bindAddress}:{port}");

        return Task.CompletedTask;
    }

    /// <summary>停止监听并断开客户端。</summary>
    public void Stop()
    {
        lock (_sync)
        {
            StopLocked();
        }

        Log?.Invoke("虚拟 PLC 上位机协议（CMP）已停止");
    }

    /// <summary>释放资源。</summary>
    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// The caller must hold _sync. Cancelling the token ends client reads and the accept wait, and
    /// stopping the listener makes a pending accept throw, which the accept loop takes as the
    /// signal to exit. Errors from either step are swallowed so the fields are always reset and the
    /// server reads as stopped.
    /// </summary>
    private void StopLocked()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _listener?.Stop();
        }
        catch
        {
        }

        _cts?.Dispose();
        _cts = null;
        _listener = null;
        _port = 0;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;

            try
            {
                // Cancellation or a stopped listener shows up here as an exception caught below
                // and ends the loop; other exceptions are counted and the loop keeps accepting.
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                client.NoDelay = true;
                string endpoint = client.Client.RemoteEndPoint?.ToString() ?? "未知端点";
                Interlocked.Increment(ref _connectedClients);
                Log?.Invoke($"上位机协议客户端接入：{endpoint}");

                // The client task is not awaited. It owns the TcpClient and disposes of it, and it
                // releases the count incremented above in its finally block.
                _ = Task.Run(() => ClientLoopAsync(client, endpoint, ct), ct);
            }
            catch (OperationCanceledException)
            {
                client?.Dispose();
                break;
            }
            catch (ObjectDisposedException)
            {
                client?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                client?.Dispose();
                Interlocked.Increment(ref _errorFrames);
                Log?.Invoke($"上位机协议监听异常：{ex.Message}");
            }
        }
    }

    private async Task ClientLoopAsync(TcpClient client, string endpoint, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                // pending holds received bytes not yet consumed as frames; it can span several
                // reads and hold the start of the next frame.
                List<byte> pending = new(MaximumHardwareFrameLength);
                byte[] receiveBuffer = new byte[MaximumHardwareFrameLength];

                while (!ct.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(receiveBuffer.AsMemory(0, receiveBuffer.Length), ct).ConfigureAwait(false);

                    // Zero bytes means the peer closed the connection.
                    if (read == 0)
                    {
                        break;
                    }

                    for (int index = 0; index < read; index++)
                    {
                        pending.Add(receiveBuffer[index]);
                    }

                    // Extracts every complete frame already buffered. For example, a block word
                    // write (0x03) with count byte 5 needs 12 + 5 * 2 = 22 bytes; if only 15 are
                    // buffered, the inner loop breaks and waits for more data.
                    while (TryGetRequestLength(pending, out int length))
                    {
                        // Checked before waiting for the rest of the frame, so a declared frame
                        // over 512 bytes, such as 0x03 with count byte 0 (256 words, 12 + 512 =
                        // 524), drops the connection instead of being buffered.
                        if (length > MaximumHardwareFrameLength)
                        {
                            Interlocked.Increment(ref _errorFrames);
                            Log?.Invoke($"上位机协议请求超过硬件512字节接收上限，连接已断开：{endpoint}");
                            return;
                        }

                        if (pending.Count < length)
                        {
                            break;
                        }

                        byte[] request = pending.GetRange(0, length).ToArray();
                        pending.RemoveRange(0, length);
                        Interlocked.Increment(ref _rxFrames);

                        // A null response (length mismatch, or a frame shorter than 12 bytes)
                        // sends nothing back, but its bytes have already been consumed.
                        byte[]? response = HandleRequest(request);

                        if (response is not null)
                        {
                            // Success replies carry 0x00 in byte 1; any other value is counted as
                            // an error frame.
                            if (response.Length >= 2 && response[1] != 0)
                            {
                                Interlocked.Increment(ref _errorFrames);
                            }

                            await stream.WriteAsync(response.AsMemory(0, response.Length), ct).ConfigureAwait(false);
                            Interlocked.Increment(ref _txFrames);
                        }
                    }

                    if (pending.Count > MaximumPendingBytes)
                    {
                        Interlocked.Increment(ref _errorFrames);
                        Log?.Invoke($"上位机协议接收缓存超过硬件帧上限，连接已断开：{endpoint}");
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errorFrames);
                Log?.Invoke($"上位机协议通信异常：{ex.Message}");
            }
            finally
            {
                // Runs on every exit path, including the early returns above, so the client count
                // stays balanced.
                Interlocked.Decrement(ref _connectedClients);
                Log?.Invoke($"上位机协议客户端断开：{endpoint}");
            }
        }
    }
    /// <summary>
    /// Computes the total frame length from the command byte and, where needed, from header bytes
    /// already received; it returns false only when more bytes are needed to know the length. Read
    /// commands are fixed at 12 bytes. Block writes add the payload for the count in byte 10, with
    /// bits packed two per byte, so 0x02 with count 5 gives 12 + 3 = 15. Random writes use the
    /// count in byte 4 with 7-byte bit entries or 8-byte word entries after a 6-byte header, so
    /// 0x04 with count 3 gives 6 + 21 = 27.
    /// </summary>
    private static bool TryGetRequestLength(List<byte> pending, out int length)
    {
        length = 0;

        if (pending.Count == 0)
        {
            return false;
        }

        byte code = pending[0];

        switch (code)
        {
            case 0x00:
            case 0x01:
                length = MinimumHardwareFrameLength;
                return true;
            case 0x02:
            case 0x03:
                if (pending.Count < 11)
                {
                    return false;
                }

                int count = DecodeCount(pending[10]);
                length = code == 0x02
                    ? MinimumHardwareFrameLength + ((count + 1) / 2)
                    : MinimumHardwareFrameLength + (count * 2);
                return true;
            case 0x04:
            case 0x05:
                if (pending.Count < 5)
                {
                    return false;
                }

                length = 6 + (pending[4] * (code == 0x04 ? 7 : 8));
                return true;
            default:
                // 未知命令按最小帧边界处理并输出错误响应。
                length = MinimumHardwareFrameLength;
                return true;
        }
    }


    /// <summary>
    /// Gives tests in the same assembly the full validation and dispatch path, including the
    /// SyncRoot lock.
    /// </summary>
    internal byte[]? HandleRequestForTest(byte[] request)
    {
        return HandleRequest(request);
    }
    /// <summary>
    /// Holding the memory's SyncRoot keeps the whole request, including multi-byte writes, from
    /// interleaving with other users of that lock. The length is recomputed so that a buffer whose
    /// size disagrees with its header returns null instead of being parsed past its end.
    /// </summary>
    private byte[]? HandleRequest(byte[] request)
    {
        lock (_memory.SyncRoot)
        {
            if (!TryGetRequestLength(request.ToList(), out int expectedLength) || expectedLength != request.Length)
            {
                return null;
            }

            return HandleRequestCore(request);
        }
    }

    private byte[]? HandleRequestCore(byte[] request)
    {
        // Random-write frames are 6 bytes plus their entries, so one with a count of 0 is only 6
        // bytes long and gets no reply at all.
        if (request.Length < MinimumHardwareFrameLength ||
            request.Length > MaximumHardwareFrameLength)
        {
            return null;
        }

        // Each handler replies with its command byte plus 0x80; an unknown command gets a two-byte
        // reply whose nonzero second byte marks an error.
        return request[0] switch
        {
            0x00 => ReadBits(request),
            0x01 => ReadWords(request),
            0x02 => WriteBits(request),
            0x03 => WriteWords(request),
            0x04 => WriteRandomBits(request),
            0x05 => WriteRandomWords(request),
            _ => new byte[] { 0x80, 0x57 },
        };
    }

    /// <summary>
    /// Reads count consecutive bits starting at the address in bytes 4..7. The reply is a 0x80,
    /// 0x00 header followed by two bits per byte: an even index sets the high nibble to 1 and an
    /// odd index sets the low nibble, so bits on, off, on give 0x10, 0x10 after the header.
    /// </summary>
    private byte[] ReadBits(byte[] request)
    {
        uint address = ReadU32(request, 4);
        ushort type = ReadU16(request, 8);
        int count = DecodeCount(request[10]);
        byte[] response = new byte[2 + ((count + 1) / 2)];
        response[0] = 0x80;

        for (int index = 0; index < count; index++)
        {
            bool value = _memory.GetFirmwareBit(MapBitAddress(type, address + (uint)index));

            if (value)
            {
                if ((index & 1) == 0)
                {
                    response[2 + (index / 2)] |= 0x10;
                }
                else
                {
                    response[2 + (index / 2)] |= 0x01;
                }
            }
        }

        return response;
    }

    /// <summary>
    /// Replies with 0x81, 0x00 followed by count little-endian words.
    /// </summary>
    private byte[] ReadWords(byte[] request)
    {
        uint address = ReadU32(request, 4);
        ushort type = ReadU16(request, 8);
        int count = DecodeCount(request[10]);
        byte[] response = new byte[2 + (count * 2)];
        response[0] = 0x81;

        for (int index = 0; index < count; index++)
        {
            ushort value;

            // For X, Y, M and S, each word is built from 16 consecutive bits with bit 0 in the
            // least significant position, so word index 1 at address 100 covers bits 116 to 131.
            if (IsPackedBitWordType(type))
            {
                value = 0;
                uint bitAddress = address + (uint)(index * 16);

                for (int bit = 0; bit < 16; bit++)
                {
                    if (_memory.GetFirmwareBit(MapBitAddress(type, bitAddress + (uint)bit)))
                    {
                        value |= (ushort)(1 << bit);
                    }
                }
            }
            else
            {
                // The word address is doubled before mapping, so word index 1 at address 10 maps
                // communication address 22.
                int byteOffset = MapWordByteOffset(type, address * 2U + (uint)(index * 2));
                value = ReadRawWordAtByteOffset(byteOffset);
            }

            response[2 + (index * 2)] = (byte)(value & 0xFF);
            response[3 + (index * 2)] = (byte)(value >> 8);
        }

        return response;
    }

    /// <summary>
    /// The payload starts at byte 12 with two bits per byte: even indexes take the high nibble and
    /// odd indexes the low nibble, and any nonzero nibble means on.
    /// </summary>
    private byte[] WriteBits(byte[] request)
    {
        uint address = ReadU32(request, 4);
        ushort type = ReadU16(request, 8);
        int count = DecodeCount(request[10]);

        // BeginUpdate is paired with EndUpdate in the finally block, so the pairing holds even if
        // a write throws partway through the loop.
        _memory.BeginUpdate();

        try
        {
            for (int index = 0; index < count; index++)
            {
                byte packed = request[12 + (index / 2)];
                bool value = (index & 1) == 0
                    ? (packed & 0xF0) != 0
                    : (packed & 0x0F) != 0;

                _memory.SetFirmwareBit(MapBitAddress(type, address + (uint)index), value);
            }
        }
        finally
        {
            _memory.EndUpdate();
        }

        return new byte[] { 0x82, 0x00 };
    }

    private byte[] WriteWords(byte[] request)
    {
        uint address = ReadU32(request, 4);
        ushort type = ReadU16(request, 8);
        int count = DecodeCount(request[10]);

        _memory.BeginUpdate();

        try
        {
            for (int index = 0; index < count; index++)
            {
                ushort value = ReadU16(request, 12 + (index * 2));
                int byteOffset = MapWordByteOffset(type, address * 2U + (uint)(index * 2));
                WriteRawWordAtByteOffset(byteOffset, value);
            }
        }
        finally
        {
            _memory.EndUpdate();
        }

        return new byte[] { 0x83, 0x00 };
    }

    /// <summary>
    /// Each 7-byte entry from offset 6 holds a 4-byte address, a 2-byte type and one value byte,
    /// and any nonzero value sets the bit. Entries in one request may use different types.
    /// </summary>
    private byte[] WriteRandomBits(byte[] request)
    {
        int count = request[4];

        _memory.BeginUpdate();

        try
        {
            for (int index = 0; index < count; index++)
            {
                int offset = 6 + (index * 7);
                uint address = ReadU32(request, offset);
                ushort type = ReadU16(request, offset + 4);
                bool value = request[offset + 6] != 0;
                _memory.SetFirmwareBit(MapBitAddress(type, address), value);
            }
        }
        finally
        {
            _memory.EndUpdate();
        }

        return new byte[] { 0x84, 0x00 };
    }

    /// <summary>
    /// Each 8-byte entry from offset 6 holds a 4-byte address, a 2-byte type and a little-endian
    /// word value; the address is doubled before mapping, as in WriteWords.
    /// </summary>
    private byte[] WriteRandomWords(byte[] request)
    {
        int count = request[4];

        _memory.BeginUpdate();

        try
        {
            for (int index = 0; index < count; index++)
            {
                int offset = 6 + (index * 8);
                uint address = ReadU32(request, offset);
                ushort type = ReadU16(request, offset + 4);
                ushort value = ReadU16(request, offset + 6);
                int byteOffset = MapWordByteOffset(type, address * 2U);
                WriteRawWordAtByteOffset(byteOffset, value);
            }
        }
        finally
        {
            _memory.EndUpdate();
        }

        return new byte[] { 0x85, 0x00 };
    }

    /// <summary>
    /// Words are stored low byte first in two consecutive raw bytes.
    /// </summary>
    private ushort ReadRawWordAtByteOffset(int byteOffset)
    {
        byte low = _memory.GetRawByte(byteOffset);
        byte high = _memory.GetRawByte(byteOffset + 1);
        return (ushort)(low | (high << 8));
    }

    private void WriteRawWordAtByteOffset(int byteOffset, ushort value)
    {
        _memory.SetRawByte(byteOffset, (byte)(value & 0xFF));
        _memory.SetRawByte(byteOffset + 1, (byte)(value >> 8));
    }

    /// <summary>
    /// ReadWords builds word values for these types from their bits instead of reading the word
    /// byte region.
    /// </summary>
    private static bool IsPackedBitWordType(ushort type)
    {
        return type switch
        {
            TypeX or TypeY or TypeM or TypeS => true,
            _ => false,
        };
    }

    // 上位机协议（CMP）字地址到 WORD 字节区域偏移的映射（结果按 16 位截断）：
    //   D  0..7999 -> +0x1000，8000 起 -> -0x3080
    //   TN 0..510 -> +0x800，其余 -> +0x4E80
    //   TS -> /16 + 0xC0
    //   TC 0..510 -> /16 + 0x220，其余 -> /16 + 0x400
    //   CN -> +0xA00
    //   CS -> /16 + 0x1C0
    //   CC -> /16 + 0x260
    //   X/Y/S/M 字读：bit 位组合为 16 位字值，不进入 WORD 字节区域
    private static int MapWordByteOffset(ushort type, uint communicationAddress)
    {
        // Example: D100 arrives here as 200, and half of that is below 8000, so the offset is 200
        // + 0x1000 = 0x10C8. M10 arrives as 20, which is not below 10, so it takes 20 / 16 + 0x100
        // = 0x101.
        uint offset = type switch
        {
            TypeD => communicationAddress / 2U < 8000U
                ? communicationAddress + 0x1000U
                : communicationAddress - 0x3080U,
            TypeTN => communicationAddress <= 510U
                ? communicationAddress + 0x800U
                : communicationAddress + 0x4E80U,
            TypeTS => (communicationAddress / 16U) + 0xC0U,
            TypeTC => communicationAddress <= 510U
                ? (communicationAddress / 16U) + 0x220U
                : (communicationAddress / 16U) + 0x400U,
            TypeCN => communicationAddress + 0xA00U,
            TypeCS => (communicationAddress / 16U) + 0x1C0U,
            TypeCC => (communicationAddress / 16U) + 0x260U,
            TypeX => communicationAddress + 0x80U,
            TypeY => communicationAddress < 10U
                ? communicationAddress + 0xA0U
                : (communicationAddress / 16U) + 0xA0U,
            TypeM => communicationAddress / 2U < 1536U && communicationAddress < 10U
                ? communicationAddress + 0x100U
                : communicationAddress / 2U < 1536U
                ? (communicationAddress / 16U) + 0x100U
                : communicationAddress / 2U < 7680U
                ? (communicationAddress / 16U) + 0x440U
                : communicationAddress / 2U >= 8000U && communicationAddress / 2U < 8255U
                    ? communicationAddress - 0x3000U + 0xA0U
                    : communicationAddress,
            _ => communicationAddress,
        };

        return (ushort)offset;
    }

    /// <summary>
    /// Maps a protocol bit address to a firmware bit index. Types without a branch, including D, TN
    /// and CN, pass through unchanged, and the result is cut to 16 bits. Example: M2000 is past
    /// 1536, so it maps to 2000 - 1536 + 0x2800 = 0x29D0, and S1024 maps to 0x1400.
    /// </summary>
    private static int MapBitAddress(ushort type, uint communicationAddress)
    {
        uint bitAddress = type switch
        {
            TypeTS => communicationAddress + 0x600U,
            TypeTC => communicationAddress <= 510U
                ? communicationAddress + 0x2600U
                : communicationAddress + 0x4000U,
            TypeCS => communicationAddress + 0xE00U,
            TypeCC => communicationAddress + 0x2700U,
            TypeX => communicationAddress + 0x400U,
            TypeY => communicationAddress + 0x500U,
            TypeM => communicationAddress < 1536U
                ? communicationAddress + 0x800U
                : communicationAddress < 7680U
                ? communicationAddress + 0x2800U - 1536U
                : communicationAddress >= 8000U && communicationAddress <= 8255U
                    ? communicationAddress - 8000U + 0xF00U
                    : communicationAddress,
            TypeS => communicationAddress < 1024U
                ? communicationAddress
                : communicationAddress - 0x0400U + 0x1400U,
            _ => communicationAddress,
        };

        return (ushort)bitAddress;
    }

    /// <summary>
    /// A count byte of 0 means 256, so counts run from 1 to 256.
    /// </summary>
    private static int DecodeCount(byte value)
    {
        return value == 0 ? 256 : value;
    }

    /// <summary>
    /// Little-endian: the bytes 0x34, 0x12 read as 0x1234.
    /// </summary>
    private static ushort ReadU16(byte[] data, int offset)
    {
        return (ushort)(data[offset] | (data[offset + 1] << 8));
    }

    private static uint ReadU32(byte[] data, int offset)
    {
        return (uint)data[offset] |
               ((uint)data[offset + 1] << 8) |
               ((uint)data[offset + 2] << 16) |
               ((uint)data[offset + 3] << 24);
    }
}
