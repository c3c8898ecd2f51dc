/*
 * Carries a virtual PLC's instruction channel over one TCP connection, either dialing out as a
 * master with reconnect or listening as a slave. A background loop started by StartMaster or
 * StartSlave attaches each connection and copies incoming bytes into a bounded queue. Callers must
 * take the channel with TryAcquire, then send, read or run Modbus exchanges under that owner
 * string. RTU frames go out as Modbus TCP with an MBAP header, and replies come back as RTU with a
 * fresh CRC. Dispose is the only stop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed class VirtualPlcTcpInstructionTransport : IDisposable
{
    /// <summary>
    /// Cap on queued received bytes; once it is reached, each new byte pushes out the oldest, so a
    /// 9000-byte burst keeps only its last 8192 bytes.
    /// </summary>
    private const int MaximumBufferedBytes = 8192;
    /// <summary>
    /// Guards every mutable field except the three counters, which use Interlocked.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Serializes socket writes so that concurrent TrySend calls cannot interleave their bytes.
    /// </summary>
    private readonly object _writeSync = new();
    /// <summary>
    /// Receive queue that holds bytes only while an owner holds the channel. Read consumes it, and
    /// PeekReceived copies it without consuming.
    /// </summary>
    private readonly Queue<byte> _received = new();
    private CancellationTokenSource? _lifetimeCts;
    private Task? _connectionTask;
    private TcpListener? _listener;
    private TcpClient? _client;
    /// <summary>
    /// Current holder of the channel, compared ordinally; null means the channel is free.
    /// </summary>
    private string? _owner;
    /// <summary>
    /// At most one Modbus exchange is in flight; its token source and task are set and cleared
    /// together.
    /// </summary>
    private CancellationTokenSource? _exchangeCts;
    private Task<VirtualPlcModbusExchangeResult>? _exchangeTask;
    private bool _connected;
    private bool _disposed;
    /// <summary>
    /// Rolling MBAP transaction number; it wraps from 65535 to 0.
    /// </summary>
    private ushort _transactionId;
    /// <summary>
    /// Counts ReadAsync chunks rather than whole protocol frames, including chunks dropped because
    /// no owner held the channel.
    /// </summary>
    private long _rxFrames;
    private long _txFrames;
    private long _errorFrames;

    public event Action<string>? Log;

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                // True from a successful start until Dispose; there is no separate stop.
                return !_disposed && _lifetimeCts is not null;
            }
        }
    }

    public int ConnectedClients
    {
        get
        {
            lock (_sync)
            {
                // Only one client is ever attached, so this is 0 or 1.
                return _connected ? 1 : 0;
            }
        }
    }

    public long RxFrames => Interlocked.Read(ref _rxFrames);
    public long TxFrames => Interlocked.Read(ref _txFrames);
    public long ErrorFrames => Interlocked.Read(ref _errorFrames);

    public void StartMaster(string host, int port)
    {
        // A blank host falls back to the loopback address.
        if (string.IsNullOrWhiteSpace(host)) host = IPAddress.Loopback.ToString();
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        lock (_sync)
        {
            ThrowIfDisposed();
            // A second start of either kind is silently ignored once a loop exists.
            if (_lifetimeCts is not null) return;
            _lifetimeCts = new CancellationTokenSource();
            _connectionTask = Task.Run(() => MasterLoopAsync(host, port, _lifetimeCts.Token));
        }
    }

    public void StartSlave(IPAddress bindAddress, int port)
    {
        ArgumentNullException.ThrowIfNull(bindAddress);
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_lifetimeCts is not null) return;
            _listener = new TcpListener(bindAddress, port);
            // The listener is started under the lock so that a bind failure throws to the caller
            // before any loop runs.
            _listener.Start();
            _lifetimeCts = new CancellationTokenSource();
            _connectionTask = Task.Run(() => SlaveLoopAsync(_listener, _lifetimeCts.Token));
        }
    }

    public VirtualPlcSerialAcquireResult TryAcquire(string owner)
    {
        // Result is Error for a blank owner, a disposed transport or no live connection, and Busy
        // when a different owner holds the channel.
        if (string.IsNullOrWhiteSpace(owner)) return VirtualPlcSerialAcquireResult.Error;
        lock (_sync)
        {
            if (_disposed || !_connected || _client is null) return VirtualPlcSerialAcquireResult.Error;
            if (_owner is not null && !string.Equals(_owner, owner, StringComparison.Ordinal))
                return VirtualPlcSerialAcquireResult.Busy;
            // Re-acquiring by the same owner keeps its buffered bytes; only a new owner starts
            // with an empty queue.
            if (string.Equals(_owner, owner, StringComparison.Ordinal)) return VirtualPlcSerialAcquireResult.Acquired;
            _received.Clear();
            _owner = owner;
            return VirtualPlcSerialAcquireResult.Acquired;
        }
    }

    public void Release(string owner)
    {
        CancellationTokenSource? exchange = null;
        lock (_sync)
        {
            // Only the current owner can release. The exchange token is cancelled after leaving
            // the lock, which stops a pending ExchangeModbusTcpAsync at its next check.
            if (!string.Equals(_owner, owner, StringComparison.Ordinal)) return;
            exchange = _exchangeCts;
            _exchangeCts = null;
            _exchangeTask = null;
            _owner = null;
            _received.Clear();
        }
        exchange?.Cancel();
        exchange?.Dispose();
    }

    public void ResetOwner()
    {
        string? owner;
        lock (_sync) owner = _owner;
        // If another owner took over between the snapshot and this call, Release finds a mismatch
        // and does nothing.
        if (owner is not null) Release(owner);
    }

    public bool TrySend(string owner, byte[] data, out string error)
    {
        ArgumentNullException.ThrowIfNull(data);
        error = string.Empty;
        NetworkStream stream;
        lock (_sync)
        {
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || !_connected || _client is null)
            {
                error = "TCP 通道未连接或未被当前指令占用";
                return false;
            }
            // Only the stream is captured under _sync; the write itself is serialized by
            // _writeSync.
            stream = _client.GetStream();
        }
        try
        {
            lock (_writeSync) stream.Write(data, 0, data.Length);
            Interlocked.Increment(ref _txFrames);
            return true;
        }
        catch (Exception ex)
        {
            // A failed write counts as an error frame, and its message goes both to the caller and
            // to Log.
            Interlocked.Increment(ref _errorFrames);
            error = ex.Message;
            Log?.Invoke("TCP 指令发送失败：" + ex.Message);
            return false;
        }
    }

    public byte[] Read(string owner, int maximumBytes)
    {
        // Returns an empty array when maximumBytes is zero or negative, when the caller is not the
        // owner, or when nothing is queued.
        if (maximumBytes <= 0) return [];
        lock (_sync)
        {
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || _received.Count == 0) return [];
            int count = Math.Min(maximumBytes, _received.Count);
            byte[] payload = new byte[count];
            for (int i = 0; i < count; i++) payload[i] = _received.Dequeue();
            return payload;
        }
    }

    public bool TrySendModbus(string owner, byte[] rtuRequest, out string error)
    {
        // Fire-and-forget form: the transaction id is discarded and no reply is awaited, so the
        // caller reads raw TCP bytes with Read.
        if (!TryBuildModbusTcpRequest(rtuRequest, out _, out byte[] tcpRequest))
        {
            error = "ADPRW 请求帧格式无效";
            return false;
        }
        return TrySend(owner, tcpRequest, out error);
    }

    public bool TryBeginModbus(string owner, byte[] rtuRequest, byte functionCode, int timeoutMs)
    {
        lock (_sync)
        {
            // The call is refused if another exchange is still pending or the RTU frame fails
            // length or CRC checks.
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || !_connected || _client is null || _exchangeTask is not null
                || !TryBuildModbusTcpRequest(rtuRequest, out ushort transactionId, out byte[] tcpRequest))
            {
                return false;
            }
            // Stale bytes are dropped so that they cannot be parsed as this reply.
            _received.Clear();
            _exchangeCts = new CancellationTokenSource();
            // The timeout is raised to at least 20 ms. The async method sends synchronously before
            // its first await, so the write happens while _sync is still held; Monitor allows
            // TrySend to re-enter that lock.
            _exchangeTask = ExchangeModbusTcpAsync(owner, tcpRequest, transactionId, Math.Max(20, timeoutMs), _exchangeCts.Token);
            return true;
        }
    }

    public bool TryPollModbus(string owner, out VirtualPlcModbusExchangeResult result)
    {
        result = default;
        Task<VirtualPlcModbusExchangeResult> task;
        lock (_sync)
        {
            // Returns false both when no exchange exists and while one is still running; true
            // means result holds the finished outcome.
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || _exchangeTask is null) return false;
            if (!_exchangeTask.IsCompleted) return false;
            task = _exchangeTask;
        }
        try { result = task.GetAwaiter().GetResult(); }
        catch (Exception ex) { result = new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.DeviceException, [], ex.Message); }
        lock (_sync)
        {
            // The slot is cleared only if it still holds this task, so state belonging to a newer
            // exchange is never disposed.
            if (ReferenceEquals(_exchangeTask, task))
            {
                _exchangeTask = null;
                _exchangeCts?.Dispose();
                _exchangeCts = null;
            }
        }
        return true;
    }

    private async Task<VirtualPlcModbusExchangeResult> ExchangeModbusTcpAsync(
        string owner, byte[] request, ushort transactionId, int timeoutMs, CancellationToken cancellationToken)
    {
        if (!TrySend(owner, request, out string error))
            return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.DeviceException, [], error);
        Stopwatch elapsed = Stopwatch.StartNew();
        while (elapsed.ElapsedMilliseconds < timeoutMs)
        {
            if (cancellationToken.IsCancellationRequested)
                return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.DecodeFailed, [], "Modbus TCP 事务已取消");
            // Peeking leaves a partial frame queued until all of its bytes have arrived.
            byte[] bytes = PeekReceived(owner);
            if (bytes.Length >= 6)
            {
                // MBAP bytes 4–5 count the bytes after the 6-byte header. For example, 0x00 0x06
                // means the reply is 12 bytes in total.
                int remainingBytes = (bytes[4] << 8) | bytes[5];
                int totalBytes = 6 + remainingBytes;
                // A count below 2 cannot hold the unit id plus a function code. Only the header
                // bytes are discarded, after which the exchange ends.
                if (remainingBytes is < 2 or > 254)
                {
                    Read(owner, Math.Min(bytes.Length, 6));
                    return BuildMalformedModbusResult("MBAP 长度无效");
                }
                if (bytes.Length >= totalBytes)
                {
                    byte[] tcpResponse = Read(owner, totalBytes);
                    // The reply must echo the request's transaction id and carry protocol id 0.
                    ushort receivedTransactionId = (ushort)((tcpResponse[0] << 8) | tcpResponse[1]);
                    ushort protocolId = (ushort)((tcpResponse[2] << 8) | tcpResponse[3]);
                    if (receivedTransactionId != transactionId || protocolId != 0)
                        return BuildMalformedModbusResult("MBAP 事务号或协议号不匹配");
                    byte[] rtuResponse = ConvertTcpResponseToRtu(tcpResponse);
                    return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.None, rtuResponse, string.Empty);
                }
            }
            // Polls the queue every 2 ms until the reply is complete, the exchange is cancelled or
            // the timeout passes.
            try { await Task.Delay(2, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.DecodeFailed, [], "Modbus TCP 事务已取消"); }
        }
        return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.Timeout, [], "等待 Modbus TCP 应答超时");
    }

    private static VirtualPlcModbusExchangeResult BuildMalformedModbusResult(string message)
    {
        return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.None, [], message);
    }

    private bool TryBuildModbusTcpRequest(byte[] rtuRequest, out ushort transactionId, out byte[] tcpRequest)
    {
        transactionId = 0;
        tcpRequest = [];
        // An RTU request needs 8 to 256 bytes, and its trailing CRC must match.
        if (rtuRequest is null || rtuRequest.Length < 8 || rtuRequest.Length > 256) return false;
        ushort actualCrc = CalculateModbusCrc(rtuRequest.AsSpan(0, rtuRequest.Length - 2));
        ushort expectedCrc = (ushort)(rtuRequest[^2] | (rtuRequest[^1] << 8));
        if (actualCrc != expectedCrc) return false;
        transactionId = unchecked(++_transactionId);
        // For an 8-byte RTU frame, the PDU after the unit id and before the CRC is 5 bytes. The
        // MBAP length is 6 (unit id plus PDU), and the TCP frame is 12 bytes. Bytes 2–3, the
        // protocol id, stay zero.
        int pduBytes = rtuRequest.Length - 3;
        int protocolBytes = pduBytes + 1;
        tcpRequest = new byte[7 + pduBytes];
        tcpRequest[0] = (byte)(transactionId >> 8);
        tcpRequest[1] = (byte)transactionId;
        tcpRequest[4] = (byte)(protocolBytes >> 8);
        tcpRequest[5] = (byte)protocolBytes;
        tcpRequest[6] = rtuRequest[0];
        Buffer.BlockCopy(rtuRequest, 1, tcpRequest, 7, pduBytes);
        return true;
    }

    private static byte[] ConvertTcpResponseToRtu(byte[] tcpResponse)
    {
        int remainingBytes = (tcpResponse[4] << 8) | tcpResponse[5];
        // Inverse of the request mapping: an MBAP length of 6 gives a 5-byte PDU and an 8-byte RTU
        // frame with the unit id first.
        int pduBytes = remainingBytes - 1;
        byte[] rtu = new byte[pduBytes + 3];
        rtu[0] = tcpResponse[6];
        Buffer.BlockCopy(tcpResponse, 7, rtu, 1, pduBytes);
        ushort crc = CalculateModbusCrc(rtu.AsSpan(0, rtu.Length - 2));
        // The Modbus CRC is appended low byte first.
        rtu[^2] = (byte)crc;
        rtu[^1] = (byte)(crc >> 8);
        return rtu;
    }

    private byte[] PeekReceived(string owner)
    {
        // Returns a snapshot copy; a non-owner gets an empty array.
        lock (_sync) return string.Equals(_owner, owner, StringComparison.Ordinal) ? [.. _received] : [];
    }

    private async Task MasterLoopAsync(string host, int port, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient();
                await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
                Log?.Invoke($"TCP 主站已连接 {host}:{port}");
                // Returns only when the connection closes, after which the loop waits 250 ms and
                // dials again.
                await AttachAndReceiveAsync(client, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { client?.Dispose(); break; }
            catch (Exception ex)
            {
                client?.Dispose();
                Interlocked.Increment(ref _errorFrames);
                Log?.Invoke($"TCP 主站连接 {host}:{port} 失败：{ex.Message}");
            }
            // The same 250 ms delay follows a failed connect, which limits reconnect attempts to
            // about four per second.
            try { await Task.Delay(250, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task SlaveLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                Log?.Invoke("RS2 TCP 从站已接受连接");
                // Awaiting here means the next client is accepted only after the current one
                // disconnects.
                await AttachAndReceiveAsync(client, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { client?.Dispose(); break; }
            catch (Exception ex)
            {
                client?.Dispose();
                // Exceptions raised after cancellation, such as those caused by Dispose stopping
                // the listener, are neither counted nor logged.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Interlocked.Increment(ref _errorFrames);
                    Log?.Invoke("RS2 TCP 从站连接异常：" + ex.Message);
                }
            }
        }
    }

    private async Task AttachAndReceiveAsync(TcpClient client, CancellationToken cancellationToken)
    {
        CancellationTokenSource? ownerExchange;
        lock (_sync)
        {
            // On reconnect, an existing owner keeps its claim, its pending exchange and its queued
            // bytes. With no owner, any leftover exchange is cancelled and the queue emptied.
            bool hasOwner = _owner is not null;
            ownerExchange = hasOwner ? null : _exchangeCts;
            if (!hasOwner)
            {
                _exchangeCts = null;
                _exchangeTask = null;
                _owner = null;
                _received.Clear();
            }
            // A newer connection replaces and closes the older one. The older receive loop then
            // ends, and ClearClient ignores it because it no longer matches.
            _client?.Dispose();
            _client = client;
            _connected = true;
        }
        ownerExchange?.Cancel(); ownerExchange?.Dispose();
        byte[] buffer = new byte[1024];
        try
        {
            NetworkStream stream = client.GetStream();
            while (!cancellationToken.IsCancellationRequested)
            {
                int count = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A zero-byte read means the peer closed the connection.
                if (count <= 0) break;
                lock (_sync)
                {
                    // Bytes from a replaced client, or bytes that arrive while no owner holds the
                    // channel, are discarded.
                    if (ReferenceEquals(_client, client) && _owner is not null)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            if (_received.Count >= MaximumBufferedBytes) _received.Dequeue();
                            _received.Enqueue(buffer[i]);
                        }
                    }
                }
                Interlocked.Increment(ref _rxFrames);
            }
        }
        finally { ClearClient(client); client.Dispose(); }
    }

    private void ClearClient(TcpClient client)
    {
        lock (_sync)
        {
            // Leaves the state alone if a newer client has already taken over.
            if (!ReferenceEquals(_client, client)) return;
            _client = null;
            _connected = false;
        }
    }

    public void Dispose()
    {
        CancellationTokenSource? cts;
        CancellationTokenSource? exchange;
        TcpListener? listener;
        TcpClient? client;
        // State is snapshotted and cleared under the lock, and the blocking teardown happens
        // outside it. The disposed flag makes repeated calls a no-op.
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            cts = _lifetimeCts;
            exchange = _exchangeCts;
            listener = _listener;
            client = _client;
            _lifetimeCts = null;
            _exchangeCts = null;
            _exchangeTask = null;
            _listener = null;
            _client = null;
            _connected = false;
            _owner = null;
            _received.Clear();
        }
        exchange?.Cancel();
        cts?.Cancel();
        // Stopping the listener breaks a pending accept, and disposing the client breaks a pending
        // read. The token sources are disposed only after they have been cancelled.
        listener?.Stop();
        client?.Dispose();
        exchange?.Dispose();
        cts?.Dispose();
    }

    internal static ushort CalculateModbusCrc(ReadOnlySpan<byte> data)
    {
        // Modbus CRC-16 uses a 0xFFFF seed and the reflected polynomial 0xA001, processing bits
        // least significant first.
        ushort crc = 0xFFFF;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x0001) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
