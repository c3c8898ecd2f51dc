
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 描述运行中虚拟 PLC 某一时刻的外部状态，供界面、日志和页面自动化读取。
/// </summary>
public sealed record VirtualPlcSnapshot(
    bool IsRunning,
    TimeSpan Uptime,
    long ScanCount,
    bool[] X,
    bool[] Y,
    bool[] M,
    ushort[] D,
    ushort[] T,
    ushort[] C,
    VirtualPlcAnalogSnapshot Analog,
    VirtualPlcCounterSnapshot[] Counters,
    VirtualPlcPulseAxisSnapshot[] PulseAxes,
    VirtualPlcChannelSnapshot[] Channels,
    VirtualPlcProgramImage Program);
