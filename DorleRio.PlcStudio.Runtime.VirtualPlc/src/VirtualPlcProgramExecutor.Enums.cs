/*
 * Declares the private enumerations nested in the partial executor class, so only that class's own
 * parts can name them. They cover an opcode set for the runtime, how a value operand is addressed,
 * which storage area it refers to, and which bitwise word operation applies. None has explicit
 * values, so each member's number follows its declaration order from zero.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 程序镜像执行器。它不保存工程符号和地址语义；运行边界只
/// 提供已经注册到 DeviceCatalog 的位访问适配接口。该实现按 FX3U 程序
/// 存储器字访问，而不是按压缩指令数组下标访问。
/// </summary>
internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Opcode set of the runtime, running from program flow and contact/coil logic through compare,
    /// move, arithmetic, float, string, shift and pulse operations. Each value comes from its
    /// position, so inserting or reordering members changes the number of every later member. That
    /// matters wherever those numbers are stored or compared.
    /// </summary>
    private enum RuntimeOp
    {
        /// <summary>
        /// First member, so it is zero and is what default(RuntimeOp) yields.
        /// </summary>
        Nop,
        End,
        Fend,
        Cj,
        Call,
        Sret,
        Iret,
        Ei,
        Di,
        Mc,
        Mcr,
        Stl,
        Ret,
        Wdt,
        For,
        Next,
        Ld,
        Ldi,
        And,
        Ani,
        Or,
        Ori,
        Ldp,
        Ldf,
        Andp,
        Andf,
        Orp,
        Orf,
        Anb,
        Orb,
        Out,
        Set,
        Rst,
        ResetWord,
        Pls,
        Plf,
        Alt,
        Mps,
        Mrd,
        Mpp,
        Inv,
        Mep,
        Mef,
        CompareLd,
        CompareAnd,
        CompareOr,
        CompareOut,
        ZoneCompare,
        TimeCompare,
        TimeZoneCompare,
        Mov,
        Smov,
        Cml,
        BlockMove,
        FillMove,
        Exchange,
        Swap,
        Bcd,
        Bin,
        Decode,
        Encode,
        SumBits,
        BitOn,
        Mean,
        WordSum,
        DataSearch,
        IndexRegisterPush,
        IndexRegisterPop,
        HexToAscii,
        AsciiToHex,
        CheckCode,
        Crc16,
        Rs,
        Rs2,
        Adprw,
        Ivrd,
        Ivwr,
        BufferMemoryRead,
        BufferMemoryWrite,
        AlarmSet,
        AlarmReset,
        IoRefresh,
        InputRefreshFilter,
        MatrixInput,
        InitialState,
        TenKeyInput,
        HexKeyInput,
        SevenSegmentDecode,
        PotentiometerRead,
        AnalogRead,
        AnalogWrite,
        Pid,
        HighSpeedCompareSet,
        HighSpeedCompareReset,
        HighSpeedCompareZone,
        AsciiConstant,
        AbsoluteDrum,
        IncrementalDrum,
        TeachingTimer,
        SpecialTimer,
        Ramp,
        Sort,
        Duty,
        WordToByte,
        ByteToWord,
        UnifyNibbles,
        DistributeNibbles,
        Prun,
        FifoWrite,
        FifoRead,
        Pop,
        DataTableDelete,
        DataTableInsert,
        WordLogicalShiftRight,
        WordLogicalShiftLeft,
        Inc,
        Dec,
        Add,
        Sub,
        Mul,
        Div,
        Sqrt,
        FloatConvert,
        IntConvert,
        FloatCompareOut,
        FloatZoneCompare,
        FloatMove,
        FloatToString,
        StringToFloat,
        FloatToScientific,
        ScientificToFloat,
        FloatAdd,
        FloatSub,
        FloatMul,
        FloatDiv,
        FloatExp,
        FloatLogE,
        FloatLog10,
        FloatSqrt,
        FloatNeg,
        FloatSin,
        FloatCos,
        FloatTan,
        FloatAsin,
        FloatAcos,
        FloatAtan,
        FloatRad,
        FloatDeg,
        Rnd,
        GrayEncode,
        GrayDecode,
        Limit,
        Band,
        ZoneTransform,
        ScaleInterleaved,
        ScaleSeparated,
        AsciiToBinary,
        BinaryToAscii,
        HoursToSeconds,
        SecondsToHours,
        TimeAdd,
        TimeSubtract,
        RtcRead,
        RtcWrite,
        BlockAdd,
        BlockSubtract,
        BlockCompare,
        IntToString,
        StringToInt,
        StringConcat,
        StringLength,
        StringRight,
        StringLeft,
        StringMidRead,
        StringMidWrite,
        StringSearch,
        StringMove,
        WordAnd,
        WordOr,
        WordXor,
        Neg,
        RotateRight,
        RotateLeft,
        RotateRightCarry,
        RotateLeftCarry,
        ShiftBitRight,
        ShiftBitLeft,
        ShiftWordRight,
        ShiftWordLeft,
        ZoneReset,
        Spd,
        PulseFixedCount,
        PulseRamp,
        PulsePwm,
        PulseVelocity,
        PulseRelativePosition,
        PulseAbsolutePosition,
        PulseHome,
        PulseDualSignalHome,
        /// <summary>
        /// Last member; new members appended after it leave every existing value unchanged.
        /// </summary>
        PulseInterruptFeed
    }

    /// <summary>
    /// How a value operand is addressed; Direct is zero and is therefore the value of an unset
    /// field of this type.
    /// </summary>
    private enum ValueAddressKind
    {
        Direct,
        DRegister,
        CounterWord,
        RawFloatBits
    }

    /// <summary>
    /// Storage area a value operand refers to; None is zero, so a default-initialised value reads
    /// as no area rather than as Constant.
    /// </summary>
    private enum ValueArea
    {
        None,
        Constant,
        BitGroup,
        PlcWord,
        Timer,
        Counter,
        R,
        ProgramRom,
        Literal
    }

    /// <summary>
    /// Chooses among three bitwise word operations; And is zero, so a default value selects And.
    /// </summary>
    private enum WordLogicKind
    {
        And,
        Or,
        Xor
    }
}
