/*
 * Builds Modbus RTU requests from serial bytes fed one at a time to OnByte, sizes each frame by
 * its function code, checks its CRC and hands the PDU to VirtualPlcModbusSlave.Process, answering
 * with a CRC-framed reply. Start stores the station number before opening the port.
 */
using System.IO.Ports;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 的 Modbus RTU 从站串口：按功能码推算请求长度分帧，校验 CRC 后应答本站号（0 为广播：照常执行，不应答）。
/// </summary>
public sealed class VirtualPlcModbusRtuSerialServer(VirtualPlcMemory memory) : VirtualPlcSerialServerBase
{
    private readonly List<byte> _frame = new(260);
    private byte _unitId;

    public void Start(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, byte unitId)
    {
        _unitId = unitId;
        Open(portName, baudRate, parity, dataBits, stopBits);
    }

    protected override void OnByte(byte value)
    {
        _frame.Add(value);
        // Station, function, then 4 bytes for functions 1–6, or 5 bytes plus the byte count for
        // 15 and 16; 2 CRC bytes close the frame.
        var expected = _frame.Count < 2 ? int.MaxValue
            : _frame[1] is 15 or 16 ? _frame.Count < 7 ? int.MaxValue : 9 + _frame[6]
            : 8;
        // Example: function 16 with byte count 4 in frame[6] needs 9 + 4 = 13 bytes; any other
        // function completes at 8 bytes.
        if (_frame.Count < expected) return;
        var frame = _frame.ToArray();
        _frame.Clear();
        // The CRC travels low byte first; a mismatch drops the whole frame and counts an error.
        if (VirtualPlcTcpInstructionTransport.CalculateModbusCrc(frame.AsSpan(0, frame.Length - 2)) != (frame[^2] | frame[^1] << 8))
        {
            CountError();
            return;
        }
        CountReceived();
        if (frame[0] != _unitId && frame[0] != 0) return;
        var pdu = VirtualPlcModbusSlave.Process(memory, frame.AsSpan(1, frame.Length - 3));
        if (frame[0] == 0) return;
        var reply = new byte[pdu.Length + 3];
        reply[0] = frame[0];
        pdu.CopyTo(reply, 1);
        var crc = VirtualPlcTcpInstructionTransport.CalculateModbusCrc(reply.AsSpan(0, reply.Length - 2));
        reply[^2] = (byte)crc;
        reply[^1] = (byte)(crc >> 8);
        // Exception replies count as errors but are still sent.
        if (pdu[0] >= 0x80) CountError();
        Send(reply);
    }
}
