/*
 * Turns the operand words of a program word stream into typed runtime operands and into whole
 * Instruction values for timers, counters and SPD. Each decoder takes a ushort array and a start
 * index. It treats the high byte of each word as a type or bank tag and the low bytes as payload,
 * joined little-endian, and reports how many words it used so callers can advance. Two-word
 * decoders handle 16-bit operands and four-word decoders handle 32-bit ones. Address and
 * float-address wrappers reuse the value decoders and then reject constants or bit groups.
 * TryDecodeWordOperand tries plain constants, then indexed constants, then indexed registers, and
 * last the fixed register banks mapped through VirtualPlcFirmwareMap.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Application;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Decodes an SPD instruction. Opcode 0x0080 is the 16-bit form: an opcode word, a source bit
    /// operand, then a two-word sample value and a two-word target address. Opcode 0x0081 is the
    /// double form: two words are skipped after the source, then a sample value and a target of
    /// variable length follow. Both forms pass the same runtime op and differ in their operands and
    /// in the boolean flag after the target.
    /// </summary>
    private static bool TryDecodeSpdInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        // On any failure the caller still sees one consumed word, so it can step past the opcode.
        consumed = 1;

        // Only the low 12 bits identify the opcode, so for example 0x3080 and 0x0080 both take the
        // 16-bit path.
        int opcode = words[pos] & 0x0FFF;
        if (opcode is not 0x0080 and not 0x0081)
        {
            return false;
        }

        // The source bit operand can span several words, and sourceExtension gives their count, so
        // every later offset is taken relative to it.
        if (!TryDecodeOperandExtension(words, pos + 1, out var sourceBit, out var sourceExtension))
        {
            return false;
        }

        if (opcode == 0x0080)
        {
            // The sample operand starts right after the opcode word and the source operand.
            int sampleStart = pos + 1 + sourceExtension;
            if (!TryDecodeValue2(words, sampleStart, out var samples))
            {
                return false;
            }

            // TryDecodeValue2 always uses two words, so the target begins at a fixed distance from
            // the sample.
            int targetAddressStart = sampleStart + 2;
            if (!TryDecodeAddress2(words, targetAddressStart, out var target))
            {
                return false;
            }

            // pos * 2 is the byte offset of the opcode word, because each entry in words is two
            // bytes.
            instruction = new Instruction(
                RuntimeOp.Spd,
                pos * 2,
                sourceBit,
                0,
                -1,
                -1,
                CompareKind.Unsupported,
                samples,
                target,
                false,
                default(ValueOperand),
                default(BitOperand),
                default(ValueOperand),
                default(ValueOperand),
                -1,
                -1,
                1,
                1,
                BitIndexKind.None,
                0,
                BitIndexKind.None,
                0,
                false,
                null,
                null,
                default(BitOperand),
                default(BitOperand));
            // The opcode word, the source words, and two two-word operands: with a two-word source
            // this is 1 + 2 + 4 = 7 words.
            consumed = 1 + sourceExtension + 4;
            return true;
        }

        // In the double form two more words sit between the source and the sample operand; they
        // are skipped here and only counted in consumed.
        int sampleStart3 = pos + 1 + sourceExtension + 2;
        if (!TryDecodeValue4(words, sampleStart3, out var samples3, out int samples3Size))
        {
            return false;
        }

        // The sample can be a two-word bit group or a four-word value, so the target offset
        // depends on samples3Size.
        int targetAddressStart3 = sampleStart3 + samples3Size;
        if (!TryDecodeAddress4(words, targetAddressStart3, out var target3, out int target3Size))
        {
            return false;
        }

        instruction = new Instruction(
            RuntimeOp.Spd,
            pos * 2,
            sourceBit,
            0,
            -1,
            -1,
            CompareKind.Unsupported,
            samples3,
            target3,
            true,
            default(ValueOperand),
            default(BitOperand),
            default(ValueOperand),
            default(ValueOperand),
            -1,
            -1,
            1,
            1,
            BitIndexKind.None,
            0,
            BitIndexKind.None,
            0,
            false,
            null,
            null,
            default(BitOperand),
            default(BitOperand));
        // Example: with a two-word source, a four-word sample and a four-word target, 1 + 2 + 2 +
        // 4 + 4 = 13 words.
        consumed = 1 + sourceExtension + 2 + samples3Size + target3Size;
        return true;
    }


    /// <summary>
    /// Maps a compare opcode to its runtime op, compare kind and width. Three bands of 14 codes
    /// select load, AND and OR. Within a band, bit 0 of the offset selects the 32-bit form and
    /// offset / 2 selects the relation. Example: 0x01E5 gives offset 5, so isDouble is true, family
    /// 2 is Less, and the op is CompareAnd.
    /// </summary>
    private static bool TryResolveCompareInstruction(
        int data,
        out RuntimeOp runtimeOp,
        out CompareKind compareKind,
        out bool isDouble)
    {
        runtimeOp = RuntimeOp.Nop;
        compareKind = CompareKind.Equal;
        isDouble = false;
        int local;
        if (data is >= 0x01D0 and <= 0x01DD)
        {
            runtimeOp = RuntimeOp.CompareLd;
            local = data - 0x01D0;
        }
        else if (data is >= 0x01E0 and <= 0x01ED)
        {
            runtimeOp = RuntimeOp.CompareAnd;
            local = data - 0x01E0;
        }
        else if (data is >= 0x01F0 and <= 0x01FD)
        {
            runtimeOp = RuntimeOp.CompareOr;
            local = data - 0x01F0;
        }
        else
        {
            return false;
        }

        // Odd offsets within a band are the double-word variants.
        isDouble = (local & 1) != 0;
        int family = local / 2;
        compareKind = family switch
        {
            0 => CompareKind.Equal,
            1 => CompareKind.Greater,
            2 => CompareKind.Less,
            4 => CompareKind.NotEqual,
            5 => CompareKind.LessOrEqual,
            6 => CompareKind.GreaterOrEqual,
            _ => CompareKind.Unsupported,
        };
        // Family 3 (offsets 6 and 7 in a band) has no relation, so the method returns false even
        // though runtimeOp has already been set.
        return compareKind != CompareKind.Unsupported;
    }

    /// <summary>
    /// Overload for callers that need no word count; the value form always uses two words.
    /// </summary>
    private static bool TryDecodeValue2(ushort[] words, int start, out ValueOperand operand)
    {
        return TryDecodeValue2(words, start, out operand, out _);
    }

    /// <summary>
    /// Decodes a 16-bit value operand from two words. The high byte of the first word is the data
    /// type and the high byte of the second is the bank. Their low bytes form the 16-bit payload. A
    /// bit group up to 16 bits wide is tried first, and anything else goes to TryDecodeWordOperand
    /// as a single word.
    /// </summary>
    private static bool TryDecodeValue2(
        ushort[] words,
        int start,
        out ValueOperand operand,
        out int consumed)
    {
        operand = default;
        // Two words are reported even on failure, so callers that ignore the result still advance
        // by the slot width.
        consumed = 2;
        if (start + 1 >= words.Length)
        {
            return false;
        }

        ushort first = words[start];
        ushort second = words[start + 1];
        byte dataType = (byte)(first >> 8);
        byte bankType = (byte)(second >> 8);
        byte raw1 = (byte)(first & 0xFF);
        byte raw2 = (byte)(second & 0xFF);
        // Example: low bytes 0x34 and 0x02 give raw16 = 0x0234.
        ushort raw16 = (ushort)(raw1 | (raw2 << 8));

        // Bit groups wider than 16 bits cannot fit a single word, so they fall through to word
        // decoding, which rejects their tags.
        if (TryDecodeKBitGroup2(words, start, out var group)
            && group.Width <= 16)
        {
            operand = ValueOperand.BitGroup(group);
            return true;
        }

        return TryDecodeWordOperand(raw16, dataType, bankType, false, out operand);
    }

    /// <summary>
    /// Reads a string source that is either a register address or an inline literal tagged 0x8A in
    /// the high byte of its first word. A literal takes the low byte of each word, starting with
    /// the two header words, and is cut at the first zero byte. literalBytes stays null when an
    /// address was decoded.
    /// </summary>
    private static bool TryDecodeStringSource(
        ushort[] words,
        int start,
        out ValueOperand address,
        out byte[]? literalBytes,
        out int consumed)
    {
        literalBytes = null;
        consumed = 2;

        if (TryDecodeAddress2(words, start, out address))
        {
            return true;
        }

        address = default;
        if (start + 1 >= words.Length || (byte)(words[start] >> 8) != 0x8A)
        {
            return false;
        }

        // The mask keeps bits 0 to 3 and bit 5 of the second word's high byte, so a literal
        // carries 0 to 47 extra words.
        int copiedWords = ((byte)(words[start + 1] >> 8)) & 0x2F;
        consumed = 2 + copiedWords;
        // The word count is checked against MaxStringBytes before the bytes are gathered, so an
        // oversized literal is rejected without being copied.
        if (start + consumed > words.Length || consumed > MaxStringBytes)
        {
            return false;
        }

        var bytes = new List<byte>(consumed);
        bytes.Add((byte)words[start]);
        bytes.Add((byte)words[start + 1]);
        for (int i = 0; i < copiedWords; i++)
        {
            bytes.Add((byte)words[start + 2 + i]);
        }

        // Example: gathered bytes 'A', 'B', 0, 'C' keep only 'A' and 'B'.
        int terminator = bytes.IndexOf(0);
        if (terminator >= 0)
        {
            bytes.RemoveRange(terminator, bytes.Count - terminator);
        }

        if (bytes.Count > MaxStringBytes)
        {
            return false;
        }

        literalBytes = bytes.ToArray();
        return true;
    }

    private static bool TryDecodeValue4(ushort[] words, int start, out ValueOperand operand)
    {
        return TryDecodeValue4(words, start, out operand, out _);
    }

    /// <summary>
    /// Decodes a 32-bit value operand. A bit group up to 32 bits wide uses two words. Any other
    /// operand needs four words: the low bytes of all four form raw32, while register addressing
    /// uses only the first two low bytes. consumed stays 0 on failure.
    /// </summary>
    private static bool TryDecodeValue4(
        ushort[] words,
        int start,
        out ValueOperand operand,
        out int consumed)
    {
        operand = default;
        consumed = 0;
        if (start + 1 >= words.Length)
        {
            return false;
        }

        ushort first = words[start];
        ushort second = words[start + 1];
        if (TryDecodeKBitGroup2(words, start, out var group) && group.Width <= 32)
        {
            operand = ValueOperand.BitGroup(group);
            consumed = 2;
            return true;
        }

        // The bit-group check needs only two words, so the four-word bound is checked only after
        // it fails.
        if (start + 3 >= words.Length)
        {
            return false;
        }

        ushort third = words[start + 2];
        ushort fourth = words[start + 3];
        byte dataType = (byte)(first >> 8);
        byte bankType = (byte)(second >> 8);
        byte raw1 = (byte)(first & 0xFF);
        byte raw2 = (byte)(second & 0xFF);
        byte raw3 = (byte)(third & 0xFF);
        byte raw4 = (byte)(fourth & 0xFF);
        ushort raw16 = (ushort)(raw1 | (raw2 << 8));
        // Example: low bytes 0x78, 0x56, 0x34, 0x12 give raw32 = 0x12345678.
        int raw32 = raw1 | (raw2 << 8) | (raw3 << 16) | (raw4 << 24);
        ushort header = (ushort)((dataType << 8) | bankType);
        // Both constant headers take raw32 as is. The 16-bit path instead sign-extends 0x8080 and
        // zero-extends 0x8280.
        if (header == 0x8080)
        {
            operand = ValueOperand.FromConstant(raw32);
            consumed = 4;
            return true;
        }

        if (header == 0x8280)
        {
            operand = ValueOperand.FromConstant(raw32);
            consumed = 4;
            return true;
        }

        // Register operands use only raw16, but the third and fourth words still belong to the
        // operand, so four words are reported.
        if (!TryDecodeWordOperand(raw16, dataType, bankType, true, out operand))
        {
            return false;
        }

        consumed = 4;
        return true;
    }

    /// <summary>
    /// Decodes a 32-bit operand for float instructions; four words must always be available.
    /// Headers 0x8080 and 0x8280 give integer constants and 0x8290 gives raw float bits. Indexed
    /// float constants and then double-word registers are tried next. Unlike TryDecodeValue4, no
    /// bit group is accepted here.
    /// </summary>
    private static bool TryDecodeFloatValue4(
        ushort[] words,
        int start,
        out ValueOperand operand,
        out int consumed)
    {
        operand = default;
        consumed = 0;
        if (start + 3 >= words.Length)
        {
            return false;
        }

        ushort first = words[start];
        ushort second = words[start + 1];
        ushort third = words[start + 2];
        ushort fourth = words[start + 3];
        byte familyHigh = (byte)(first >> 8);
        byte bankHigh = (byte)(second >> 8);
        byte raw1 = (byte)(first & 0xFF);
        byte raw2 = (byte)(second & 0xFF);
        byte raw3 = (byte)(third & 0xFF);
        byte raw4 = (byte)(fourth & 0xFF);
        ushort raw16 = (ushort)(raw1 | (raw2 << 8));
        int raw32 = raw1 | (raw2 << 8) | (raw3 << 16) | (raw4 << 24);
        ushort header = (ushort)((familyHigh << 8) | bankHigh);
        if (header is 0x8080 or 0x8280)
        {
            operand = ValueOperand.FromConstant(raw32);
            consumed = 4;
            return true;
        }

        if (header == 0x8290)
        {
            operand = ValueOperand.FromRawFloatConstant(raw32);
            consumed = 4;
            return true;
        }

        if (TryDecodeIndexedFloatConstantOperand(raw32, header, out operand))
        {
            consumed = 4;
            return true;
        }

        if (!TryDecodeWordOperand(raw16, familyHigh, bankHigh, true, out operand))
        {
            return false;
        }

        consumed = 4;
        return true;
    }

    /// <summary>
    /// Reads a pointer number from a two-word immediate tagged 0x88 and 0x80. The payload must be
    /// even and is halved. Example: raw16 0x0014 gives pointer 10, while an odd payload is
    /// rejected.
    /// </summary>
    private static bool TryDecodePointerImmediate2(ushort[] words, int start, out int pointerIndex)
    {
        pointerIndex = -1;
        if (start + 1 >= words.Length)
        {
            return false;
        }

        ushort first = words[start];
        ushort second = words[start + 1];
        byte familyHigh = (byte)(first >> 8);
        byte bankHigh = (byte)(second >> 8);
        byte raw1 = (byte)(first & 0xFF);
        byte raw2 = (byte)(second & 0xFF);
        ushort raw16 = (ushort)(raw1 + (raw2 << 8));
        if (familyHigh == 0x88 && bankHigh == 0x80 && (raw16 & 1) == 0)
        {
            pointerIndex = raw16 / 2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps the low three bits, so the level is 0 to 7.
    /// </summary>
    private static int DecodeMasterControlLevel(ushort word) => word & 0x0007;

    /// <summary>
    /// Tries a bit operand of variable length first, and on a miss reads a two-word value from the
    /// same start. consumed then comes from the operand extension or is 2.
    /// </summary>
    private static bool TryDecodeBitOrValue2(
        ushort[] words,
        int start,
        out BitOperand bit,
        out ValueOperand value,
        out int consumed)
    {
        value = default;
        if (TryDecodeOperandExtension(words, start, out bit, out consumed))
        {
            return true;
        }

        // Clears whatever the failed bit attempt left in bit before the value fallback.
        bit = default;
        consumed = 2;
        return TryDecodeValue2(words, start, out value);
    }

    /// <summary>
    /// Same as TryDecodeBitOrValue2, but the fallback must be a non-constant address.
    /// </summary>
    private static bool TryDecodeBitOrAddress2(
        ushort[] words,
        int start,
        out BitOperand bit,
        out ValueOperand value,
        out int consumed)
    {
        value = default;
        if (TryDecodeOperandExtension(words, start, out bit, out consumed))
        {
            return true;
        }

        bit = default;
        consumed = 2;
        return TryDecodeAddress2(words, start, out value);
    }

    /// <summary>
    /// Decodes the operand of a word shift: either a bit group 2 to 16 bits wide or a word. Width 1
    /// is excluded, so a single direct bit from the operand extension never qualifies. With
    /// requireWritable, groups in area X are refused and a word must be an address rather than a
    /// constant.
    /// </summary>
    private static bool TryDecodeWordShiftOperand(
        ushort[] words,
        int start,
        bool requireWritable,
        out WordShiftOperand operand,
        out int consumed)
    {
        operand = default;
        consumed = 2;
        if (TryDecodeBitGroup2(words, start, out var group, out consumed)
            && group.Width > 1
            && group.Width <= 16)
        {
            if (requireWritable && group.Bit.Area == BitArea.X)
            {
                // This return keeps the word count of the group that was refused.
                return false;
            }

            operand = WordShiftOperand.FromBit(group);
            return true;
        }

        if (requireWritable)
        {
            if (!TryDecodeAddress2(words, start, out var wordAddress))
            {
                return false;
            }

            operand = WordShiftOperand.FromWord(wordAddress);
            consumed = 2;
            return true;
        }

        if (!TryDecodeValue2(words, start, out var value))
        {
            return false;
        }

        operand = WordShiftOperand.FromWord(value);
        consumed = 2;
        return true;
    }

    /// <summary>
    /// Accepts a bit group only when it took exactly two words and is at most 16 bits wide;
    /// otherwise it reads a two-word value. A direct bit qualifies only when its extension is two
    /// words long.
    /// </summary>
    private static bool TryDecodeBitGroupOrValue2(
        ushort[] words,
        int start,
        out BitGroupOperand group,
        out ValueOperand value,
        out int consumed)
    {
        value = default;
        if (TryDecodeBitGroup2(words, start, out group, out consumed)
            && consumed == 2
            && group.Width <= 16)
        {
            return true;
        }

        group = default;
        consumed = 2;
        return TryDecodeValue2(words, start, out value);
    }

    /// <summary>
    /// Same as TryDecodeBitGroupOrValue2, but the fallback must be a non-constant address.
    /// </summary>
    private static bool TryDecodeBitGroupOrAddress2(
        ushort[] words,
        int start,
        out BitGroupOperand group,
        out ValueOperand value,
        out int consumed)
    {
        value = default;
        if (TryDecodeBitGroup2(words, start, out group, out consumed)
            && consumed == 2
            && group.Width <= 16)
        {
            return true;
        }

        group = default;
        consumed = 2;
        return TryDecodeAddress2(words, start, out value);
    }

    /// <summary>
    /// Prefers a K bit group of two words. Otherwise it wraps a direct bit as a group of width 1,
    /// taking the word count from the operand extension.
    /// </summary>
    private static bool TryDecodeBitGroup2(
        ushort[] words,
        int start,
        out BitGroupOperand group,
        out int consumed)
    {
        group = default;
        if (TryDecodeKBitGroup2(words, start, out group))
        {
            consumed = 2;
            return true;
        }

        if (TryDecodeOperandExtension(words, start, out var direct, out consumed))
        {
            group = BitGroupOperand.FromDirect(direct, 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Decodes a two-word bit group. Type tag 0x84 is plain, 0x94 is V-indexed and 0xA4 is
    /// Z-indexed. The second word's high byte, 0x82 to 0x91, encodes the width and, when odd, adds
    /// 4 to the index register. The low bytes hold the packed bit address.
    /// </summary>
    private static bool TryDecodeKBitGroup2(ushort[] words, int start, out BitGroupOperand group)
    {
        group = default;
        if (start + 1 >= words.Length)
        {
            return false;
        }

        ushort first = words[start];
        ushort second = words[start + 1];
        byte typeHigh = (byte)(first >> 8);
        byte offsetHigh = (byte)(second >> 8);
        bool validType = typeHigh is 0x84 or 0x94 or 0xA4;
        bool validOffset = offsetHigh is >= 0x82 and <= 0x91;
        if (!validType || !validOffset)
        {
            return false;
        }

        // A plain group has no index register, so an odd width byte, which would select one, is
        // refused.
        if (typeHigh == 0x84 && (offsetHigh & 1) != 0)
        {
            return false;
        }

        byte raw1 = (byte)(first & 0xFF);
        byte raw2 = (byte)(second & 0xFF);
        ushort value = (ushort)(raw1 | (raw2 << 8));
        // For indexed groups the top two payload bits carry the register, so only the low 14 bits
        // go to the bit address.
        if (!TryDecodePackedBitRaw(typeHigh == 0x84 ? value : (ushort)(value & 0x3FFF), out var bit))
        {
            return false;
        }

        // Width = ((offsetHigh - 0x80) / 2) * 4: 0x82 gives 4, 0x88 gives 16, and 0x90 or 0x91
        // give 32.
        int width = (offsetHigh - 0x80) >> 1 << 2;
        if (width <= 0)
        {
            return false;
        }

        BitIndexKind kind = typeHigh switch
        {
            0x94 => BitIndexKind.V,
            0xA4 => BitIndexKind.Z,
            _ => BitIndexKind.None,
        };
        // The register number comes from payload bits 14 and 15 for groups wider than 16 bits,
        // otherwise from bits 13 and 14, plus 4 for an odd width byte, giving 0 to 7.
        int register = kind is BitIndexKind.None
            ? 0
            : (width > 16
                ? (value >> 14) & 0x0003
                : (value >> 13) & 0x0003) + ((offsetHigh & 1) != 0 ? 4 : 0);
        group = new BitGroupOperand(bit, width, kind, register);
        return true;
    }

    /// <summary>
    /// Same as TryDecodeValue2 but fails on constants. Bit groups still pass, and operand keeps the
    /// decoded value even when false is returned.
    /// </summary>
    private static bool TryDecodeAddress2(ushort[] words, int start, out ValueOperand operand)
    {
        if (!TryDecodeValue2(words, start, out operand))
        {
            return false;
        }

        return operand.Area != ValueArea.Constant;
    }

    private static bool TryDecodeAddress4(ushort[] words, int start, out ValueOperand operand)
    {
        return TryDecodeAddress4(words, start, out operand, out _);
    }

    /// <summary>
    /// Four-word counterpart of TryDecodeAddress2; consumed is 2 for a bit group and 4 otherwise.
    /// </summary>
    private static bool TryDecodeAddress4(
        ushort[] words,
        int start,
        out ValueOperand operand,
        out int consumed)
    {
        if (!TryDecodeValue4(words, start, out operand, out consumed))
        {
            return false;
        }

        return operand.Area != ValueArea.Constant;
    }

    /// <summary>
    /// Destination of a 32-bit instruction in a two-word slot. A bit group up to 32 bits wide is
    /// allowed, although TryDecodeAddress2 alone would cap it at 16.
    /// </summary>
    private static bool TryDecodeDTargetAddress2(ushort[] words, int start, out ValueOperand operand)
    {
        if (TryDecodeKBitGroup2(words, start, out var group)
            && group.Width <= 32)
        {
            operand = ValueOperand.BitGroup(group);
            return true;
        }

        return TryDecodeAddress2(words, start, out operand);
    }

    /// <summary>
    /// The operand sits in a four-word slot, so four words must exist, but only the first two are
    /// decoded.
    /// </summary>
    private static bool TryDecodeValue2Padded4(ushort[] words, int start, out ValueOperand operand)
    {
        operand = default;
        if (start + 3 >= words.Length)
        {
            return false;
        }

        return TryDecodeValue2(words, start, out operand);
    }

    /// <summary>
    /// Needs a full four-word slot. It accepts a bit group up to 32 bits wide, or a four-word value
    /// that uses all four words.
    /// </summary>
    private static bool TryDecodeValue4Fixed(ushort[] words, int start, out ValueOperand operand)
    {
        operand = default;
        if (start + 3 >= words.Length)
        {
            return false;
        }

        if (TryDecodeKBitGroup2(words, start, out var group)
            && group.Width <= 32)
        {
            operand = ValueOperand.BitGroup(group);
            return true;
        }

        return TryDecodeValue4(words, start, out operand, out int consumedBytes)
            && consumedBytes == 4;
    }

    /// <summary>
    /// Reports four words even for a two-word bit group, so the caller steps past the whole fixed
    /// slot.
    /// </summary>
    private static bool TryDecodeDTargetAddress4Fixed(
        ushort[] words,
        int start,
        out ValueOperand operand,
        out int consumed)
    {
        operand = default;
        consumed = 4;
        if (start + 3 >= words.Length)
        {
            return false;
        }

        if (TryDecodeKBitGroup2(words, start, out var group)
            && group.Width <= 32)
        {
            operand = ValueOperand.BitGroup(group);
            return true;
        }

        return TryDecodeAddress4(words, start, out operand, out consumed);
    }

    /// <summary>
    /// Float destinations must be registers, so both constants and bit groups are rejected.
    /// </summary>
    private static bool TryDecodeFloatAddress2(ushort[] words, int start, out ValueOperand operand)
    {
        if (!TryDecodeValue2(words, start, out operand))
        {
            return false;
        }

        return operand.Area is not ValueArea.Constant and not ValueArea.BitGroup;
    }

    /// <summary>
    /// Four-word float destination, built on TryDecodeFloatValue4 and checked the same way as
    /// TryDecodeFloatAddress2.
    /// </summary>
    private static bool TryDecodeFloatAddress4(
        ushort[] words,
        int start,
        out ValueOperand operand,
        out int consumed)
    {
        if (!TryDecodeFloatValue4(words, start, out operand, out consumed))
        {
            return false;
        }

        return operand.Area is not ValueArea.Constant and not ValueArea.BitGroup;
    }

    /// <summary>
    /// Resolves a word operand from the two tag bytes and the 16-bit payload, with the tags joined
    /// into header = family &lt;&lt; 8 | bank. The decoders run in this order: constants (16-bit
    /// only), indexed constants (16-bit only), indexed registers, then the fixed banks.
    /// </summary>
    private static bool TryDecodeWordOperand(
        ushort raw16,
        byte familyHigh,
        byte bankHigh,
        bool isDouble,
        out ValueOperand operand)
    {
        operand = default;
        ushort header = (ushort)((familyHigh << 8) | bankHigh);

        if (!isDouble)
        {
            if (header == 0x8080)
            {
                // 0x8080 is a signed constant and 0x8280 an unsigned one: raw16 0xFFFF gives -1
                // and 65535 respectively.
                operand = ValueOperand.FromConstant(unchecked((short)raw16));
                return true;
            }

            if (header == 0x8280)
            {
                operand = ValueOperand.FromConstant(raw16);
                return true;
            }
        }

        if (!isDouble && TryDecodeIndexedConstantOperand(raw16, header, out operand))
        {
            return true;
        }

        if (TryDecodeIndexedWordOperand(raw16, header, isDouble, out operand))
        {
            return true;
        }

        // Fixed banks store twice the register number, e.g. raw16 0x00C8 with header 0x8686 gives
        // number 100, which is D100.
        int number = raw16 / 2;
        switch (header)
        {
            case 0x8680:
                // Example: raw16 0x0038 gives number 28, which maps to D8028; other numbers map to
                // D8000 + number if below 512.
                if (number == 28)
                {
                    return TryMakeDOperand(8028, out operand);
                }

                if (number is >= 0 and < 512)
                {
                    return TryMakeDOperand(8000 + number, out operand);
                }

                return false;
            case 0x8682:
                operand = ValueOperand.Timer(number);
                return true;
            case 0x8684:
                operand = ValueOperand.Counter(DecodeCounterIndex(raw16));
                // DecodeCounterIndex returns -1 for an offset outside the counter range, so the
                // operand is built but rejected.
                return operand.Index >= 0;
            case 0x8686:
                return TryMakeDOperand(number, out operand);
            case 0x8688:
                return TryMakeDOperand(1000 + number, out operand);
            case 0x868A:
            case 0x8698:
                operand = ValueOperand.R(number);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Float counterpart of TryDecodeIndexedConstantOperand. Families 0x90 and 0x92 are indexed by
    /// V and 0xA0 and 0xA2 by Z. The low tag byte 0x80 to 0x87 gives register 0 to 7, and raw32 is
    /// kept as raw float bits.
    /// </summary>
    private static bool TryDecodeIndexedFloatConstantOperand(
        int raw32,
        ushort dataType,
        out ValueOperand operand)
    {
        operand = default;
        byte family = (byte)(dataType >> 8);
        byte index = (byte)(dataType & 0xFF);
        bool pointerFamily = family is 0x90 or 0x92 or 0xA0 or 0xA2;
        if (!pointerFamily || index is < 0x80 or > 0x87)
        {
            return false;
        }

        BitIndexKind indexKind = family is 0x90 or 0x92
            ? BitIndexKind.V
            : BitIndexKind.Z;
        operand = ValueOperand.FromRawFloatConstant(raw32, indexKind, index - 0x80);
        return true;
    }

    /// <summary>
    /// Indexed 16-bit constant with the same family and register rules. 0x90 and 0xA0 sign-extend
    /// the payload, while 0x92 and 0xA2 do not: raw16 0xFFFE gives -2 and 65534 respectively.
    /// </summary>
    private static bool TryDecodeIndexedConstantOperand(
        ushort raw16,
        ushort dataType,
        out ValueOperand operand)
    {
        operand = default;
        byte family = (byte)(dataType >> 8);
        byte index = (byte)(dataType & 0xFF);
        bool pointerFamily = family is 0x90 or 0x92 or 0xA0 or 0xA2;
        if (!pointerFamily || index is < 0x80 or > 0x87)
        {
            return false;
        }

        BitIndexKind indexKind = family is 0x90 or 0x92
            ? BitIndexKind.V
            : BitIndexKind.Z;
        bool signed = family is 0x90 or 0xA0;
        int raw = signed ? unchecked((short)raw16) : raw16;
        operand = ValueOperand.FromConstant(raw, indexKind, index - 0x80);
        return true;
    }

    /// <summary>
    /// Indexed register operand, with family 0x96 for V and 0xA6 for Z. In the low tag byte, 0x80
    /// to 0x8B, the even part selects the bank and an odd value adds 4 to the register. Payload
    /// bits 14 and 15 give the base register, and the halved payload masked to 13 bits gives the
    /// register number. Example: tag 0x87 selects the D bank with register bits plus 4.
    /// </summary>
    private static bool TryDecodeIndexedWordOperand(
        ushort raw16,
        ushort dataType,
        bool isDouble,
        out ValueOperand operand)
    {
        operand = default;
        byte family = (byte)(dataType >> 8);
        byte index = (byte)(dataType & 0xFF);
        if (family is not (0x96 or 0xA6) || index is < 0x80 or > 0x8B)
        {
            return false;
        }

        BitIndexKind indexKind = family == 0x96 ? BitIndexKind.V : BitIndexKind.Z;
        int register = ((raw16 >> 14) & 0x0003) + ((index & 1) != 0 ? 4 : 0);
        int number = raw16 / 2 & 0x1FFF;
        switch (index & 0xFE)
        {
            case 0x80:
                operand = ValueOperand.DRegister(8000 + number, indexKind, register);
                return true;
            case 0x82:
                operand = ValueOperand.Timer(number, indexKind, register);
                return true;
            case 0x84:
                operand = ValueOperand.CounterWord(number, indexKind, register);
                return true;
            case 0x86:
                operand = ValueOperand.DRegister(number, indexKind, register);
                return true;
            case 0x88:
                operand = ValueOperand.DRegister(1000 + number, indexKind, register);
                return true;
            case 0x8A:
                operand = ValueOperand.R(number, indexKind, register);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Turns a D register number into a PlcWord operand through the firmware map, and fails for
    /// numbers the map does not cover.
    /// </summary>
    private static bool TryMakeDOperand(int dNumber, out ValueOperand operand)
    {
        if (VirtualPlcFirmwareMap.TryMapDRegisterToWordIndex(dNumber, out int index))
        {
            operand = ValueOperand.PlcWord(index);
            return true;
        }

        operand = default;
        return false;
    }

    /// <summary>
    /// Halves the payload and accepts offsets 0 to 367. Offsets below 0x90 map one to one; above it
    /// two offsets share each counter, so offset 150 gives 144 + 3 = 147 and offset 367 gives 255.
    /// </summary>
    private static int DecodeCounterIndex(ushort raw16)
    {
        int offset = raw16 / 2;
        if (offset < 0 || offset >= 368)
        {
            return -1;
        }

        return offset < 0x90 ? offset : 0x90 + ((offset - 0x90) / 2);
    }

    /// <summary>
    /// Decodes a non-indexed timer or counter from its header word. Tag 0x06 holds timers 0 to 255
    /// and 0x07 holds timers 256 and up. Tag 0x0E holds counters, whose numbers above 199 take a
    /// 32-bit preset. Other counters and all timers take a two-word preset, for three words in
    /// total.
    /// </summary>
    private static bool TryDecodeTimerCounter(ushort[] words, int pos, out Instruction instruction, out int consumed)
    {
        instruction = default;
        consumed = 1;
        ushort header = words[pos];
        byte dataType = (byte)(header >> 8);
        if (dataType is not 0x06 and not 0x07 and not 0x0E)
        {
            return false;
        }

        // Example: header 0x0705 gives timer 0x0105 = 261.
        int number = dataType switch
        {
            0x06 => header & 0x00FF,
            0x07 => 0x0100 + (header & 0x00FF),
            _ => header & 0x00FF,
        };
        if (dataType == 0x0E && number > 0x00C7)
        {
            if (!TryDecodeValue4(words, pos + 1, out var presetLong, out int presetLongSize))
            {
                return false;
            }

            instruction = Instruction.Counter(
                pos * 2,
                number,
                presetLong,
                BitIndexKind.None,
                0,
                true);
            // The header word plus a preset of two or four words.
            consumed = 1 + presetLongSize;
            return true;
        }

        if (!TryDecodeValue2(words, pos + 1, out var preset))
        {
            return false;
        }

        instruction = dataType == 0x0E
            ? Instruction.Counter(pos * 2, number, preset, BitIndexKind.None, 0, false)
            : Instruction.Timer(pos * 2, number, preset, BitIndexKind.None, 0);
        consumed = 3;
        return true;
    }

    /// <summary>
    /// Decodes an indexed timer or counter: a header word, an index word, then the preset, with at
    /// least four words required. Timer tags 0x04 and 0x05 keep nine bits of number, so 0x0503
    /// gives 259. Counter tag 0x0C keeps eight bits, and counters above 199 get a 32-bit preset.
    /// </summary>
    private static bool TryDecodeIndexedTimerCounter(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;
        if (pos < 0 || pos + 3 >= words.Length)
        {
            return false;
        }

        ushort header = words[pos];
        byte dataType = (byte)(header >> 8);
        bool isTimer = dataType is 0x04 or 0x05;
        bool isCounter = dataType == 0x0C;
        if (!isTimer && !isCounter)
        {
            return false;
        }

        if (!TryDecodeTimerCounterIndex(
                words[pos + 1],
                out BitIndexKind indexKind,
                out int indexNumber))
        {
            return false;
        }

        int number = isTimer ? header & 0x01FF : header & 0x00FF;
        if (isCounter && number > 0x00C7)
        {
            if (!TryDecodeValue4(words, pos + 2, out ValueOperand presetLong, out int presetLongSize))
            {
                return false;
            }

            instruction = Instruction.Counter(
                pos * 2,
                number,
                presetLong,
                indexKind,
                indexNumber,
                true);
            // The header and index words plus a preset of two or four words.
            consumed = 2 + presetLongSize;
            return true;
        }

        if (!TryDecodeValue2(words, pos + 2, out ValueOperand preset))
        {
            return false;
        }

        instruction = isTimer
            ? Instruction.Timer(pos * 2, number, preset, indexKind, indexNumber)
            : Instruction.Counter(pos * 2, number, preset, indexKind, indexNumber, false);
        consumed = 4;
        return true;
    }

    /// <summary>
    /// Reads the index register of a timer or counter. The high byte is 0x80 for V or 0x82 for Z,
    /// and the low byte must have exactly one set bit, whose position is the register number.
    /// Example: 0x8210 gives Z4, while 0x8203 is rejected.
    /// </summary>
    private static bool TryDecodeTimerCounterIndex(
        ushort word,
        out BitIndexKind indexKind,
        out int indexNumber)
    {
        indexKind = BitIndexKind.None;
        indexNumber = 0;

        byte familyHigh = (byte)(word >> 8);
        byte indexValue = (byte)(word & 0xFF);
        // indexValue & (indexValue - 1) is zero only when a single bit is set.
        if (familyHigh is not (0x80 or 0x82)
            || indexValue == 0
            || (indexValue & (indexValue - 1)) != 0)
        {
            return false;
        }

        // Counts right shifts until the byte is empty, which gives the position of the single set
        // bit.
        while ((indexValue >>= 1) != 0)
        {
            indexNumber++;
        }

        indexKind = familyHigh == 0x80 ? BitIndexKind.V : BitIndexKind.Z;
        return true;
    }
}
