/*
 * Two immutable record structs hold virtual CPU state, so any change to a field means creating a
 * new value.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal readonly record struct VirtualPlcHighSpeedDensityState(
    bool Active,
    bool LastInput,
    int EdgeCount,
    double ElapsedMs);

/// <summary>
/// Rising and falling edge counts are kept separately for the one axis named by Axis.
/// </summary>
internal readonly record struct VirtualPlcInterruptEdgeSnapshot(
    int Axis,
    int RisingEdges,
    int FallingEdges);
