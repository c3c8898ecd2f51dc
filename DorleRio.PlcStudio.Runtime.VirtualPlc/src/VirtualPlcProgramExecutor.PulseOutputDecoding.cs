/*
 * Decodes one pulse-output instruction from a stream of 16-bit program words into an Instruction
 * record for the virtual PLC. The single method masks the opcode word at pos, picks a layout by
 * opcode, and reads constants and bit operands at offsets after it. In 2-word layouts those
 * offsets are fixed; in 4-word layouts they are chained from the widths the constant decoders
 * report. Every accepted form must target output Y0 to Y5, and several also take a direction bit
 * that may not come from area X. On success it reports the instruction and how many words it
 * spans; on failure it returns false.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// The Instruction constructor slots are shared across forms. The first two constants go in
    /// slots 8 and 9, and slot 10 is false for 2-word layouts and true for 4-word layouts. Slot 11
    /// holds a third constant (acceleration), and slot 12 a second bit operand (direction or near
    /// point). The last two slots hold the dog and zero operands. Decoding relies on the || chains
    /// short-circuiting, so later offsets are computed only from widths that were actually decoded.
    /// </summary>
    private static bool TryDecodePulseOutputInstruction(ushort[] words, int pos, out Instruction instruction, out int consumed)
    {
        instruction = default;
        // consumed is set to 1 before any check, so every false return leaves it at 1 together
        // with a default instruction.
        consumed = 1;
        // Only the low 12 bits select the form. For example, 0x1083 & 0x0FFF gives 0x083, so the
        // top nibble is ignored and the word decodes the same as 0x83.
        var op = (ushort)(words[pos] & 0x0FFF);
        // Both rising-form opcodes have the same layout: two 2-word constants, then a 2-word bit
        // operand. The opcode only decides between PulseFixedCount (PLSY) and PulsePwm (PWM).
        var rising = op is 0x82 or 0x84;

        if (rising)
        {
            // The layout is the opcode at pos, constants at pos+1 and pos+3, and the output
            // operand at pos+5. The operand must report width 2, and its Number must be 0 to 5 in
            // area Y.
            if (!TryDecodeValue2(words, pos + 1, out var delay0)
                || !TryDecodeValue2(words, pos + 3, out var interval)
                || !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputWidth)
                || outputWidth != 2
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6)
            {
                return false;
            }

            // pos * 2 is the opcode's word index doubled (two bytes per ushort). CompareKind.Eq,
            // the -1 values and the index kinds of None are the same fixed filler in every branch.
            instruction = new Instruction(op == 0x82 ? RuntimeOp.PulseFixedCount : RuntimeOp.PulsePwm, pos * 2, output, 0, -1, -1, CompareKind.Eq, delay0, interval, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // 1 opcode word + 2 + 2 + 2 = 7.
            consumed = 7;
            return true;
        }

        if (op == 0x83)
        {
            // This is the 4-word counterpart of 0x82 and still maps to PulseFixedCount, with the
            // slot 10 flag set to true. Each constant's width comes back from TryDecodeValue4, so
            // the next offset adds it. The output is read as a padded 4-word field, with no
            // separate width check.
            if (!TryDecodeValue4(words, pos + 1, out var frequency, out var width0)
                || !TryDecodeValue4(words, pos + 1 + width0, out var pulseCount, out var width1)
                || !TryDecodePaddedBit4(words, pos + 1 + width0 + width1, out var output)
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6)
            {
                return false;
            }

            instruction = new Instruction(RuntimeOp.PulseFixedCount, pos * 2, output, 0, -1, -1, CompareKind.Eq, frequency, pulseCount, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // The trailing 4 is the padded output field. For example, constant widths of 2 and 4
            // give 1 + 2 + 4 + 4 = 11.
            consumed = 1 + width0 + width1 + 4;
            return true;
        }

        if (op == 0x86)
        {
            // This layout is like the 0x82 form but adds a third constant, the acceleration time.
            // That moves the output operand to pos + 7.
            if (!TryDecodeValue2(words, pos + 1, out var frequency)
                || !TryDecodeValue2(words, pos + 3, out var pulseCount)
                || !TryDecodeValue2(words, pos + 5, out var acceleration)
                || !TryDecodeOperandExtension(words, pos + 7, out var output, out var outputWidth)
                || outputWidth != 2
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6)
            {
                return false;
            }

            // Acceleration goes into slot 11, which the two-constant forms leave as default.
            instruction = new Instruction(RuntimeOp.PulseRamp, pos * 2, output, 0, -1, -1, CompareKind.Eq, frequency, pulseCount, false, acceleration, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // 1 + 2 + 2 + 2 + 2 = 9.
            consumed = 9;
            return true;
        }

        if (op == 0x87)
        {
            // Three constants are chained by their reported widths before the padded output field.
            if (!TryDecodeValue4(words, pos + 1, out var frequency, out var width0)
                || !TryDecodeValue4(words, pos + 1 + width0, out var pulseCount, out var width1)
                || !TryDecodeValue4(words, pos + 1 + width0 + width1, out var acceleration, out var width2)
                || !TryDecodePaddedBit4(words, pos + 1 + width0 + width1 + width2, out var output)
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6)
            {
                return false;
            }

            instruction = new Instruction(RuntimeOp.PulseRamp, pos * 2, output, 0, -1, -1, CompareKind.Eq, frequency, pulseCount, true, acceleration, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // For example, widths of 4, 4 and 4 give 1 + 4 + 4 + 4 + 4 = 17.
            consumed = 1 + width0 + width1 + width2 + 4;
            return true;
        }

        if (op == 0x13C)
        {
            // All four operands must be 2 words wide. Only the output gets the Y0–Y5 check and
            // only the direction is barred from area X; dog and zero pass with whatever area they
            // decode to.
            if (!TryDecodeOperandExtension(words, pos + 1, out var dog, out var dogWidth)
                || dogWidth != 2
                || !TryDecodeOperandExtension(words, pos + 3, out var zero, out var zeroWidth)
                || zeroWidth != 2
                || !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputWidth)
                || outputWidth != 2
                || !TryDecodeOperandExtension(words, pos + 7, out var direction, out var directionWidth)
                || directionWidth != 2
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            // The dog and zero operands go in the last two constructor slots. The direction bit
            // goes in the slot that the other branches use for their second bit
            // operand.
            instruction = new Instruction(RuntimeOp.PulseDualSignalHome, pos * 2, output, 0, -1, -1, CompareKind.Eq, default, default, false, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, dog, zero);
            // 1 + 4 operands × 2 words = 9.
            consumed = 9;
            return true;
        }

        if (op == 0x13E)
        {
            // The direction operand at pos+7 is rejected if it is in area X, in addition to the
            // usual output checks.
            if (!TryDecodeValue2(words, pos + 1, out var pulseCount)
                || !TryDecodeValue2(words, pos + 3, out var speed)
                || !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputWidth)
                || outputWidth != 2
                || !TryDecodeOperandExtension(words, pos + 7, out var direction, out var directionWidth)
                || directionWidth != 2
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            // The pulse count and speed are passed in the two constant slots that PLSY and PWM use
            // for their two constants.
            instruction = new Instruction(RuntimeOp.PulseInterruptFeed, pos * 2, output, 0, -1, -1, CompareKind.Eq, pulseCount, speed, false, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // 1 + 2 + 2 + 2 + 2 = 9.
            consumed = 9;
            return true;
        }

        if (op == 0x13F)
        {
            // Output and direction are consecutive padded 4-word fields, so the direction starts
            // exactly 4 words after the output.
            if (!TryDecodeValue4(words, pos + 1, out var pulseCount, out var pulseCountWidth)
                || !TryDecodeValue4(words, pos + 1 + pulseCountWidth, out var speed, out var speedWidth)
                || !TryDecodePaddedBit4(words, pos + 1 + pulseCountWidth + speedWidth, out var output)
                || !TryDecodePaddedBit4(words, pos + 1 + pulseCountWidth + speedWidth + 4, out var direction)
                || output.Area != BitArea.Y
                || output.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            instruction = new Instruction(RuntimeOp.PulseInterruptFeed, pos * 2, output, 0, -1, -1, CompareKind.Eq, pulseCount, speed, true, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // 8 covers the two padded 4-word bit fields after the two variable-width constants.
            consumed = 1 + pulseCountWidth + speedWidth + 8;
            return true;
        }

        if (op == 0x14A)
        {
            // This layout has one constant (frequency), then the target at pos+3 and the direction
            // at pos+5.
            if (!TryDecodeValue2(words, pos + 1, out var frequency)
                || !TryDecodeOperandExtension(words, pos + 3, out var target, out var targetWidth)
                || targetWidth != 2
                || !TryDecodeOperandExtension(words, pos + 5, out var direction, out var directionWidth)
                || directionWidth != 2
                || target.Area != BitArea.Y
                || target.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            // The second constant slot is default because there is only one constant.
            instruction = new Instruction(RuntimeOp.PulseVelocity, pos * 2, target, 0, -1, -1, CompareKind.Eq, frequency, default, false, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // 1 + 2 + 2 + 2 = 7.
            consumed = 7;
            return true;
        }

        if (op == 0x14B)
        {
            // A single variable-width frequency is followed by target and direction as two padded
            // 4-word fields.
            if (!TryDecodeValue4(words, pos + 1, out var frequency, out var frequencyWidth)
                || !TryDecodePaddedBit4(words, pos + 1 + frequencyWidth, out var target)
                || !TryDecodePaddedBit4(words, pos + 1 + frequencyWidth + 4, out var direction)
                || target.Area != BitArea.Y
                || target.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            instruction = new Instruction(RuntimeOp.PulseVelocity, pos * 2, target, 0, -1, -1, CompareKind.Eq, frequency, default, true, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // For example, a frequency width of 4 gives 1 + 4 + 8 = 13.
            consumed = 1 + frequencyWidth + 8;
            return true;
        }

        // 0x14C and 0x14E share a layout and differ only in the runtime op, PulseRelativePosition
        // (DRVI) versus PulseAbsolutePosition (DRVA).
        if (op is 0x14C or 0x14E)
        {
            // Source is the first constant and frequency the second; target and direction follow
            // at pos+5 and pos+7.
            if (!TryDecodeValue2(words, pos + 1, out var source)
                || !TryDecodeValue2(words, pos + 3, out var frequency)
                || !TryDecodeOperandExtension(words, pos + 5, out var target, out var targetWidth)
                || targetWidth != 2
                || !TryDecodeOperandExtension(words, pos + 7, out var direction, out var directionWidth)
                || directionWidth != 2
                || target.Area != BitArea.Y
                || target.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            instruction = new Instruction(op == 0x14C ? RuntimeOp.PulseRelativePosition : RuntimeOp.PulseAbsolutePosition, pos * 2, target, 0, -1, -1, CompareKind.Eq, source, frequency, false, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            consumed = 9;
            return true;
        }

        // These are the 4-word forms of 0x14C and 0x14E, mapped the same way.
        if (op is 0x14D or 0x14F)
        {
            // Source and frequency widths are chained, then target and direction take 4 words
            // each.
            if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceWidth)
                || !TryDecodeValue4(words, pos + 1 + sourceWidth, out var frequency, out var frequencyWidth)
                || !TryDecodePaddedBit4(words, pos + 1 + sourceWidth + frequencyWidth, out var target)
                || !TryDecodePaddedBit4(words, pos + 1 + sourceWidth + frequencyWidth + 4, out var direction)
                || target.Area != BitArea.Y
                || target.Number is < 0 or >= 6
                || direction.Area == BitArea.X)
            {
                return false;
            }

            instruction = new Instruction(op == 0x14D ? RuntimeOp.PulseRelativePosition : RuntimeOp.PulseAbsolutePosition, pos * 2, target, 0, -1, -1, CompareKind.Eq, source, frequency, true, default, direction, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // For example, widths of 2 and 2 give 1 + 2 + 2 + 8 = 13.
            consumed = 1 + sourceWidth + frequencyWidth + 8;
            return true;
        }

        if (op == 0x148)
        {
            // The near-point operand is not area-checked, unlike the direction bits in the other
            // forms; only the target gets the Y0–Y5 check.
            if (!TryDecodeValue2(words, pos + 1, out var speed)
                || !TryDecodeValue2(words, pos + 3, out var creepSpeed)
                || !TryDecodeOperandExtension(words, pos + 5, out var nearPoint, out var nearPointWidth)
                || nearPointWidth != 2
                || !TryDecodeOperandExtension(words, pos + 7, out var target, out var targetWidth)
                || targetWidth != 2
                || target.Area != BitArea.Y
                || target.Number is < 0 or >= 6)
            {
                return false;
            }

            // Speed and creep speed fill the two constant slots, and the near point goes into slot
            // 12, where other forms put the direction.
            instruction = new Instruction(RuntimeOp.PulseHome, pos * 2, target, 0, -1, -1, CompareKind.Eq, speed, creepSpeed, false, default, nearPoint, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // 1 + 2 + 2 + 2 + 2 = 9.
            consumed = 9;
            return true;
        }

        if (op == 0x149)
        {
            // The near point comes before the target here, each a padded 4-word field after the
            // two variable-width constants.
            if (!TryDecodeValue4(words, pos + 1, out var speed, out var speedWidth)
                || !TryDecodeValue4(words, pos + 1 + speedWidth, out var creepSpeed, out var creepSpeedWidth)
                || !TryDecodePaddedBit4(words, pos + 1 + speedWidth + creepSpeedWidth, out var nearPoint)
                || !TryDecodePaddedBit4(words, pos + 1 + speedWidth + creepSpeedWidth + 4, out var target)
                || target.Area != BitArea.Y
                || target.Number is < 0 or >= 6)
            {
                return false;
            }

            instruction = new Instruction(RuntimeOp.PulseHome, pos * 2, target, 0, -1, -1, CompareKind.Eq, speed, creepSpeed, true, default, nearPoint, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
            // For example, widths of 4 and 2 give 1 + 4 + 2 + 8 = 15.
            consumed = 1 + speedWidth + creepSpeedWidth + 8;
            return true;
        }

        // Any opcode not matched above is rejected with a default instruction and consumed still
        // 1.
        return false;
    }
}
