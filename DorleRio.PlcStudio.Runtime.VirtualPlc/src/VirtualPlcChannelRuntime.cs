/*
 * Positional records that carry readings of a virtual PLC's state: each communication channel's
 * settings and binding, analog inputs and outputs, counters, and pulse axes.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Keeps each raw register address and value beside its decoded form, such as ModeValue beside Mode
/// and ModeText.
/// </summary>
public sealed record VirtualPlcChannelSnapshot(
    string Name,
    VirtualPlcChannelKind Kind,
    int Number,
    int ModeRegister,
    ushort ModeValue,
    VirtualPlcChannelMode Mode,
    string ModeText,
    int StationRegister,
    ushort StationId,
    int LocalPortRegister,
    ushort LocalPort,
    string RemoteIp,
    ushort RemotePort,
    bool Bound,
    string Status);

/// <summary>
/// Record equality compares these arrays by reference, not by their contents.
/// </summary>
public sealed record VirtualPlcAnalogSnapshot(ushort[] Inputs, ushort[] InputModes, ushort SampleCount, ushort[] Outputs);

public sealed record VirtualPlcCounterSnapshot(int Axis, int Current, int SetValue, bool Reached, double FrequencyHz);

/// <summary>
/// Busy, Done and Error are separate flags, so each one can be read on its own.
/// </summary>
public sealed record VirtualPlcPulseAxisSnapshot(
    int Axis,
    bool Busy,
    bool Done,
    bool Error,
    int CurrentPosition,
    int TargetPosition,
    int CurrentFrequency,
    int Direction);
