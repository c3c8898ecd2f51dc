/*
 * Supplies the operand and parameter that the editor session uses when a caller passes null while
 * inserting an element. Each supported kind maps to a fixed pair, and kinds that take no device or
 * parameter get empty strings.
 */
namespace DorleRio.PlcStudio.Ladder;

public static class LadderInstructionDefaults
{
    public static (string Operand, string Parameter) For (LadderElementKind kind)
    {
        // Kinds without an arm, such as ApplicationInstruction, throw ArgumentOutOfRangeException,
        // so the session's insert methods fail for them before they change the document. The
        // strings are passed to LadderElement.Create as given, whereas the session's update
        // methods trim the operand and upper-case it.
        return kind switch
        {
            LadderElementKind.NormallyOpenContact => ("X0", string.Empty),
            LadderElementKind.NormallyClosedContact => ("X0", string.Empty),
            LadderElementKind.RisingEdgeContact => ("M0", string.Empty),
            LadderElementKind.FallingEdgeContact => ("M0", string.Empty),
            LadderElementKind.Coil => ("Y0", string.Empty),
            LadderElementKind.SetCoil => ("Y0", string.Empty),
            LadderElementKind.ResetCoil => ("Y0", string.Empty),
            LadderElementKind.TimerOnDelay => ("T0", "1000 ms"),
            LadderElementKind.CounterUp => ("C0", "10"),
            LadderElementKind.CompareEqual => ("D0", "D1"),
            LadderElementKind.Move => ("D0", "D10"),
            LadderElementKind.LogicRisingEdge => (string.Empty, string.Empty),
            LadderElementKind.LogicFallingEdge => (string.Empty, string.Empty),
            LadderElementKind.LogicInvert => (string.Empty, string.Empty),
            LadderElementKind.Comparison => ("D0", "K0"),
            LadderElementKind.End => (string.Empty, string.Empty),
            LadderElementKind.PulseRisingOutput => ("M0", string.Empty),
            LadderElementKind.PulseFallingOutput => ("M0", string.Empty),
            LadderElementKind.MasterControl => ("N0", "M700"),
            LadderElementKind.MasterControlReset => ("N0", string.Empty),
            LadderElementKind.StepLadder => ("S0", string.Empty),
            LadderElementKind.NoOperation => (string.Empty, string.Empty),
            LadderElementKind.Return => (string.Empty, string.Empty),
            _ => throw new ArgumentOutOfRangeException (nameof (kind), kind, "Unsupported ladder instruction.")
        };
    }
}
