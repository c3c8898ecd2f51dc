/*
 * Declares small immutable value records that the virtual PLC executor uses for call and loop
 * bookkeeping, interrupt labels and timer interrupt targets, plus a bit operand that turns a PLC
 * area and element number into a firmware bit address. BitOperand.TryCreate looks up that address
 * in VirtualPlcFirmwareMap for each area, and the indexed overload adds index data only after the
 * plain lookup succeeds.
 */
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    private readonly partial record struct SerialChannelRegisters
    {
    }

    /// <summary>
    /// Groups a return index with the accumulator, its presence flag and two stack arrays; a record
    /// struct holds the arrays by reference, so later changes to those arrays show through the
    /// frame.
    /// </summary>
    private readonly record struct CallFrame(
        int ReturnIndex,
        bool Accumulator,
        bool HasAccumulator,
        bool[] LogicBlockStack,
        bool[] MpsStack)
    {
        public int ReturnIndex { get; init; } = ReturnIndex;

        public bool Accumulator { get; init; } = Accumulator;

        public bool HasAccumulator { get; init; } = HasAccumulator;

        public bool[] LogicBlockStack { get; init; } = LogicBlockStack;

        public bool[] MpsStack { get; init; } = MpsStack;
    }

    /// <summary>
    /// Pairs the index of a loop body with the count of repeats still to run.
    /// </summary>
    private readonly record struct ForFrame(int BodyIndex, int RemainingRepeats)
    {
        public int BodyIndex { get; init; } = BodyIndex;

        public int RemainingRepeats { get; init; } = RemainingRepeats;
    }

    private readonly record struct InterruptLabel(
        InterruptLabelKind Kind,
        int RawNumber,
        int Channel,
        int PeriodMs,
        bool Rising)
    {
        public InterruptLabelKind Kind { get; init; } = Kind;

        public int RawNumber { get; init; } = RawNumber;

        public int Channel { get; init; } = Channel;

        public int PeriodMs { get; init; } = PeriodMs;

        public bool Rising { get; init; } = Rising;
    }

    private readonly record struct TimerInterruptTarget(int Channel, int PeriodMs, int TargetPc)
    {
        public int Channel { get; init; } = Channel;

        public int PeriodMs { get; init; } = PeriodMs;

        public int TargetPc { get; init; } = TargetPc;
    }

    private readonly partial record struct BitOperand(
        BitArea Area,
        int Number,
        int BitAddress,
        BitIndexKind IndexKind = BitIndexKind.None,
        int IndexNumber = 0)
    {
        public BitArea Area { get; init; } = Area;

        public int Number { get; init; } = Number;

        public int BitAddress { get; init; } = BitAddress;

        public BitIndexKind IndexKind { get; init; } = IndexKind;

        public int IndexNumber { get; init; } = IndexNumber;

        /// <summary>
        /// Failed lookups are stored as -1, which this check rejects, as is BitArea.None.
        /// </summary>
        public bool IsValid => Area != BitArea.None && BitAddress >= 0;

        public static bool TryCreate(BitArea area, int number, out BitOperand operand)
        {
            // S has no firmware lookup, so its range of 0 to 0x0FFF is checked here; for example,
            // S 4096 gives -1. Any area without an arm also gives -1.
            var bitAddress = area switch
            {
                BitArea.X => VirtualPlcFirmwareMap.TryGetXBitAddress(number, out var xAddress) ? xAddress : -1,
                BitArea.Y => VirtualPlcFirmwareMap.TryGetYBitAddress(number, out var yAddress) ? yAddress : -1,
                BitArea.M => VirtualPlcFirmwareMap.TryGetMBitAddress(number, out var mAddress) ? mAddress : -1,
                BitArea.T => VirtualPlcFirmwareMap.TryGetTimerBitAddress(number, out var timerAddress) ? timerAddress : -1,
                BitArea.C => VirtualPlcFirmwareMap.TryGetCounterBitAddress(number, out var counterAddress) ? counterAddress : -1,
                BitArea.S => number is >= 0 and <= 0x0FFF ? VirtualPlcFirmwareMap.SBitAddress(number) : -1,
                _ => -1
            };
            // The operand is assigned even on failure, so callers still see the area and number,
            // with address -1.
            operand = new BitOperand(area, number, bitAddress);
            return operand.IsValid;
        }

        public static bool TryCreate(
            BitArea area,
            int number,
            BitIndexKind indexKind,
            int indexNumber,
            out BitOperand operand)
        {
            // On failure this overload returns default instead of the partly built operand, and it
            // does not check the index kind or number.
            if (!TryCreate(area, number, out var baseOperand))
            {
                operand = default;
                return false;
            }

            operand = baseOperand with { IndexKind = indexKind, IndexNumber = indexNumber };
            return true;
        }
    }
}
