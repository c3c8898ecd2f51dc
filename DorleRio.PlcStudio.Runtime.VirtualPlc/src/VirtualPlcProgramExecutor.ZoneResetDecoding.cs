/*
 * Decodes a zone-reset instruction from a ushort word stream and reports how many words it spans.
 * Two operand forms are tried in turn: a pair of two-word addresses, then a pair of
 * variable-length operand extensions. Each form requires the start and end operands to share an
 * area, and the method returns false if neither matches.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    private static bool TryDecodeZrstInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        // consumed stays 1 on every failure path, so a caller that advances by it skips only the
        // opcode word.
        instruction = default;
        consumed = 1;
        // Only the low 12 bits are compared, so the top 4 bits of the opcode word may hold
        // anything.
        if ((words[pos] & 0x0FFFu) != 96)
        {
            return false;
        }

        ValueOperand start;
        ValueOperand end;
        // The start address is at pos+1 and the end at pos+3; operands in different areas reject
        // this form.
        if (TryDecodeAddress2(words, pos + 1, out start) &&
            TryDecodeAddress2(words, pos + 3, out end) &&
            start.Area == end.Area)
        {
            // pos * 2 turns the word index into a byte offset, so word 10 becomes offset 20.
            instruction = new Instruction(
                RuntimeOp.ZoneReset,
                pos * 2,
                default,
                0,
                -1,
                -1,
                CompareKind.None,
                start,
                end,
                false,
                default,
                default,
                default,
                default,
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
                default,
                default);
            // One opcode word plus two two-word addresses.
            consumed = 5;
            return true;
        }

        // The end operand starts directly after the words used by the start extension.
        if (TryDecodeOperandExtension(words, pos + 1, out var bitStart, out var startWords) &&
            TryDecodeOperandExtension(words, pos + 1 + startWords, out var bitEnd, out var endWords) &&
            bitStart.Area == bitEnd.Area)
        {
            instruction = new Instruction(
                RuntimeOp.ZoneReset,
                pos * 2,
                bitStart,
                0,
                -1,
                -1,
                CompareKind.None,
                default,
                default,
                false,
                default,
                bitEnd,
                default,
                default,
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
                default,
                default);
            // A 2-word start and a 3-word end give 1 + 2 + 3 = 6.
            consumed = 1 + startWords + endWords;
            return true;
        }

        return false;
    }
}
