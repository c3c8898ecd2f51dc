/*
 * Bundles a Modbus exchange's error code, optional response bytes and message into one value.
 */
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public readonly record struct VirtualPlcModbusExchangeResult(
    VirtualPlcCommunicationError Error,
    byte[]? Response,
    string Message)
{
    /// <summary>
    /// True only when Error is None; Response and Message are not checked.
    /// </summary>
    public bool Success => Error == VirtualPlcCommunicationError.None;
}
