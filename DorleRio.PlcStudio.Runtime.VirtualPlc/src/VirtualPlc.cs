/*
 * Declares the enums the virtual PLC uses for word areas, serial channel acquisition results,
 * pulse command modes and high-speed counter modes, where alias members reuse existing values.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DorleRio.PlcStudio.Application;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal enum VirtualPlcWordArea
{
    PlcData,
    R
}

public enum VirtualPlcSerialAcquireResult
{
    Acquired,
    Busy,
    NotReady,
    Success = Acquired,
    Succeeded = Acquired,
    /// <summary>
    /// Numbering resumes after Succeeded (0), so InvalidChannel equals Busy (1) and NotConfigured
    /// equals NotReady (2).
    /// </summary>
    InvalidChannel,
    NotConfigured,
    TransportUnavailable,
    Error,
    TransportError
}

internal enum VirtualPlcPulseCommandMode
{
    FixedCount,
    Ramp,
    Pwm,
    Velocity,
    RelativePosition,
    AbsolutePosition,
    Home,
    DualSignalHome,
    InterruptFeed,
    Manual,
    // Names the axis bank and the executor use for the modes above.
    Position = FixedCount,
    Relative = RelativePosition,
    Absolute = AbsolutePosition,
    HomeFast = Home,
    HomeHigh = DualSignalHome,
    /// <summary>
    /// Jog and HomeHigh both take DualSignalHome's value, so all three compare equal.
    /// </summary>
    Jog = DualSignalHome,
    SequenceJog = InterruptFeed
}

internal enum VirtualPlcHighSpeedCounterMode
{
    None,
    Density
}
