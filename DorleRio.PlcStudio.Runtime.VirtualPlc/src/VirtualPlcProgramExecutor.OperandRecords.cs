/*
 * Defines the immutable operand records the executor uses to say where an instruction reads or
 * writes a value: a word, D register, timer, counter, R area, bit group or constant. Static
 * factory methods fill the positional fields, and an optional index is carried as IndexKind and
 * IndexNumber beside the base address. BitGroupOperand moves the index from its bit up to group
 * level. WordShiftOperand wraps either a bit group or a word and leaves the other at its default.
 */
using System.Text.RegularExpressions;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    private readonly partial record struct BitOperand;

    /// <summary>
    /// Index is -1 for constants and bit groups, which have no single address. Literal holds the
    /// constant itself. AddressKind tells apart different ways of addressing the same Area.
    /// </summary>
    private readonly record struct ValueOperand(
        ValueArea Area,
        int Index,
        int Literal,
        BitIndexKind IndexKind = BitIndexKind.None,
        int IndexNumber = 0,
        ValueAddressKind AddressKind = ValueAddressKind.Direct,
        BitOperand Bit = default,
        int BitWidth = 0)
    {
        public static ValueOperand FromConstant(int value) =>
            new(ValueArea.Constant, -1, value);

        public static ValueOperand FromConstant(
            int value,
            BitIndexKind indexKind,
            int indexNumber) =>
            new(ValueArea.Constant, -1, value, indexKind, indexNumber);

        /// <summary>
        /// Literal stores a float's raw bit pattern rather than an integer value, and AddressKind
        /// is set to RawFloatBits to tag it.
        /// </summary>
        public static ValueOperand FromRawFloatConstant(int rawBits) =>
            new(
                ValueArea.Constant,
                -1,
                rawBits,
                AddressKind: ValueAddressKind.RawFloatBits);

        public static ValueOperand FromRawFloatConstant(
            int rawBits,
            BitIndexKind indexKind,
            int indexNumber) =>
            new(
                ValueArea.Constant,
                -1,
                rawBits,
                indexKind,
                indexNumber,
                ValueAddressKind.RawFloatBits);

        public static ValueOperand PlcWord(int wordIndex) =>
            new(ValueArea.PlcWord, wordIndex, 0);

        public static ValueOperand PlcWord(
            int wordIndex,
            BitIndexKind indexKind,
            int indexNumber) =>
            new(ValueArea.PlcWord, wordIndex, 0, indexKind, indexNumber);

        /// <summary>
        /// D registers share the PlcWord area with plain words. Only AddressKind DRegister tells
        /// them apart, and dNumber goes into Index.
        /// </summary>
        public static ValueOperand DRegister(
            int dNumber,
            BitIndexKind indexKind,
            int indexNumber) =>
            new(
                ValueArea.PlcWord,
                dNumber,
                0,
                indexKind,
                indexNumber,
                AddressKind: ValueAddressKind.DRegister);

        /// <summary>
        /// Copies the group's bit, width and index into this operand, while Index stays -1.
        /// </summary>
        public static ValueOperand BitGroup(BitGroupOperand group) =>
            new(
                ValueArea.BitGroup,
                -1,
                0,
                group.IndexKind,
                group.IndexNumber,
                ValueAddressKind.Direct,
                group.Bit,
                group.Width);

        public static ValueOperand Timer(int index) =>
            new(ValueArea.Timer, index, 0);

        public static ValueOperand Timer(int index, BitIndexKind indexKind, int indexNumber) =>
            new(ValueArea.Timer, index, 0, indexKind, indexNumber);

        public static ValueOperand Counter(int index) =>
            new(ValueArea.Counter, index, 0);

        public static ValueOperand Counter(int index, BitIndexKind indexKind, int indexNumber) =>
            new(ValueArea.Counter, index, 0, indexKind, indexNumber);

        /// <summary>
        /// Uses the same Counter area as Counter(), tagged CounterWord so the two addressing forms
        /// can be told apart.
        /// </summary>
        public static ValueOperand CounterWord(int index, BitIndexKind indexKind, int indexNumber) =>
            new(ValueArea.Counter, index, 0, indexKind, indexNumber, ValueAddressKind.CounterWord);

        public static ValueOperand R(int index) =>
            new(ValueArea.R, index, 0);

        public static ValueOperand R(int index, BitIndexKind indexKind, int indexNumber) =>
            new(ValueArea.R, index, 0, indexKind, indexNumber);
    }

    private readonly record struct BitGroupOperand(
        BitOperand Bit,
        int Width,
        BitIndexKind IndexKind,
        int IndexNumber)
    {
        /// <summary>
        /// If the bit carries an index kind with IndexNumber 3, the stored bit gets None and 0,
        /// while the group keeps that kind and 3. The index is thus held once, at group level.
        /// </summary>
        public static BitGroupOperand FromDirect(BitOperand bit, int width)
        {
            var directBit = bit with
            {
                IndexKind = BitIndexKind.None,
                IndexNumber = 0
            };
            return new BitGroupOperand(
                directBit,
                width,
                bit.IndexKind,
                bit.IndexNumber);
        }
    }

    private readonly record struct WordShiftOperand(
        BitGroupOperand Group,
        ValueOperand Word)
    {
        public BitOperand Bit => Group.Bit;
        /// <summary>
        /// Step is the group width when the group's bit is valid, otherwise 1. A valid bit with
        /// width 8 gives a step of 8.
        /// </summary>
        public int Step => Group.Bit.IsValid ? Group.Width : 1;
        public BitIndexKind IndexKind => Group.IndexKind;
        public int IndexNumber => Group.IndexNumber;

        /// <summary>
        /// Word is left at its default, so only the group side is set.
        /// </summary>
        public static WordShiftOperand FromBit(BitGroupOperand group) =>
            new(group, default);

        /// <summary>
        /// Group is left at its default, so Bit, IndexKind and IndexNumber come from a default
        /// group, and IndexNumber reads 0.
        /// </summary>
        public static WordShiftOperand FromWord(ValueOperand word) =>
            new(default, word);
    }

    private readonly partial record struct Instruction;
}
