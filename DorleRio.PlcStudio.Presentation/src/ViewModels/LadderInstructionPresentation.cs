using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>梯形图元素的中文名称与图形符号。</summary>
public static class LadderInstructionPresentation
{
    /// <summary>
    /// Any kind without its own entry here gets the generic application-instruction name, so a
    /// newly added kind shows that name until it is listed.
    /// </summary>
    public static string GetName(LadderElementKind kind) => kind switch
    {
        LadderElementKind.NormallyOpenContact => "常开触点",
        LadderElementKind.NormallyClosedContact => "常闭触点",
        LadderElementKind.RisingEdgeContact => "上升沿触点",
        LadderElementKind.FallingEdgeContact => "下降沿触点",
        LadderElementKind.Coil => "输出线圈",
        LadderElementKind.SetCoil => "置位",
        LadderElementKind.ResetCoil => "复位",
        LadderElementKind.TimerOnDelay => "定时器",
        LadderElementKind.CounterUp => "计数器",
        LadderElementKind.CompareEqual => "相等比较",
        LadderElementKind.Move => "传送",
        LadderElementKind.Comparison => "比较",
        LadderElementKind.BinaryArithmetic => "四则运算",
        LadderElementKind.LogicRisingEdge => "运算结果上升沿",
        LadderElementKind.LogicFallingEdge => "运算结果下降沿",
        LadderElementKind.LogicInvert => "运算结果取反",
        LadderElementKind.End => "结束",
        LadderElementKind.PulseRisingOutput => "上升沿脉冲输出",
        LadderElementKind.PulseFallingOutput => "下降沿脉冲输出",
        LadderElementKind.MasterControl => "主控",
        LadderElementKind.MasterControlReset => "主控复位",
        LadderElementKind.StepLadder => "步进梯形图",
        LadderElementKind.NoOperation => "空操作",
        LadderElementKind.Return => "步进返回",
        LadderElementKind.ForLoopStart => "循环开始",
        LadderElementKind.ForLoopEnd => "循环结束",
        LadderElementKind.SubroutineReturn => "子程序返回",
        _ => "应用指令"
    };

    /// <summary>
    /// Timers and counters share the coil symbol. The three logic-result kinds draw a bare glyph
    /// with no brackets, and every other kind falls back to the box.
    /// </summary>
    public static string GetSymbol(LadderElementKind kind) => kind switch
    {
        LadderElementKind.NormallyOpenContact => "┤ ├",
        LadderElementKind.NormallyClosedContact => "┤/├",
        LadderElementKind.RisingEdgeContact => "┤↑├",
        LadderElementKind.FallingEdgeContact => "┤↓├",
        LadderElementKind.Coil or LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp => "( )",
        LadderElementKind.LogicRisingEdge => "↑",
        LadderElementKind.LogicFallingEdge => "↓",
        LadderElementKind.LogicInvert => "/",
        _ => "[ ]"
    };
}

/// <summary>Fixed distances of the ladder rows, shared by the row view models and the drawing.</summary>
public static class LadderVisualMetrics
{
    /// <summary>
    /// Cell width and row height are taken from LadderInstructionLayout, so the drawing and the
    /// instruction layout cannot disagree on grid size.
    /// </summary>
    public const double CellWidth = LadderInstructionLayout.CellWidth;
    public const double Row = LadderInstructionLayout.RowHeight;
    public const double RailWidth = 4;
    public const double TextMargin = 2;
    // Notes keep this gap to each side of the cell (NoteWidth is the cell width less both gaps).
    public const double AnnotationGap = 4;
    public const double AnnotationPadding = 0;
}

public static class LadderPointerLayout
{
    public const double HeaderHeight = 4;
}

public static class MnemonicLadderEditor
{
    public const string SelectionCaption = "选择单元格后输入指令";
    public const string Guidance = "输入助记符，例如 LD X0、OUT Y0、MOV K10 D0；Enter 确认，Esc 取消";
}
