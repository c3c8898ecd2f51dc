/*
 * Defines small value-type references that locate one word or one bit within a virtual PLC memory
 * area.
 */
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal readonly record struct VirtualPlcWordReference(VirtualPlcWordArea Area, int Index);

internal readonly record struct VirtualPlcBitReference(
    VirtualPlcBitArea Area,
    int Number,
    int BitAddress);
