/*
 * Opens a serial port for a PLC slave service and reads it on a background task, passing each
 * received byte to the subclass's OnByte while counting received, sent and failed frames. Open
 * does nothing while the port is already open. Send writes under the same lock that Dispose uses
 * to close the port, so a write and a close cannot overlap. Dispose cancels the token, which the
 * receive loop checks after each read that returns or times out, and then closes the port.
 */
using System.Globalization;
using System.IO.Ports;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 串口从站服务的公共部分：打开 PC 侧 COM 口，后台逐字节接收交给 OnByte，统计收发帧数。
/// </summary>
public abstract class VirtualPlcSerialServerBase : IDisposable
{
    /// <summary>
    /// Guards _port and _cts. The counters use Interlocked instead, because OnByte runs on the
    /// receive task while the counts may be read from other threads.
    /// </summary>
    private readonly object _sync = new();
    private SerialPort? _port;
    private CancellationTokenSource? _cts;
    private long _rxFrames;
    private long _txFrames;
    private long _errorFrames;

    public event Action<string>? Log;

    public bool IsRunning
    {
        get { lock (_sync) return _port?.IsOpen == true; }
    }

    /// <summary>
    /// Reports 1 whenever the port is open, with no check that a device is actually attached.
    /// </summary>
    public int ConnectedClients => IsRunning ? 1 : 0;
    public long RxFrames => Interlocked.Read(ref _rxFrames);
    public long TxFrames => Interlocked.Read(ref _txFrames);
    public long ErrorFrames => Interlocked.Read(ref _errorFrames);
    public string PortName { get; private set; } = "";
    public string CurrentConfigText { get; private set; } = "";

    protected void Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        lock (_sync)
        {
            if (_port?.IsOpen == true) return;
            // The 50 ms read timeout makes Read return regularly, so the loop can notice
            // cancellation. The 500 ms write timeout limits how long one Send can block.
            var port = new SerialPort(portName, baudRate, parity, dataBits, stopBits) { Handshake = Handshake.None, ReadTimeout = 50, WriteTimeout = 500 };
            port.Open();
            _port = port;
            _cts = new CancellationTokenSource();
            PortName = portName;
            // For 9600 baud, 8 data bits, Parity.Even and StopBits.One this gives "9600,8,Even,1".
            // Any stop-bit setting other than Two, including OnePointFive, is shown as 1.
            CurrentConfigText = string.Create(CultureInfo.InvariantCulture, $"{baudRate},{dataBits},{parity},{(stopBits == StopBits.Two ? 2 : 1)}");
            var token = _cts.Token;
            // The loop receives the port and token as arguments, so Dispose nulling the fields
            // does not change what it reads. The task is not awaited.
            _ = Task.Run(() => ReceiveLoop(port, token));
        }
    }

    private void ReceiveLoop(SerialPort port, CancellationToken token)
    {
        var buffer = new byte[256];
        while (!token.IsCancellationRequested)
        {
            int read;
            try { read = port.Read(buffer, 0, buffer.Length); }
            catch (TimeoutException) { continue; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
            {
                // Errors that arrive after cancellation come from Dispose closing the port and are
                // not logged. In either case the loop ends and is not restarted.
                if (!token.IsCancellationRequested) Log?.Invoke("串口接收异常：" + ex.Message);
                break;
            }
            // Bytes reach OnByte one at a time, in arrival order, on the receive task.
            for (var i = 0; i < read; i++) OnByte(buffer[i]);
        }
    }

    /// <summary>Handles one received byte; complete frames are answered through Send.</summary>
    protected abstract void OnByte(byte value);

    protected void Send(byte[] response)
    {
        try
        {
            lock (_sync) _port?.Write(response, 0, response.Length);
            // The sent count rises once per Send call, so a reply counts as one frame whatever its
            // length.
            Interlocked.Increment(ref _txFrames);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // A failed write counts as an error frame and not as a sent one.
            CountError();
            Log?.Invoke("串口发送失败：" + ex.Message);
        }
    }

    protected void WriteLog(string message) => Log?.Invoke(message);

    protected void CountReceived() => Interlocked.Increment(ref _rxFrames);

    protected void CountError() => Interlocked.Increment(ref _errorFrames);

    public virtual void Dispose()
    {
        lock (_sync)
        {
            _cts?.Cancel();
            // An IOException from Close is swallowed, so Dispose still disposes the port and
            // clears both fields.
            try { _port?.Close(); } catch (IOException) { }
            _port?.Dispose();
            _port = null;
            _cts?.Dispose();
            _cts = null;
        }
    }
}
