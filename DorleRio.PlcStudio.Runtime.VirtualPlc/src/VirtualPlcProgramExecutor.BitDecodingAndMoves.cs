/*
 * Turns packed program words into runtime opcodes and bit operands, and carries out the word-level
 * data instructions of the virtual PLC. Bit operands come in single-word forms, chosen by the high
 * byte, and two-word packed forms that can also carry an index register; TryDecodeOperandExtension
 * tries the packed form first and the single-word form second, and the reset and padded decoders
 * build on it. Every value read or write first passes the operand through ResolveValueOperand and
 * then branches on its area. A 32-bit value is kept as a low word and the next word up, except
 * counters from 200 upward, which have their own 32-bit storage. The only instance state used here
 * is the _edgeStates map behind EvaluateEdge.
 */
using System.Buffers.Binary;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Index 2 to 7 gives the plain contact ops and 10 to 15 their pulse versions, so 12 gives
    /// Andp. Indexes 8 and 9, and anything outside both bands, give Nop.
    /// </summary>
    private static RuntimeOp DecodeExpandedContactOp(int index) => index switch
    {
        2 => RuntimeOp.Ld,
        3 => RuntimeOp.Ldi,
        4 => RuntimeOp.And,
        5 => RuntimeOp.Ani,
        6 => RuntimeOp.Or,
        7 => RuntimeOp.Ori,
        10 => RuntimeOp.Ldp,
        11 => RuntimeOp.Ldf,
        12 => RuntimeOp.Andp,
        13 => RuntimeOp.Andf,
        14 => RuntimeOp.Orp,
        15 => RuntimeOp.Orf,
        _ => RuntimeOp.Nop,
    };

    /// <summary>
    /// Two index bands map to the same three coil ops, so 2 and 5 both give Out. Anything else
    /// gives Nop.
    /// </summary>
    private static RuntimeOp DecodeExpandedCoilOp(int index) => index switch
    {
        2 or 5 => RuntimeOp.Out,
        3 or 6 => RuntimeOp.Set,
        4 or 7 => RuntimeOp.Rst,
        _ => RuntimeOp.Nop,
    };

    /// <summary>
    /// Tries the single-word timer and counter prefixes first and reports one consumed word.
    /// Otherwise it uses the general extension decoder and accepts its result only when the area is
    /// T or C. When that decoder finds an operand in another area, the method returns false, but
    /// bit and consumed still hold the values it decoded.
    /// </summary>
    private static bool TryDecodeResetTimerCounterOperand(
        ushort[] words,
        int start,
        out BitOperand bit,
        out int consumed)
    {
        bit = default;
        consumed = 0;
        if (start < 0 || start >= words.Length)
        {
            return false;
        }

        ushort word = words[start];
        // The low byte is the element number inside a 256-wide page; for example 0x8705 resolves
        // to T261.
        int number = word & 0xFF;
        bool resolved = (word & 0xFF00) switch
        {
            0x8600 => BitOperand.TryCreate(BitArea.T, number, out bit),
            0x8700 => BitOperand.TryCreate(BitArea.T, 256 + number, out bit),
            0x8E00 => BitOperand.TryCreate(BitArea.C, number, out bit),
            _ => false,
        };
        if (resolved)
        {
            consumed = 1;
            return true;
        }

        resolved = TryDecodeOperandExtension(words, start, out bit, out consumed);
        if (resolved)
        {
            resolved = bit.Area is BitArea.T or BitArea.C;
        }

        return resolved;
    }

    /// <summary>
    /// The two-word packed form is tried before the single-word form, so it wins when both could
    /// match. For example, a first word with high byte 0x84 followed by a word with high byte 0x80
    /// is read as one packed operand that uses two words. A start index that is out of range fails
    /// with zero consumed.
    /// </summary>
    private static bool TryDecodeOperandExtension(ushort[] words, int start, out BitOperand bit, out int consumed)
    {
        bit = default;
        consumed = 0;
        if (start < 0 || start >= words.Length)
        {
            return false;
        }

        if (start + 1 < words.Length && TryDecodePackedBitOperand(words[start], words[start + 1], out bit))
        {
            consumed = 2;
            return true;
        }

        if (TryDecodeExpandedSingleWordBit(words[start], out bit))
        {
            consumed = 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Succeeds only for a two-word packed operand followed by two padding words, which is four
    /// words in all. An operand that decodes from a single word is rejected by the consumed check.
    /// </summary>
    private static bool TryDecodePaddedBit4(ushort[] words, int start, out BitOperand bit)
    {
        bit = default;
        if (start + 3 >= words.Length)
        {
            return false;
        }

        if (!TryDecodeOperandExtension(words, start, out bit, out int consumed) || consumed != 2)
        {
            return false;
        }

        return IsPaddingWord(words[start + 2]) && IsPaddingWord(words[start + 3]);
    }

    /// <summary>
    /// Maps a value from 0 to 4095 onto contiguous bands: S0 to S1023, X0 to X255, Y0 to Y255, T0
    /// to T511 over two bands, M0 to M1535, C0 to C255 and M8000 to M8255. For example, 1030
    /// becomes X6 and 3850 becomes M8010. Values outside 0 to 4095 fail with a default operand.
    /// </summary>
    private static bool TryDecodeBasicBitOperand(int data, out BitOperand bit)
    {
        if (data is >= 0 and <= 1023)
        {
            return BitOperand.TryCreate(BitArea.S, data, out bit);
        }

        if (data is >= 1024 and <= 1279)
        {
            return BitOperand.TryCreate(BitArea.X, data - 1024, out bit);
        }

        if (data is >= 1280 and <= 1535)
        {
            return BitOperand.TryCreate(BitArea.Y, data - 1280, out bit);
        }

        if (data is >= 1536 and <= 1791)
        {
            return BitOperand.TryCreate(BitArea.T, data - 1536, out bit);
        }

        if (data is >= 1792 and <= 2047)
        {
            return BitOperand.TryCreate(BitArea.T, 256 + data - 1792, out bit);
        }

        if (data is >= 2048 and <= 3583)
        {
            return BitOperand.TryCreate(BitArea.M, data - 2048, out bit);
        }

        if (data is >= 3584 and <= 3839)
        {
            return BitOperand.TryCreate(BitArea.C, data - 3584, out bit);
        }

        if (data is >= 3840 and <= 4095)
        {
            return BitOperand.TryCreate(BitArea.M, 8000 + data - 3840, out bit);
        }

        bit = default;
        return false;
    }

    /// <summary>
    /// Two wide ranges are checked before the page table. 0x8000 to 0x83FF gives S0 to S1023, and
    /// 0xA800 to 0xBFFF gives M1536 to M7679, so 0xA900 becomes M1792. These ranges do not overlap
    /// the high bytes 0x84 to 0x90 that the table handles.
    /// </summary>
    private static bool TryDecodeExpandedSingleWordBit(ushort word, out BitOperand bit)
    {
        if (word is >= 0x8000 and <= 0x83FF)
        {
            return BitOperand.TryCreate(BitArea.S, word - 0x8000, out bit);
        }

        if (word is >= 0xA800 and <= 0xBFFF)
        {
            return BitOperand.TryCreate(BitArea.M, word - 0xA200, out bit);
        }

        // Each table high byte selects a 256-element page, and the low byte is added to its base.
        // For example, 0x8C10 becomes M1040 and 0x9005 becomes M8261.
        int number = word & 0xFF;
        return (word & 0xFF00) switch
        {
            0x8400 => BitOperand.TryCreate(BitArea.X, number, out bit),
            0x8500 => BitOperand.TryCreate(BitArea.Y, number, out bit),
            0x8600 => BitOperand.TryCreate(BitArea.T, number, out bit),
            0x8700 => BitOperand.TryCreate(BitArea.T, 256 + number, out bit),
            0x8800 => BitOperand.TryCreate(BitArea.M, number, out bit),
            0x8900 => BitOperand.TryCreate(BitArea.M, 256 + number, out bit),
            0x8A00 => BitOperand.TryCreate(BitArea.M, 512 + number, out bit),
            0x8B00 => BitOperand.TryCreate(BitArea.M, 768 + number, out bit),
            0x8C00 => BitOperand.TryCreate(BitArea.M, 1024 + number, out bit),
            0x8D00 => BitOperand.TryCreate(BitArea.M, 1280 + number, out bit),
            0x8E00 => BitOperand.TryCreate(BitArea.C, number, out bit),
            0x8F00 => BitOperand.TryCreate(BitArea.M, 8000 + number, out bit),
            0x9000 => BitOperand.TryCreate(BitArea.M, 8256 + number, out bit),
            _ => FailBit(out bit),
        };
    }

    /// <summary>
    /// The high byte of the first word is a type tag and the high byte of the second word is a
    /// marker. The two low bytes join into raw16, with the first word's low byte as its low half.
    /// For example, 0x8410 followed by 0x8004 gives tag 0x84, marker 0x80 and raw16 0x0410, which
    /// is 1040, which maps to X16.
    /// </summary>
    private static bool TryDecodePackedBitOperand(ushort word0, ushort word1, out BitOperand bit)
    {
        byte area = (byte)(word0 >> 8);
        byte second = (byte)(word1 >> 8);
        byte low = (byte)(word0 & 0xFF);
        byte third = (byte)(word1 & 0xFF);
        ushort raw16 = (ushort)(low | (third << 8));

        // In the indexed forms, the low 14 bits of raw16 give the base bit. The top two bits of
        // raw16, plus bit 0 of the marker as a third bit, give an index number from 0 to 7. Tag
        // 0x94 selects a word index and tag 0xA4 a double-word index. For example, raw16 0xC410
        // with marker 0x81 gives base X16 and index 3 | 4 = 7.
        if ((area == 0x94 || area == 0xA4) && second is 0x80 or 0x81)
        {
            if (!TryDecodePackedBitRaw((ushort)(raw16 & 0x3FFF), out var baseBit))
            {
                bit = default;
                return false;
            }

            var indexKind = area == 0x94 ? BitIndexKind.Word : BitIndexKind.DoubleWord;
            int indexByte = (raw16 >> 14) & 0x03 | ((second & 0x01) != 0 ? 0x04 : 0);
            return BitOperand.TryCreate(baseBit.Area, baseBit.Number, indexKind, indexByte, out bit);
        }

        // If the raw value falls in no band, control falls through to the checks below; they need
        // tag 0x80, so the result is failure.
        if (area == 0x84 && second == 0x80)
        {
            if (TryDecodePackedBitRaw(raw16, out bit))
            {
                return true;
            }
        }

        // Tag 0x80 accepts S operands only, from two bands: 0x0700 to 0x07FF gives S0 to S255, and
        // 0x8000 to 0x83FF gives S0 to S1023.
        if (area == 0x80 && second == 0x80)
        {
            if (raw16 is >= 0x0700 and <= 0x07FF)
            {
                return BitOperand.TryCreate(BitArea.S, raw16 - 0x0700, out bit);
            }

            if (raw16 is >= 0x8000 and <= 0x83FF)
            {
                return BitOperand.TryCreate(BitArea.S, raw16 - 0x8000, out bit);
            }
        }

        bit = default;
        return false;
    }

    /// <summary>
    /// Uses the same eight bands as TryDecodeBasicBitOperand plus a ninth band. In that band,
    /// 0x2800 to 0x3FFF maps to M1536 to M7679, the same M range that the 0xA800 single-word form
    /// reaches. Indexed callers mask raw16 to 14 bits first, so 0x3FFF is the largest value they
    /// can pass.
    /// </summary>
    private static bool TryDecodePackedBitRaw(ushort raw16, out BitOperand bit)
    {
        if (raw16 is >= 0 and <= 1023)
        {
            return BitOperand.TryCreate(BitArea.S, raw16, out bit);
        }

        if (raw16 is >= 1024 and <= 1279)
        {
            return BitOperand.TryCreate(BitArea.X, raw16 - 1024, out bit);
        }

        if (raw16 is >= 1280 and <= 1535)
        {
            return BitOperand.TryCreate(BitArea.Y, raw16 - 1280, out bit);
        }

        if (raw16 is >= 1536 and <= 1791)
        {
            return BitOperand.TryCreate(BitArea.T, raw16 - 1536, out bit);
        }

        if (raw16 is >= 1792 and <= 2047)
        {
            return BitOperand.TryCreate(BitArea.T, 256 + raw16 - 1792, out bit);
        }

        if (raw16 is >= 2048 and <= 3583)
        {
            return BitOperand.TryCreate(BitArea.M, raw16 - 2048, out bit);
        }

        if (raw16 is >= 3584 and <= 3839)
        {
            return BitOperand.TryCreate(BitArea.C, raw16 - 3584, out bit);
        }

        if (raw16 is >= 3840 and <= 4095)
        {
            return BitOperand.TryCreate(BitArea.M, 8000 + raw16 - 3840, out bit);
        }

        if (raw16 is >= 0x2800 and <= 0x3FFF)
        {
            return BitOperand.TryCreate(BitArea.M, raw16 - 0x2200, out bit);
        }

        bit = default;
        return false;
    }

    /// <summary>
    /// Reads a constant only when both words carry the 0x80 tag. The two low bytes form a signed
    /// 16-bit value, and a negative value is clamped to 0. For example, 0x8064 and 0x8000 give 100,
    /// while 0x80FF and 0x80FF give -1, which becomes 0. Any other tag also gives 0.
    /// </summary>
    private static int DecodePresetValue(ushort word0, ushort word1)
    {
        byte area0 = (byte)(word0 >> 8);
        byte area1 = (byte)(word1 >> 8);
        byte low = (byte)(word0 & 0xFF);
        byte high = (byte)(word1 & 0xFF);
        ushort value = (ushort)(low | (high << 8));

        if (area0 == 0x80 && area1 == 0x80)
        {
            return Math.Max(0, (int)(short)value);
        }

        return 0;
    }

    private static bool IsPaddingWord(ushort word) => word is 0x8000 or 0;

    // Only an instruction boundary count is safe to skip. A fixed
    // unknown length could desynchronise every following instruction.
    private static int EstimateUnsupportedInstructionWords(ushort[] words, int pos)
    {
        // The scan is capped at 20 words and at the end of the program.
        int end = Math.Min(words.Length, pos + 20);
        // Returns the distance to the first word after pos that looks like a boundary. A match at
        // pos + 4 returns 4, so the result lies between 1 and 19. When nothing in the window
        // matches, only the current word is skipped.
        for (int scan = pos + 1; scan < end; scan++)
        {
            if (LooksLikeInstructionBoundary(words[scan]))
            {
                return scan - pos;
            }
        }

        return 1;
    }

    /// <summary>
    /// A heuristic in which any single matching test is enough. The top-nibble test accepts every
    /// word from 0x2000 to 0x7FFF and every word from 0xC000 up. Words with top nibble 8 to 11, the
    /// range the operand encodings use, pass only through the 0xB0 to 0xB2 prefixes or the final
    /// table.
    /// </summary>
    private static bool LooksLikeInstructionBoundary(ushort word)
    {
        if (word is 0 or 0x000F or 0x001C or 0x07FF or >= 0xFF8 and <= 0xFFF or >= 0xFFF8)
        {
            return true;
        }

        if (word is >= 2 and <= 7)
        {
            return true;
        }

        byte opcode = (byte)(word >> 8);
        if (opcode is 0x06 or 0x07 or 0x0E)
        {
            return true;
        }

        int loadMode = (word >> 12) & 0x0F;
        if (loadMode is >= 2 and <= 7 or >= 12 and <= 15)
        {
            return true;
        }

        // Common GX/FX instruction IDs that the compiler may know as a
        // following instruction word.
        if (word is >= 0x01C2 and <= 0x01CF
            or >= 0x0200 and <= 0x020D
            or >= 0x0264 and <= 0x0267
            or >= 0x03C2 and <= 0x03CF)
        {
            return true;
        }

        if ((word & 0xFF00) is 0xB000 or 0xB100 or 0xB200)
        {
            return true;
        }

        // The final table looks only at the low 12 bits, so a listed number matches whatever the
        // top nibble holds.
        int instructionNumber = word & 0x0FFF;
        return instructionNumber is
            0x008 or 0x009 or 0x00A or 0x00B or 0x00C or 0x00D or 0x00E or 0x00F
            or 0x010 or 0x011 or 0x012 or 0x014 or 0x016 or 0x018 or 0x01A
            or 0x01E or 0x020 or 0x022 or 0x024 or 0x025 or 0x026 or 0x027
            or 0x028 or 0x029 or 0x02A or 0x02C or 0x02D or 0x02E or 0x030
            or 0x031 or 0x032 or 0x033 or 0x034 or 0x035 or 0x036 or 0x037
            or 0x038 or 0x039 or 0x03A or 0x03B or 0x03C or 0x03D or 0x03E
            or 0x03F or 0x040 or 0x041 or 0x042 or 0x043 or 0x044 or 0x045
            or 0x046 or 0x047 or 0x048 or 0x049 or 0x04A or 0x04B or 0x04C
            or 0x04D or 0x04E or 0x04F or 0x050 or 0x051 or 0x052 or 0x053 or 0x054
            or 0x056 or 0x058 or 0x05A or 0x05C or 0x05E or 0x060 or 0x062
            or 0x064 or 0x066 or 0x067 or 0x068 or 0x069 or 0x06A or 0x06B
            or 0x070 or 0x071 or 0x072 or 0x073 or 0x080 or 0x081 or 0x082
            or 0x083 or 0x084 or 0x086 or 0x087 or 0x088 or 0x08A or 0x08B
            or 0x094 or 0x09C or 0x09D or 0x09E or 0x09F or 0x0AC or 0x0AD
            or 0x0AE or 0x0AF or 0x0B2 or 0x0B3 or 0x0B4 or 0x0B6 or 0x0B8
            or 0x0BE or 0x0DC or 0x0DE or 0x0ED or 0x0EF or 0x0F1 or 0x0F9
            or 0x0FB or 0x101 or 0x103 or 0x105 or 0x107 or 0x109 or 0x10B
            or 0x10D or 0x10F or 0x111 or 0x112 or 0x113 or 0x115 or 0x117
            or 0x119 or 0x11B or 0x11D or 0x11F or 0x121 or 0x123 or 0x128
            or 0x129 or 0x12A or 0x12C or 0x12E or 0x130 or 0x136 or 0x137
            or 0x148 or 0x149 or 0x14A or 0x14B or 0x14C or 0x14D or 0x14E
            or 0x14F or 0x164 or 0x165 or 0x166 or 0x167 or 0x180 or 0x188
            or 0x1B8 or 0x1BA or 0x1BC or 0x210 or 0x211 or 0x212 or 0x213
            or 0x214 or 0x215 or 0x216 or 0x217 or 0x218 or 0x219 or 0x21A
            or 0x21B or 0x22A or 0x22B or 0x238;
    }

    // Edge operands use byte_offset * 8 plus a conversion kind. Keep
    // separate slots for VLDP and VLDF so shared operands cannot alias.
    private bool EvaluateEdge(int offsetBytes, EdgeStateKind kind, bool current, bool rising)
    {
        // Builds the key from the byte offset shifted left by three with the kind in the low three
        // bits. For example, offset 5 with kind 1 gives 41. Keys stay distinct only while the kind
        // values fit in three bits. A key seen for the first time reads its previous state as
        // false, so a true input on the first evaluation counts as a rising edge. The new state is
        // stored before returning, so each call moves that key's history forward.
        int key = (offsetBytes << 3) | (int)kind;
        _edgeStates.TryGetValue(key, out bool previous);
        _edgeStates[key] = current;
        return rising ? current && !previous : !current && previous;
    }

    /// <summary>
    /// The range tests depend on the declaration order of RuntimeOp. Adding a member between Ld and
    /// Mps, or between CompareLd and CompareOr, adds it to this set.
    /// </summary>
    private static bool IsScanControlSensitiveLogic(RuntimeOp code) =>
        code is (>= RuntimeOp.Ld and <= RuntimeOp.Mps)
            or (>= RuntimeOp.CompareLd and <= RuntimeOp.CompareOr);

    /// <summary>
    /// Writes false to each listed bit in list order; the list itself is left unchanged.
    /// </summary>
    private static void ClearActiveStlStates(
        VirtualPlcMemory memory,
        IReadOnlyList<BitOperand> activeStlBits)
    {
        for (int index = 0; index < activeStlBits.Count; index++)
        {
            WriteBit(memory, activeStlBits[index], false);
        }
    }

    private static bool ReadBit(VirtualPlcMemory memory, BitOperand bit)
    {
        // The index register is applied before reading. A bit that is invalid after resolution
        // reads as false instead of touching memory.
        bit = ResolveIndexedBit(memory, bit, bit.IndexKind, bit.IndexNumber);
        return bit.IsValid && memory.GetFirmwareBit(bit.BitAddress);
    }

    private static bool EvaluateCompare(VirtualPlcMemory memory, Instruction instruction)
    {
        // Single-word operands are sign-extended, so 0xFFFF compares as -1 and is less than 0.
        // Double operands are compared as signed 32-bit values.
        int left = instruction.IsDouble ? ReadInt32(memory, instruction.Left) : unchecked((short)ReadInt16(memory, instruction.Left));
        int right = instruction.IsDouble ? ReadInt32(memory, instruction.Right) : unchecked((short)ReadInt16(memory, instruction.Right));
        // A compare kind not listed here evaluates to false.
        return instruction.Compare switch
        {
            CompareKind.Equal => left == right,
            CompareKind.Greater => left > right,
            CompareKind.Less => left < right,
            CompareKind.NotEqual => left != right,
            CompareKind.LessOrEqual => left <= right,
            CompareKind.GreaterOrEqual => left >= right,
            _ => false,
        };
    }

    private static ushort ReadInt16(VirtualPlcMemory memory, ValueOperand operand)
    {
        operand = ResolveValueOperand(memory, operand, isDouble: false);
        // A constant keeps only its low 16 bits, so 70000 reads as 4464. A bit group yields the
        // low 16 bits of its value. Any area not listed reads 0.
        return operand.Area switch
        {
            ValueArea.Constant => unchecked((ushort)operand.Literal),
            ValueArea.BitGroup => unchecked((ushort)ReadBitGroup32(
                memory,
                operand.Bit,
                0,
                operand.BitWidth)),
            ValueArea.PlcWord => memory.GetRawWord(operand.Index),
            ValueArea.Timer => memory.GetTimer(operand.Index),
            ValueArea.Counter => memory.GetCounter(operand.Index),
            ValueArea.R => memory.GetR(operand.Index),
            _ => 0,
        };
    }

    private static int ReadInt32(VirtualPlcMemory memory, ValueOperand operand)
    {
        operand = ResolveValueOperand(memory, operand, isDouble: true);
        if (operand.Area == ValueArea.Constant)
        {
            return operand.Literal;
        }

        if (operand.Area == ValueArea.BitGroup)
        {
            return unchecked((int)ReadBitGroup32(memory, operand.Bit, 0, operand.BitWidth));
        }

        // Counters from 200 upward have native 32-bit storage, so they are read as one value
        // instead of as two words.
        if (operand.Area == ValueArea.Counter && operand.Index >= 200)
        {
            return memory.GetCounter32(operand.Index);
        }

        // Other areas combine the word at Index as the low half with the word at Index + 1 as the
        // high half. For example, D10 = 0x0001 and D11 = 0x0002 give 0x00020001, which is 131073.
        ushort low = ReadInt16(memory, operand);
        ushort high = operand.Area switch
        {
            ValueArea.PlcWord => memory.GetRawWord(operand.Index + 1),
            ValueArea.R => memory.GetR(operand.Index + 1),
            ValueArea.Timer => memory.GetTimer(operand.Index + 1),
            ValueArea.Counter => memory.GetCounter(operand.Index + 1),
            _ => (ushort)0,
        };

        return (high << 16) | low;
    }

    private static void WriteInt16(VirtualPlcMemory memory, ValueOperand operand, ushort value)
    {
        operand = ResolveValueOperand(memory, operand, isDouble: false);
        // Constants and any area not listed have no case here, so a write to them is dropped
        // without any signal.
        switch (operand.Area)
        {
            case ValueArea.BitGroup:
                WriteBitGroup32(memory, operand.Bit, 0, operand.BitWidth, value);
                break;
            case ValueArea.PlcWord:
                memory.SetRawWord(operand.Index, value);
                break;
            case ValueArea.Timer:
                memory.SetTimer(operand.Index, value);
                break;
            case ValueArea.Counter:
                memory.SetCounter(operand.Index, value);
                break;
            case ValueArea.R:
                memory.SetR(operand.Index, value);
                break;
        }
    }

    private static void WriteInt32(VirtualPlcMemory memory, ValueOperand operand, int value)
    {
        operand = ResolveValueOperand(memory, operand, isDouble: true);
        if (operand.Area == ValueArea.BitGroup)
        {
            WriteBitGroup32(memory, operand.Bit, 0, operand.BitWidth, unchecked((uint)value));
            return;
        }

        if (operand.Area == ValueArea.Counter && operand.Index >= 200)
        {
            memory.SetCounter32(operand.Index, value);
            return;
        }

        // The low word is written first, then the high word to the operand one position higher.
        // The second write is skipped when that offset operand resolves to a constant.
        WriteInt16(memory, operand, unchecked((ushort)(value & 0xFFFF)));
        ValueOperand second = OffsetOperand(operand, 1);
        if (second.Area != ValueArea.Constant)
        {
            WriteInt16(memory, second, unchecked((ushort)((value >> 16) & 0xFFFF)));
        }
    }

    private static float ReadFloat32(VirtualPlcMemory memory, ValueOperand operand)
    {
        operand = ResolveValueOperand(memory, operand, isDouble: true);
        if (operand.Area == ValueArea.Constant)
        {
            // MOVP preserves numeric values; only raw literal kinds — including raw D data-table float bits — name bits.
            return operand.AddressKind == ValueAddressKind.RawFloatBits
                ? BitConverter.Int32BitsToSingle(operand.Literal)
                : operand.Literal;
        }

        // A memory operand always reinterprets its 32 bits as an IEEE single, using the same word
        // pairing as ReadInt32.
        return BitConverter.Int32BitsToSingle(ReadInt32(memory, operand));
    }

    private static void WriteFloat32(VirtualPlcMemory memory, ValueOperand operand, float value) =>
        WriteInt32(memory, operand, BitConverter.SingleToInt32Bits(value));

    private static void ExecuteIncrement(VirtualPlcMemory memory, Instruction instruction, int delta)
    {
        if (instruction.IsDouble)
        {
            int value = ReadInt32(memory, instruction.Left) + delta;
            WriteInt32(memory, instruction.Left, value);
        }
        else
        {
            // The 16-bit path sign-extends, adds the delta and truncates back to 16 bits, so 32767
            // + 1 is stored as 0x8000, which is -32768.
            short value = unchecked((short)ReadInt16(memory, instruction.Left));
            WriteInt16(memory, instruction.Left, unchecked((ushort)(value + delta)));
        }
    }

    private static void ExecuteComplement(VirtualPlcMemory memory, Instruction instruction)
    {
        if (instruction.IsDouble)
        {
            // Reads the source from Left and writes the complement to Right; in the 16-bit case
            // the sign is not involved.
            WriteInt32(memory, instruction.Right, ~ReadInt32(memory, instruction.Left));
        }
        else
        {
            WriteInt16(memory, instruction.Right, unchecked((ushort)~ReadInt16(memory, instruction.Left)));
        }
    }

    // GX SMOV is 1-based, nibble-addressed and non-wrapping. A count of
    // zero is a no-op; an invalid range asserts M8067 and writes nothing.
    private static void ExecuteSmov(VirtualPlcMemory memory, Instruction instruction)
    {
        // Left is the source word, Right the source start digit, Third the digit count, Fourth the
        // destination word and Fifth the destination start digit. The start, count and destination
        // start are read as signed values.
        ushort source = ReadInt16(memory, instruction.Left);
        int start = unchecked((short)ReadInt16(memory, instruction.Right));
        int count = unchecked((short)ReadInt16(memory, instruction.Third));
        int destinationStart = unchecked((short)ReadInt16(memory, instruction.Fifth));
        if (count <= 0)
        {
            return;
        }

        if (!IsSmovRangeValid(start, count) || !IsSmovRangeValid(destinationStart, count))
        {
            memory.SetM(8067, true);
            return;
        }

        // When M8168 is set, digits are copied as raw nibbles. Item n copies source nibble start -
        // 1 - n into destination nibble destinationStart - 1 - n. For example, start 4, count 2
        // and destination start 3 copy nibble 3 to nibble 2, then nibble 2 to nibble 1.
        bool binary = memory.GetM(8168);
        if (binary)
        {
            for (int item = 0; item < count; item++)
            {
                int sourceShift = (start - 1 - item) * 4;
                int destinationIndex = destinationStart - 1 - item;
                // The destination is read again for each nibble, so every pass builds on the
                // previous write. The clear mask is indexed by the destination nibble position,
                // which is 0 to 3.
                ushort destination = ReadInt16(memory, instruction.Fourth);
                int nibble = (source >> sourceShift) & 0x0F;
                destination = unchecked((ushort)(destination & SmovNibbleClearMasks[destinationIndex]
                    | (nibble << (destinationIndex * 4))));
                WriteInt16(memory, instruction.Fourth, destination);
            }

            return;
        }

        // In decimal mode the source must fit in four decimal digits. The destination is not
        // range-checked and is read unsigned.
        if (source > 9999)
        {
            memory.SetM(8067, true);
            return;
        }

        for (int item = 0; item < count; item++)
        {
            int sourceIndex = start - 1 - item;
            int destinationIndex = destinationStart - 1 - item;
            int sourcePower = SmovDecimalPowers[sourceIndex];
            int destinationPower = SmovDecimalPowers[destinationIndex];
            int digit = (source / sourcePower) % 10;
            int replacement = destinationPower * 10;
            int destination = ReadInt16(memory, instruction.Fourth);
            // The digits above the target position and the digits below it are kept, and only the
            // digit at destinationPower is replaced with the copied digit.
            int replaced = ((destination / replacement) * replacement)
                + digit * destinationPower
                + destination % destinationPower;
            WriteInt16(memory, instruction.Fourth, unchecked((ushort)replaced));
        }
    }

    /// <summary>
    /// Also requires count to be no greater than start, so a copy never runs past the lowest digit;
    /// for example, start 2 with count 3 is rejected.
    /// </summary>
    private static bool IsSmovRangeValid(int start, int count) => start is >= 1 and <= 4
        && count is >= 1 and <= 4
        && count <= start;

    private static void ExecuteBlockMove(VirtualPlcMemory memory, Instruction instruction)
    {
        // A count of zero or less returns before any read or write.
        int count = ReadPositiveCount(memory, instruction.Third, false);
        if (count <= 0)
        {
            return;
        }

        // All source words are buffered before any write, so overlapping source and destination
        // ranges copy the original values whichever way they overlap.
        ushort[] values = new ushort[count];
        for (int index = 0; index < count; index++)
        {
            values[index] = ReadInt16(memory, OffsetOperand(instruction.Left, index));
        }

        for (int index = 0; index < count; index++)
        {
            ValueOperand target = OffsetOperand(instruction.Right, index);
            // Copying stops at the first target that resolves to a constant. Earlier writes stay
            // in place.
            if (target.Area == ValueArea.Constant)
            {
                break;
            }

            WriteInt16(memory, target, values[index]);
        }
    }

    private static void ExecuteFillMove(VirtualPlcMemory memory, Instruction instruction)
    {
        int count = ReadPositiveCount(memory, instruction.Third, instruction.IsDouble);
        if (count <= 0)
        {
            return;
        }

        // The source is read once. In 32-bit mode each element takes two words, so a count of 3
        // starting at D100 fills D100, D102 and D104.
        if (instruction.IsDouble)
        {
            int value = ReadInt32(memory, instruction.Left);
            for (int index = 0; index < count; index++)
            {
                ValueOperand target = OffsetOperand(instruction.Right, index * 2);
                if (target.Area == ValueArea.Constant)
                {
                    break;
                }

                WriteInt32(memory, target, value);
            }

            return;
        }

        ushort source = ReadInt16(memory, instruction.Left);
        for (int index = 0; index < count; index++)
        {
            ValueOperand target = OffsetOperand(instruction.Right, index);
            if (target.Area == ValueArea.Constant)
            {
                break;
            }

            WriteInt16(memory, target, source);
        }
    }

    private static void ExecuteExchange(VirtualPlcMemory memory, Instruction instruction)
    {
        if (instruction.IsDouble)
        {
            // Both operands are read before either one is written, so the swap works even when the
            // two overlap.
            int left = ReadInt32(memory, instruction.Left);
            int right = ReadInt32(memory, instruction.Right);
            WriteInt32(memory, instruction.Left, right);
            WriteInt32(memory, instruction.Right, left);
            return;
        }

        ushort leftWord = ReadInt16(memory, instruction.Left);
        ushort rightWord = ReadInt16(memory, instruction.Right);
        WriteInt16(memory, instruction.Left, rightWord);
        WriteInt16(memory, instruction.Right, leftWord);
    }

    private static void ExecuteSwap(VirtualPlcMemory memory, Instruction instruction)
    {
        if (instruction.IsDouble)
        {
            // Swaps the bytes within each 16-bit half rather than reversing all four bytes:
            // 0x11223344 becomes 0x22114433.
            uint value = unchecked((uint)ReadInt32(memory, instruction.Left));
            uint swapped = ((value & 0x00FF0000u) << 8)
                | ((value & 0xFF000000u) >> 8)
                | ((value & 0x000000FFu) << 8)
                | ((value & 0x0000FF00u) >> 8);
            WriteInt32(memory, instruction.Left, unchecked((int)swapped));
            return;
        }

        ushort word = ReadInt16(memory, instruction.Left);
        // A single word has its two bytes exchanged, so 0x1234 becomes 0x3412.
        ushort swappedWord = unchecked((ushort)(((word & 0x00FF) << 8) | ((word & 0xFF00) >> 8)));
        WriteInt16(memory, instruction.Left, swappedWord);
    }

    private static void ExecuteBcd(VirtualPlcMemory memory, Instruction instruction)
    {
        long value = instruction.IsDouble
            ? unchecked((int)ReadInt32(memory, instruction.Left))
            : unchecked((short)ReadInt16(memory, instruction.Left));
        // Negative values and values above the digit limit set M8067 and write nothing. The limit
        // is 9999 for single words and 99,999,999 for doubles.
        long maxValue = instruction.IsDouble ? 99_999_999L : 9_999L;
        if (value < 0 || value > maxValue)
        {
            memory.SetM(8067, true);
            return;
        }

        long bcd = 0;
        int digits = instruction.IsDouble ? 8 : 4;
        // Each pass puts the lowest decimal digit into the next nibble up, so 1234 becomes 0x1234.
        for (int digit = 0; digit < digits; digit++)
        {
            bcd |= (value % 10) << (digit * 4);
            value /= 10;
        }

        if (instruction.IsDouble)
        {
            WriteInt32(memory, instruction.Right, unchecked((int)bcd));
        }
        else
        {
            WriteInt16(memory, instruction.Right, unchecked((ushort)bcd));
        }
    }
}
