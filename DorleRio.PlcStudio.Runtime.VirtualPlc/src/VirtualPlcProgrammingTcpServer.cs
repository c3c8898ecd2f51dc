/*
 * Serves a virtual PLC's programming port over TCP, one client at a time. The client sends ASCII
 * frames: STX, a command byte, a payload, ETX and two hex checksum characters. Each complete frame
 * is checked, dispatched by its command byte and answered with a single ACK or NAK byte or a
 * framed reply. All frame handling runs under the engine's SyncRoot lock, which also guards the
 * download flags and both monitor buffers, so frames from the socket and from
 * HandleFrameForTransport never interleave. A program download is claimed through the engine's
 * DownloadOwner: unlock commands begin it, program writes fill it, a commit or write-finished
 * command hands it to the engine, and a disconnect aborts it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public sealed class VirtualPlcProgrammingTcpServer : IDisposable
{
    /// <summary>
    /// Programming-port window for the monitor configuration, 0x1400 through 0x1658 inclusive,
    /// which is the 601 bytes held in _monitorWriteBuffer rather than in PLC memory.
    /// </summary>
    private const ushort MonitorWriteBase = 0x1400;
    private const ushort MonitorWriteEnd = 0x1658;
    /// <summary>
    /// Monitor result window, 0x1790 through 0x1920 inclusive (401 bytes), served from
    /// _monitorReadBuffer by E00 reads.
    /// </summary>
    private const ushort MonitorReadBase = 0x1790;
    private const ushort MonitorReadEnd = 0x1920;
    /// <summary>
    /// Force-bit addresses that drive the engine's run state instead of a memory bit; see
    /// TryHandleRemoteRunStop.
    /// </summary>
    private const ushort RemoteRunOperationAddress = 0x6024;
    private const ushort RemoteStopOperationAddress = 0x6025;
    private const int MonitorWriteLength = 601;
    private const int MonitorReadLength = 401;

    private readonly VirtualPlcEngine _engine;
    private readonly VirtualPlcMemory _memory;
    /// <summary>
    /// Guards only the listener, token source and port; frame handling locks the engine's SyncRoot
    /// instead.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Both monitor buffers belong to this server alone, not to PLC memory, and are only touched
    /// while the engine's SyncRoot is held.
    /// </summary>
    private readonly byte[] _monitorWriteBuffer = new byte[MonitorWriteLength];
    private readonly byte[] _monitorReadBuffer = new byte[MonitorReadLength];
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept at 0 or 1 by the accept loop; it is changed with interlocked operations because the
    /// accept task and the client task both update it.
    /// </summary>
    private int _connectedClients;
    private long _rxFrames;
    private long _txFrames;
    private long _errorFrames;
    /// <summary>
    /// These two flags are read and written only inside HandleFrame's SyncRoot lock or in the
    /// client's disconnect cleanup, which takes the same lock.
    /// </summary>
    private bool _downloadUnlocked;
    private bool _programDirty;
    /// <summary>
    /// Holds the port actually bound, so it reports the system-chosen port when 0 was requested; it
    /// is reset to 0 on stop.
    /// </summary>
    private int _port;

    public VirtualPlcProgrammingTcpServer(VirtualPlcEngine engine)
    {
        _engine = engine;
        _memory = engine.Memory;
    }

    public event Action<string>? Log;

    public bool IsRunning
    {
        get { lock (_sync) return _listener is not null; }
    }

    public int Port
    {
        get { lock (_sync) return _port; }
    }

    /// <summary>
    /// Read without _sync because these counters only change through interlocked operations;
    /// Interlocked.Read keeps the 64-bit reads atomic on 32-bit platforms.
    /// </summary>
    public int ConnectedClients => Volatile.Read(ref _connectedClients);
    public long RxFrames => Interlocked.Read(ref _rxFrames);
    public long TxFrames => Interlocked.Read(ref _txFrames);
    public long ErrorFrames => Interlocked.Read(ref _errorFrames);

    public Task StartAsync(IPAddress bindAddress, int port, TcpListener? adoptedListener = null)
    {
        lock (_sync)
        {
            // A second start on the port already being served does nothing; any other port, or a
            // stopped server, tears down the old listener first.
            if (_listener is not null && _port == port)
            {
                return Task.CompletedTask;
            }

            StopLocked();
            _cts = new CancellationTokenSource();
            // An adopted listener is taken as already listening, so it is neither started nor
            // given ExclusiveAddressUse here; only a listener created here is set up and started.
            _listener = adoptedListener ?? new TcpListener(bindAddress, port);
            if (adoptedListener is null)
            {
                _listener.ExclusiveAddressUse = true;
                _listener.Start();
            }
            // The port is read back from the bound endpoint, so a request for port 0 reports the
            // port the system picked.
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The accept loop runs on the thread pool and is not awaited; StartAsync returns as
            // soon as the listener is up.
            _ = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));
        }

        // Raised after the lock is released; the Port getter takes _sync again to read the bound
        // port.
        Log?.Invoke($"虚拟 PLC 编程口已启动：{bindAddress}:{Port}");
        return Task.CompletedTask;
    }

    public void Stop()
    {
        lock (_sync)
        {
            StopLocked();
        }

        Log?.Invoke("虚拟 PLC 编程口已停止");
    }

    /// <summary>
    /// Must be called with _sync held. Cancelling the token ends the accept loop and any client
    /// loop waiting on a read, since both were given that token; exceptions from Cancel and Stop
    /// are swallowed so teardown goes on to the field resets.
    /// </summary>
    private void StopLocked()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _cts?.Dispose();
        _cts = null;
        _listener = null;
        _port = 0;
    }

    /// <summary>
    /// Accepts connections until the token is cancelled or the listener is disposed; a failure on a
    /// single accept is counted and logged, and the loop continues.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // Disabling Nagle lets the single-byte ACK and NAK replies go out without delay.
                client.NoDelay = true;
                // Only one client is served: the counter is raised first and, if a client is
                // already connected, lowered again and the new connection closed at once. The
                // client loop lowers it on disconnect.
                if (Interlocked.Increment(ref _connectedClients) > 1)
                {
                    Interlocked.Decrement(ref _connectedClients);
                    client.Dispose();
                    continue;
                }
                Log?.Invoke("编程口客户端接入：" + client.Client.RemoteEndPoint);
                // Each client runs on its own task with the server's token, so Stop ends it too.
                _ = Task.Run(() => ClientLoopAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and a disposed listener both mean the server is stopping, so the
                // loop exits instead of retrying.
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
                Log?.Invoke("编程口监听异常：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reads the stream one byte at a time and builds frames in buffer. ENQ is answered with ACK at
    /// once, bytes outside a frame other than STX are answered with NAK and dropped, and a frame is
    /// handed to HandleFrame once the third-last buffered byte is ETX.
    /// </summary>
    private async Task ClientLoopAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                await using NetworkStream stream = client.GetStream();
                List<byte> buffer = new(1024);
                byte[] one = new byte[1];
                while (!ct.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    // Only the low seven bits of each byte are kept, so a byte with its top bit
                    // set counts as its 7-bit form; for example 0x82 is taken as STX.
                    byte value = (byte)(one[0] & 0x7F);
                    if (value == 0x05)
                    {
                        await WriteResponseAsync(stream, [0x06], ct).ConfigureAwait(false);
                        continue;
                    }

                    // Outside a frame anything but STX is rejected, which keeps buffer[0] equal to
                    // STX for every frame handed on.
                    if (buffer.Count == 0 && value != 0x02)
                    {
                        await WriteResponseAsync(stream, [0x15], ct).ConfigureAwait(false);
                        continue;
                    }

                    buffer.Add(value);
                    // The frame ends when ETX sits third from the end, which leaves room for the
                    // two checksum characters. Five bytes is the minimum: STX, command, ETX and
                    // the checksum pair. For example 02 41 03 34 34 completes on its last byte.
                    if (buffer.Count >= 5 && buffer[^3] == 0x03)
                    {
                        byte[] frame = buffer.ToArray();
                        buffer.Clear();
                        byte[] response = HandleFrame(frame);
                        await WriteResponseAsync(stream, response, ct).ConfigureAwait(false);
                    }
                    else if (buffer.Count > 2048)
                    {
                        // A buffer that grows past 2048 bytes without an end marker is discarded
                        // and answered with NAK, which bounds memory per client.
                        buffer.Clear();
                        await WriteResponseAsync(stream, [0x15], ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errorFrames);
                Log?.Invoke("编程口通信异常：" + ex.Message);
            }
            finally
            {
                // Runs on every exit from the loop. It frees the single client slot and, if this
                // server still owns an unfinished download, aborts it under SyncRoot and clears
                // both flags, so the next client starts with no unlock and no pending data.
                Interlocked.Decrement(ref _connectedClients);
                lock (_engine.SyncRoot)
                {
                    if (ReferenceEquals(_engine.DownloadOwner, this))
                    {
                        _engine.AbortProgramDownload();
                        _downloadUnlocked = false;
                        _programDirty = false;
                    }
                }
                Log?.Invoke("编程口客户端断开");
            }
        }
    }

    /// <summary>
    /// Each write counts as one transmitted frame, single ACK or NAK bytes included.
    /// </summary>
    private async Task WriteResponseAsync(NetworkStream stream, byte[] response, CancellationToken ct)
    {
        await stream.WriteAsync(response.AsMemory(0, response.Length), ct).ConfigureAwait(false);
        Interlocked.Increment(ref _txFrames);
    }

    /// <summary>
    /// Lets another transport feed whole frames through the same owner check and lock as the TCP
    /// client loop; the caller gets back the reply bytes to send.
    /// </summary>
    internal byte[] HandleFrameForTransport(byte[] frame)
    {
        return HandleFrame(frame);
    }

    /// <summary>
    /// Takes the engine's SyncRoot so frame handling never overlaps the engine or another
    /// transport. While a different owner holds the download, each frame from here is refused with
    /// NAK before parsing and is not counted in RxFrames.
    /// </summary>
    private byte[] HandleFrame(byte[] frame)
    {
        lock (_engine.SyncRoot)
        {
            if (_engine.DownloadOwner is not null && !ReferenceEquals(_engine.DownloadOwner, this))
            {
                return Nak("其他客户端正在下载程序");
            }

            return HandleFrameLocked(frame);
        }
    }

    private byte[] HandleFrameLocked(byte[] frame)
    {
        // Every frame that gets past the owner check counts as received, even one that fails to
        // parse.
        Interlocked.Increment(ref _rxFrames);
        // A wrong STX or ETX position, a checksum mismatch or an undecodable hex payload all give
        // a bare NAK.
        if (!TryParseFrame(frame, out byte command, out byte[] payload, out byte[] rawPayload))
        {
            Interlocked.Increment(ref _errorFrames);
            return [0x15];
        }

        try
        {
            // Dispatch is on the ASCII command byte, for example 0x30 ('0') for a raw read and
            // 0x45 ('E') for the extended set. E and F also get the undecoded payload because some
            // of their forms are not pairs of hex characters.
            return command switch
            {
                0x30 => HandleReadData(payload),
                0x31 => HandleWriteData(payload),
                0x37 => HandleForceBit(payload, true),
                0x38 => HandleForceBit(payload, false),
                0x41 => Ack("波特率适配"),
                0x42 => HandleWriteFinished(),
                0x45 => HandleECommand(payload, rawPayload),
                0x46 => HandleFCommand(rawPayload),
                0x49 => BuildPlainTextFrame(System.Text.Encoding.ASCII.GetString(DeviceInfoPayload)),
                _ => Nak("未实现命令 0x" + command.ToString("X2", CultureInfo.InvariantCulture))
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown by a handler becomes a NAK here, so one bad frame does not end
            // the client loop.
            Interlocked.Increment(ref _errorFrames);
            Log?.Invoke("编程口处理异常：" + ex.Message);
            return [0x15];
        }
    }

    /// <summary>
    /// Reads up to 255 raw memory bytes. The decoded payload holds a big-endian address in two
    /// bytes and then a length byte, so 01 23 04 reads four bytes from raw address 0x0123. The data
    /// returns as hex characters in a framed reply.
    /// </summary>
    private byte[] HandleReadData(byte[] payload)
    {
        if (payload.Length < 3)
        {
            return Nak("读数据长度不足");
        }

        ushort address = (ushort)((payload[0] << 8) | payload[1]);
        int length = payload[2];
        if (!IsRawByteRangeValid(address, length))
        {
            return Nak("读数据越界");
        }

        byte[] data = new byte[length];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = _memory.GetRawByte(address + i);
        }
        return BuildHexDataFrame(data);
    }

    /// <summary>
    /// Same layout as a read, followed by the data bytes. The payload length and the range are both
    /// checked before any byte is written, so a rejected write changes nothing.
    /// </summary>
    private byte[] HandleWriteData(byte[] payload)
    {
        if (payload.Length < 3)
        {
            return Nak("写数据长度不足");
        }

        ushort address = (ushort)((payload[0] << 8) | payload[1]);
        int length = payload[2];
        if (payload.Length < 3 + length)
        {
            return Nak("写数据负载不足");
        }
        if (!IsRawByteRangeValid(address, length))
        {
            return Nak("写数据越界");
        }

        for (int i = 0; i < length; i++)
        {
            _memory.SetRawByte(address + i, payload[3 + i]);
        }
        return Ack($"写数据 addr=0x{address:X4} len={length}");
    }

    private byte[] HandleForceBit(byte[] payload, bool value)
    {
        if (payload.Length < 2)
        {
            return Nak("强制位地址不足");
        }

        // The force address is little-endian, unlike read and write addresses: payload bytes 24 60
        // give 0x6024.
        ushort commAddress = (ushort)((payload[1] << 8) | payload[0]);
        // The run and stop addresses are checked before bit mapping, so they change the engine
        // state instead of setting a memory bit.
        if (TryHandleRemoteRunStop(commAddress, value, out byte[]? remoteResponse))
        {
            return remoteResponse!;
        }

        // Addresses the firmware map cannot translate are refused rather than clamped.
        if (!VirtualPlcFirmwareMap.TryMapProgrammingBit(commAddress, out int bitAddress))
        {
            return Nak("强制位地址越界");
        }
        _memory.SetFirmwareBit(bitAddress, value);
        return Ack($"{(value ? "ON" : "OFF")} bit=0x{commAddress:X4}");
    }

    /// <summary>
    /// Handles the E family in a fixed order: the five-character download and run/stop forms, then
    /// the five-character extended forces, and only then the hex-decoded form. TryParseFrame leaves
    /// payload empty for five-character payloads starting with '6', '7' or '8'. Such a payload
    /// starting with '6' that the download handler does not recognise ends in the empty-payload
    /// NAK, while any starting with '7' or '8' is taken as a force.
    /// </summary>
    private byte[] HandleECommand(byte[] payload, byte[] rawPayload)
    {
        if (TryHandleEShortDownloadControl(rawPayload, out byte[]? downloadControlResponse))
        {
            return downloadControlResponse!;
        }

        if (TryHandleExtendedEForce(rawPayload, out byte[]? extendedForceResponse))
        {
            return extendedForceResponse!;
        }

        if (payload.Length == 0)
        {
            return Nak("E命令为空");
        }

        byte command = payload[0];
        // Decoded layout: sub-command, big-endian address in the next two bytes, length in the
        // fourth byte and data from the fifth, with missing fields defaulting to zero. For example
        // 01 80 00 10 reads 16 program bytes at 0x8000.
        ushort address = payload.Length >= 3 ? (ushort)((payload[1] << 8) | payload[2]) : (ushort)0;
        int length = payload.Length >= 4 ? payload[3] : 0;
        switch (command)
        {
            case 0x00:
                return ReadParameterBlock(address, length);
            case 0x10:
                return WriteParameterBlock(address, length, payload, 4);
            case 0x01:
            case 0x02:
                return ReadProgram(address, length);
            case 0x11:
            case 0x12:
                return WriteProgram(address, length, payload, 4, command);
            case 0x06:
                return ReadR(address, length);
            case 0x16:
                return WriteR(address, length, payload, 4);
            case 0x41:
                if (payload.Length < 5)
                {
                    return Nak("E41查找参数不足");
                }
                // For E41 the fourth and fifth bytes are read as a little-endian search value, so
                // the length slot doubles as its low byte: 41 80 00 0F 00 searches from 0x8000 for
                // 0x000F.
                ushort targetValue = (ushort)(payload[3] | (payload[4] << 8));
                return BuildFindDataFrame(address, targetValue);
            case 0x61:
            case 0x77:
                // Unlock begins, or continues, a download owned by this server; see
                // BeginProgramDownload.
                BeginProgramDownload();
                return Ack($"E{command:X2} 解锁下载");
            case 0x87:
                CommitProgramDownload("编程口下载");
                return Ack("E87 下载结束");
            case 0x62:
            case 0x63:
            case 0x64:
                // All three clear codes reset the whole memory through the same call.
                _memory.Reset();
                return Ack($"E{command:X2} 清除软元件");
            case 0x65:
                // The dirty flag is cleared with the erase, so whether a later commit runs depends
                // only on the engine's program length.
                _programDirty = false;
                _engine.ClearProgram("编程口擦除");
                return Ack("E65 擦除程序");
            case 0x36:
            case 0x67:
            case 0xC1:
                // These codes are acknowledged without changing any state.
                return Ack($"E{command:X2} 在线写入");
            default:
                return Nak($"未实现 E{command:X2} 命令");
        }
    }

    private byte[] HandleWriteFinished()
    {
        // Write-finished ('B') commits the same way as E87.
        CommitProgramDownload("编程口写入结束");
        return Ack("写入结束");
    }

    private void BeginProgramDownload()
    {
        // An unlock starts an engine download and takes ownership unless the engine's download is
        // still under way; repeated unlock commands keep the program data already written, and an
        // unlock after an abort or erase starts afresh.
        if (!_downloadUnlocked || !_engine.DownloadInProgress)
        {
            _engine.BeginProgramDownload();
            _engine.DownloadOwner = this;
            _programDirty = false;
        }
        _downloadUnlocked = true;
    }

    private void CommitProgramDownload(string source)
    {
        // Relocks the download in every case. The engine commit runs only when this connection
        // wrote program data or the engine already holds a program. Ownership is released in a
        // finally, so a throwing commit still frees DownloadOwner. When neither condition holds,
        // DownloadOwner is left as it is.
        _downloadUnlocked = false;
        if (_programDirty || _engine.ProgramLength > 0)
        {
            try
            {
                _engine.CommitProgramDownload(source);
            }
            finally
            {
                _engine.DownloadOwner = null;
            }
        }
        _programDirty = false;
    }

    /// <summary>
    /// Recognises five-character payloads that are not hex-decoded: '72' stops the engine, '77' and
    /// '61' unlock, '87' commits and '82' runs. Each of these applies only when the last three
    /// characters match one of the trailers IsShortEPayload accepts.
    /// </summary>
    private bool TryHandleEShortDownloadControl(byte[] rawPayload, out byte[]? response)
    {
        response = [];
        if (rawPayload.Length != 5)
        {
            return false;
        }

        if (IsShortEPayload(rawPayload, 0x37, 0x32))
        {
            _engine.Stop();
            response = Ack("E72 STEP/STOP");
            return true;
        }

        if (IsShortEPayload(rawPayload, 0x37, 0x37) || IsShortEPayload(rawPayload, 0x36, 0x31))
        {
            BeginProgramDownload();
            response = Ack("E短帧解锁下载");
            return true;
        }

        if (IsShortEPayload(rawPayload, 0x38, 0x37))
        {
            CommitProgramDownload("编程口下载");
            response = Ack("E87 下载结束");
            return true;
        }

        if (IsShortEPayload(rawPayload, 0x38, 0x32))
        {
            _engine.Run();
            response = Ack("E82 RUN");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the two leading characters and then accepts one of three trailers: '660', '50E' or
    /// '60E'.
    /// </summary>
    private static bool IsShortEPayload(byte[] rawPayload, byte first, byte second)
    {
        if (rawPayload.Length != 5 || rawPayload[0] != first || rawPayload[1] != second)
        {
            return false;
        }

        if (rawPayload[2] == 0x36 && rawPayload[3] == 0x36 && rawPayload[4] == 0x30)
        {
            return true;
        }

        return (rawPayload[2] == 0x35 || rawPayload[2] == 0x36) &&
               rawPayload[3] == 0x30 &&
               rawPayload[4] == 0x45;
    }

    /// <summary>
    /// Any five-character payload starting with '7' (ON) or '8' (OFF) is handled here once the
    /// download forms are ruled out. The four hex digits give the address with its byte halves
    /// swapped, so '71234' forces bit address 0x3412 on. A non-hex digit is answered with NAK but
    /// still counts as handled.
    /// </summary>
    private bool TryHandleExtendedEForce(byte[] rawPayload, out byte[]? response)
    {
        response = [];
        if (rawPayload.Length != 5 || (rawPayload[0] != 0x37 && rawPayload[0] != 0x38))
        {
            return false;
        }

        int d0 = FromHexAscii(rawPayload[1]);
        int d1 = FromHexAscii(rawPayload[2]);
        int d2 = FromHexAscii(rawPayload[3]);
        int d3 = FromHexAscii(rawPayload[4]);
        if (d0 < 0 || d1 < 0 || d2 < 0 || d3 < 0)
        {
            response = Nak("E扩展强制地址非法");
            return true;
        }

        ushort commAddress = (ushort)((d2 << 12) | (d3 << 8) | (d0 << 4) | d1);
        if (TryHandleRemoteRunStop(commAddress, rawPayload[0] == 0x37, out response))
        {
            return true;
        }

        if (!VirtualPlcFirmwareMap.TryMapProgrammingBit(commAddress, out int bitAddress))
        {
            response = Nak("E扩展强制位地址越界");
            return true;
        }

        _memory.SetFirmwareBit(bitAddress, rawPayload[0] == 0x37);
        response = Ack($"E扩展强制 {(rawPayload[0] == 0x37 ? "ON" : "OFF")} bit=0x{commAddress:X4}");
        return true;
    }

    /// <summary>
    /// 0x6024 acts only when switched on; switching it off is not handled here and falls through to
    /// ordinary bit mapping. 0x6025 stops the engine when on and runs it when off.
    /// </summary>
    private bool TryHandleRemoteRunStop(ushort commAddress, bool value, out byte[]? response)
    {
        response = [];
        if (commAddress == RemoteRunOperationAddress && value)
        {
            _engine.Run();
            response = Ack("远程RUN");
            return true;
        }

        if (commAddress == RemoteStopOperationAddress)
        {
            if (value)
            {
                _engine.Stop();
                response = Ack("远程STOP");
            }
            else
            {
                _engine.Run();
                response = Ack("远程RUN");
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// An F frame with no payload is simply acknowledged. Otherwise the sub-command picks a
    /// handler, and unknown sub-commands are acknowledged without effect. That includes 0x30, which
    /// GetFSubCommand recognises but no case here handles.
    /// </summary>
    private byte[] HandleFCommand(byte[] rawPayload)
    {
        if (rawPayload.Length == 0)
        {
            return Ack("F默认ACK");
        }

        byte subcommand = GetFSubCommand(rawPayload, out int payloadOffset);
        return subcommand switch
        {
            0x35 => HandleF5RandomRead(rawPayload, payloadOffset),
            0x38 => BuildFindDataFrame(0x805C, 0x000F),
            0x39 => BuildHexDataFrame([0x33, 0x55, 0x12, 0xA5, 0x40, 0x3F, 0x16, 0x01]),
            0x43 => HandleRunWriteProgram(rawPayload),
            0x41 => Ack("F41 写 RegID"),
            _ => Ack($"F{subcommand:X2} 默认ACK")
        };
    }

    /// <summary>
    /// Replaces oldLength program bytes at a program address with newLength new bytes, shifts the
    /// rest of the program when the sizes differ, then reloads the whole program. The entire
    /// payload is hex-decoded: data[1..2] is a big-endian address of at least 0x8000, data[3..4]
    /// the old length, data[5..6] the new length and data[7..] the new bytes.
    /// </summary>
    private byte[] HandleRunWriteProgram(byte[] rawPayload)
    {
        // At least 14 characters are needed to decode the seven header bytes, and an odd count
        // cannot be hex.
        if (rawPayload.Length < 14 || (rawPayload.Length & 1) != 0)
        {
            return Nak("F43长度非法");
        }

        if (!TryDecodeAsciiHex(rawPayload, 0, rawPayload.Length, out byte[] data) || data.Length < 7)
        {
            return Nak("F43参数非法");
        }

        ushort addr16 = (ushort)((data[1] << 8) | data[2]);
        if (addr16 < 0x8000)
        {
            return Nak("F43程序地址非法");
        }

        int oldOffset = addr16 - 0x8000;
        int oldLength = (data[3] << 8) | data[4];
        int newLength = (data[5] << 8) | data[6];
        if (data.Length < 7 + newLength)
        {
            return Nak("F43数据不足");
        }
        if (oldOffset < 0 || oldOffset + oldLength > VirtualPlcFirmwareMap.FirmwareProgramSize || oldOffset + newLength > VirtualPlcFirmwareMap.FirmwareProgramSize)
        {
            return Nak("F43写入越界");
        }

        byte[] program = _engine.ReadProgramBlock(0, VirtualPlcFirmwareMap.FirmwareProgramSize);
        int endOffset = FindProgramDataOffset(0x805C, 0x000F);
        // A size-changing edit needs the searched word to find where the program ends; if it is
        // absent, nothing is changed but the reply is still ACK.
        if (oldLength != newLength && endOffset < 0)
        {
            return Ack("F43 未找到END，保持程序");
        }

        // The old program end is the furthest of three points: the engine's length, the end of the
        // replaced range, and two bytes past the found word.
        int oldProgramLength = Math.Max(_engine.ProgramLength, oldOffset + oldLength);
        if (endOffset >= 0)
        {
            oldProgramLength = Math.Max(oldProgramLength, endOffset + 2);
        }
        // Example: with program end 100, oldOffset 10, old length 4 and new length 6, the 86-byte
        // tail moves from 14 to 16. With new length 2 it moves to 12, and the two bytes it leaves
        // at 98 and 99 are zeroed.
        if (oldLength != newLength)
        {
            int oldTailStart = oldOffset + oldLength;
            int newTailStart = oldOffset + newLength;
            int tailLength = Math.Max(0, oldProgramLength - oldTailStart);
            if (newTailStart + tailLength > VirtualPlcFirmwareMap.FirmwareProgramSize)
            {
                return Nak("F43移动越界");
            }
            Buffer.BlockCopy(program, oldTailStart, program, newTailStart, tailLength);
            if (newLength < oldLength)
            {
                Array.Clear(program, newTailStart + tailLength, oldLength - newLength);
            }
        }

        Buffer.BlockCopy(data, 7, program, oldOffset, newLength);
        // The reloaded length grows or shrinks with the edit: in the growing example it is max(16,
        // 100 + 6 - 4) = 102, clamped to the program area.
        byte[] committed = new byte[Math.Clamp(Math.Max(oldOffset + newLength, oldProgramLength + newLength - oldLength), 0, VirtualPlcFirmwareMap.FirmwareProgramSize)];
        Buffer.BlockCopy(program, 0, committed, 0, committed.Length);
        _engine.LoadProgram(committed, "编程口运行中写入");
        return Ack($"F43 运行中写入 0x{addr16:X4} old={oldLength} new={newLength}");
    }

    /// <summary>
    /// Answers a list of mixed reads in one reply. The count is two hex characters after the
    /// sub-command. Each item starts with a kind character, and the cursor advances by that kind's
    /// fixed width. Any malformed or unmapped item NAKs the whole request, and the item replies are
    /// joined in order with no separators.
    /// </summary>
    private byte[] HandleF5RandomRead(byte[] rawPayload, int payloadOffset)
    {
        if (!TryReadHexByte(rawPayload, payloadOffset, out byte count))
        {
            return Nak("F5数量非法");
        }

        int cursor = payloadOffset + 2;
        int itemCount = count;
        List<byte> response = new(itemCount * 8);
        for (int item = 0; item < itemCount; item++)
        {
            if (cursor >= rawPayload.Length)
            {
                return Nak("F5项目不足");
            }

            byte kind = rawPayload[cursor];
            switch (kind)
            {
                // Bit item, five characters: the kind plus a four-hex-digit address, low byte
                // first. The reply is a single '1' or '0'.
                case 0x30:
                    if (!TryReadF5BitAddress(rawPayload, cursor, out ushort bitCommAddress))
                    {
                        return Nak("F5位地址非法");
                    }
                    if (!VirtualPlcFirmwareMap.TryMapProgrammingBit(bitCommAddress, out int bitAddress))
                    {
                        return Nak("F5位地址越界");
                    }
                    response.Add(ReadFirmwareBit(bitAddress) ? (byte)0x31 : (byte)0x30);
                    cursor += 5;
                    break;
                // Word item, six characters: the kind, a device code and four hex digits with the
                // high byte first. The reply is four hex characters, low byte first, so 0x1234
                // becomes '3412'.
                case 0x31:
                    if (!TryReadF5Word(rawPayload, cursor, out byte low, out byte high))
                    {
                        return Nak("F5字地址非法");
                    }
                    AppendAsciiHexByte(response, low);
                    AppendAsciiHexByte(response, high);
                    cursor += 6;
                    break;
                // Double-word item: the same six-character descriptor, read as two words at
                // address and address + 2 and replied as eight hex characters, lower word first.
                case 0x32:
                    if (!TryReadF5WordDescriptor(rawPayload, cursor, out byte doubleDevCode, out ushort doubleAddress))
                    {
                        return Nak("F5双字地址非法");
                    }
                    if (!TryReadF5Word(doubleDevCode, doubleAddress, out byte d0, out byte d1))
                    {
                        return Nak("F5双字低字越界");
                    }
                    if (!TryReadF5Word(doubleDevCode, (ushort)(doubleAddress + 2), out byte d2, out byte d3))
                    {
                        return Nak("F5双字高字越界");
                    }
                    AppendAsciiHexByte(response, d0);
                    AppendAsciiHexByte(response, d1);
                    AppendAsciiHexByte(response, d2);
                    AppendAsciiHexByte(response, d3);
                    cursor += 6;
                    break;
                // Indexed bit: a word descriptor followed by a bit address whose field starts at
                // cursor + 5, ten characters in all.
                case 0x33:
                    if (!TryAppendF5IndexedBit(rawPayload, cursor, response))
                    {
                        return Nak("F5变址位读取非法");
                    }
                    cursor += 10;
                    break;
                // Indexed word: two six-character descriptors, the second starting at cursor + 5,
                // eleven characters in all.
                case 0x34:
                    if (!TryAppendF5IndexedWord(rawPayload, cursor, response))
                    {
                        return Nak("F5变址字读取非法");
                    }
                    cursor += 11;
                    break;
                case 0x35:
                case 0x36:
                case 0x37:
                    if (!TryAppendF5IndexedWordWithPlaceholders(rawPayload, cursor, response))
                    {
                        return Nak("F5多字变址读取非法");
                    }
                    cursor += 11;
                    break;
                default:
                    return Nak($"F5暂不支持项目类型 0x{kind:X2}");
            }
        }

        return BuildFramedPayload(response.ToArray());
    }

    /// <summary>
    /// Reads the offset word named by the first descriptor and adds it to the bit address,
    /// truncated to 16 bits before mapping. The reply is a zero-word placeholder followed by the
    /// bit as '1' or '0'.
    /// </summary>
    private bool TryAppendF5IndexedBit(byte[] rawPayload, int cursor, List<byte> response)
    {
        if (!TryReadF5Word(rawPayload, cursor, out byte offsetLow, out byte offsetHigh) ||
            !TryReadF5BitAddress(rawPayload, cursor + 5, out ushort baseBitCommAddress))
        {
            return false;
        }

        ushort offset = (ushort)(offsetLow | (offsetHigh << 8));
        if (!VirtualPlcFirmwareMap.TryMapProgrammingBit((ushort)(baseBitCommAddress + offset), out int bitAddress))
        {
            return false;
        }

        AppendAsciiHexWord(response, 0);
        response.Add(ReadFirmwareBit(bitAddress) ? (byte)0x31 : (byte)0x30);
        return true;
    }

    /// <summary>
    /// If the first descriptor names one of the R-flagged VZ codes, the reply is a zero word and
    /// then R at the second descriptor's address plus the VZ value, used as a word index. Otherwise
    /// the offset word is read and echoed, and the target is base + offset * 2 because device
    /// addresses count bytes: offset 3 from base 0x1000 reads 0x1006.
    /// </summary>
    private bool TryAppendF5IndexedWord(byte[] rawPayload, int cursor, List<byte> response)
    {
        if (!TryReadF5WordDescriptor(rawPayload, cursor, out byte directDevCode, out ushort directAddress))
        {
            return false;
        }

        if (TryReadVZReference(directAddress, out int vzOffset, out bool vzSkip, out bool vzIs32, out bool isR) && vzSkip && isR)
        {
            AppendAsciiHexWord(response, 0);
            if (!TryReadF5WordDescriptor(rawPayload, cursor + 5, out byte rDevCode, out ushort rAddress))
            {
                return false;
            }

            return AppendRWordByIndex(response, rAddress + vzOffset);
        }

        if (!TryReadF5WordValue(directDevCode, directAddress, out ushort offset))
        {
            return false;
        }

        AppendAsciiHexWord(response, offset);
        if (!TryReadF5WordDescriptor(rawPayload, cursor + 5, out byte baseDevCode, out ushort baseAddress))
        {
            return false;
        }

        ushort address = (ushort)(baseAddress + offset * 2);
        return AppendF5Word(response, baseDevCode, address);
    }

    /// <summary>
    /// Works like TryAppendF5IndexedWord but replies with two zero-word placeholders instead of
    /// echoing the offset. For an R-flagged VZ code it adds the VZ value to the base as a word
    /// index.
    /// </summary>
    private bool TryAppendF5IndexedWordWithPlaceholders(byte[] rawPayload, int cursor, List<byte> response)
    {
        if (!TryReadF5WordDescriptor(rawPayload, cursor, out byte directDevCode, out ushort directAddress))
        {
            return false;
        }

        AppendAsciiHexWord(response, 0);
        AppendAsciiHexWord(response, 0);
        ushort offset = 0;
        bool directIsR = TryReadVZReference(directAddress, out int vzOffset, out bool directSkip, out bool directIs32, out bool directR) && directSkip && directR;
        if (directIsR)
        {
            offset = (ushort)vzOffset;
        }
        else if (!TryReadF5WordValue(directDevCode, directAddress, out offset))
        {
            return false;
        }

        if (!TryReadF5WordDescriptor(rawPayload, cursor + 5, out byte baseDevCode, out ushort baseAddress))
        {
            return false;
        }

        if (directIsR)
        {
            return AppendRWordByIndex(response, baseAddress + offset);
        }

        ushort address = (ushort)(baseAddress + offset * 2);
        return AppendF5Word(response, baseDevCode, address);
    }

    /// <summary>
    /// Accepts the sub-command either as a raw byte or as two hex characters. A payload starting
    /// with '5' gives 0x35 with data from offset 1, and one starting with '35' gives 0x35 with data
    /// from offset 2. Anything else returns the first byte unchanged.
    /// </summary>
    private static byte GetFSubCommand(byte[] rawPayload, out int payloadOffset)
    {
        byte first = rawPayload[0];
        payloadOffset = 1;
        if (IsKnownFSubCommand(first))
        {
            return first;
        }

        if (rawPayload.Length >= 2 && TryReadHexByte(rawPayload, 0, out byte ascii) && IsKnownFSubCommand(ascii))
        {
            payloadOffset = 2;
            return ascii;
        }

        return first;
    }

    private static bool IsKnownFSubCommand(byte value)
    {
        return value is 0x30 or 0x35 or 0x38 or 0x39 or 0x41 or 0x43;
    }

    /// <summary>
    /// Bits are packed sixteen to a raw word: bit address 37 is bit 5 of word 2.
    /// </summary>
    private bool ReadFirmwareBit(int bitAddress)
    {
        int wordIndex = bitAddress >> 4;
        int mask = 1 << (bitAddress & 15);
        return (_memory.GetRawWord(wordIndex) & mask) != 0;
    }

    private bool TryReadF5Word(byte[] rawPayload, int cursor, out byte low, out byte high)
    {
        low = 0;
        high = 0;
        if (!TryReadF5WordDescriptor(rawPayload, cursor, out byte devCode, out ushort commAddress))
        {
            return false;
        }

        return TryReadF5Word(devCode, commAddress, out low, out high);
    }

    /// <summary>
    /// Device code 0x36 ('6') reads R, using the byte address halved as the word index. Any other
    /// code maps each of the two bytes separately through the firmware map, so a word with an
    /// unmapped byte fails.
    /// </summary>
    private bool TryReadF5Word(byte devCode, ushort address, out byte low, out byte high)
    {
        low = 0;
        high = 0;
        if (devCode == 0x36)
        {
            ushort value = _memory.GetR(address >> 1);
            low = (byte)(value & 0xFF);
            high = (byte)(value >> 8);
            return true;
        }

        if (!VirtualPlcFirmwareMap.TryMapProgrammingByte(address, out int byteAddress0))
        {
            return false;
        }
        if (!VirtualPlcFirmwareMap.TryMapProgrammingByte((ushort)(address + 1), out int byteAddress1))
        {
            return false;
        }

        low = _memory.GetRawByte(byteAddress0);
        high = _memory.GetRawByte(byteAddress1);
        return true;
    }

    private bool TryReadF5WordValue(byte devCode, ushort address, out ushort value)
    {
        value = 0;
        if (!TryReadF5Word(devCode, address, out byte low, out byte high))
        {
            return false;
        }

        value = (ushort)(low | (high << 8));
        return true;
    }

    private bool AppendF5Word(List<byte> response, byte devCode, ushort address)
    {
        if (!TryReadF5WordValue(devCode, address, out ushort value))
        {
            return false;
        }

        AppendAsciiHexWord(response, value);
        return true;
    }

    /// <summary>
    /// The index is an R word index and is range-checked here rather than by the caller.
    /// </summary>
    private bool AppendRWordByIndex(List<byte> response, int index)
    {
        if (index < 0 || index >= VirtualPlcMemory.RCount)
        {
            return false;
        }

        AppendAsciiHexWord(response, _memory.GetR(index));
        return true;
    }

    /// <summary>
    /// Maps the special VZ codes to D-register values, and every recognised code sets skip.
    /// 0xFF90–0xFF97 and 0xFF88–0xFF8F give one register. 0xFFB0–0xFFB7 join two registers with the
    /// odd-numbered one in the upper 16 bits and set is32. 0xFFC0 sets isR with value 0, and
    /// 0xFFC8–0xFFD7 set isR with one register. Any other address returns false with all outputs
    /// cleared.
    /// </summary>
    private bool TryReadVZReference(ushort address, out int data, out bool skip, out bool is32, out bool isR)
    {
        data = 0;
        skip = false;
        is32 = false;
        isR = false;

        switch (address)
        {
            case 0xFF90:
                data = _memory.GetDRegister(8028);
                skip = true;
                return true;
            case 0xFF91:
                data = _memory.GetDRegister(8182);
                skip = true;
                return true;
            case 0xFF92:
                data = _memory.GetDRegister(8184);
                skip = true;
                return true;
            case 0xFF93:
                data = _memory.GetDRegister(8186);
                skip = true;
                return true;
            case 0xFF94:
                data = _memory.GetDRegister(8188);
                skip = true;
                return true;
            case 0xFF95:
                data = _memory.GetDRegister(8190);
                skip = true;
                return true;
            case 0xFF96:
                data = _memory.GetDRegister(8192);
                skip = true;
                return true;
            case 0xFF97:
                data = _memory.GetDRegister(8194);
                skip = true;
                return true;
            case 0xFF88:
                data = _memory.GetDRegister(8029);
                skip = true;
                return true;
            case 0xFF89:
                data = _memory.GetDRegister(8183);
                skip = true;
                return true;
            case 0xFF8A:
                data = _memory.GetDRegister(8185);
                skip = true;
                return true;
            case 0xFF8B:
                data = _memory.GetDRegister(8187);
                skip = true;
                return true;
            case 0xFF8C:
                data = _memory.GetDRegister(8189);
                skip = true;
                return true;
            case 0xFF8D:
                data = _memory.GetDRegister(8191);
                skip = true;
                return true;
            case 0xFF8E:
                data = _memory.GetDRegister(8193);
                skip = true;
                return true;
            case 0xFF8F:
                data = _memory.GetDRegister(8195);
                skip = true;
                return true;
            case 0xFFB0:
                data = _memory.GetDRegister(8029) << 16 | _memory.GetDRegister(8028);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB1:
                data = _memory.GetDRegister(8183) << 16 | _memory.GetDRegister(8182);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB2:
                data = _memory.GetDRegister(8185) << 16 | _memory.GetDRegister(8184);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB3:
                data = _memory.GetDRegister(8187) << 16 | _memory.GetDRegister(8186);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB4:
                data = _memory.GetDRegister(8189) << 16 | _memory.GetDRegister(8188);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB5:
                data = _memory.GetDRegister(8191) << 16 | _memory.GetDRegister(8190);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB6:
                data = _memory.GetDRegister(8193) << 16 | _memory.GetDRegister(8192);
                skip = true;
                is32 = true;
                return true;
            case 0xFFB7:
                data = _memory.GetDRegister(8195) << 16 | _memory.GetDRegister(8194);
                skip = true;
                is32 = true;
                return true;
            case 0xFFC0:
                skip = true;
                isR = true;
                return true;
            case 0xFFC8:
                data = _memory.GetDRegister(8028);
                skip = true;
                isR = true;
                return true;
            case 0xFFC9:
                data = _memory.GetDRegister(8182);
                skip = true;
                isR = true;
                return true;
            case 0xFFCA:
                data = _memory.GetDRegister(8184);
                skip = true;
                isR = true;
                return true;
            case 0xFFCB:
                data = _memory.GetDRegister(8186);
                skip = true;
                isR = true;
                return true;
            case 0xFFCC:
                data = _memory.GetDRegister(8188);
                skip = true;
                isR = true;
                return true;
            case 0xFFCD:
                data = _memory.GetDRegister(8190);
                skip = true;
                isR = true;
                return true;
            case 0xFFCE:
                data = _memory.GetDRegister(8192);
                skip = true;
                isR = true;
                return true;
            case 0xFFCF:
                data = _memory.GetDRegister(8194);
                skip = true;
                isR = true;
                return true;
            case 0xFFD0:
                data = _memory.GetDRegister(8029);
                skip = true;
                isR = true;
                return true;
            case 0xFFD1:
                data = _memory.GetDRegister(8183);
                skip = true;
                isR = true;
                return true;
            case 0xFFD2:
                data = _memory.GetDRegister(8185);
                skip = true;
                isR = true;
                return true;
            case 0xFFD3:
                data = _memory.GetDRegister(8187);
                skip = true;
                isR = true;
                return true;
            case 0xFFD4:
                data = _memory.GetDRegister(8189);
                skip = true;
                isR = true;
                return true;
            case 0xFFD5:
                data = _memory.GetDRegister(8191);
                skip = true;
                isR = true;
                return true;
            case 0xFFD6:
                data = _memory.GetDRegister(8193);
                skip = true;
                isR = true;
                return true;
            case 0xFFD7:
                data = _memory.GetDRegister(8195);
                skip = true;
                isR = true;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Layout: the kind character, then two hex digits for the low byte and two for the high byte.
    /// '0' followed by '3412' yields 0x1234.
    /// </summary>
    private static bool TryReadF5BitAddress(byte[] rawPayload, int cursor, out ushort bitAddress)
    {
        bitAddress = 0;
        if (cursor + 5 > rawPayload.Length ||
            !TryReadHexByte(rawPayload, cursor + 1, out byte lowBits) ||
            !TryReadHexByte(rawPayload, cursor + 3, out byte highByte))
        {
            return false;
        }

        bitAddress = (ushort)((highByte << 8) | lowBits);
        return true;
    }

    /// <summary>
    /// Layout: the kind, one raw device-code character, then four hex digits with the high byte
    /// first. '1', '6', '0010' gives device 0x36 and address 0x0010.
    /// </summary>
    private static bool TryReadF5WordDescriptor(byte[] rawPayload, int cursor, out byte devCode, out ushort address)
    {
        devCode = 0;
        address = 0;
        if (cursor + 6 > rawPayload.Length ||
            !TryReadHexByte(rawPayload, cursor + 2, out byte high) ||
            !TryReadHexByte(rawPayload, cursor + 4, out byte low))
        {
            return false;
        }

        devCode = rawPayload[cursor + 1];
        address = (ushort)((high << 8) | low);
        return true;
    }

    /// <summary>
    /// Reads inside the monitor result window come from _monitorReadBuffer. Only a read starting
    /// exactly at its base rebuilds that buffer first, so a read starting later returns what the
    /// last rebuild left. Other addresses are mapped byte by byte through the firmware map, and a
    /// length of 0 returns an empty frame.
    /// </summary>
    private byte[] ReadParameterBlock(ushort address, int length)
    {
        if (length < 0)
        {
            return Nak("读块越界");
        }

        if (IsMonitorReadAddress(address))
        {
            if (!IsMonitorReadRangeValid(address, length))
            {
                return Nak("读监控结果越界");
            }

            if (address == MonitorReadBase)
            {
                RefreshMonitorReadBuffer();
            }

            byte[] monitorResult = new byte[length];
            Buffer.BlockCopy(_monitorReadBuffer, address - MonitorReadBase, monitorResult, 0, length);
            return BuildHexDataFrame(monitorResult);
        }

        byte[] data = new byte[length];
        for (int i = 0; i < length; i++)
        {
            if (!VirtualPlcFirmwareMap.TryMapProgrammingByte((ushort)(address + i), out int physicalAddress))
            {
                return Nak("读参数地址越界");
            }
            data[i] = _memory.GetRawByte(physicalAddress);
        }
        return BuildHexDataFrame(data);
    }

    /// <summary>
    /// Writes inside the monitor configuration window only store the bytes in _monitorWriteBuffer;
    /// the next read at the result base interprets them. Other addresses are written byte by byte
    /// and stop at the first unmapped one, which leaves the bytes before it written.
    /// </summary>
    private byte[] WriteParameterBlock(ushort address, int length, byte[] payload, int payloadOffset)
    {
        if (length < 0 || payload.Length < payloadOffset + length)
        {
            return Nak("写块越界");
        }

        if (IsMonitorWriteAddress(address))
        {
            if (!IsMonitorWriteRangeValid(address, length))
            {
                return Nak("写监控配置越界");
            }

            Buffer.BlockCopy(payload, payloadOffset, _monitorWriteBuffer, address - MonitorWriteBase, length);
            return Ack($"E10 监控参数写入 0x{address:X4}");
        }

        for (int i = 0; i < length; i++)
        {
            if (!VirtualPlcFirmwareMap.TryMapProgrammingByte((ushort)(address + i), out int physicalAddress))
            {
                return Nak("写参数地址越界");
            }
            _memory.SetRawByte(physicalAddress, payload[payloadOffset + i]);
        }
        return Ack($"E10 参数写入 0x{address:X4}");
    }

    /// <summary>
    /// Rebuilds the monitor result from the configuration. The low byte of word 0 is the number of
    /// word items, the low byte of word 1 is the number of bit requests, and the item address words
    /// follow from word 2. A config word that is a VZ code is followed by the real address and
    /// supplies an offset. Word results fill slots from 0 and bit results are packed sixteen per
    /// word after them; anything not written stays zero from the clear.
    /// </summary>
    private void RefreshMonitorReadBuffer()
    {
        Array.Clear(_monitorReadBuffer);
        int itemCount = ReadMonitorWriteWord(0) & 0xFF;
        int reqCount = ReadMonitorWriteWord(1) & 0xFF;
        int configWordIndex = 2;
        int wordItems = 0;
        int bitGroups = 0;
        int bitItems = 0;

        // The bound of 300 configuration words keeps reads inside the 601-byte buffer.
        for (int item = 0; item < itemCount && configWordIndex < _monitorWriteBuffer.Length / 2; item++)
        {
            ushort addrConfig = ReadMonitorWriteWord(configWordIndex++);
            ReadVZReference(addrConfig, out int vzOffset, out bool vzSkip, out bool vzIs32, out bool isR);

            ushort commAddress = addrConfig;
            if (vzSkip && configWordIndex < _monitorWriteBuffer.Length / 2)
            {
                commAddress = ReadMonitorWriteWord(configWordIndex++);
            }

            // Each non-R VZ item inserts an extra slot, written as zero just before its value, and
            // a 32-bit VZ item inserts one more. The value slot index therefore counts items plus
            // these extras.
            if (vzSkip && !isR)
            {
                bitGroups++;
            }
            if (vzIs32)
            {
                bitItems++;
            }

            int groupCount = wordItems + bitGroups + bitItems;
            if (vzSkip && !isR && groupCount > 0)
            {
                WriteMonitorReadWord(groupCount - 1, 0);
            }

            // R items read R at the address plus the VZ value as a word index, or 0 when out of
            // range. Other items map address + VZ value * 2 as a byte address and report the raw
            // word holding it.
            if (isR)
            {
                int rIndex = commAddress + vzOffset;
                WriteMonitorReadWord(groupCount, rIndex >= 0 && rIndex < VirtualPlcMemory.RCount ? _memory.GetR(rIndex) : (ushort)0);
            }
            else if (VirtualPlcFirmwareMap.TryMapProgrammingByte((ushort)(commAddress + vzOffset * 2), out int byteAddress))
            {
                int directWordIndex = byteAddress / 2;
                WriteMonitorReadWord(groupCount, _memory.GetRawWord(directWordIndex));
                // Raw word indexes 1536 to 1646 report two words, the second in an extra slot: a
                // hit on word 1600 fills two consecutive slots with words 1600 and 1601.
                if (directWordIndex >= 1536 && directWordIndex <= 1646)
                {
                    wordItems++;
                    groupCount = wordItems + bitGroups + bitItems;
                    WriteMonitorReadWord(groupCount, _memory.GetRawWord(directWordIndex + 1));
                }
            }
            wordItems++;
        }

        // Bit words start 16 words after the word slots, so with two plain word items the first
        // bit word is word 18, at byte offset 36.
        int wordStart = wordItems + 16 + bitGroups + bitItems;
        int carry = 0;
        for (int i = 0; i < reqCount && configWordIndex < _monitorWriteBuffer.Length / 2; i++)
        {
            ushort bitConfig = ReadMonitorWriteWord(configWordIndex++);
            ReadVZReference(bitConfig, out int vzOffset, out bool vzSkip, out bool _, out bool _);
            ushort commAddress = bitConfig;
            if (vzSkip && configWordIndex < _monitorWriteBuffer.Length / 2)
            {
                commAddress = ReadMonitorWriteWord(configWordIndex++);
            }

            if (VirtualPlcFirmwareMap.TryMapProgrammingBit((ushort)(commAddress + vzOffset), out int bitAddress) && ReadFirmwareBit(bitAddress))
            {
                // Bit i sets or clears bit i & 15 of word wordStart + i / 16. The running word is
                // written after every bit and reset after each sixteenth, so 20 requests fill two
                // words, with request 17 in bit 1 of the second.
                carry |= 1 << (i & 15);
            }
            else
            {
                carry &= ~(1 << (i & 15));
            }

            WriteMonitorReadWord(wordStart + (i >> 4), (ushort)carry);
            if (((i + 1) & 15) == 0)
            {
                carry = 0;
            }
        }
    }

    /// <summary>
    /// Reads the little-endian word at wordIndex * 2. Words past the end read as 0, so a short
    /// configuration reads as zero counts; the last word index inside the buffer is 299.
    /// </summary>
    private ushort ReadMonitorWriteWord(int wordIndex)
    {
        int offset = wordIndex * 2;
        if (offset < 0 || offset + 1 >= _monitorWriteBuffer.Length)
        {
            return 0;
        }
        return (ushort)(_monitorWriteBuffer[offset] | (_monitorWriteBuffer[offset + 1] << 8));
    }

    /// <summary>
    /// Stores little-endian. Writes that would run past the 401-byte buffer are dropped, so the
    /// last usable word index is 199.
    /// </summary>
    private void WriteMonitorReadWord(int wordIndex, ushort value)
    {
        int offset = wordIndex * 2;
        if (offset < 0 || offset + 1 >= _monitorReadBuffer.Length)
        {
            return;
        }
        _monitorReadBuffer[offset] = (byte)(value & 0xFF);
        _monitorReadBuffer[offset + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// Resets the outputs on an unrecognised code so callers can use them without checking the
    /// result.
    /// </summary>
    private bool ReadVZReference(ushort address, out int data, out bool skip, out bool is32, out bool isR)
    {
        if (TryReadVZReference(address, out data, out skip, out is32, out isR))
        {
            return true;
        }

        data = 0;
        skip = false;
        is32 = false;
        isR = false;
        return false;
    }

    private byte[] ReadProgram(ushort addr16, int length)
    {
        // A negative translated offset is refused, along with any range that runs past
        // FirmwareProgramSize.
        int offset = VirtualPlcFirmwareMap.ProgramAddress16ToOffset(addr16);
        if (length < 0 || offset < 0 || offset + length > VirtualPlcFirmwareMap.FirmwareProgramSize)
        {
            return Nak("读程序越界");
        }
        return BuildHexDataFrame(_engine.ReadProgramBlock(offset, length));
    }

    private byte[] WriteProgram(ushort addr16, int length, byte[] payload, int payloadOffset, byte ecode)
    {
        // Program writes are accepted even without an unlock; the missing unlock is only logged.
        if (!_downloadUnlocked)
        {
            Log?.Invoke("编程口收到写程序，但尚未显式解锁，按固件兼容路径继续接收。");
        }

        int offset = VirtualPlcFirmwareMap.ProgramAddress16ToOffset(ecode, addr16, VirtualPlcFirmwareMap.FirmwareProgramSize);
        if (length < 0 || offset < 0 || payload.Length < payloadOffset + length)
        {
            return Nak("写程序越界");
        }
        // Offsets beyond the program area are acknowledged without writing anything.
        if (offset >= VirtualPlcFirmwareMap.FirmwareProgramSize)
        {
            return Ack($"E{ecode:X2} 写程序地址超出固件程序区 0x{addr16:X4}");
        }

        // A write crossing the end of the area is cut to fit: 16 bytes starting 8 bytes before the
        // end stores only 8. Any stored bytes mark the download dirty, so a later commit submits
        // them.
        int writeLength = Math.Min(length, VirtualPlcFirmwareMap.FirmwareProgramSize - offset);
        if (writeLength > 0)
        {
            _engine.WriteProgramBlock(offset, payload.AsSpan(payloadOffset, writeLength));
            _programDirty = true;
        }
        return Ack($"E{ecode:X2} 写程序 0x{addr16:X4} len={writeLength}");
    }

    /// <summary>
    /// The reply is a flag character, '1' when found or 'F' when not (address 0xFFFF), then the
    /// address as four hex digits, high nibble first. A hit at 0x8123 replies '18123'.
    /// </summary>
    private byte[] BuildFindDataFrame(ushort startAddress, ushort targetValue)
    {
        ushort found = FindProgramDataAddress(startAddress, targetValue);
        byte flag = found == 0xFFFF ? (byte)0x46 : (byte)0x31;
        return BuildFindDataFrame(flag, found);
    }

    private ushort FindProgramDataAddress(ushort startAddress, ushort targetValue)
    {
        int offset = FindProgramDataOffset(startAddress, targetValue);
        return offset >= 0
            ? VirtualPlcFirmwareMap.ProgramOffsetToAddress16(offset)
            : (ushort)0xFFFF;
    }

    /// <summary>
    /// Scans the program image in two-byte steps from the translated start offset and matches the
    /// value low byte first; it returns the first matching offset, or -1.
    /// </summary>
    private int FindProgramDataOffset(ushort startAddress, ushort targetValue)
    {
        int start = VirtualPlcFirmwareMap.ProgramAddress16ToOffset(startAddress);
        if (start < 0 || start > 65534)
        {
            return -1;
        }

        byte low = (byte)(targetValue & 0xFF);
        byte high = (byte)(targetValue >> 8);
        byte[] program = _engine.ReadProgramBlock(0, VirtualPlcFirmwareMap.FirmwareProgramSize);
        for (int i = start; i <= 65534; i += 2)
        {
            if (program[i] == low && program[i + 1] == high)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// R is addressed in bytes with an even address and an even, non-zero length. Address 4 with
    /// length 6 reads R[2] to R[4], each word sent low byte first.
    /// </summary>
    private byte[] ReadR(ushort byteAddress, int byteLength)
    {
        if (byteLength < 0 || (byteLength & 1) != 0)
        {
            return Nak("读R长度非法");
        }
        if (!IsRByteRangeValid(byteAddress, byteLength))
        {
            return Nak("读R越界");
        }

        byte[] payload = new byte[byteLength];
        for (int i = 0; i < byteLength / 2; i++)
        {
            ushort value = _memory.GetR(byteAddress / 2 + i);
            payload[i * 2] = (byte)(value & 0xFF);
            payload[i * 2 + 1] = (byte)(value >> 8);
        }
        return BuildHexDataFrame(payload);
    }

    /// <summary>
    /// Same addressing as ReadR. The payload holds the words low byte first and is length-checked
    /// before any word is written.
    /// </summary>
    private byte[] WriteR(ushort byteAddress, int byteLength, byte[] payload, int payloadOffset)
    {
        if (byteLength < 0 || (byteLength & 1) != 0 || payload.Length < payloadOffset + byteLength)
        {
            return Nak("写R长度非法");
        }
        if (!IsRByteRangeValid(byteAddress, byteLength))
        {
            return Nak("写R越界");
        }

        for (int i = 0; i < byteLength / 2; i++)
        {
            ushort value = (ushort)(payload[payloadOffset + i * 2] | (payload[payloadOffset + i * 2 + 1] << 8));
            _memory.SetR(byteAddress / 2 + i, value);
        }
        return Ack("E16 写R");
    }

    /// <summary>
    /// Checks the frame layout and checksum and splits out the command. For F commands, and for
    /// five-character E payloads starting with '6', '7' or '8', the payload is left undecoded
    /// because it is odd-length or not plain hex. Every other payload must decode as hex pairs or
    /// the frame is rejected.
    /// </summary>
    private static bool TryParseFrame(byte[] raw, out byte command, out byte[] payload, out byte[] rawPayload)
    {
        command = 0;
        payload = [];
        rawPayload = [];
        if (raw.Length < 5 || raw[0] != 0x02 || raw[^3] != 0x03)
        {
            return false;
        }

        // The checksum covers the command, the payload and ETX. For command 'A' with no payload
        // the sum is 0x41 + 0x03 = 0x44, so the frame must end in '4' '4'.
        byte bcc = ComputeBcc(raw.AsSpan(1, raw.Length - 3));
        if (raw[^2] != ToHexAscii((byte)(bcc >> 4)) || raw[^1] != ToHexAsciiLow(bcc))
        {
            return false;
        }

        command = raw[1];
        int rawPayloadLength = raw.Length - 5;
        if (rawPayloadLength <= 0)
        {
            return true;
        }
        rawPayload = new byte[rawPayloadLength];
        Buffer.BlockCopy(raw, 2, rawPayload, 0, rawPayloadLength);
        if (command == 0x46)
        {
            return true;
        }
        if (command == 0x45 && rawPayload.Length == 5 &&
            (rawPayload[0] == 0x36 || rawPayload[0] == 0x37 || rawPayload[0] == 0x38))
        {
            return true;
        }

        return TryDecodeAsciiHex(raw, 2, rawPayloadLength, out payload);
    }

    /// <summary>
    /// Every acknowledgement is a bare ACK byte; the note is not sent.
    /// </summary>
    private static byte[] Ack(string note)
    {
        return [0x06];
    }

    /// <summary>
    /// Logs the reason and counts an error before replying with a bare NAK.
    /// </summary>
    private byte[] Nak(string note)
    {
        Log?.Invoke("编程口 NAK：" + note);
        Interlocked.Increment(ref _errorFrames);
        return [0x15];
    }

    /// <summary>
    /// Each byte becomes two uppercase hex characters, high nibble first: 0x0A becomes '0' 'A'.
    /// </summary>
    private static byte[] BuildHexDataFrame(byte[] data)
    {
        byte[] payload = new byte[data.Length * 2];
        for (int i = 0; i < data.Length; i++)
        {
            payload[i * 2] = ToHexAscii((byte)(data[i] >> 4));
            payload[i * 2 + 1] = ToHexAsciiLow(data[i]);
        }
        return BuildFramedPayload(payload);
    }

    private static byte[] BuildPlainTextFrame(string payload)
    {
        return BuildFramedPayload(System.Text.Encoding.ASCII.GetBytes(payload));
    }

    private static byte[] BuildFindDataFrame(byte flag, ushort address)
    {
        return BuildFramedPayload(
        [
            flag,
            ToHexAscii((byte)(address >> 12)),
            ToHexAscii((byte)((address >> 8) & 0x0F)),
            ToHexAscii((byte)((address >> 4) & 0x0F)),
            ToHexAscii((byte)(address & 0x0F))
        ]);
    }

    /// <summary>
    /// Reply frames have no command byte, so the checksum starts from ETX and adds the payload.
    /// Payload '0A' sums 0x03 + 0x30 + 0x41 = 0x74, giving the frame 02 30 41 03 37 34.
    /// </summary>
    private static byte[] BuildFramedPayload(byte[] payload)
    {
        byte[] frame = new byte[payload.Length + 4];
        frame[0] = 0x02;
        Buffer.BlockCopy(payload, 0, frame, 1, payload.Length);
        frame[^3] = 0x03;
        byte bcc = 0x03;
        foreach (byte value in payload)
        {
            bcc = (byte)(bcc + value);
        }
        frame[^2] = ToHexAscii((byte)(bcc >> 4));
        frame[^1] = ToHexAsciiLow(bcc);
        return frame;
    }

    /// <summary>
    /// Byte-wise sum that wraps modulo 256.
    /// </summary>
    private static byte ComputeBcc(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (byte value in bytes)
        {
            sum = unchecked((byte)(sum + value));
        }
        return sum;
    }

    /// <summary>
    /// Both characters must lie inside source; upper- and lower-case hex digits are accepted.
    /// </summary>
    private static bool TryReadHexByte(byte[] source, int start, out byte value)
    {
        value = 0;
        if (start < 0 || start + 1 >= source.Length)
        {
            return false;
        }

        int high = FromHexAscii(source[start]);
        int low = FromHexAscii(source[start + 1]);
        if (high < 0 || low < 0)
        {
            return false;
        }

        value = (byte)((high << 4) | low);
        return true;
    }

    private static void AppendAsciiHexByte(List<byte> target, byte value)
    {
        target.Add(ToHexAscii((byte)(value >> 4)));
        target.Add(ToHexAsciiLow(value));
    }

    /// <summary>
    /// Low byte first, then high byte, each as two hex characters: 0x1234 appends '3412'.
    /// </summary>
    private static void AppendAsciiHexWord(List<byte> target, ushort value)
    {
        AppendAsciiHexByte(target, (byte)(value & 0xFF));
        AppendAsciiHexByte(target, (byte)(value >> 8));
    }

    /// <summary>
    /// Fails on an odd length, a range outside source or any non-hex character. On failure payload
    /// may be partly filled, and callers discard it.
    /// </summary>
    private static bool TryDecodeAsciiHex(byte[] source, int start, int length, out byte[] payload)
    {
        payload = [];
        if ((length & 1) != 0 || start < 0 || start + length > source.Length)
        {
            return false;
        }

        payload = new byte[length / 2];
        for (int i = 0; i < payload.Length; i++)
        {
            int high = FromHexAscii(source[start + i * 2]);
            int low = FromHexAscii(source[start + i * 2 + 1]);
            if (high < 0 || low < 0)
            {
                return false;
            }
            payload[i] = (byte)((high << 4) | low);
        }
        return true;
    }

    /// <summary>
    /// Returns -1 for anything that is not a hex digit, and callers test for that.
    /// </summary>
    private static int FromHexAscii(byte value)
    {
        if (value >= (byte)'0' && value <= (byte)'9')
        {
            return value - '0';
        }
        if (value >= (byte)'A' && value <= (byte)'F')
        {
            return value - 'A' + 10;
        }
        if (value >= (byte)'a' && value <= (byte)'f')
        {
            return value - 'a' + 10;
        }
        return -1;
    }

    /// <summary>
    /// Only the low nibble is used, so callers pass the whole byte for the low digit and a shifted
    /// byte for the high one.
    /// </summary>
    private static byte ToHexAscii(byte value)
    {
        value &= 0x0F;
        return value < 10 ? (byte)('0' + value) : (byte)('A' + value - 10);
    }

    private static byte ToHexAsciiLow(byte value)
    {
        return ToHexAscii(value);
    }

    /// <summary>
    /// Written as address &lt;= total - length so the sum cannot overflow. With T total bytes, a
    /// read of 4 at T - 4 passes and at T - 3 fails.
    /// </summary>
    private static bool IsRawByteRangeValid(int address, int length)
    {
        return address >= 0 &&
               length >= 0 &&
               address <= VirtualPlcConstants.TotalBytes - length;
    }

    /// <summary>
    /// Compares word indexes: byte address 4 with length 6 needs R indexes 2 to 4, so RCount must
    /// be at least 5.
    /// </summary>
    private static bool IsRByteRangeValid(int byteAddress, int byteLength)
    {
        return (byteAddress & 1) == 0 &&
               (byteLength & 1) == 0 &&
               byteAddress >= 0 &&
               byteLength > 0 &&
               byteAddress / 2 <= VirtualPlcMemory.RCount - byteLength / 2;
    }

    private static bool IsMonitorWriteAddress(ushort address)
    {
        return address is >= MonitorWriteBase and <= MonitorWriteEnd;
    }

    private static bool IsMonitorReadAddress(ushort address)
    {
        return address is >= MonitorReadBase and <= MonitorReadEnd;
    }

    /// <summary>
    /// The offset within the window plus the length must stay inside the buffer: 10 bytes at 0x164F
    /// (offset 591) fit exactly, while at 0x1650 they fail.
    /// </summary>
    private static bool IsMonitorWriteRangeValid(ushort address, int length)
    {
        return IsMonitorWriteAddress(address) &&
               length >= 0 &&
               length <= MonitorWriteLength &&
               address - MonitorWriteBase <= MonitorWriteLength - length;
    }

    private static bool IsMonitorReadRangeValid(ushort address, int length)
    {
        return IsMonitorReadAddress(address) &&
               length >= 0 &&
               length <= MonitorReadLength &&
               address - MonitorReadBase <= MonitorReadLength - length;
    }

    /// <summary>
    /// Disposing only stops the listener, raising the same log message as Stop.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Sent back as plain ASCII text by the 'I' command.
    /// </summary>
    private static readonly byte[] DeviceInfoPayload = [.. "EXKJ VIRTUAL PLC 3U 16MT NET"u8.ToArray()];
}
