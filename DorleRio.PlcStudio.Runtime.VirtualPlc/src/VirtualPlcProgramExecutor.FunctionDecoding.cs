/*
 * Decodes single instructions from the 16-bit word stream of a compiled program. Each method reads
 * the header word at pos, picks a case from its opcode, and hands the following words to operand
 * helpers such as TryDecodeValue2, TryDecodeValue4, TryDecodeAddress2 and
 * TryDecodeOperandExtension. On success it returns true with an Instruction stamped at pos * 2,
 * the header's byte offset since each word is two bytes, and sets consumed to the instruction's
 * length in words. An unknown opcode or any helper failure returns false, leaving instruction at
 * default and consumed at 1.
 */
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Decodes pulse, reset, edge, jump, call, watchdog and ALT instructions after folding the
    /// header into an opcode. Only this decoder applies the 512 and 612 ranges; the other decoders
    /// here mask with 0x0FFF alone.
    /// </summary>
    private static bool TryDecodeFunctionInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        // Opcodes with no operands (edges, WDT) keep this single-word count.
        consumed = 1;
        // pos must be a valid index into words, or this array access throws before any case is
        // chosen.
        ushort header = words[pos];
        // Headers 612 to 615 fold onto opcodes 15 to 18, so 612 decodes as MEP and 615 as CALL.
        // Headers 512 to 525 fold onto 0 to 13, so 520 decodes as PLS. Any
        // other header keeps only its low 12 bits, which means header values differing only in the
        // top nibble reach the same case.
        int opcode = header >= 612 && header < 616
            ? header - 597
            : header >= 512 && header < 526
                ? header - 512
                : header & 0x0FFF;

        // A header whose folded opcode matches no case returns false. For example, 530 lies
        // outside both ranges, keeps 530 after masking and falls to default.
        switch (opcode)
        {
            // PLS and PLF share one layout, a header followed by a variable-length bit operand.
            // The opcode alone picks the op, and consumed adds whatever length the extension
            // decoder reports.
            case 8:
            case 9:
                if (!TryDecodeOperandExtension(words, pos + 1, out var pulseOperand, out var pulseConsumed))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 8 ? RuntimeOp.Pls : RuntimeOp.Plf,
                    pos * 2,
                    pulseOperand);
                consumed = 1 + pulseConsumed;
                return true;
            // Opcode 12 takes a timer or counter operand whose length comes from its own decoder,
            // unlike opcode 13 below, which always spans three words.
            case 12:
                if (!TryDecodeResetTimerCounterOperand(words, pos + 1, out var resetOperand, out var resetConsumed))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Rst,
                    pos * 2,
                    resetOperand);
                consumed = 1 + resetConsumed;
                return true;
            // RST of a word device is the header plus a two-word address, three words in all.
            case 13:
                if (!TryDecodeAddress2(words, pos + 1, out var resetAddress))
                {
                    return false;
                }

                // The filler arguments 0, -1, -1 and CompareKind.Unsupported place the address in
                // the eighth positional parameter, the same slot MOV uses for its source value.
                instruction = new Instruction(
                    RuntimeOp.ResetWord,
                    pos * 2,
                    default(BitOperand),
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    resetAddress,
                    default);
                consumed = 3;
                return true;
            case 15:
                instruction = new Instruction(RuntimeOp.Mep, pos * 2);
                return true;
            case 16:
            // Opcodes 16 and 18 (CJ and CALL) share one layout, a two-word pointer after the header.
            // Only the opcode picks between jump and call.
            case 18:
                // Header 613 folds to 613 - 597 = 16 and decodes as CJ. The pointer value goes in
                // as the fifteenth constructor argument, after a run of defaults, and the header
                // plus two pointer words give consumed = 3.
                if (!TryDecodePointerImmediate2(words, pos + 1, out var immediateValue))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 16 ? RuntimeOp.Cj : RuntimeOp.Call,
                    pos * 2,
                    default(BitOperand),
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    default,
                    default,
                    false,
                    default,
                    default(BitOperand),
                    default,
                    default,
                    immediateValue);
                consumed = 3;
                return true;
            case 17:
                instruction = new Instruction(RuntimeOp.Mef, pos * 2);
                return true;
            // Header 4126 (0x101E) also masks down to 30 and decodes as WDT, just as raw 30 does.
            case 30:
                instruction = new Instruction(RuntimeOp.Wdt, pos * 2);
                return true;
            // ALT uses the same header-plus-operand-extension layout as PLS and PLF. It is reached
            // through the plain mask path, since 0x94 lies below both folded ranges.
            case 0x94:
                if (!TryDecodeOperandExtension(words, pos + 1, out var altOperand, out var altConsumed))
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.Alt, pos * 2, altOperand);
                consumed = 1 + altConsumed;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Decodes comparison contacts. TryResolveCompareInstruction turns the masked header into the
    /// runtime op, the comparison kind and whether the operands are 32-bit, and that flag alone
    /// chooses the word layout below.
    /// </summary>
    private static bool TryDecodeCompareInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;

        // Only the low 12 bits are passed on, so no 512 or 612 folding happens for comparisons.
        if (!TryResolveCompareInstruction((ushort)(words[pos] & 0x0FFF), out var op, out var kind, out var isLongOperand))
        {
            return false;
        }

        if (isLongOperand)
        {
            // 32-bit operands vary in length, so the right operand starts right after however many
            // words the left one consumed. consumed then sums both lengths plus the header.
            if (!TryDecodeValue4(words, pos + 1, out var leftLong, out var leftConsumed) ||
                !TryDecodeValue4(words, pos + 1 + leftConsumed, out var rightLong, out var rightConsumed))
            {
                return false;
            }

            // The final true is set only on this 32-bit path; the 16-bit construction below leaves
            // that argument out.
            instruction = new Instruction(
                op,
                pos * 2,
                default(BitOperand),
                0,
                -1,
                -1,
                kind,
                leftLong,
                rightLong,
                true);
            consumed = 1 + leftConsumed + rightConsumed;
            return true;
        }

        // 16-bit operands report no length and take two words each, so they sit at the fixed
        // offsets pos + 1 and pos + 3, and the instruction totals 5 words.
        if (!TryDecodeValue2(words, pos + 1, out var leftShort) ||
            !TryDecodeValue2(words, pos + 3, out var rightShort))
        {
            return false;
        }

        instruction = new Instruction(
            op,
            pos * 2,
            default(BitOperand),
            0,
            -1,
            -1,
            kind,
            leftShort,
            rightShort);
        consumed = 5;
        return true;
    }

    /// <summary>
    /// Decodes comparisons that write a bit result. Opcodes 36 and 38 are the 16-bit forms, while
    /// 37 and 39 are the 32-bit forms, which pass true as the tenth argument.
    /// </summary>
    private static bool TryDecodeCompareOutInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;

        int opcode = words[pos] & 0x0FFF;
        switch (opcode)
        {
            case 36:
                if (!TryDecodeValue2(words, pos + 1, out var compareValue1) ||
                    !TryDecodeValue2(words, pos + 3, out var compareValue2) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var compareOutput, out var compareOutputConsumed))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.CompareOut,
                    pos * 2,
                    compareOutput,
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    compareValue1,
                    compareValue2);
                // The header and two two-word values come before the output. An extension
                // reporting 2 words therefore gives 5 + 2 = 7.
                consumed = 5 + compareOutputConsumed;
                return true;
            case 37:
                // The 32-bit form ends in a padded bit operand instead of an operand extension.
                // Its fixed four words are why 4 is added as a constant rather than a reported
                // length.
                if (!TryDecodeValue4(words, pos + 1, out var longValue1, out var longValue1Consumed) ||
                    !TryDecodeValue4(words, pos + 1 + longValue1Consumed, out var longValue2, out var longValue2Consumed) ||
                    !TryDecodePaddedBit4(words, pos + 1 + longValue1Consumed + longValue2Consumed, out var longOperand))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.CompareOut,
                    pos * 2,
                    longOperand,
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    longValue1,
                    longValue2,
                    true);
                consumed = 1 + longValue1Consumed + longValue2Consumed + 4;
                return true;
            case 38:
                if (!TryDecodeValue2(words, pos + 1, out var zoneValue1) ||
                    !TryDecodeValue2(words, pos + 3, out var zoneValue2) ||
                    !TryDecodeValue2(words, pos + 5, out var zoneValue3) ||
                    !TryDecodeOperandExtension(words, pos + 7, out var zoneOperand, out var zoneOperandConsumed))
                {
                    return false;
                }

                // The zone compare passes its third value as the eleventh positional argument,
                // after the false that marks 16-bit operands.
                instruction = new Instruction(
                    RuntimeOp.ZoneCompare,
                    pos * 2,
                    zoneOperand,
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    zoneValue1,
                    zoneValue2,
                    false,
                    zoneValue3);
                // Three two-word values put the output at pos + 7, so the total is 7 plus the
                // extension's length.
                consumed = 7 + zoneOperandConsumed;
                return true;
            case 39:
                // Each value starts where the previous one ended, so every offset is a running sum
                // of the reported lengths. The fixed four-word padded bit follows them.
                if (!TryDecodeValue4(words, pos + 1, out var zoneLongValue1, out var zoneLongValue1Consumed) ||
                    !TryDecodeValue4(words, pos + 1 + zoneLongValue1Consumed, out var zoneLongValue2, out var zoneLongValue2Consumed) ||
                    !TryDecodeValue4(words, pos + 1 + zoneLongValue1Consumed + zoneLongValue2Consumed, out var zoneLongValue3, out var zoneLongValue3Consumed) ||
                    !TryDecodePaddedBit4(words, pos + 1 + zoneLongValue1Consumed + zoneLongValue2Consumed + zoneLongValue3Consumed, out var zoneLongOperand))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.ZoneCompare,
                    pos * 2,
                    zoneLongOperand,
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    zoneLongValue1,
                    zoneLongValue2,
                    true,
                    zoneLongValue3);
                consumed = 1 + zoneLongValue1Consumed + zoneLongValue2Consumed + zoneLongValue3Consumed + 4;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Decodes MOV. Opcode 40 moves a 16-bit value to a two-word address in five words in all.
    /// Opcode 41 moves a 32-bit value to an address, and both of those report their own lengths.
    /// </summary>
    private static bool TryDecodeMovInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;

        int opcode = words[pos] & 0x0FFF;
        switch (opcode)
        {
            case 40:
                if (!TryDecodeValue2(words, pos + 1, out var value16) ||
                    !TryDecodeAddress2(words, pos + 3, out var address16))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Mov,
                    pos * 2,
                    default,
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    value16,
                    address16);
                consumed = 5;
                return true;
            case 41:
                if (!TryDecodeValue4(words, pos + 1, out var value32, out var value32Consumed) ||
                    !TryDecodeAddress4(words, pos + 1 + value32Consumed, out var address32, out var address32Consumed))
                {
                    return false;
                }

                // The trailing true marks the 32-bit form; the 16-bit case above leaves that
                // argument at its default.
                instruction = new Instruction(
                    RuntimeOp.Mov,
                    pos * 2,
                    default,
                    0,
                    -1,
                    -1,
                    CompareKind.Unsupported,
                    value32,
                    address32,
                    true);
                consumed = 1 + value32Consumed + address32Consumed;
                return true;
            default:
                return false;
        }
    }
}
