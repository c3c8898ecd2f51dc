/*
 * Declares the enums shared across the virtual PLC: bit device areas, channel kinds, channel modes
 * and communication error codes. Several members are aliases that reuse another member's numeric
 * value rather than adding new ones.
 */
using System.Buffers.Binary;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal enum VirtualPlcBitArea
{
    Raw,
    X,
    Y,
    M,
    S,
    T,
    C,
}

public enum VirtualPlcChannelKind
{
    Serial,
    Ethernet,
}

public enum VirtualPlcChannelMode
{
    Off,
    Programming,
    ModbusMaster,
    ModbusSlave,
    HostProtocol,
    Rs2Master,
    Rs2Slave,
    /// <summary>
    /// Off through Rs2Slave take the values 0..6, the same codes the Ethernet mode registers
    /// D7031..D7037 use in the special register catalogue.
    /// </summary>
    Unsupported = 255,
    // The channel managers' names for the same modes.
    Disabled = Off,
    ProgrammingPort = Programming,
    ModbusTcpMaster = ModbusMaster,
    ModbusTcpSlave = ModbusSlave,
    UpperLayerProtocol = HostProtocol,
    Rs2TcpMaster = Rs2Master,
    Rs2TcpSlave = Rs2Slave,
    ModbusRtuMaster = ModbusMaster,
    ModbusRtu = ModbusSlave,
    FreeProtocolPlc = Rs2Master,
    FreeProtocolUser = Rs2Slave,
}

public enum VirtualPlcCommunicationError
{
    None,
    Timeout,
    PortUnavailable,
    Cancelled,
    Success = None,
    InvalidState,
    NotConfigured,
    TransportUnavailable,
    TransportError,
    DeviceException,
    DecodeFailed,
}
