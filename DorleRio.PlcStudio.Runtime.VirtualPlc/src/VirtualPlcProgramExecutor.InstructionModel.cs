/*
 * Defines the instruction model for the virtual PLC executor. Several small enums classify
 * comparisons, float operations, range transforms, edge state, interrupts, Modbus response errors,
 * rotation, bit areas and index registers. Instruction is one flat value type with many optional
 * operand fields. An opcode leaves the fields it does not use at their defaults. The Timer and
 * Counter factories both build Out instructions, told apart only by which index field is set.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// None and Eq are aliases with the same values as Unsupported and Equal, so they compare
    /// equal. Unsupported is 0, so default(CompareKind) is Unsupported.
    /// </summary>
    private enum CompareKind { Unsupported, Equal, Greater, Less, NotEqual, LessOrEqual, GreaterOrEqual, None = Unsupported, Eq = Equal }
    private enum FloatBinaryKind { Add, Subtract, Multiply, Divide }
    private enum FloatUnaryKind { Exp, LogE, Log10, Sqrt, Negate, Sin, Cos, Tan, Asin, Acos, Atan, Rad, Deg }
    private enum RangeTransformKind { Limit, Band, Zone }
    /// <summary>
    /// Numbering starts at 1, so default(EdgeStateKind) is 0, which matches no named member.
    /// </summary>
    private enum EdgeStateKind { Contact = 1, Application = 2, PulseOutput = 3, Result = 4, Counter = 5 }
    private enum InterruptLabelKind { Other = 0, Input = 1, Timer = 2 }
    private enum ModbusResponseError { None = 0, Timeout = 1, Crc = 2, UnsupportedFunction = 3, Station = 4, PortUnavailable = 5, Format = 6 }
    private enum RotateKind { Right = 0, Left = 1, RightCarry = 2, LeftCarry = 3 }
    private enum BitArea { None, X, Y, M, S, T, C }
    /// <summary>
    /// Word and DoubleWord share values with V and Z, so switches can use either spelling. None is
    /// 0 and is the default.
    /// </summary>
    private enum BitIndexKind { None, V, Z, Word = V, DoubleWord = Z }

    private readonly partial record struct Instruction(RuntimeOp Code, int OffsetBytes, BitOperand Bit = default, int Preset = 0, int TimerIndex = -1, int CounterIndex = -1, CompareKind Compare = CompareKind.Unsupported, ValueOperand Left = default, ValueOperand Right = default, bool IsDouble = false, ValueOperand Third = default, BitOperand EndBit = default, ValueOperand Fourth = default, ValueOperand Fifth = default, int Pointer = -1, int TargetIndex = -1, int SourceStep = 1, int TargetStep = 1, BitIndexKind SourceIndexKind = BitIndexKind.None, int SourceIndexNumber = 0, BitIndexKind TargetIndexKind = BitIndexKind.None, int TargetIndexNumber = 0, bool IsPulseExecution = false, byte[]? LiteralBytes = null, byte[]? SecondLiteralBytes = null, BitOperand SourceBit = default, BitOperand SecondBit = default)
    {
        /// <summary>
        /// Each property is initialized from its same-named parameter, so `with` expressions can
        /// change any single field while the others keep their values.
        /// </summary>
        public RuntimeOp Code { get; init; } = Code;
        public int OffsetBytes { get; init; } = OffsetBytes;
        public BitOperand Bit { get; init; } = Bit;
        public int Preset { get; init; } = Preset;
        public int TimerIndex { get; init; } = TimerIndex;
        public int CounterIndex { get; init; } = CounterIndex;
        public CompareKind Compare { get; init; } = Compare;
        public ValueOperand Left { get; init; } = Left;
        public ValueOperand Right { get; init; } = Right;
        public bool IsDouble { get; init; } = IsDouble;
        public ValueOperand Third { get; init; } = Third;
        public BitOperand EndBit { get; init; } = EndBit;
        public ValueOperand Fourth { get; init; } = Fourth;
        public ValueOperand Fifth { get; init; } = Fifth;
        /// <summary>
        /// Pointer and TargetIndex default to -1, and SourceStep and TargetStep default to 1, for
        /// instructions that never set them.
        /// </summary>
        public int Pointer { get; init; } = Pointer;
        public int TargetIndex { get; init; } = TargetIndex;
        public int SourceStep { get; init; } = SourceStep;
        public int TargetStep { get; init; } = TargetStep;
        public BitIndexKind SourceIndexKind { get; init; } = SourceIndexKind;
        public int SourceIndexNumber { get; init; } = SourceIndexNumber;
        public BitIndexKind TargetIndexKind { get; init; } = TargetIndexKind;
        public int TargetIndexNumber { get; init; } = TargetIndexNumber;
        public bool IsPulseExecution { get; init; } = IsPulseExecution;
        /// <summary>
        /// Record struct equality compares these arrays by reference, so two instructions with
        /// equal byte contents in separate arrays are not equal.
        /// </summary>
        public byte[]? LiteralBytes { get; init; } = LiteralBytes;
        public byte[]? SecondLiteralBytes { get; init; } = SecondLiteralBytes;
        public BitOperand SourceBit { get; init; } = SourceBit;
        public BitOperand SecondBit { get; init; } = SecondBit;

        /// <summary>
        /// The preset goes into Left, not Preset, which stays 0. CounterIndex -1 marks the result
        /// as a timer. For example, Timer(8, 3, p) yields Out at offset 8 with TimerIndex 3 and
        /// Left set to p.
        /// </summary>
        public static Instruction Timer(int offsetBytes, int index, ValueOperand preset, BitIndexKind indexKind = BitIndexKind.None, int indexNumber = 0) =>
            new(RuntimeOp.Out, offsetBytes, Preset: 0, TimerIndex: index, CounterIndex: -1, Compare: CompareKind.Unsupported, Left: preset, SourceIndexKind: indexKind, SourceIndexNumber: indexNumber);

        /// <summary>
        /// Shares RuntimeOp.Out with Timer; executors tell the two apart only by which
        /// of TimerIndex or CounterIndex is not -1, so exactly one must be set. IsDouble applies to
        /// counters only.
        /// </summary>
        public static Instruction Counter(int offsetBytes, int index, ValueOperand preset, BitIndexKind indexKind = BitIndexKind.None, int indexNumber = 0, bool isDouble = false) =>
            new(RuntimeOp.Out, offsetBytes, Preset: 0, TimerIndex: -1, CounterIndex: index, Compare: CompareKind.Unsupported, Left: preset, IsDouble: isDouble, SourceIndexKind: indexKind, SourceIndexNumber: indexNumber);
    }
}
