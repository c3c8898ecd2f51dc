/*
 * Shares one serial port among callers that take turns through an ownership string, and runs
 * request/response exchanges over it. Start opens the port and starts a background loop that
 * copies incoming bytes into a bounded queue, but only while some owner holds the port. A caller
 * first calls TryAcquire. It then either sends and reads raw bytes, or starts a Modbus RTU
 * exchange with TryBeginModbus and polls TryPollModbus until that exchange finishes. Release or
 * ResetOwner frees the port and cancels any exchange still running. Shared state is guarded by
 * _sync, writes are serialized by _writeSync, and the counters use Interlocked.
 */
using System.IO.Ports;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed class VirtualPlcSerialInstructionTransport : IDisposable
{
    /// <summary>
    /// Cap on queued received bytes; once the queue is full, each new byte pushes out the oldest,
    /// so the newest 8192 bytes are kept.
    /// </summary>
    private const int MaximumBufferedBytes = 8192;

    private readonly object _sync = new();
    /// <summary>
    /// A separate write lock lets TrySend block for up to WriteTimeout without holding _sync. The
    /// receive loop can keep filling the queue meanwhile.
    /// </summary>
    private readonly object _writeSync = new();
    private readonly Queue<byte> _received = new();

    private SerialPort? _serialPort;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    /// <summary>
    /// Current owner, compared ordinally; null means the port is free and the receive loop discards
    /// incoming bytes.
    /// </summary>
    private string? _owner;
    private CancellationTokenSource? _exchangeCts;
    /// <summary>
    /// At most one exchange is pending at a time. It is cleared by TryPollModbus after its result
    /// is taken, or by Release and Dispose.
    /// </summary>
    private Task<VirtualPlcModbusExchangeResult>? _exchangeTask;
    private bool _disposed;
    private long _rxFrames;
    private long _txFrames;
    private long _errorFrames;

    public event Action<string>? Log;

    public bool IsRunning
    {
        get { lock (_sync) return _serialPort?.IsOpen == true; }
    }

    public int ConnectedClients => IsRunning ? 1 : 0;
    public long RxFrames => Interlocked.Read(ref _rxFrames);
    public long TxFrames => Interlocked.Read(ref _txFrames);
    public long ErrorFrames => Interlocked.Read(ref _errorFrames);

    public void Start(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Calling Start while the port is already open returns without reopening it, and the
            // new settings are ignored.
            if (_serialPort?.IsOpen == true) return;
            _receiveCts = new CancellationTokenSource();
            _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                Handshake = Handshake.None,
                ReadTimeout = 50,
                WriteTimeout = 500,
                DtrEnable = false,
                RtsEnable = false
            };
            _serialPort.Open();
            // The loop runs on the thread pool until Dispose cancels _receiveCts.
            _receiveTask = Task.Run(() => ReceiveLoopAsync(_serialPort, _receiveCts.Token));
        }
        Log?.Invoke($"PLC指令通讯串口已启动：{portName}，{baudRate},{parity},{dataBits},{stopBits}");
    }

    /// <summary>
    /// Blank owner, disposed or closed port gives TransportError; another owner gives Busy; the
    /// same owner gets Success again without any clearing. Only a new owner discards the driver's
    /// input buffer and the local queue, so bytes that arrived earlier are never read as that
    /// owner's data.
    /// </summary>
    public VirtualPlcSerialAcquireResult TryAcquire(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) return VirtualPlcSerialAcquireResult.TransportError;
        lock (_sync)
        {
            if (_disposed || _serialPort?.IsOpen != true) return VirtualPlcSerialAcquireResult.TransportError;
            if (_owner is not null && !string.Equals(_owner, owner, StringComparison.Ordinal))
                return VirtualPlcSerialAcquireResult.Busy;
            if (string.Equals(_owner, owner, StringComparison.Ordinal))
                return VirtualPlcSerialAcquireResult.Success;
            try { _serialPort.DiscardInBuffer(); }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errorFrames);
                Log?.Invoke("清理串口接收缓存失败：" + ex.Message);
                return VirtualPlcSerialAcquireResult.TransportError;
            }
            _received.Clear();
            _owner = owner;
            return VirtualPlcSerialAcquireResult.Success;
        }
    }

    public void Release(string owner)
    {
        CancellationTokenSource? exchangeCts;
        lock (_sync)
        {
            // A caller that is not the owner cannot release the port; this makes the call a no-op.
            if (!string.Equals(_owner, owner, StringComparison.Ordinal)) return;
            exchangeCts = _exchangeCts;
            _exchangeCts = null;
            _exchangeTask = null;
            _owner = null;
            _received.Clear();
        }
        // Cancel runs outside the lock; the exchange task sees it at its next check or delay, but
        // its result is no longer reachable because _exchangeTask was cleared.
        exchangeCts?.Cancel();
    }

    public void ResetOwner()
    {
        string? owner;
        lock (_sync) owner = _owner;
        // If ownership changes between the snapshot and this call, Release gets a stale name and
        // does nothing.
        if (owner is not null) Release(owner);
    }

    public bool TrySend(string owner, byte[] data, out string error)
    {
        error = string.Empty;
        SerialPort port;
        lock (_sync)
        {
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || _serialPort?.IsOpen != true)
            {
                error = "串口未就绪或未被当前指令占用";
                return false;
            }
            port = _serialPort;
        }
        try
        {
            lock (_writeSync) port.Write(data, 0, data.Length);
            Interlocked.Increment(ref _txFrames);
            return true;
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _errorFrames);
            error = ex.Message;
            Log?.Invoke("串口发送失败：" + ex.Message);
            return false;
        }
    }

    public byte[] Read(string owner, int maximumBytes)
    {
        // For example, with 10 bytes queued and maximumBytes 4, the first 4 bytes are returned in
        // arrival order and 6 remain queued.
        if (maximumBytes <= 0) return Array.Empty<byte>();
        lock (_sync)
        {
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || _received.Count == 0)
                return Array.Empty<byte>();
            var length = Math.Min(maximumBytes, _received.Count);
            var data = new byte[length];
            for (var index = 0; index < length; index++) data[index] = _received.Dequeue();
            return data;
        }
    }

    public bool TryBeginModbus(string owner, byte[] request, byte functionCode, int timeoutMs)
    {
        lock (_sync)
        {
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || _serialPort?.IsOpen != true) return false;
            // Returns false while an earlier exchange has not yet been collected by TryPollModbus.
            if (_exchangeTask is not null) return false;
            // The queue is cleared so the response length is parsed from the response's first
            // byte.
            _received.Clear();
            _exchangeCts = new CancellationTokenSource();
            // The request is copied so the caller may reuse its array, and the timeout has a floor
            // of 20 ms. The async method runs synchronously up to its first await, so the request
            // is written on this thread while _sync is held; TrySend's own lock on _sync succeeds
            // because Monitor locks are re-entrant.
            _exchangeTask = ExchangeModbusAsync(owner, request.ToArray(), functionCode, Math.Max(20, timeoutMs), _exchangeCts.Token);
            return true;
        }
    }

    public bool TryPollModbus(string owner, out VirtualPlcModbusExchangeResult result)
    {
        result = default!;
        Task<VirtualPlcModbusExchangeResult> task;
        lock (_sync)
        {
            if (!string.Equals(_owner, owner, StringComparison.Ordinal) || _exchangeTask is null) return false;
            // False means "not finished yet" or "nothing to collect"; true means result holds the
            // outcome and the slot is freed.
            if (!_exchangeTask.IsCompleted) return false;
            task = _exchangeTask;
        }
        // Any exception from the completed task, cancellation included, is turned into a
        // TransportError result.
        try { result = task.GetAwaiter().GetResult(); }
        catch (Exception ex) { result = new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.TransportError, Array.Empty<byte>(), ex.Message); }
        lock (_sync)
        {
            // The slot is cleared only if it still holds this task, so an exchange started after a
            // Release in between is left alone.
            if (ReferenceEquals(_exchangeTask, task))
            {
                _exchangeTask = null;
                _exchangeCts?.Dispose();
                _exchangeCts = null;
            }
        }
        return true;
    }

    private async Task<VirtualPlcModbusExchangeResult> ExchangeModbusAsync(
        string owner,
        byte[] request,
        byte functionCode,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        if (!TrySend(owner, request, out var sendError))
            return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.TransportError, Array.Empty<byte>(), sendError);
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        while (elapsed.ElapsedMilliseconds < timeoutMs)
        {
            if (cancellationToken.IsCancellationRequested)
                return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.Cancelled, Array.Empty<byte>(), "事务已取消");
            // Bytes are peeked without being consumed until the full response length is known and
            // present; the loop checks about every 2 ms.
            var data = PeekReceived(owner);
            var expected = GetExpectedModbusResponseLength(data, functionCode);
            if (expected > 0 && data.Length >= expected)
            {
                // Exactly the expected number of bytes is consumed; any extra bytes stay queued.
                var response = Read(owner, expected);
                return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.Success, response, string.Empty);
            }
            await Task.Delay(2, cancellationToken).ConfigureAwait(false);
        }
        return new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.Timeout, Array.Empty<byte>(), "等待 Modbus RTU 应答超时");
    }

    private byte[] PeekReceived(string owner)
    {
        lock (_sync)
        {
            return string.Equals(_owner, owner, StringComparison.Ordinal) ? _received.ToArray() : Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Returns 0 while the header is incomplete or the function code is not handled, which leaves
    /// the exchange waiting until it times out. Worked example: for function 3 with a byte count of
    /// 4, the length is address, function, count, 4 data bytes and 2 CRC bytes, giving 5 + 4 = 9.
    /// An exception reply, flagged by the high bit of byte 1, is always 5 bytes. Functions 5, 6, 15
    /// and 16 get an 8-byte reply.
    /// </summary>
    private static int GetExpectedModbusResponseLength(byte[] data, byte functionCode)
    {
        if (data.Length < 2) return 0;
        if ((data[1] & 0x80) != 0) return 5;
        return functionCode switch
        {
            1 or 2 or 3 or 4 => data.Length >= 3 ? 5 + data[2] : 0,
            5 or 6 or 15 or 16 => 8,
            _ => 0
        };
    }

    private async Task ReceiveLoopAsync(SerialPort port, CancellationToken cancellationToken)
    {
        var buffer = new byte[512];
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var available = port.IsOpen ? port.BytesToRead : 0;
                if (available <= 0)
                {
                    await Task.Delay(2, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // Reads at most what BytesToRead reports, capped at the 512-byte buffer.
                var read = port.Read(buffer, 0, Math.Min(buffer.Length, available));
                if (read <= 0) continue;
                lock (_sync)
                {
                    if (_owner is not null)
                        for (var index = 0; index < read; index++)
                        {
                            if (_received.Count >= MaximumBufferedBytes)
                                _received.Dequeue();
                            _received.Enqueue(buffer[index]);
                        }
                }
                // RxFrames counts read calls that returned bytes, not Modbus frames.
                Interlocked.Increment(ref _rxFrames);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Dispose cancels the token before closing the port, so an exception caused by the
                // close ends the loop quietly. Other failures are counted and logged, then
                // followed by a 20 ms pause so a persistent error does not spin the loop.
                if (cancellationToken.IsCancellationRequested) break;
                Interlocked.Increment(ref _errorFrames);
                Log?.Invoke("串口接收失败：" + ex.Message);
                try { await Task.Delay(20, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    public void Dispose()
    {
        SerialPort? port;
        CancellationTokenSource? receiveCts;
        CancellationTokenSource? exchangeCts;
        lock (_sync)
        {
            // Repeated calls return here, so disposal happens once.
            if (_disposed) return;
            _disposed = true;
            receiveCts = _receiveCts;
            exchangeCts = _exchangeCts;
            _receiveCts = null;
            _exchangeCts = null;
            _exchangeTask = null;
            _owner = null;
            _received.Clear();
            port = _serialPort;
            _serialPort = null;
        }
        // State is cleared under the lock first; cancelling, closing and disposing run outside it.
        // Close exceptions are swallowed so the port and token sources are still disposed.
        exchangeCts?.Cancel();
        receiveCts?.Cancel();
        try { if (port?.IsOpen == true) port.Close(); }
        catch { }
        port?.Dispose();
        exchangeCts?.Dispose();
        receiveCts?.Dispose();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
