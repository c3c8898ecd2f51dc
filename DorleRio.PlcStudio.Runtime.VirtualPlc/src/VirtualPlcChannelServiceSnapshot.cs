/*
 * Positional record holding one virtual PLC channel's service settings, running state, connected
 * client count and frame counters.
 */
using DorleRio.PlcStudio.Application;
using DorleRio.PlcStudio.Runtime;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Only Endpoint may be omitted.
/// </summary>
public sealed record VirtualPlcChannelServiceSnapshot(
    int Channel,
    string Name,
    VirtualPlcChannelMode Mode,
    string ServiceKind,
    int Port,
    byte UnitId,
    bool Running,
    int ConnectedClients,
    long RxFrames,
    long TxFrames,
    long ErrorFrames,
    string Endpoint = "");
