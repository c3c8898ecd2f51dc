/*
 * Classifies element kinds for the editor session's ordering rules. IsTerminal marks kinds that
 * the session keeps after the other main elements of a network and refuses in parallel branches,
 * and IsDeviceWrite marks a subset of those kinds.
 */
namespace DorleRio.PlcStudio.Ladder;

public static class LadderInstructionSemantics
{
    /// <summary>
    /// Contacts, comparisons and the Logic kinds return false, so they may sit in branches and
    /// ahead of a network's terminal.
    /// </summary>
    public static bool IsTerminal (LadderElementKind kind)
    {
        return kind is LadderElementKind.Coil
            or LadderElementKind.SetCoil
            or LadderElementKind.ResetCoil
            or LadderElementKind.TimerOnDelay
            or LadderElementKind.CounterUp
            or LadderElementKind.Move
            or LadderElementKind.End
            or LadderElementKind.PulseRisingOutput
            or LadderElementKind.PulseFallingOutput
            or LadderElementKind.MasterControl
            or LadderElementKind.MasterControlReset
            or LadderElementKind.NoOperation
            or LadderElementKind.StepLadder
            or LadderElementKind.Return
            or LadderElementKind.ApplicationInstruction;
    }

    /// <summary>
    /// Every kind listed here is also terminal; End, MasterControl, MasterControlReset,
    /// NoOperation, StepLadder, Return and ApplicationInstruction are terminal but return false
    /// here.
    /// </summary>
    public static bool IsDeviceWrite (LadderElementKind kind)
    {
        return kind is LadderElementKind.Coil
            or LadderElementKind.SetCoil
            or LadderElementKind.ResetCoil
            or LadderElementKind.TimerOnDelay
            or LadderElementKind.CounterUp
            or LadderElementKind.Move
            or LadderElementKind.PulseRisingOutput
            or LadderElementKind.PulseFallingOutput;
    }
}
