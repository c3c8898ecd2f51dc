/*
 * Turns one ladder element back into a single text line of mnemonic, operands and an optional
 * trailing comment. The mnemonic comes from the element kind, and the rest is built from the
 * element's operand fields. Contact kinds always come out in their LD form. Kinds with no mapping
 * throw ArgumentOutOfRangeException.
 */
namespace DorleRio.PlcStudio.Ladder;

/// <summary>Formats a single ladder element as its Mitsubishi FX3U mnemonic.</summary>
public static class LadderMnemonicFormatter
{
    /// <summary>Converts the supported element into one mnemonic line.</summary>
    public static string Format(LadderElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Timers and counters share OUT with plain coils, so they differ only by their operands. A
        // comparison builds its mnemonic from parts: a 32-bit width puts D between LD and the
        // operator.
        var mnemonic = element.Kind switch
        {
            LadderElementKind.NormallyOpenContact => "LD",
            LadderElementKind.NormallyClosedContact => "LDI",
            LadderElementKind.RisingEdgeContact => "LDP",
            LadderElementKind.FallingEdgeContact => "LDF",
            LadderElementKind.Coil => "OUT",
            LadderElementKind.SetCoil => "SET",
            LadderElementKind.ResetCoil => "RST",
            LadderElementKind.TimerOnDelay => "OUT",
            LadderElementKind.CounterUp => "OUT",
            LadderElementKind.CompareEqual => "LD=",
            LadderElementKind.Move => "MOV",
            LadderElementKind.LogicRisingEdge => "MEP",
            LadderElementKind.LogicFallingEdge => "MEF",
            LadderElementKind.End => "END",
            LadderElementKind.LogicInvert => "INV",
            LadderElementKind.Comparison => "LD" + (element.BitWidth == 32 ? "D" : "") + element.ComparisonOperator,
            LadderElementKind.PulseRisingOutput => "PLS",
            LadderElementKind.PulseFallingOutput => "PLF",
            LadderElementKind.MasterControl => "MC",
            LadderElementKind.MasterControlReset => "MCR",
            LadderElementKind.NoOperation => "NOP",
            LadderElementKind.StepLadder => "STL",
            LadderElementKind.Return => "RET",
            LadderElementKind.ApplicationInstruction => element.Mnemonic,
            _ => throw new ArgumentOutOfRangeException(nameof(element), element.Kind, "Unsupported ladder instruction.")
        };

        // Parameter is only written when Operand is present. For example, OUT with Operand T0 and
        // Parameter K10 gives "OUT T0 K10", and with no operand only "OUT" is written.
        var body = element.Kind == LadderElementKind.ApplicationInstruction ? string.Join(' ', new[] { mnemonic }.Concat(element.AllOperands))
            : string.IsNullOrWhiteSpace(element.Operand) ? mnemonic : string.IsNullOrWhiteSpace(element.Parameter) ? $"{mnemonic} {element.Operand}"
            : $"{mnemonic} {element.Operand} {element.Parameter}";
        // The comment follows " ; ". The parser splits on the first ';' and trims both sides, so
        // this line reads back with the same comment.
        return string.IsNullOrWhiteSpace(element.Comment) ? body : $"{body} ; {element.Comment}";
    }
}
