/*
 * Declares the communication surface a virtual PLC runtime offers per numbered channel. Every call
 * carries an owner string alongside the channel. Send and Modbus calls report success as a bool,
 * and failures come back as text through an out parameter.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public interface IVirtualPlcCommunicationRuntime
{
    VirtualPlcSerialAcquireResult TryAcquireSerial(int channel, string owner);
    void ReleaseSerial(int channel, string owner);
    bool TrySendSerial(int channel, string owner, byte[] data, out string failure);
    bool TrySendModbusRequest(int channel, string owner, byte[] request, out string failure);
    byte[] ReadSerial(int channel, string owner, int maximumBytes);
    bool TryBeginModbusRtu(int channel, string owner, byte[] request, byte functionCode, int timeoutMs);
    bool TryPollModbusRtu(int channel, string owner, out VirtualPlcModbusExchangeResult result);
    void ResetLadderTransactions();
}
