/*
 * Resolves PLC operands and runs the word, bit and shift instructions built on them. A word
 * operand goes through ResolveValueOperand, which adds a V/Z index read from the D registers named
 * in IndexRegisterDNumbers, maps D register numbers to word indexes through VirtualPlcFirmwareMap
 * and returns an operand with no index left. Bit operands move through ResolveIndexedBit and
 * OffsetBitOperand, and bit groups are read and written one bit at a time, at most 32 bits per
 * call. The arithmetic and rotate helpers report through M8020–M8022, and ExecuteZoneReset is the
 * only instance method, also clearing timer accumulators.
 */
using System.Numerics;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Operand resolution (V/Z indexing, D register mapping, bit groups) and the word, bit and shift
/// instructions built on it.
/// </summary>
internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Zn and Vn sit in IndexRegisterDNumbers as the pair [2n, 2n+1]; the value is signed.
    /// </summary>
    private static int ReadIndexRegister(VirtualPlcMemory memory, BitIndexKind kind, int number)
    {
        // Without an index, or with a number outside 0–7, the offset is 0 and the operand stays
        // put.
        if (kind == BitIndexKind.None || number is < 0 or > 7) return 0;
        // Example: V3 reads the D register at IndexRegisterDNumbers[7], Z3 the one at [6]; 0xFFFF
        // reads as -1, so indexing can move backwards.
        return unchecked((short)memory.GetDRegister(IndexRegisterDNumbers[number * 2 + (kind == BitIndexKind.V ? 1 : 0)]));
    }

    /// <summary>
    /// Applies the V/Z index and maps D register numbers to word indexes. The result carries no
    /// index, so resolving it again changes nothing. In 32-bit use Zn is read together with Vn as
    /// the high word.
    /// </summary>
    private static ValueOperand ResolveValueOperand(VirtualPlcMemory memory, ValueOperand operand, bool isDouble)
    {
        // Z is taken as ushort so its sign does not spill into V's high word: V0 = 0 and Z0 =
        // 0xFFFF give 65535, while V0 = 1 and Z0 = 2 give 65538.
        var offset = isDouble && operand.IndexKind == BitIndexKind.Z && operand.IndexNumber is >= 0 and <= 7
            ? (ReadIndexRegister(memory, BitIndexKind.V, operand.IndexNumber) << 16) | (ushort)ReadIndexRegister(memory, BitIndexKind.Z, operand.IndexNumber)
            : ReadIndexRegister(memory, operand.IndexKind, operand.IndexNumber);
        operand = operand with { IndexKind = BitIndexKind.None, IndexNumber = 0 };
        switch (operand.Area)
        {
            case ValueArea.Constant:
                // An indexed constant adds the index: K10 with Z0 = 5 gives 15.
                return operand with { Literal = operand.Literal + offset };
            case ValueArea.BitGroup:
                // A bit group moves its start bit by offset bits; a start that falls out of range
                // gives the default operand.
                var bit = offset == 0 ? operand.Bit : OffsetBitOperand(operand.Bit, offset);
                return bit.IsValid ? operand with { Bit = bit } : default;
            case ValueArea.PlcWord when operand.AddressKind == ValueAddressKind.DRegister:
                // The index is added to the D number before mapping, so D100 with Z0 = 5 maps
                // D105; a number with no mapping gives the default operand.
                return VirtualPlcFirmwareMap.TryMapDRegisterToWordIndex(operand.Index + offset, out var wordIndex)
                    ? operand with { Index = wordIndex, AddressKind = ValueAddressKind.Direct }
                    : default;
            case ValueArea.None:
                return operand;
            default:
                return operand with { Index = operand.Index + offset };
        }
    }

    /// <summary>
    /// Moves a word operand by whole words. Constants stay as they are; bit groups move by their
    /// width per word.
    /// </summary>
    private static ValueOperand OffsetOperand(ValueOperand operand, int offset) => operand.Area switch
    {
        ValueArea.None or ValueArea.Constant => operand,
        ValueArea.BitGroup => OffsetBitGroupOperand(operand, offset),
        _ => operand with { Index = operand.Index + offset }
    };

    private static BitOperand ResolveIndexedBit(VirtualPlcMemory memory, BitOperand bit, BitIndexKind kind, int number)
    {
        if (kind == BitIndexKind.None) return bit;
        // The index is added to the bit number, and TryCreate's result is returned whether it
        // succeeded or not, with no index fields; ExecuteZoneReset checks IsValid on it.
        BitOperand.TryCreate(bit.Area, bit.Number + ReadIndexRegister(memory, kind, number), out var resolved);
        return resolved;
    }

    private static BitOperand OffsetBitOperand(BitOperand bit, int offset)
    {
        if (offset == 0) return bit;
        // Unlike ResolveIndexedBit, the moved bit keeps its index kind and number.
        BitOperand.TryCreate(bit.Area, bit.Number + offset, bit.IndexKind, bit.IndexNumber, out var moved);
        return moved;
    }

    private static BitOperand ResolveSourceBit(VirtualPlcMemory memory, Instruction instruction) =>
        ResolveIndexedBit(memory, instruction.Bit, instruction.SourceIndexKind, instruction.SourceIndexNumber);

    /// <summary>
    /// The target side uses EndBit with the target index fields; the source side uses Bit with the
    /// source ones.
    /// </summary>
    private static BitOperand ResolveTargetBit(VirtualPlcMemory memory, Instruction instruction) =>
        ResolveIndexedBit(memory, instruction.EndBit, instruction.TargetIndexKind, instruction.TargetIndexNumber);

    private static void WriteBitOffset(VirtualPlcMemory memory, BitOperand bit, int offset, bool value) =>
        WriteBit(memory, OffsetBitOperand(bit, offset), value);

    /// <summary>
    /// Reads up to 32 consecutive bits from bit + offset, the first bit as bit 0.
    /// </summary>
    private static uint ReadBitGroup32(VirtualPlcMemory memory, BitOperand bit, int offset, int width)
    {
        uint value = 0;
        // Widths above 32 stop at 32; zero or negative gives 0. Example: width 4 reading 1, 0, 1,
        // 1 at offsets 0 to 3 gives 0b1101 = 13.
        for (var i = 0; i < Math.Min(width, 32); i++)
            if (ReadBit(memory, OffsetBitOperand(bit, offset + i))) value |= 1u << i;
        return value;
    }

    private static void WriteBitGroup32(VirtualPlcMemory memory, BitOperand bit, int offset, int width, uint value)
    {
        for (var i = 0; i < Math.Min(width, 32); i++)
            WriteBit(memory, OffsetBitOperand(bit, offset + i), ((value >> i) & 1) != 0);
    }

    /// <summary>
    /// A 32-bit group with its top bit set reads as a negative int.
    /// </summary>
    private static int ReadBitGroup(VirtualPlcMemory memory, BitOperand bit, int offset, int width) =>
        unchecked((int)ReadBitGroup32(memory, bit, offset, width));

    private static byte ReadBitByte(VirtualPlcMemory memory, BitOperand bit, int offset) =>
        (byte)ReadBitGroup32(memory, bit, offset, 8);

    private static void WriteBitByte(VirtualPlcMemory memory, BitOperand bit, int offset, byte value) =>
        WriteBitGroup32(memory, bit, offset, 8, value);

    /// <summary>
    /// X and Y are numbered in octal, so the next digit group starts 8 bits on; M and S groups
    /// of 8 start every 10 numbers (M0–M7, M10–M17).
    /// </summary>
    private static int PrunGroupStride(BitArea area) => area is BitArea.X or BitArea.Y ? 8 : 10;

    /// <summary>
    /// Example: 4 gives 0xF; TryFindHighestSetBit only calls it with widths up to 16.
    /// </summary>
    private static int DecodeMask(int bits) => (1 << bits) - 1;

    private static int CountSetBits(uint value) => BitOperations.PopCount(value);

    private static bool TryFindHighestSetBit(VirtualPlcMemory memory, Instruction instruction, int width, out int highest)
    {
        highest = -1;
        if (instruction.Bit.IsValid)
        {
            var source = ResolveSourceBit(memory, instruction);
            // The scan runs from the top bit down, so the first set bit found is the highest;
            // width 0 or less finds nothing.
            for (var i = width - 1; i >= 0; i--)
                if (ReadBit(memory, OffsetBitOperand(source, i))) { highest = i; return true; }
            return false;
        }

        // The word form covers 16 bits at most; wider requests report no bit.
        if (width > 16) return false;
        var value = ReadInt16(memory, instruction.Left) & (uint)DecodeMask(width);
        if (value == 0) return false;
        // Example: Left = 0x0024, width 8, gives 0x24, 26 leading zeros and highest = 5.
        highest = 31 - BitOperations.LeadingZeroCount(value);
        return true;
    }

    /// <summary>
    /// One transfer element: a bit group advances by its width, a word by one.
    /// </summary>
    private static int TransferElementStep(ValueOperand operand) =>
        operand.Area == ValueArea.BitGroup ? operand.BitWidth : 1;

    /// <summary>
    /// The word is not sign-extended, so 0xFFFF counts 65535.
    /// </summary>
    private static int ReadUnsignedCount16(VirtualPlcMemory memory, ValueOperand operand) => ReadInt16(memory, operand);

    /// <summary>
    /// Read as unsigned and capped: -1 becomes 4294967295, then 2147483647.
    /// </summary>
    private static int ReadUnsignedCount32(VirtualPlcMemory memory, ValueOperand operand) =>
        (int)Math.Min(unchecked((uint)ReadInt32(memory, operand)), int.MaxValue);

    /// <summary>
    /// A signed count; zero or less gives 0 and larger values stop at MaxBulkElements.
    /// </summary>
    private static int ReadPositiveCount(VirtualPlcMemory memory, ValueOperand operand, bool isDouble)
    {
        // The 16-bit form is signed, so 0xFFFF is -1 and gives 0.
        var value = isDouble ? ReadInt32(memory, operand) : unchecked((short)ReadInt16(memory, operand));
        return value <= 0 ? 0 : Math.Min(value, MaxBulkElements);
    }

    /// <summary>
    /// Readable means a constant, an addressable word or a bit group whose start bit is valid.
    /// </summary>
    private static bool IsReadableWord(ValueOperand resolved) =>
        resolved.Area == ValueArea.Constant || IsAddressableWordOperand(resolved)
        || resolved.Area == ValueArea.BitGroup && resolved.Bit.IsValid;

    private static bool TryReadInt16Offset(VirtualPlcMemory memory, ValueOperand operand, int offset, out ushort value)
    {
        // The element offset is applied first and the index afterwards, both on the same operand.
        var resolved = ResolveValueOperand(memory, OffsetOperand(operand, offset), false);
        // An unreadable operand reads 0 and reports false.
        value = IsReadableWord(resolved) ? ReadInt16(memory, resolved) : (ushort)0;
        return IsReadableWord(resolved);
    }

    private static bool TryReadInt32Offset(VirtualPlcMemory memory, ValueOperand operand, int offset, out int value)
    {
        var resolved = ResolveValueOperand(memory, OffsetOperand(operand, offset), true);
        // A 32-bit read needs the following word to be addressable too, except for constants, bit
        // groups and C200 up, whose 32-bit value sits under one index.
        var readable = IsReadableWord(resolved) && (resolved.Area is ValueArea.Constant or ValueArea.BitGroup
            || resolved.Area == ValueArea.Counter && resolved.Index >= 200 || IsAddressableWordOperand(OffsetOperand(resolved, 1)));
        value = readable ? ReadInt32(memory, resolved) : 0;
        return readable;
    }

    private static bool TryReadUInt16Transfer(VirtualPlcMemory memory, ValueOperand operand, int index, out ushort value)
    {
        // Example: element 2 of a 16-bit group gets offset 32, element 2 of a word gets offset 2.
        var ok = TryResolveTransferOperand(memory, operand, index * TransferElementStep(operand), writable: false, out var resolved);
        value = ok ? ReadInt16(memory, resolved) : (ushort)0;
        return ok;
    }

    private static bool TryWriteInt16Transfer(VirtualPlcMemory memory, ValueOperand operand, int index, ushort value)
    {
        if (!TryResolveTransferOperand(memory, operand, index * TransferElementStep(operand), writable: true, out var resolved)) return false;
        // Nothing is written when the element cannot be resolved.
        WriteInt16(memory, resolved, value);
        return true;
    }

    /// <summary>
    /// Four words: the low 32 bits at the operand, the high 32 bits two words on.
    /// </summary>
    private static void WriteInt64(VirtualPlcMemory memory, ValueOperand operand, long value)
    {
        WriteInt32(memory, operand, unchecked((int)value));
        // For bit groups and words OffsetOperand moves by two words; a constant stays, so both
        // halves go to the same place.
        WriteInt32(memory, OffsetOperand(operand, 2), unchecked((int)(value >> 32)));
    }

    /// <summary>
    /// M8020 zero (of the stored, wrapped result), M8021 borrow below minimum, M8022 carry above
    /// maximum.
    /// </summary>
    private static void WriteArithmeticFlags(VirtualPlcMemory memory, long result, long minimum, long maximum)
    {
        // The zero flag sees the wrapped value: in the 16-bit range 65536 stores 0 and sets M8020
        // along with M8022, while 32768 stores -32768 and is not zero. Other ranges wrap to 32
        // bits.
        var stored = maximum == short.MaxValue ? unchecked((short)result) : unchecked((long)(int)result);
        memory.SetM(8020, stored == 0);
        // Borrow and carry compare the unwrapped result.
        memory.SetM(8021, result < minimum);
        memory.SetM(8022, result > maximum);
    }

    private static void ExecuteWordLogic(VirtualPlcMemory memory, Instruction instruction, WordLogicKind kind)
    {
        if (instruction.IsDouble)
        {
            int left = ReadInt32(memory, instruction.Left), right = ReadInt32(memory, instruction.Right);
            WriteInt32(memory, instruction.Third, kind switch { WordLogicKind.And => left & right, WordLogicKind.Or => left | right, _ => left ^ right });
            return;
        }

        // The 16-bit words are widened unsigned and the result cut back to 16 bits.
        int l = ReadInt16(memory, instruction.Left), r = ReadInt16(memory, instruction.Right);
        WriteInt16(memory, instruction.Third, (ushort)(kind switch { WordLogicKind.And => l & r, WordLogicKind.Or => l | r, _ => l ^ r }));
    }

    private static void ExecuteNegate(VirtualPlcMemory memory, Instruction instruction)
    {
        // Negation wraps: 16-bit 1 becomes 0xFFFF, and the 32-bit minimum stays as it is.
        if (instruction.IsDouble) WriteInt32(memory, instruction.Left, unchecked(-ReadInt32(memory, instruction.Left)));
        else WriteInt16(memory, instruction.Left, unchecked((ushort)-ReadInt16(memory, instruction.Left)));
    }

    /// <summary>
    /// ROR/ROL rotate the word and copy the last bit moved round into M8022; RCR/RCL rotate
    /// through M8022 as one extra bit.
    /// </summary>
    private static void ExecuteRotate(VirtualPlcMemory memory, Instruction instruction, RotateKind kind)
    {
        var width = instruction.IsDouble ? 32 : 16;
        var withCarry = kind is RotateKind.RightCarry or RotateKind.LeftCarry;
        var bits = width + (withCarry ? 1 : 0);
        // The count is signed and taken modulo the width, carry bit included: 16-bit ROR by 17
        // rotates 1, RCR by 17 rotates 0; zero or negative leaves the word and M8022 as they were.
        var count = unchecked((short)ReadInt16(memory, instruction.Right)) % bits;
        if (count <= 0) return;
        var mask = (1UL << bits) - 1;
        ulong value = instruction.IsDouble ? unchecked((uint)ReadInt32(memory, instruction.Left)) : ReadInt16(memory, instruction.Left);
        // For RCR/RCL, M8022 becomes bit 16 or 32 of a 17- or 33-bit value, which the ulong mask
        // still holds.
        if (withCarry && memory.GetM(8022)) value |= 1UL << width;
        var right = kind is RotateKind.Right or RotateKind.RightCarry;
        // Example: 16-bit ROL of 0x8001 by 1 gives (0x10002 | 0x1) & 0xFFFF = 0x0003, and bit 0,
        // now 1, goes to M8022.
        value = (right ? value >> count | value << (bits - count) : value << count | value >> (bits - count)) & mask;
        var carry = withCarry ? (value >> width & 1) != 0 : right ? (value >> (width - 1) & 1) != 0 : (value & 1) != 0;
        memory.SetM(8022, carry);
        // Only the low width bits go back; with carry the extra bit is already in M8022.
        if (instruction.IsDouble) WriteInt32(memory, instruction.Left, unchecked((int)(uint)value));
        else WriteInt16(memory, instruction.Left, (ushort)value);
    }

    /// <summary>
    /// SFTR/SFTL: the n1-bit register at Bit moves by n2 bits and the n2 bits at SourceBit fill
    /// the freed end (Left = n1, Right = n2).
    /// </summary>
    private static void ExecuteBitShift(VirtualPlcMemory memory, Instruction instruction, bool left)
    {
        // n1 and n2 are read as unsigned words.
        int length = ReadInt16(memory, instruction.Left), count = ReadInt16(memory, instruction.Right);
        // Bad sizes return without setting any error flag.
        if (count <= 0 || count > length || length > MaxBulkElements) return;
        // The source bits are copied first, so a source overlapping the register still gives its
        // old values.
        var source = new bool[count];
        for (var j = 0; j < count; j++) source[j] = ReadBit(memory, OffsetBitOperand(instruction.SourceBit, j));
        var target = instruction.Bit;
        if (left)
        {
            // Walking from the top down reads each bit before it is overwritten. Example: n1 = 8,
            // n2 = 2 moves bit 5 to 7 down to bit 0 to 2, then fills bits 0 and 1 from the source.
            for (var i = length - 1; i >= count; i--) WriteBitOffset(memory, target, i, ReadBit(memory, OffsetBitOperand(target, i - count)));
            for (var j = 0; j < count; j++) WriteBitOffset(memory, target, j, source[j]);
        }
        else
        {
            // Walking upward, bit i takes bit i + n2, and the top n2 bits take the source.
            for (var i = 0; i < length - count; i++) WriteBitOffset(memory, target, i, ReadBit(memory, OffsetBitOperand(target, i + count)));
            for (var j = 0; j < count; j++) WriteBitOffset(memory, target, length - count + j, source[j]);
        }
    }

    /// <summary>
    /// WSFR/WSFL: like the bit shift but per element, an element being a word or a bit group of
    /// TargetStep/SourceStep bits (target in Bit or Left, source in SourceBit or Right, n1 in
    /// Third, n2 in Fourth).
    /// </summary>
    private static void ExecuteWordShift(VirtualPlcMemory memory, Instruction instruction, bool left)
    {
        int length = ReadInt16(memory, instruction.Third), count = ReadInt16(memory, instruction.Fourth);
        if (count <= 0 || count > length || length > MaxBulkElements) return;
        var targetBit = ResolveIndexedBit(memory, instruction.Bit, instruction.TargetIndexKind, instruction.TargetIndexNumber);
        var sourceBit = ResolveIndexedBit(memory, instruction.SourceBit, instruction.SourceIndexKind, instruction.SourceIndexNumber);
        // Element i is a bit group TargetStep bits wide starting i × TargetStep bits on, or the
        // word i words past Left.
        ushort ReadTarget(int i) => instruction.Bit.IsValid
            ? (ushort)ReadBitGroup32(memory, targetBit, i * instruction.TargetStep, instruction.TargetStep)
            : ReadInt16(memory, OffsetOperand(instruction.Left, i));
        void WriteTarget(int i, ushort value)
        {
            if (instruction.Bit.IsValid) WriteBitGroup32(memory, targetBit, i * instruction.TargetStep, instruction.TargetStep, value);
            else WriteInt16(memory, OffsetOperand(instruction.Left, i), value);
        }
        // Source elements are copied before any target write, for the same overlap reason as the
        // bit shift.
        var source = new ushort[count];
        for (var j = 0; j < count; j++)
            source[j] = instruction.SourceBit.IsValid
                ? (ushort)ReadBitGroup32(memory, sourceBit, j * instruction.SourceStep, instruction.SourceStep)
                : ReadInt16(memory, OffsetOperand(instruction.Right, j));
        if (left)
        {
            // Same walk order as the bit shift, one element at a time.
            for (var i = length - 1; i >= count; i--) WriteTarget(i, ReadTarget(i - count));
            for (var j = 0; j < count; j++) WriteTarget(j, source[j]);
        }
        else
        {
            for (var i = 0; i < length - count; i++) WriteTarget(i, ReadTarget(i + count));
            for (var j = 0; j < count; j++) WriteTarget(length - count + j, source[j]);
        }
    }

    /// <summary>
    /// ZRST: clears the bits Bit..EndBit, or the words Left..Right (timers and counters also lose
    /// their contacts; C200 and up are 32-bit).
    /// </summary>
    private void ExecuteZoneReset(VirtualPlcMemory memory, Instruction instruction, VirtualPlcHighSpeedCounterBank highSpeedCounters)
    {
        if (instruction.Bit.IsValid)
        {
            // Each end is resolved with its own index, so M0Z0 to M10Z1 can yield two different
            // offsets.
            var first = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
            var last = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
            // Invalid ends, different areas or a reversed range set the operation error and clear
            // nothing.
            if (!first.IsValid || !last.IsValid || first.Area != last.Area || first.Number > last.Number) { SetOperationRangeError(memory); return; }
            // Example: M10 to M13 clears 4 bits.
            for (var n = 0; n <= last.Number - first.Number; n++) WriteBitOffset(memory, first, n, false);
            return;
        }

        var start = ResolveValueOperand(memory, instruction.Left, false);
        var end = ResolveValueOperand(memory, instruction.Right, false);
        // Both ends are resolved first, so D registers compare as mapped word indexes.
        if (!IsAddressableWordOperand(start) || start.Area != end.Area || start.Index > end.Index) { SetOperationRangeError(memory); return; }
        for (var index = start.Index; index <= end.Index; index++)
        {
            var word = start with { Index = index };
            // Counters reset through ResetCounterValue, which also receives the high-speed counter
            // bank; other words are written 0.
            if (word.Area == ValueArea.Counter) ResetCounterValue(memory, index, highSpeedCounters);
            else WriteInt16(memory, word, 0);
            // Clearing the accumulator makes a reset timer start timing again from zero.
            if (word.Area == ValueArea.Timer) _timerAccumulatedMs[TimerAccumulatorKey(index)] = 0d;
            // Timer and counter contacts are cleared along with their values.
            if (word.Area is ValueArea.Timer or ValueArea.Counter && BitOperand.TryCreate(word.Area == ValueArea.Timer ? BitArea.T : BitArea.C, index, out var contact))
                WriteBit(memory, contact, false);
        }
    }
}
