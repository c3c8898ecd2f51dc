using System.IO.Ports;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 的串口编程口：与 TCP 编程口相同的 ENQ/STX…ETX 帧，交给同一套编程协议处理。
/// </summary>
public sealed class VirtualPlcProgrammingSerialServer(VirtualPlcEngine engine) : VirtualPlcSerialServerBase
{
    private readonly VirtualPlcProgrammingTcpServer _protocol = new(engine);
    private readonly List<byte> _frame = new(1024);

    public void Start(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        // The protocol's NAK and error notes go out through this server's Log.
        _protocol.Log += WriteLog;
        Open(portName, baudRate, parity, dataBits, stopBits);
    }

    protected override void OnByte(byte raw)
    {
        // As on TCP: bit 7 is dropped, ENQ gets ACK, bytes outside a frame get NAK, and a frame
        // ends two checksum characters after ETX.
        var value = (byte)(raw & 0x7F);
        if (value == 0x05) { Send([0x06]); return; }
        if (_frame.Count == 0 && value != 0x02) { Send([0x15]); return; }
        _frame.Add(value);
        if (_frame.Count >= 5 && _frame[^3] == 0x03)
        {
            var frame = _frame.ToArray();
            _frame.Clear();
            CountReceived();
            var reply = _protocol.HandleFrameForTransport(frame);
            // A NAK answer counts as an error frame, as on the TCP port.
            if (reply is [0x15]) CountError();
            Send(reply);
        }
        else if (_frame.Count > 2048)
        {
            _frame.Clear();
            CountError();
            Send([0x15]);
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        lock (engine.SyncRoot)
            if (ReferenceEquals(engine.DownloadOwner, _protocol)) engine.AbortProgramDownload();
        _protocol.Log -= WriteLog;
        _protocol.Dispose();
    }
}
