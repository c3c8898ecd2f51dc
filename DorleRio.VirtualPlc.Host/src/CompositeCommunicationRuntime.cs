/*
 * Routes each communication call to either the serial or the ethernet runtime by channel number,
 * and answers unroutable channels itself with a fixed failure value instead of throwing. Only
 * ResetLadderTransactions ignores channels and reaches both runtimes.
 */
using DorleRio.PlcStudio.Runtime.VirtualPlc;

namespace DorleRio.VirtualPlc.Host;

/// <summary>
/// 串口和以太网通道集合。
/// 按通道号分派：
///   串口 = K1/K2
///   以太网 = K4/K5/K6/K7/K8/K9/K10
/// </summary>
internal sealed class CompositeCommunicationRuntime : IVirtualPlcCommunicationRuntime
{
    private readonly IVirtualPlcCommunicationRuntime _serial;
    private readonly IVirtualPlcCommunicationRuntime _ethernet;

    public CompositeCommunicationRuntime(
        IVirtualPlcCommunicationRuntime serial,
        IVirtualPlcCommunicationRuntime ethernet)
    {
        _serial = serial;
        _ethernet = ethernet;
    }

    /// <summary>
    /// Channels 1 and 2 go to serial and 4 through 10 go to ethernet. Channel 3, zero, negatives
    /// and anything above 10 yield null. For example, channel 7 resolves to the ethernet runtime
    /// and channel 3 resolves to null.
    /// </summary>
    private IVirtualPlcCommunicationRuntime? Resolve(int channel) =>
        channel is 1 or 2 ? _serial :
        channel is >= 4 and <= 10 ? _ethernet :
        null;

    public VirtualPlcSerialAcquireResult TryAcquireSerial(int channel, string owner)
    {
        var runtime = Resolve(channel);
        // A null runtime becomes InvalidChannel, so no runtime sees an unroutable channel.
        return runtime == null ? VirtualPlcSerialAcquireResult.InvalidChannel : runtime.TryAcquireSerial(channel, owner);
    }

    /// <summary>
    /// On an invalid channel the release is silently skipped.
    /// </summary>
    public void ReleaseSerial(int channel, string owner) => Resolve(channel)?.ReleaseSerial(channel, owner);

    public bool TrySendSerial(int channel, string owner, byte[] data, out string error)
    {
        var runtime = Resolve(channel);
        if (runtime == null)
        {
            error = "通讯通道号必须是 K1/K2 或 K4~K10";
            return false;
        }

        return runtime.TrySendSerial(channel, owner, data, out error);
    }

    public bool TrySendModbusRequest(int channel, string owner, byte[] request, out string error)
    {
        var runtime = Resolve(channel);
        if (runtime == null)
        {
            error = "通讯通道号必须是 K1/K2 或 K4~K10";
            return false;
        }

        return runtime.TrySendModbusRequest(channel, owner, request, out error);
    }

    /// <summary>
    /// An invalid channel returns an empty array, which looks the same to the caller as having no
    /// data waiting.
    /// </summary>
    public byte[] ReadSerial(int channel, string owner, int maximumBytes) =>
        Resolve(channel)?.ReadSerial(channel, owner, maximumBytes) ?? [];

    /// <summary>
    /// An invalid channel returns false without starting any transaction.
    /// </summary>
    public bool TryBeginModbusRtu(int channel, string owner, byte[] request, byte functionCode, int timeoutMs) =>
        Resolve(channel)?.TryBeginModbusRtu(channel, owner, request, functionCode, timeoutMs) ?? false;

    public bool TryPollModbusRtu(int channel, string owner, out VirtualPlcModbusExchangeResult result)
    {
        var runtime = Resolve(channel);
        if (runtime == null)
        {
            result = new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.InvalidState, [], "通讯通道号无效");
            // Returns true and fills result with an InvalidState error, so the caller gets a
            // finished failure rather than a false return.
            return true;
        }

        return runtime.TryPollModbusRtu(channel, owner, out result);
    }

    public void ResetLadderTransactions()
    {
        // Both runtimes are reset every time, serial first.
        _serial.ResetLadderTransactions();
        _ethernet.ResetLadderTransactions();
    }
}
