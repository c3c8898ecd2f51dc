/*
 * Decodes program words into runtime `Instruction` records, one instruction per call starting at
 * the word index `pos`. It covers flow and master-control opcodes, single-word typed contact and
 * coil words, standalone logic and stack words, and expanded contact and coil forms. Each decoder
 * returns false on an unrecognised or truncated word, leaving `instruction` as default and
 * `consumed` at 1. On success, `consumed` tells how many words the instruction spans. The recorded
 * offset is always the byte position `pos * 2`, because each word is two bytes.
 */
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Word `pos` is matched exactly for master control, and otherwise on its low 12 bits.
    /// `consumed` is set to 1 up front, so the single-word cases (`Sret`, `Iret`, `Ei`, `Di`,
    /// `Next`) leave it unchanged.
    /// </summary>
    private static bool TryDecodeFlowInstruction(ushort[] words, int pos, out Instruction instruction, out int consumed)
    {
        instruction = default;
        consumed = 1;
        var word = words[pos];

        // `Mc` is laid out as the opcode, then a level word, then an operand extension starting at
        // `pos + 2`. `consumed` is therefore 2 plus the extension's word count.
        if (word == 0x000A || word == 0x020A)
        {
            if (pos + 1 >= words.Length || !TryDecodeOperandExtension(words, pos + 2, out var operand, out var extra))
            {
                return false;
            }
            // The level is passed as the last constructor argument; `Mc` also carries a bit
            // operand.
            var levelOperand = DecodeMasterControlLevel(words[pos + 1]);
            instruction = new Instruction(
                RuntimeOp.Mc,
                pos * 2,
                operand,
                0,
                -1,
                -1,
                CompareKind.Unsupported,
                default,
                default,
                false,
                default,
                default,
                default,
                default,
                levelOperand);
            consumed = 2 + extra;
            return true;
        }

        // `Mcr` has only the opcode and a level word, so it always consumes exactly 2 words.
        if (word == 0x000B || word == 0x020B)
        {
            if (pos + 1 >= words.Length)
            {
                return false;
            }
            var levelOperand = DecodeMasterControlLevel(words[pos + 1]);
            instruction = new Instruction(
                RuntimeOp.Mcr,
                pos * 2,
                default,
                0,
                -1,
                -1,
                CompareKind.Unsupported,
                default,
                default,
                false,
                default,
                default,
                default,
                default,
                levelOperand);
            consumed = 2;
            return true;
        }

        // Masking drops the top nibble, so for example 0x1010 and 0x0010 both decode as `Cj`.
        var opWord = (ushort)(words[pos] & 0x0FFF);
        switch (opWord)
        {
            case 0x0010:
            {
                // The jump target is read from the two words after the opcode, which gives
                // `consumed` = 3.
                if (!TryDecodePointerImmediate2(words, pos + 1, out var pointerAddress))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Cj, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, pointerAddress);
                consumed = 3;
                return true;
            }
            case 0x0012:
            {
                if (!TryDecodePointerImmediate2(words, pos + 1, out var pointerAddress))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Call, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, pointerAddress);
                consumed = 3;
                return true;
            }
            case 0x0014:
            {
                instruction = new Instruction(RuntimeOp.Sret, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, -1, -1);
                return true;
            }
            case 0x0016:
            {
                instruction = new Instruction(RuntimeOp.Iret, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, -1, -1);
                return true;
            }
            case 0x0018:
            {
                instruction = new Instruction(RuntimeOp.Ei, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, -1, -1);
                return true;
            }
            case 0x001A:
            {
                instruction = new Instruction(RuntimeOp.Di, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, -1, -1);
                return true;
            }
            case 0x0020:
            {
                // `For` takes a two-word value and stores it in the value slot, not in the
                // trailing pointer argument used by `Cj`/`Call`.
                if (!TryDecodeValue2(words, pos + 1, out var labelValue))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.For, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, labelValue, default, false, default, default, default, default);
                consumed = 3;
                return true;
            }
            case 0x0022:
            {
                instruction = new Instruction(RuntimeOp.Next, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default, default, default, default, -1, -1);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// The top nibble selects the operation and the low 12 bits are the payload. For example,
    /// 0x2005 gives type 2 → `Ld` with payload 0x005.
    /// </summary>
    private static bool TryDecodeTypedSingleWord(ushort[] words, int pos, out Instruction instruction, out int consumed)
    {
        instruction = default;
        consumed = 1;

        var word = words[pos];
        var type = (word >> 12) & 0x0F;
        var payload = word & 0x0FFF;
        // `Nop` is used only as a "not recognised" marker here. Types 0x0, 0x1 and 0x8–0xB, and
        // unknown 0xF payloads, all fail.
        var op = type switch
        {
            0x2 => RuntimeOp.Ld,
            0x3 => RuntimeOp.Ldi,
            0x4 => RuntimeOp.And,
            0x5 => RuntimeOp.Ani,
            0x6 => RuntimeOp.Or,
            0x7 => RuntimeOp.Ori,
            0xC => RuntimeOp.Out,
            0xD => RuntimeOp.Set,
            0xE => RuntimeOp.Rst,
            0xF => payload switch
            {
                0x0FF8 => RuntimeOp.Anb,
                0x0FF9 => RuntimeOp.Orb,
                0x00FA or 0x0FFA => RuntimeOp.Mps,
                0x00FB or 0x0FFB => RuntimeOp.Mrd,
                0x00FC or 0x0FFC => RuntimeOp.Mpp,
                0x00FD or 0x0FFD => RuntimeOp.Inv,
                _ => RuntimeOp.Nop
            },
            _ => RuntimeOp.Nop
        };
        if (op == RuntimeOp.Nop)
        {
            return false;
        }

        // Block and stack operations take no operand and are always one word.
        if (op is RuntimeOp.Anb or RuntimeOp.Orb or RuntimeOp.Mps or RuntimeOp.Mrd or RuntimeOp.Mpp or RuntimeOp.Inv)
        {
            instruction = new Instruction(op, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
            return true;
        }

        // An operand extension in the following words is accepted only if the word right after it
        // is past the end or looks like an instruction boundary. This keeps an ordinary next
        // instruction from being swallowed as an extension.
        if (TryDecodeOperandExtension(words, pos + 1, out var operand, out var extra))
        {
            if (pos + 1 + extra >= words.Length || LooksLikeInstructionBoundary(words[pos + 1 + extra]))
            {
                instruction = new Instruction(op, pos * 2, operand, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
                consumed = 1 + extra;
                return true;
            }
        }

        // Fallback: the operand is read from the 12-bit payload of the same word, and the
        // instruction is one word long.
        if (!TryDecodeBasicBitOperand(payload, out var b))
        {
            return false;
        }

        instruction = new Instruction(op, pos * 2, b, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
        return true;
    }

    /// <summary>
    /// Decodes a single standalone word with no lookahead, so it takes the word and its byte offset
    /// directly instead of the array.
    /// </summary>
    private static bool TryDecodeLogicInstruction(ushort word, int offsetBytes, out Instruction instruction)
    {
        // The `Ret` check comes first. Its low bits (0x7FF) exceed 0x3FF, so it would not be taken
        // as `Stl` anyway.
        if (word is 0x07FF or 0xF7FF)
        {
            instruction = new Instruction(RuntimeOp.Ret, offsetBytes, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
            return true;
        }

        // `Stl` words have a top nibble of 0xF and a state index of at most 0x3FF. For example,
        // 0xF005 → `Stl` on S5, if `TryCreate` accepts that index.
        if ((word & 0xF000) == 0xF000 && (word & 0x0FFF) <= 0x3FF &&
            BitOperand.TryCreate(BitArea.S, word & 0x3FF, out var stlOp))
        {
            instruction = new Instruction(RuntimeOp.Stl, offsetBytes, stlOp, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
            return true;
        }

        var op = word switch
        {
            0x0FF8 or 0xFFF8 => RuntimeOp.Anb,
            0x0FF9 or 0xFFF9 => RuntimeOp.Orb,
            0x0FFA or 0xFFFA => RuntimeOp.Mps,
            0x0FFB or 0xFFFB => RuntimeOp.Mrd,
            0x0FFC or 0xFFFC => RuntimeOp.Mpp,
            0x0FFD or 0xFFFD => RuntimeOp.Inv,
            0x0FFF or 0xFFFF => RuntimeOp.Nop,
            _ => RuntimeOp.Nop
        };
        // `Nop` is both a real result and the switch default, so only the two explicit no-op words
        // succeed; any other unmatched word fails.
        if (op == RuntimeOp.Nop && word is not (0x0FFF or 0xFFFF))
        {
            instruction = default;
            return false;
        }

        instruction = new Instruction(op, offsetBytes, default, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
        return true;
    }

    /// <summary>
    /// Expanded forms put the opcode in one word and the operand in the following words, so
    /// `consumed` is always at least 2 on success.
    /// </summary>
    private static bool TryDecodeExpandedInstruction(ushort[] words, int pos, out Instruction instruction, out int consumed)
    {
        instruction = default;
        consumed = 1;
        var word = words[pos];

        if (word == 0x000E)
        {
            // The next word must decode as a bit in the S area; a bit in any other area rejects
            // the `Stl`.
            if (pos + 1 >= words.Length || !TryDecodeExpandedSingleWordBit(words[pos + 1], out var stlOp) || stlOp.Area != BitArea.S)
            {
                return false;
            }
            instruction = new Instruction(RuntimeOp.Stl, pos * 2, stlOp, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
            consumed = 2;
            return true;
        }

        RuntimeOp op;
        // The offsets rebase each range so the helpers see small codes. For example, 0x01C5 −
        // 0x01C0 = 5, and 0x0203 − 0x0200 = 3. The raw range 0x0002–0x0007 is passed to the coil
        // helper unchanged.
        if (word is >= 0x0002 and < 0x0008)
        {
            op = DecodeExpandedCoilOp(word);
        }
        else if (word is >= 0x01C2 and < 0x01D0)
        {
            op = DecodeExpandedContactOp(word - 0x01C0);
        }
        else if (word is >= 0x03C2 and < 0x03D0)
        {
            op = DecodeExpandedContactOp(word - 0x03C0);
        }
        else if (word is >= 0x0200 and < 0x020E)
        {
            op = DecodeExpandedCoilOp(word - 0x0200);
        }
        else
        {
            return false;
        }

        // A `Nop` from the helpers means the code inside the range has no mapping.
        if (op == RuntimeOp.Nop)
        {
            return false;
        }

        // An operand is required; if the extension is missing or invalid, the whole instruction
        // fails.
        if (!TryDecodeOperandExtension(words, pos + 1, out var operand, out var extra))
        {
            return false;
        }

        instruction = new Instruction(op, pos * 2, operand, 0, -1, -1, CompareKind.Unsupported, default, default, false, default);
        consumed = 1 + extra;
        return true;
    }
}
