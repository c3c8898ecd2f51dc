namespace DorleRio.PlcStudio.Ladder;

// 梯形图元素种类；按名称保存，故每个名称各占一个值。
public enum LadderElementKind
{
    NormallyOpenContact,
    NormallyClosedContact,
    RisingEdgeContact,
    FallingEdgeContact,
    Coil,
    SetCoil,
    ResetCoil,
    TimerOnDelay,
    CounterUp,
    CompareEqual,
    Move,
    Comparison,
    BinaryArithmetic,
    LogicRisingEdge,
    LogicFallingEdge,
    LogicInvert,
    End,
    PulseRisingOutput,
    PulseFallingOutput,
    MasterControl,
    MasterControlReset,
    StepLadder,
    NoOperation,
    Return,
    ForLoopStart,
    ForLoopEnd,
    SubroutineReturn,
    ApplicationInstruction
}

// 方格连线方向，按整数保存在 GridCellData.Connections 中。
[Flags]
public enum LadderWireConnections
{
    /// <summary>
    /// Each direction is its own bit, so a cell can hold any mix of them; Vertical is Up plus Down,
    /// stored as 12.
    /// </summary>
    None = 0,
    Left = 1,
    Right = 2,
    Up = 4,
    Down = 8,
    Vertical = Up | Down
}

/// <summary>
/// Only Error blocks LadderGridCompilationResult.Succeeded; Info and Warning do not.
/// </summary>
public enum LadderDiagnosticSeverity
{
    Info,
    Warning,
    Error
}
