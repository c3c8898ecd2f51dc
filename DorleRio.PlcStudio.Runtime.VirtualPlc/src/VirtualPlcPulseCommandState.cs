using System.Collections.Immutable;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 脉冲指令发出的通用步进命令快照。这里保存输出位、RUN/DONE/错误和
/// 单通道当前/目标位置读数；它不引用工程符号、机械语义或真实控制模型。
/// </summary>
internal readonly record struct VirtualPlcPulseCommandState(
    bool OwnedByCaller,
    bool AxisOwned,
    bool Busy,
    bool Done,
    bool Aborted,
    bool Error,
    bool OutputHigh,
    int CurrentPosition,
    int TargetPosition,
    int CurrentFrequency,
    int Direction);
