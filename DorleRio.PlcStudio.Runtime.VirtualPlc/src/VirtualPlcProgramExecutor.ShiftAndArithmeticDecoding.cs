/*
 * Decodes instruction words for bit shifts, word shifts, rotates and arithmetic into Instruction
 * records for the virtual PLC executor. Each of the four Try methods reads the opcode from the low
 * 12 bits of the word at pos and decodes its operands with shared helpers, some of which report
 * how many words they used. It then returns the instruction with the total word count, so the
 * caller can step to the next instruction. An unknown opcode or a failed operand decode returns
 * false, with a default instruction and consumed left at 1. Every decoded instruction records its
 * position as pos * 2.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Accepts only opcodes 84 and 86. Operands come in a fixed order: source bit, target bit, then
    /// length and count as two-word values.
    /// </summary>
    private static bool TryDecodeBitShiftInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;
        // Masking keeps only the low 12 bits, so a word of 0xF054 decodes as opcode 84, the same
        // as 0x0054.
        int op = words[pos] & 0x0FFF;

        switch (op)
        {
            case 84:
            case 86:
            {
                // The source bit operand starts right after the opcode word, and the number of
                // words it took comes back in sourceConsumed.
                if (!TryDecodeOperandExtension(words, pos + 1, out BitOperand bitSource, out int sourceConsumed))
                {
                    return false;
                }

                // FX order is source bits first, then the shift register. Each operand may have a
                // variable length, so the target's position depends on how many words the source took.
                int targetPos = pos + 1 + sourceConsumed;
                if (!TryDecodeOperandExtension(words, targetPos, out BitOperand bitTarget, out int targetConsumed))
                {
                    return false;
                }

                int tailPos = targetPos + targetConsumed;
                // Length and count follow the target. Count is read at tailPos + 2 because the
                // code treats each TryDecodeValue2 operand as exactly two words, unlike the
                // variable-length bit operands.
                if (!TryDecodeValue2(words, tailPos, out ValueOperand length)
                    || !TryDecodeValue2(words, tailPos + 2, out ValueOperand count))
                {
                    return false;
                }

                // Opcode 84 (SFTR) shifts right; 86 (SFTL) is the only other value that reaches
                // this line.
                RuntimeOp runtimeOp = op == 84 ? RuntimeOp.ShiftBitRight : RuntimeOp.ShiftBitLeft;
                // Unlike the word shift, length and count go in Left and Right here, with the
                // target in Bit and the source in SourceBit.
                instruction = new Instruction(
                    runtimeOp,
                    pos * 2,
                    Bit: bitTarget,
                    Preset: 0,
                    TimerIndex: -1,
                    CounterIndex: -1,
                    Compare: CompareKind.Unsupported,
                    Left: length,
                    Right: count,
                    IsDouble: false,
                    Third: default,
                    SourceBit: bitSource);
                // The opcode word, both bit operands, then two 2-word values. For example,
                // single-word source and target give 1 + 1 + 1 + 4 = 7 words.
                consumed = 1 + sourceConsumed + targetConsumed + 4;
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Accepts only opcodes 88 (right) and 90 (left). The operand order matches the bit shift, but
    /// source and target are word-shift operands that carry word, bit, step and index data.
    /// </summary>
    private static bool TryDecodeWordShiftInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;
        int op = words[pos] & 0x0FFF;

        switch (op)
        {
            // Count is read at pos + 3 + sourceConsumed + targetConsumed, two words past where
            // length starts, because length is a two-word value.
            case 88:
            case 90:
            {
                // The same operand decoder reads source and target, with requireWritable choosing
                // which form it accepts. The decoders short-circuit, so a later one only runs after
                // the earlier ones succeed.
                if (!TryDecodeWordShiftOperand(words, pos + 1, requireWritable: false, out WordShiftOperand sourceOperand, out int sourceConsumed)
                    || !TryDecodeWordShiftOperand(words, pos + 1 + sourceConsumed, requireWritable: true, out WordShiftOperand targetOperand, out int targetConsumed)
                    || !TryDecodeValue2(words, pos + 1 + sourceConsumed + targetConsumed, out ValueOperand length)
                    || !TryDecodeValue2(words, pos + 3 + sourceConsumed + targetConsumed, out ValueOperand count))
                {
                    return false;
                }

                RuntimeOp runtimeOp = op == 88
                    ? RuntimeOp.ShiftWordRight
                    : RuntimeOp.ShiftWordLeft;
                // Word-shift data is spread over general Instruction fields: length goes in
                // Third and count in Fourth, so the executor must read them from
                // those slots.
                instruction = new Instruction(
                    runtimeOp,
                    pos * 2,
                    Bit: targetOperand.Bit,
                    Preset: 0,
                    TimerIndex: -1,
                    CounterIndex: -1,
                    Compare: CompareKind.Unsupported,
                    Left: targetOperand.Word,
                    Right: sourceOperand.Word,
                    IsDouble: false,
                    Third: length,
                    SourceBit: sourceOperand.Bit,
                    Fourth: count,
                    TargetStep: targetOperand.Step,
                    SourceStep: sourceOperand.Step,
                    TargetIndexKind: targetOperand.IndexKind,
                    TargetIndexNumber: targetOperand.IndexNumber,
                    SourceIndexKind: sourceOperand.IndexKind,
                    SourceIndexNumber: sourceOperand.IndexNumber);
                // The tally matches the bit shift: one opcode word, both variable-length operands,
                // then four words for length and count. For example, a 2-word source and a 1-word
                // target give 1 + 2 + 1 + 4 = 8.
                consumed = 1 + sourceConsumed + targetConsumed + 4;
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Rotates use opcodes 76 to 83. Even values are the 16-bit forms with fixed-size operands; odd
    /// values are the 32-bit forms with variable-size ones.
    /// </summary>
    private static bool TryDecodeRotateInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;
        int op = words[pos] & 0x0FFF;

        // The 16-bit forms take a two-word target address at pos + 1 and a two-word count at pos +
        // 3, so they span 5 words.
        if (op is 76 or 78 or 80 or 82)
        {
            if (!TryDecodeAddress2(words, pos + 1, out ValueOperand target)
                || !TryDecodeValue2(words, pos + 3, out ValueOperand count))
            {
                return false;
            }

            // DecodeRotateOp receives the raw opcode, and IsDouble records the width.
            RuntimeOp runtimeOp = DecodeRotateOp(op);
            instruction = new Instruction(
                runtimeOp,
                pos * 2,
                Left: target,
                Right: count,
                IsDouble: false);
            consumed = 5;
            return true;
        }

        // In the 32-bit forms, the count's position depends on how many words the target address
        // took, and the total is summed from both.
        if (op is 77 or 79 or 81 or 83)
        {
            if (!TryDecodeAddress4(words, pos + 1, out ValueOperand target, out int targetConsumed)
                || !TryDecodeValue4(words, pos + 1 + targetConsumed, out ValueOperand count, out int countConsumed))
            {
                return false;
            }

            RuntimeOp runtimeOp = DecodeRotateOp(op);
            instruction = new Instruction(
                runtimeOp,
                pos * 2,
                Left: target,
                Right: count,
                IsDouble: true);
            // For example, a 2-word target and a 3-word count give 1 + 2 + 3 = 6.
            consumed = 1 + targetConsumed + countConsumed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Covers increment and decrement (64 to 67), four two-operand arithmetic ops (56 to 63) and
    /// square root (112, 113). In each pair the even opcode is the 16-bit form and the odd one is
    /// the 32-bit form with IsDouble true.
    /// </summary>
    private static bool TryDecodeArithmeticInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        instruction = default;
        consumed = 1;
        int op = words[pos] & 0x0FFF;

        switch (op)
        {
            case 64:
            case 66:
            {
                // A single two-word target serves as the only operand, so the instruction spans 3
                // words.
                if (!TryDecodeAddress2(words, pos + 1, out ValueOperand target))
                {
                    return false;
                }

                // 16-bit increment and decrement share RuntimeOp values with the 32-bit forms
                // (65/67). Only IsDouble separates the widths.
                RuntimeOp runtimeOp = op == 64 ? RuntimeOp.Inc : RuntimeOp.Dec;
                instruction = new Instruction(runtimeOp, pos * 2, Left: target);
                consumed = 3;
                return true;
            }

            case 65:
            case 67:
            {
                if (!TryDecodeAddress4(words, pos + 1, out ValueOperand target, out int targetConsumed))
                {
                    return false;
                }

                RuntimeOp runtimeOp = op == 65 ? RuntimeOp.Inc : RuntimeOp.Dec;
                instruction = new Instruction(
                    runtimeOp,
                    pos * 2,
                    Left: target,
                    IsDouble: true);
                // The target's length comes from TryDecodeAddress4, so the total is 1 plus the
                // words it used.
                consumed = 1 + targetConsumed;
                return true;
            }

            case 56:
            case 58:
            case 60:
            case 62:
            {
                // Two source values and then the destination address sit at fixed offsets 1, 3 and
                // 5, two words each, giving 7 words.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand augend)
                    || !TryDecodeValue2(words, pos + 3, out ValueOperand addend)
                    || !TryDecodeAddress2(words, pos + 5, out ValueOperand sum))
                {
                    return false;
                }

                // DecodeArithmeticOp receives the raw opcode for both widths. The result address
                // goes in Third.
                RuntimeOp runtimeOp = DecodeArithmeticOp(op);
                instruction = new Instruction(
                    runtimeOp,
                    pos * 2,
                    Left: augend,
                    Right: addend,
                    IsDouble: false,
                    Third: sum);
                consumed = 7;
                return true;
            }

            case 57:
            case 59:
            case 61:
            case 63:
            {
                // Each operand starts where the previous one ended, so the sum starts at pos + 1 +
                // augendConsumed + addendConsumed.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand augend, out int augendConsumed)
                    || !TryDecodeValue4(words, pos + 1 + augendConsumed, out ValueOperand addend, out int addendConsumed)
                    || !TryDecodeAddress4(words, pos + 1 + augendConsumed + addendConsumed, out ValueOperand sum, out int sumConsumed))
                {
                    return false;
                }

                RuntimeOp runtimeOp = DecodeArithmeticOp(op);
                instruction = new Instruction(
                    runtimeOp,
                    pos * 2,
                    Left: augend,
                    Right: addend,
                    IsDouble: true,
                    Third: sum);
                // For example, operands using 3, 2 and 2 words give 1 + 3 + 2 + 2 = 8.
                consumed = 1 + augendConsumed + addendConsumed + sumConsumed;
                return true;
            }

            case 112:
            {
                // The source value sits at pos + 1 and the destination address at pos + 3, two
                // words each, for 5 words in all.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand source)
                    || !TryDecodeAddress2(words, pos + 3, out ValueOperand destination))
                {
                    return false;
                }

                // The SQR destination is stored in Right, not Third as
                // arithmetic uses, so the executor must read it from there.
                instruction = new Instruction(
                    RuntimeOp.Sqrt,
                    pos * 2,
                    Left: source,
                    Right: destination,
                    IsDouble: false);
                consumed = 5;
                return true;
            }

            case 113:
            {
                // Same layout as the 16-bit SQR but with variable-length operands: the destination
                // starts after however many words the source took.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand source, out int sourceConsumed)
                    || !TryDecodeAddress4(words, pos + 1 + sourceConsumed, out ValueOperand destination, out int destinationConsumed))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Sqrt,
                    pos * 2,
                    Left: source,
                    Right: destination,
                    IsDouble: true);
                consumed = 1 + sourceConsumed + destinationConsumed;
                return true;
            }

            // Any opcode not listed returns false, leaving the default instruction and consumed at
            // 1.
            default:
                return false;
        }
    }
}
