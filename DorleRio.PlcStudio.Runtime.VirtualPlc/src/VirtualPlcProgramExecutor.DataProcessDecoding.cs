/*
 * Decodes one data-processing instruction from a program image held as 16-bit words into an
 * Instruction record, and reports how many words it spans. TryDecodeDataProcessInstruction picks a
 * case from the low 12 bits of the word at pos. It then reads each operand in order with the
 * shared operand decoders: two-word, four-word, padded, bit-group, operand-extension and string
 * forms. Where a decoder reports a length, that length sets where the next operand starts, so the
 * order of the calls matters. Every accepted case calls the same 27-argument Instruction
 * constructor and varies only the operation, the slots it fills, a boolean that the four-word
 * forms set to true, and a few fixed extras. A false return means an unknown opcode, an operand
 * that failed to decode, or an operand that broke a length or area rule.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Returns true with a filled instruction and its length in words when the word at pos starts a
    /// known data-processing instruction. Each instruction records pos * 2 as its second argument,
    /// which is the byte offset of the opcode word since each ushort is two bytes; for example, pos
    /// 10 gives 20.
    /// </summary>
    private static bool TryDecodeDataProcessInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        // Both outs are set before the switch, so every false return leaves a default instruction
        // and a length of 1. Only the operand-free 0x6E case keeps this 1 as its real length.
        instruction = default;
        consumed = 1;
        // The top four bits of the opcode word are masked off, so a word of 0x205C and a word of
        // 0x005C both reach case 0x5C. The switch only ever sees values from 0 to 0xFFF.
        var opcode = words[pos] & 0x0FFF;
        switch (opcode)
        {
            // Opcode 0x5C reads a value source, an address target and a value count, each two
            // words long, at pos+1, pos+3 and pos+5. That gives 1 + 3 × 2 = 7 words.
            case 0x5C:
            {
                // The || chain runs left to right and stops at the first decoder that fails, so
                // later operands are not read once one fails. The out variables of earlier calls
                // are definitely assigned by the time later calls use them.
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                // Source and target fill the two leading operand slots and the count fills the
                // slot after the false boolean. The bit slots stay default, both widths stay 1 and
                // both index kinds stay None.
                instruction = new Instruction(
                    RuntimeOp.FifoWrite, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x5E has the same offsets and 7-word span as 0x5C, but it decodes the source
            // with TryDecodeAddress2 instead of TryDecodeValue2 and produces FifoRead.
            case 0x5E:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                // The slot layout matches FifoWrite exactly, so the two operations differ only in
                // the operation and in how the source was decoded.
                instruction = new Instruction(
                    RuntimeOp.FifoRead, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x62 is the first variable-length layout. Source and target may each be
            // either a bit group or a plain two-word operand, and the count follows whatever space
            // they took.
            case 0x62:
            {
                // Each operand starts where the previous one ended. For example, with a 3-word
                // source and a 2-word target, the target is read at pos+4 and the count at pos+6.
                if (!TryDecodeBitGroupOrValue2(words, pos + 1, out var sourceGroup, out var source, out var sourceLength) ||
                    !TryDecodeBitGroupOrAddress2(
                        words,
                        pos + 1 + sourceLength,
                        out var targetGroup,
                        out var target,
                        out var targetLength) ||
                    !TryDecodeValue2(words, pos + 1 + sourceLength + targetLength, out var count))
                {
                    return false;
                }

                // The bit-group parts are spread across the record. The source group's first bit
                // goes in the first bit slot and the target's in the second, both widths go in the
                // two width slots, and each group's index kind and number go in the two index
                // pairs.
                instruction = new Instruction(
                    RuntimeOp.Decode, pos * 2, sourceGroup.Bit, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, targetGroup.Bit, default, default,
                    -1, -1, sourceGroup.Width, targetGroup.Width,
                    sourceGroup.IndexKind, sourceGroup.IndexNumber, targetGroup.IndexKind, targetGroup.IndexNumber,
                    false, null, null, default, default);
                // The span is the opcode word, both variable operands and the two-word count. With
                // lengths 3 and 2 this gives 1 + 3 + 2 + 2 = 8 words.
                consumed = 1 + sourceLength + targetLength + 2;
                return true;
            }

            // Opcode 0x64 reads a bit-group-or-value source, then a plain two-word address target
            // and a two-word count.
            case 0x64:
            {
                // Only the source length varies here. The target sits at pos+1+sourceLength and
                // the count two words after it, at pos+3+sourceLength.
                if (!TryDecodeBitGroupOrValue2(words, pos + 1, out var sourceGroup, out var source, out var sourceLength) ||
                    !TryDecodeAddress2(words, pos + 1 + sourceLength, out var target) ||
                    !TryDecodeValue2(words, pos + 3 + sourceLength, out var count))
                {
                    return false;
                }

                // The target width is fixed at 1 with no bit index, because only the source may be
                // a bit group in this form.
                instruction = new Instruction(
                    RuntimeOp.Encode, pos * 2, sourceGroup.Bit, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, sourceGroup.Width, 1,
                    sourceGroup.IndexKind, sourceGroup.IndexNumber, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The span is 1 for the opcode, plus sourceLength, plus 4 for the target and
                // count. A 2-word source gives 7 and a 3-word group gives 8.
                consumed = 1 + sourceLength + 4;
                return true;
            }

            // Opcode 0x66 reads only a two-word value and a two-word destination address, 5 words
            // in all. The count slot stays at default.
            case 0x66:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                // The source and target take the leading slots and the boolean is false. Opcode
                // 0x67 produces the same operation with the boolean set to true.
                instruction = new Instruction(
                    RuntimeOp.SumBits, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0x67 is the four-word counterpart of 0x66. TryDecodeValue4 and
            // TryDecodeAddress4 report their own lengths, so the span is computed rather than
            // fixed.
            case 0x67:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength, out var target, out var targetLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.SumBits, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // When both operands are four words long, the span is 1 + 4 + 4 = 9.
                consumed = 1 + sourceLength + targetLength;
                return true;
            }

            // Opcode 0x68 reads a two-word value, a bit group of reported length, and a two-word
            // bit index that comes after the group.
            case 0x68:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeBitGroup2(words, pos + 3, out var bits, out var bitsLength) ||
                    !TryDecodeValue2(words, pos + 3 + bitsLength, out var bitIndex))
                {
                    return false;
                }

                // The bit group's first bit takes the bit slot and the bit index goes in the
                // second operand slot. The group's width and index kind are kept in the
                // source-side width and index fields.
                instruction = new Instruction(
                    RuntimeOp.BitOn, pos * 2, bits.Bit, 0, -1, -1, CompareKind.Equal,
                    source, bitIndex, false, default, default, default, default,
                    -1, -1, bits.Width, 1, bits.IndexKind, bits.IndexNumber, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The 3 covers the opcode and the value, then comes the group, then 2 for the
                // index. A 2-word group gives 7.
                consumed = 3 + bitsLength + 2;
                return true;
            }

            // Opcode 0x69 is the four-word form. The bit sits in a fixed four-word padded field
            // after the variable-length source, so the index starts at pos+5+sourceLength.
            case 0x69:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodePaddedBit4(words, pos + 1 + sourceLength, out var bit) ||
                    !TryDecodeValue4(words, pos + 5 + sourceLength, out var bitIndex, out var bitIndexLength))
                {
                    return false;
                }

                // Here the bit comes from a padded field rather than a group, so both widths stay
                // 1 and no index kind is recorded.
                instruction = new Instruction(
                    RuntimeOp.BitOn, pos * 2, bit, 0, -1, -1, CompareKind.Equal,
                    source, bitIndex, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // With sourceLength 4 and bitIndexLength 4, the span is 1 + 4 + 4 + 4 = 13.
                consumed = 1 + sourceLength + 4 + bitIndexLength;
                return true;
            }

            // Opcode 0x6A has the same 7-word value, address and count layout as 0x5C, but it
            // produces Mean.
            case 0x6A:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Mean, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x6B reads three four-word-family operands back to back. Each offset is built
            // from the lengths reported so far.
            case 0x6B:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength, out var target, out var targetLength) ||
                    !TryDecodeValue4(words, pos + 1 + sourceLength + targetLength, out var count, out var countLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Mean, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // For example, lengths of 4, 4 and 4 give 13 words.
                consumed = 1 + sourceLength + targetLength + countLength;
                return true;
            }

            // Opcode 0x6C requires its first address to be in the timer area, or the whole
            // instruction is refused. It then reads a two-word time value and a variable-length
            // operand extension.
            case 0x6C:
            {
                // The area test sits inside the chain between the decoders, so a non-timer address
                // stops decoding before the time is read.
                if (!TryDecodeAddress2(words, pos + 1, out var timer) ||
                    timer.Area != ValueArea.Timer ||
                    !TryDecodeValue2(words, pos + 3, out var time) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var annunciator, out var annunciatorLength))
                {
                    return false;
                }

                // The annunciator operand goes in the bit slot, and the timer and time take the
                // two leading operand slots.
                instruction = new Instruction(
                    RuntimeOp.AlarmSet, pos * 2, annunciator, 0, -1, -1, CompareKind.Equal,
                    timer, time, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The opcode, timer and time make 5 words, plus the extension. A 2-word extension
                // gives 7.
                consumed = 5 + annunciatorLength;
                return true;
            }

            // Opcode 0x6E has no operands. It builds an instruction with every operand at default
            // and returns without touching consumed.
            case 0x6E:
                instruction = new Instruction(
                    RuntimeOp.AlarmReset, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    default, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                return true;

            // Opcode 0x74 reads a variable-length bit operand followed by a two-word count. The
            // count is stored in the first operand slot because this form has no value source.
            case 0x74:
            {
                if (!TryDecodeOperandExtension(words, pos + 1, out var bit, out var bitLength) ||
                    !TryDecodeValue2(words, pos + 1 + bitLength, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.IoRefresh, pos * 2, bit, 0, -1, -1, CompareKind.Equal,
                    count, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The span is 1 + bitLength + 2, so a 2-word bit operand gives 5.
                consumed = 1 + bitLength + 2;
                return true;
            }

            // Opcode 0x76 reads a single two-word filter value, 3 words in all, stored in the
            // first operand slot.
            case 0x76:
            {
                if (!TryDecodeValue2(words, pos + 1, out var filter))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.InputRefreshFilter, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    filter, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 3;
                return true;
            }

            // Opcode 0x78 needs three operand extensions of exactly two words each: an input in
            // area X, an output in area Y, and a result in any area except X. A two-word row count
            // follows at pos+7.
            case 0x78:
            {
                // Each length check comes right after its decode because the next offset is fixed
                // at two words further on, not derived from the reported length. A longer
                // extension would make every later operand read from the wrong place.
                if (!TryDecodeOperandExtension(words, pos + 1, out var input, out var inputLength) ||
                    inputLength != 2 ||
                    !TryDecodeOperandExtension(words, pos + 3, out var output, out var outputLength) ||
                    outputLength != 2 ||
                    !TryDecodeOperandExtension(words, pos + 5, out var result, out var resultLength) ||
                    resultLength != 2 ||
                    !TryDecodeValue2(words, pos + 7, out var rows) ||
                    input.Area != BitArea.X ||
                    output.Area != BitArea.Y ||
                    result.Area == BitArea.X)
                {
                    return false;
                }

                // The input goes in the bit slot, the output in the second bit slot, the result in
                // the second-to-last argument, and the row count in the first operand slot.
                instruction = new Instruction(
                    RuntimeOp.MatrixInput, pos * 2, input, 0, -1, -1, CompareKind.Equal,
                    rows, default, false, default, output, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, result, default);
                // The span is the opcode plus four two-word operands, which is 9.
                consumed = 9;
                return true;
            }

            // Opcode 0x88 reads three two-word operand extensions at fixed offsets. The source
            // must be in area X or M, and both bounds must be in area S.
            case 0x88:
            {
                if (!TryDecodeOperandExtension(words, pos + 1, out var source, out var sourceLength) ||
                    sourceLength != 2 ||
                    !TryDecodeOperandExtension(words, pos + 3, out var lowest, out var lowestLength) ||
                    lowestLength != 2 ||
                    !TryDecodeOperandExtension(words, pos + 5, out var highest, out var highestLength) ||
                    highestLength != 2 ||
                    (source.Area != BitArea.X && source.Area != BitArea.M) ||
                    lowest.Area != BitArea.S ||
                    highest.Area != BitArea.S)
                {
                    return false;
                }

                // The source takes the bit slot, the lower bound the second bit slot, and the
                // upper bound the second-to-last argument. No value operands are set.
                instruction = new Instruction(
                    RuntimeOp.InitialState, pos * 2, source, 0, -1, -1, CompareKind.Equal,
                    default, default, false, default, lowest, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, highest, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x90 reads a target address and a multiplier value, 5 words, and places them
            // in the two leading operand slots.
            case 0x90:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var target) ||
                    !TryDecodeValue2(words, pos + 3, out var multiplier))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.TeachingTimer, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    target, multiplier, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0x92 uses the same timer-checked layout as 0x6C. It produces SpecialTimer,
            // with the output extension in the bit slot.
            case 0x92:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var timer) ||
                    timer.Area != ValueArea.Timer ||
                    !TryDecodeValue2(words, pos + 3, out var time) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.SpecialTimer, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    timer, time, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The span is 5 plus the output length, for example 7 for a two-word output.
                consumed = 5 + outputLength;
                return true;
            }

            // Opcode 0x96 reads start and end values, an address for the current value, and a step
            // count, each two words, 9 in all.
            case 0x96:
            {
                if (!TryDecodeValue2(words, pos + 1, out var start) ||
                    !TryDecodeValue2(words, pos + 3, out var end) ||
                    !TryDecodeAddress2(words, pos + 5, out var current) ||
                    !TryDecodeValue2(words, pos + 7, out var steps))
                {
                    return false;
                }

                // Start and end fill the two leading slots, current goes in the slot after the
                // boolean, and steps goes two slots further on. The second bit slot between them
                // stays default.
                instruction = new Instruction(
                    RuntimeOp.Ramp, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    start, end, false, current, default, steps, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcode 0x9A reads five two-word operands, 11 words in all. Table and target are
            // decoded as addresses, while rows, columns and key column are decoded as values.
            case 0x9A:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var table) ||
                    !TryDecodeValue2(words, pos + 3, out var rows) ||
                    !TryDecodeValue2(words, pos + 5, out var columns) ||
                    !TryDecodeAddress2(words, pos + 7, out var target) ||
                    !TryDecodeValue2(words, pos + 9, out var keyColumn))
                {
                    return false;
                }

                // Table and rows take the leading slots and columns the slot after the boolean.
                // Target and key column take the two slots after the second bit slot.
                instruction = new Instruction(
                    RuntimeOp.Sort, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    table, rows, false, columns, default, target, keyColumn,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 11;
                return true;
            }

            // Opcode 0x9C requires two-word operand extensions for input and output, with a
            // two-word address between them. Unlike 0x9E, it checks no area.
            case 0x9C:
            {
                if (!TryDecodeOperandExtension(words, pos + 1, out var input, out var inputLength) ||
                    inputLength != 2 ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputLength) ||
                    outputLength != 2)
                {
                    return false;
                }

                // The input goes in the bit slot, the output in the second bit slot, and the
                // target address in the first operand slot.
                instruction = new Instruction(
                    RuntimeOp.TenKeyInput, pos * 2, input, 0, -1, -1, CompareKind.Equal,
                    target, default, false, default, output, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x9D is the four-word form, with padded bits at pos+1 and pos+9 and a
            // four-word address at pos+5. The address length is discarded because the fixed
            // offsets already assume four words, giving 13.
            case 0x9D:
            {
                if (!TryDecodePaddedBit4(words, pos + 1, out var input) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 5, out var target, out _) ||
                    !TryDecodePaddedBit4(words, pos + 9, out var output))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.TenKeyInput, pos * 2, input, 0, -1, -1, CompareKind.Equal,
                    target, default, true, default, output, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 13;
                return true;
            }

            // Opcode 0x9E adds a key operand and area checks. The input must be in X and the
            // output in Y, and all three extensions must be exactly two words, so the span is 9.
            case 0x9E:
            {
                if (!TryDecodeOperandExtension(words, pos + 1, out var input, out var inputLength) ||
                    inputLength != 2 ||
                    !TryDecodeOperandExtension(words, pos + 3, out var output, out var outputLength) ||
                    outputLength != 2 ||
                    !TryDecodeAddress2(words, pos + 5, out var target) ||
                    !TryDecodeOperandExtension(words, pos + 7, out var key, out var keyLength) ||
                    keyLength != 2 ||
                    input.Area != BitArea.X ||
                    output.Area != BitArea.Y)
                {
                    return false;
                }

                // The key goes in the second-to-last argument, the same place 0x78 uses for its
                // result and 0x88 for its upper bound.
                instruction = new Instruction(
                    RuntimeOp.HexKeyInput, pos * 2, input, 0, -1, -1, CompareKind.Equal,
                    target, default, false, default, output, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, key, default);
                consumed = 9;
                return true;
            }

            // Opcode 0x9F is the four-word form of 0x9E. Its four fixed fields sit at pos+1,
            // pos+5, pos+9 and pos+13, hence 17 words, and it keeps the same X and Y area checks.
            case 0x9F:
            {
                if (!TryDecodePaddedBit4(words, pos + 1, out var input) ||
                    !TryDecodePaddedBit4(words, pos + 5, out var output) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 9, out var target, out _) ||
                    !TryDecodePaddedBit4(words, pos + 13, out var key) ||
                    input.Area != BitArea.X ||
                    output.Area != BitArea.Y)
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.HexKeyInput, pos * 2, input, 0, -1, -1, CompareKind.Equal,
                    target, default, true, default, output, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, key, default);
                consumed = 17;
                return true;
            }

            // Opcode 0xA2 reads a value source and a D-target address, 5 words, and places them in
            // the two leading slots.
            case 0xA2:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.SevenSegmentDecode, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0xA8 reads a string source followed by a two-word address. The decoded source
            // operand itself is discarded, and only its text is stored, in the first text slot.
            case 0xA8:
            {
                // A null text fails the instruction even when TryDecodeStringSource succeeds,
                // because the text is the only part of the source that is kept.
                if (!TryDecodeStringSource(words, pos + 1, out _, out var text, out var textLength) ||
                    text == null ||
                    !TryDecodeAddress2(words, pos + 1 + textLength, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.AsciiConstant, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    default, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, text, null, default, default);
                // The span is 1 + textLength + 2, so a text spanning 4 words gives 7.
                consumed = 1 + textLength + 2;
                return true;
            }

            // Opcodes 0xAC and 0xAE share one layout of four two-word operands, 9 words. 0xAC
            // decodes its data operand as a D-target address, and 0xAE decodes it as a value.
            case 0xAC:
            case 0xAE:
            {
                if (!TryDecodeValue2(words, pos + 1, out var unit) ||
                    !TryDecodeValue2(words, pos + 3, out var buffer))
                {
                    return false;
                }

                // data is declared before the conditional so that both decoders in it can write to
                // the same out variable.
                ValueOperand data;
                if (!(opcode == 0xAC
                        ? TryDecodeDTargetAddress2(words, pos + 5, out data)
                        : TryDecodeValue2(words, pos + 5, out data)) ||
                    !TryDecodeValue2(words, pos + 7, out var count))
                {
                    return false;
                }

                // Unit and buffer take the leading slots, data goes after the boolean, and count
                // goes two slots later.
                instruction = new Instruction(
                    opcode == 0xAC ? RuntimeOp.BufferMemoryRead : RuntimeOp.BufferMemoryWrite,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    unit, buffer, false, data, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcodes 0xAD and 0xAF are the four-word forms. They read four fixed four-word fields
            // at pos+1, pos+5, pos+9 and pos+13, 17 words, with the same address-versus-value
            // split as 0xAC and 0xAE.
            case 0xAD:
            case 0xAF:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var unit) ||
                    !TryDecodeValue4Fixed(words, pos + 5, out var buffer))
                {
                    return false;
                }

                ValueOperand data;
                if (!(opcode == 0xAD
                        ? TryDecodeDTargetAddress4Fixed(words, pos + 9, out data, out _)
                        : TryDecodeValue4Fixed(words, pos + 9, out data)) ||
                    !TryDecodeValue4Fixed(words, pos + 13, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0xAD ? RuntimeOp.BufferMemoryRead : RuntimeOp.BufferMemoryWrite,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    unit, buffer, true, data, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 17;
                return true;
            }

            // Opcode 0xB0 reads a send address and count, then a receive address and count, 9
            // words.
            case 0xB0:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var sendData) ||
                    !TryDecodeValue2(words, pos + 3, out var sendCount) ||
                    !TryDecodeAddress2(words, pos + 5, out var receiveData) ||
                    !TryDecodeValue2(words, pos + 7, out var receiveCount))
                {
                    return false;
                }

                // 0xB0 stores the constant 1 in the last value slot, the slot where 0xBE stores
                // its decoded channel.
                instruction = new Instruction(
                    RuntimeOp.Rs, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    sendData, sendCount, false, receiveData, default, receiveCount, ValueOperand.FromConstant(1),
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcodes 0x7B and 0x7D read a four-word comparand, a two-word counter padded to four
            // words that must be in the counter area, and a padded output bit, 13 words.
            case 0x7B:
            case 0x7D:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var comparand) ||
                    !TryDecodeValue2Padded4(words, pos + 5, out var counter) ||
                    counter.Area != ValueArea.Counter ||
                    !TryDecodePaddedBit4(words, pos + 9, out var output))
                {
                    return false;
                }

                // 0x7B produces the set form and 0x7D the reset form. The output goes in the bit
                // slot and the counter after the boolean.
                instruction = new Instruction(
                    opcode == 0x7B ? RuntimeOp.HighSpeedCompareSet : RuntimeOp.HighSpeedCompareReset,
                    pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    comparand, default, false, counter, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 13;
                return true;
            }

            // Opcode 0x7F adds an upper bound. It reads lower and upper four-word values, the
            // padded counter and the padded output, 17 words, and applies the same counter-area
            // check.
            case 0x7F:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var lower) ||
                    !TryDecodeValue4Fixed(words, pos + 5, out var upper) ||
                    !TryDecodeValue2Padded4(words, pos + 9, out var counter) ||
                    counter.Area != ValueArea.Counter ||
                    !TryDecodePaddedBit4(words, pos + 13, out var output))
                {
                    return false;
                }

                // Lower and upper take the two leading slots, and the counter and output go where
                // 0x7B places them.
                instruction = new Instruction(
                    RuntimeOp.HighSpeedCompareZone, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    lower, upper, false, counter, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 17;
                return true;
            }

            // Opcodes 0xBA and 0xBC read a volume number and a target address, 5 words.
            case 0xBA:
            case 0xBC:
            {
                if (!TryDecodeValue2(words, pos + 1, out var volume) ||
                    !TryDecodeAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                // The opcode picks the maximum stored with the instruction: 255 for 0xBA and 10
                // for 0xBC. It is carried in the fourth argument, which every other case here
                // leaves at 0.
                var maximum = opcode == 0xBA ? 255 : 10;
                instruction = new Instruction(
                    RuntimeOp.PotentiometerRead, pos * 2, default, maximum, -1, -1, CompareKind.Equal,
                    volume, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcodes 0x170 and 0x172 read a module value, a channel address and a data operand at
            // pos+5, 7 words. 0x170 decodes the data as an address and 0x172 as a value.
            case 0x170:
            case 0x172:
            {
                if (!TryDecodeValue2(words, pos + 1, out var module) ||
                    !TryDecodeAddress2(words, pos + 3, out var channel))
                {
                    return false;
                }

                ValueOperand data;
                if (!(opcode == 0x170
                        ? TryDecodeAddress2(words, pos + 5, out data)
                        : TryDecodeValue2(words, pos + 5, out data)))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x170 ? RuntimeOp.AnalogRead : RuntimeOp.AnalogWrite,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    module, channel, false, data, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x8A reads a table address, a search value, a D-target result address and a
            // count, 9 words.
            case 0x8A:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var table) ||
                    !TryDecodeValue2(words, pos + 3, out var searchValue) ||
                    !TryDecodeDTargetAddress2(words, pos + 5, out var result) ||
                    !TryDecodeValue2(words, pos + 7, out var count))
                {
                    return false;
                }

                // The result goes after the boolean and the count two slots later. FifoWrite and
                // Mean, by contrast, keep their count right after the boolean.
                instruction = new Instruction(
                    RuntimeOp.DataSearch, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    table, searchValue, false, result, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcode 0x8B reads all four operands as fixed four-word fields. The address lengths
            // are dropped because the offsets already assume four words.
            case 0x8B:
            {
                if (!TryDecodeDTargetAddress4Fixed(words, pos + 1, out var table, out _) ||
                    !TryDecodeValue4Fixed(words, pos + 5, out var searchValue) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 9, out var result, out _) ||
                    !TryDecodeValue4Fixed(words, pos + 13, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.DataSearch, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    table, searchValue, true, result, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 17;
                return true;
            }

            // Opcode 0x8C reads table and counter values, a variable-length output extension at
            // pos+5, and a count at pos+5+outputLength.
            case 0x8C:
            {
                if (!TryDecodeValue2(words, pos + 1, out var table) ||
                    !TryDecodeValue2(words, pos + 3, out var counter) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputLength) ||
                    !TryDecodeValue2(words, pos + 5 + outputLength, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.AbsoluteDrum, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    table, counter, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The 7 counts the opcode, table, counter and count. A 2-word output gives 9.
                consumed = 7 + outputLength;
                return true;
            }

            // Opcode 0x8D reads four-word table and counter values, a padded output bit and a
            // four-word count, 17 words.
            case 0x8D:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var table) ||
                    !TryDecodeValue4Fixed(words, pos + 5, out var counter) ||
                    !TryDecodePaddedBit4(words, pos + 9, out var output) ||
                    !TryDecodeValue4Fixed(words, pos + 13, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.AbsoluteDrum, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    table, counter, true, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 17;
                return true;
            }

            // Opcode 0x8E has the 0x8C layout and span, but it decodes table and counter as
            // addresses and produces IncrementalDrum.
            case 0x8E:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var table) ||
                    !TryDecodeAddress2(words, pos + 3, out var counter) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputLength) ||
                    !TryDecodeValue2(words, pos + 5 + outputLength, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.IncrementalDrum, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    table, counter, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7 + outputLength;
                return true;
            }

            // Four opcodes share one 7-word layout: a source address, a D-target output address
            // and a count. Only the operation differs.
            case 0xB4:
            case 0xB6:
            case 0xB8:
            case 0x188:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3, out var output) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                // The discard arm is reached only by 0x188, because the case labels admit no other
                // value.
                var op = opcode switch
                {
                    0xB4 => RuntimeOp.HexToAscii,
                    0xB6 => RuntimeOp.AsciiToHex,
                    0xB8 => RuntimeOp.CheckCode,
                    _ => RuntimeOp.Crc16,
                };
                instruction = new Instruction(
                    op, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, output, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0xBE extends the 0xB0 layout with a two-word channel at pos+9, 11 words.
            case 0xBE:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var sendData) ||
                    !TryDecodeValue2(words, pos + 3, out var sendCount) ||
                    !TryDecodeAddress2(words, pos + 5, out var receiveData) ||
                    !TryDecodeValue2(words, pos + 7, out var receiveCount) ||
                    !TryDecodeValue2(words, pos + 9, out var channel))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Rs2, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    sendData, sendCount, false, receiveData, default, receiveCount, channel,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 11;
                return true;
            }

            // Opcode 0xC0 reads set-point and measured values, then parameter and output
            // addresses, 9 words.
            case 0xC0:
            {
                if (!TryDecodeValue2(words, pos + 1, out var setPoint) ||
                    !TryDecodeValue2(words, pos + 3, out var measured) ||
                    !TryDecodeAddress2(words, pos + 5, out var parameters) ||
                    !TryDecodeAddress2(words, pos + 7, out var output))
                {
                    return false;
                }

                // The parameters go after the boolean and the output two slots later.
                instruction = new Instruction(
                    RuntimeOp.Pid, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    setPoint, measured, false, parameters, default, output, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcodes 0xDC and 0xDE take a single address, 3 words. 0xDC produces
            // IndexRegisterPush and 0xDE produces IndexRegisterPop.
            case 0xDC:
            case 0xDE:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var stack))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0xDC ? RuntimeOp.IndexRegisterPush : RuntimeOp.IndexRegisterPop,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    stack, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 3;
                return true;
            }

            // Opcode 0x238 reads five two-word values, 11 words. Station and function lead, device
            // address goes after the boolean, and count and data take the slot after the second
            // bit slot and the one after that.
            case 0x238:
            {
                if (!TryDecodeValue2(words, pos + 1, out var station) ||
                    !TryDecodeValue2(words, pos + 3, out var function) ||
                    !TryDecodeValue2(words, pos + 5, out var deviceAddress) ||
                    !TryDecodeValue2(words, pos + 7, out var count) ||
                    !TryDecodeValue2(words, pos + 9, out var data))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Adprw, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    station, function, false, deviceAddress, default, count, data,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 11;
                return true;
            }

            // Opcodes 0x230 and 0x232 read station and parameter values, a data address and a
            // count, 9 words. 0x230 produces Ivrd and 0x232 produces Ivwr.
            case 0x230:
            case 0x232:
            {
                if (!TryDecodeValue2(words, pos + 1, out var station) ||
                    !TryDecodeValue2(words, pos + 3, out var parameter) ||
                    !TryDecodeAddress2(words, pos + 5, out var data) ||
                    !TryDecodeValue2(words, pos + 7, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x230 ? RuntimeOp.Ivrd : RuntimeOp.Ivwr,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    station, parameter, false, data, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcode 0x128 reads a value source, a D-target address and a count, 7 words.
            case 0x128:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                // The slot order differs from the word order here: the count is stored in the
                // second slot and the target after the boolean.
                instruction = new Instruction(
                    RuntimeOp.WordSum, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, count, false, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x129 is the four-word form, with each operand's length taken from its own
            // decoder. The target still goes after the boolean.
            case 0x129:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 1 + sourceLength, out var target, out var targetLength) ||
                    !TryDecodeValue4(words, pos + 1 + sourceLength + targetLength, out var count, out var countLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.WordSum, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, count, true, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // For example, the span is 1 + 4 + 4 + 4 = 13 when every operand is four words.
                consumed = 1 + sourceLength + targetLength + countLength;
                return true;
            }

            // Three opcodes share the 7-word layout of value source, address target and count, and
            // differ only in the operation.
            case 0x12A:
            case 0x12C:
            case 0x12E:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                // The discard arm serves only 0x12E.
                var op = opcode switch
                {
                    0x12A => RuntimeOp.WordToByte,
                    0x12C => RuntimeOp.ByteToWord,
                    _ => RuntimeOp.UnifyNibbles,
                };
                instruction = new Instruction(
                    op, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x130 has the same layout, but its source is decoded as an address.
            case 0x130:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.DistributeNibbles, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x184 reads on-scan and off-scan counts, then a variable-length output
            // extension at pos+5.
            case 0x184:
            {
                if (!TryDecodeValue2(words, pos + 1, out var onScans) ||
                    !TryDecodeValue2(words, pos + 3, out var offScans) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Duty, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    onScans, offScans, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The span is 5 + outputLength, for example 7 for a two-word output.
                consumed = 5 + outputLength;
                return true;
            }

            // Opcode 0x150 reads hour, minute, second and time values, then a two-word output
            // extension at pos+9, 11 words.
            case 0x150:
            {
                if (!TryDecodeValue2(words, pos + 1, out var hour) ||
                    !TryDecodeValue2(words, pos + 3, out var minute) ||
                    !TryDecodeValue2(words, pos + 5, out var second) ||
                    !TryDecodeValue2(words, pos + 7, out var time) ||
                    !TryDecodeOperandExtension(words, pos + 9, out var output, out var outputLength) ||
                    outputLength != 2)
                {
                    return false;
                }

                // Hour and minute take the leading slots, second goes after the boolean, and time
                // two slots later. The output goes in the bit slot.
                instruction = new Instruction(
                    RuntimeOp.TimeCompare, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    hour, minute, false, second, default, time, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 11;
                return true;
            }

            // Opcode 0x152 reads lower and upper bounds, a time value, and a two-word output
            // extension at pos+7, 9 words.
            case 0x152:
            {
                if (!TryDecodeValue2(words, pos + 1, out var lower) ||
                    !TryDecodeValue2(words, pos + 3, out var upper) ||
                    !TryDecodeValue2(words, pos + 5, out var time) ||
                    !TryDecodeOperandExtension(words, pos + 7, out var output, out var outputLength) ||
                    outputLength != 2)
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.TimeZoneCompare, pos * 2, output, 0, -1, -1, CompareKind.Equal,
                    lower, upper, false, time, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcodes 0x154 and 0x156 read three addresses, 7 words, with the target after the
            // boolean. 0x154 produces TimeAdd and 0x156 produces TimeSubtract.
            case 0x154:
            case 0x156:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var left) ||
                    !TryDecodeAddress2(words, pos + 3, out var right) ||
                    !TryDecodeAddress2(words, pos + 5, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x154 ? RuntimeOp.TimeAdd : RuntimeOp.TimeSubtract,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    left, right, false, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcodes 0x158 and 0x15A read a value source and a D-target address, 5 words.
            case 0x158:
            case 0x15A:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x158 ? RuntimeOp.HoursToSeconds : RuntimeOp.SecondsToHours,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0x159 reads a two-word source padded to four words and a four-word D-target
            // whose reported length is used for the span.
            case 0x159:
            {
                if (!TryDecodeValue2Padded4(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 5, out var target, out var targetLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.HoursToSeconds, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                // The 5 is the opcode plus the padded source, so a four-word target gives 9.
                consumed = 5 + targetLength;
                return true;
            }

            // Opcode 0x15B matches 0x159, except that its source is a full four-word value.
            case 0x15B:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 5, out var target, out var targetLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.SecondsToHours, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5 + targetLength;
                return true;
            }

            // Opcode 0x15C reads one D-target address, 3 words.
            case 0x15C:
            {
                if (!TryDecodeDTargetAddress2(words, pos + 1, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.RtcRead, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    target, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 3;
                return true;
            }

            // Opcode 0x15E reads one source address, 3 words.
            case 0x15E:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.RtcWrite, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 3;
                return true;
            }

            // Opcodes 0x190 and 0x192 read a source address, an operand value, a target address
            // and a count, 9 words.
            case 0x190:
            case 0x192:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeValue2(words, pos + 3, out var operand) ||
                    !TryDecodeAddress2(words, pos + 5, out var target) ||
                    !TryDecodeValue2(words, pos + 7, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x190 ? RuntimeOp.BlockAdd : RuntimeOp.BlockSubtract,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, operand, false, target, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcodes 0x191 and 0x193 are the four-word form, with fields at the fixed offsets 1,
            // 5, 9 and 13, 17 words.
            case 0x191:
            case 0x193:
            {
                if (!TryDecodeDTargetAddress4Fixed(words, pos + 1, out var source, out _) ||
                    !TryDecodeValue4Fixed(words, pos + 5, out var operand) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 9, out var target, out _) ||
                    !TryDecodeValue4Fixed(words, pos + 13, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x191 ? RuntimeOp.BlockAdd : RuntimeOp.BlockSubtract,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, operand, true, target, default, count, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 17;
                return true;
            }

            // Six even opcodes share one layout. DecodeBlockCompareKind maps each one to the
            // comparison stored in the compare argument, which every other case leaves at Equal.
            case 0x194:
            case 0x196:
            case 0x198:
            case 0x19A:
            case 0x19C:
            case 0x19E:
            {
                // The layout is a comparand value, a source address, a two-word output extension
                // at pos+5 and a count at pos+7. The output must be exactly two words because the
                // count's offset is fixed.
                if (!TryDecodeValue2(words, pos + 1, out var comparand) ||
                    !TryDecodeAddress2(words, pos + 3, out var source) ||
                    !TryDecodeOperandExtension(words, pos + 5, out var output, out var outputLength) ||
                    outputLength != 2 ||
                    !TryDecodeValue2(words, pos + 7, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.BlockCompare, pos * 2, output, 0, -1, -1, DecodeBlockCompareKind(opcode),
                    comparand, source, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // The six odd opcodes are the four-word forms, 17 words, with the output read as a
            // padded bit.
            case 0x195:
            case 0x197:
            case 0x199:
            case 0x19B:
            case 0x19D:
            case 0x19F:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var comparand) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 5, out var source, out _) ||
                    !TryDecodePaddedBit4(words, pos + 9, out var output) ||
                    !TryDecodeValue4Fixed(words, pos + 13, out var count))
                {
                    return false;
                }

                // The compare kind again comes from the opcode, and the boolean is set to true.
                instruction = new Instruction(
                    RuntimeOp.BlockCompare, pos * 2, output, 0, -1, -1, DecodeBlockCompareKind(opcode),
                    comparand, source, true, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 17;
                return true;
            }

            // Opcode 0x1A0 reads digit-count and source values, then a target address, 7 words.
            case 0x1A0:
            {
                if (!TryDecodeValue2(words, pos + 1, out var digits) ||
                    !TryDecodeValue2(words, pos + 3, out var source) ||
                    !TryDecodeAddress2(words, pos + 5, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.IntToString, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    digits, source, false, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x1A1 is the four-word form, with three fixed four-word fields, 13 words.
            case 0x1A1:
            {
                if (!TryDecodeValue4Fixed(words, pos + 1, out var digits) ||
                    !TryDecodeValue4Fixed(words, pos + 5, out var source) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 9, out var target, out _))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.IntToString, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    digits, source, true, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 13;
                return true;
            }

            // Opcode 0x1A2 reads a source address and two D-target addresses, digits and target, 7
            // words.
            case 0x1A2:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3, out var digits) ||
                    !TryDecodeDTargetAddress2(words, pos + 5, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.StringToInt, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, digits, false, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x1A3 reads three fixed four-word addresses, 13 words.
            case 0x1A3:
            {
                if (!TryDecodeDTargetAddress4Fixed(words, pos + 1, out var source, out _) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 5, out var digits, out _) ||
                    !TryDecodeDTargetAddress4Fixed(words, pos + 9, out var target, out _))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.StringToInt, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, digits, true, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 13;
                return true;
            }

            // Opcode 0x1A4 reads two string sources of reported length, followed by a two-word
            // target.
            case 0x1A4:
            {
                // The right source starts at pos+1+leftLength and the target comes after both. For
                // example, lengths 3 and 2 put the target at pos+6.
                if (!TryDecodeStringSource(words, pos + 1, out var left, out var leftText, out var leftLength) ||
                    !TryDecodeStringSource(
                        words,
                        pos + 1 + leftLength,
                        out var right,
                        out var rightText,
                        out var rightLength) ||
                    !TryDecodeAddress2(words, pos + 1 + leftLength + rightLength, out var target))
                {
                    return false;
                }

                // Both operands and both texts are kept, each text in its own text slot.
                instruction = new Instruction(
                    RuntimeOp.StringConcat, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    left, right, false, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, leftText, rightText, default, default);
                // The 3 covers the opcode and the target, so lengths 3 and 2 give 8.
                consumed = 3 + leftLength + rightLength;
                return true;
            }

            // Opcode 0x1A6 reads a source address and a D-target address, 5 words.
            case 0x1A6:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.StringLength, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcodes 0x1A8 and 0x1AA read source and target addresses and a count, 7 words. 0x1A8
            // produces StringRight and 0x1AA produces StringLeft.
            case 0x1A8:
            case 0x1AA:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x1A8 ? RuntimeOp.StringRight : RuntimeOp.StringLeft,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcodes 0x1AC and 0x1AE use the same 7-word layout, with a range in place of the
            // count.
            case 0x1AC:
            case 0x1AE:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var range))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x1AC ? RuntimeOp.StringMidRead : RuntimeOp.StringMidWrite,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, range, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x1B0 reads a string source to search for, then a source address, a D-target
            // and a start value, each two words.
            case 0x1B0:
            {
                // Every later operand is shifted by searchLength. With a 2-word search, the source
                // is at pos+3, the target at pos+5 and the start at pos+7, giving 9 words.
                if (!TryDecodeStringSource(words, pos + 1, out var search, out var searchText, out var searchLength) ||
                    !TryDecodeAddress2(words, pos + 1 + searchLength, out var source) ||
                    !TryDecodeDTargetAddress2(words, pos + 3 + searchLength, out var target) ||
                    !TryDecodeValue2(words, pos + 5 + searchLength, out var start))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.StringSearch, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    search, source, false, target, default, start, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, searchText, null, default, default);
                consumed = 7 + searchLength;
                return true;
            }

            // Opcode 0x1B2 reads a string source and a target address. Unlike 0xA8, it does not
            // refuse a null text.
            case 0x1B2:
            {
                if (!TryDecodeStringSource(words, pos + 1, out var source, out var sourceText, out var sourceLength) ||
                    !TryDecodeAddress2(words, pos + 1 + sourceLength, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.StringMove, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, sourceText, null, default, default);
                consumed = 3 + sourceLength;
                return true;
            }

            // Opcode 0x1B4 reads a D-target data address, a table address and a position, 7 words.
            case 0x1B4:
            {
                if (!TryDecodeDTargetAddress2(words, pos + 1, out var data) ||
                    !TryDecodeAddress2(words, pos + 3, out var table) ||
                    !TryDecodeValue2(words, pos + 5, out var position))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.DataTableDelete, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    data, table, false, position, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcode 0x1B6 has the 0x1B4 layout, but its data is decoded as a value.
            case 0x1B6:
            {
                if (!TryDecodeValue2(words, pos + 1, out var data) ||
                    !TryDecodeAddress2(words, pos + 3, out var table) ||
                    !TryDecodeValue2(words, pos + 5, out var position))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.DataTableInsert, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    data, table, false, position, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcodes 0x164 and 0x166 read a value source and an address target, 5 words. 0x164
            // produces GrayEncode and 0x166 produces GrayDecode.
            case 0x164:
            case 0x166:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x164 ? RuntimeOp.GrayEncode : RuntimeOp.GrayDecode,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcodes 0x165 and 0x167 are the four-word forms, with lengths reported by the
            // decoders.
            case 0x165:
            case 0x167:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength, out var target, out var targetLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x165 ? RuntimeOp.GrayEncode : RuntimeOp.GrayDecode,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 1 + sourceLength + targetLength;
                return true;
            }

            // Three opcodes share a layout of lower, upper and source values and a target address,
            // 9 words.
            case 0x210:
            case 0x212:
            case 0x214:
            {
                if (!TryDecodeValue2(words, pos + 1, out var lower) ||
                    !TryDecodeValue2(words, pos + 3, out var upper) ||
                    !TryDecodeValue2(words, pos + 5, out var source) ||
                    !TryDecodeAddress2(words, pos + 7, out var target))
                {
                    return false;
                }

                // The discard arm serves only 0x214.
                var op = opcode switch
                {
                    0x210 => RuntimeOp.Limit,
                    0x212 => RuntimeOp.Band,
                    _ => RuntimeOp.ZoneTransform,
                };
                instruction = new Instruction(
                    op, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    lower, upper, false, source, default, target, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // These are the four-word forms. Each operand starts where the last ended, so with all
            // four at four words the span is 1 + 16 = 17.
            case 0x211:
            case 0x213:
            case 0x215:
            {
                if (!TryDecodeValue4(words, pos + 1, out var lower, out var lowerLength) ||
                    !TryDecodeValue4(words, pos + 1 + lowerLength, out var upper, out var upperLength) ||
                    !TryDecodeValue4(
                        words,
                        pos + 1 + lowerLength + upperLength,
                        out var source,
                        out var sourceLength) ||
                    !TryDecodeAddress4(
                        words,
                        pos + 1 + lowerLength + upperLength + sourceLength,
                        out var target,
                        out var targetLength))
                {
                    return false;
                }

                // The discard arm serves only 0x215.
                var op = opcode switch
                {
                    0x211 => RuntimeOp.Limit,
                    0x213 => RuntimeOp.Band,
                    _ => RuntimeOp.ZoneTransform,
                };
                instruction = new Instruction(
                    op, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    lower, upper, true, source, default, target, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 1 + lowerLength + upperLength + sourceLength + targetLength;
                return true;
            }

            // Opcodes 0x216 and 0x22A read a value source, a table address that may not be a bit
            // group, and a target address, 7 words.
            case 0x216:
            case 0x22A:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var table) ||
                    table.Area == ValueArea.BitGroup ||
                    !TryDecodeAddress2(words, pos + 5, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x216 ? RuntimeOp.ScaleInterleaved : RuntimeOp.ScaleSeparated,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, table, false, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcodes 0x217 and 0x22B are the four-word forms and keep the rule that the table may
            // not be a bit group.
            case 0x217:
            case 0x22B:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength, out var table, out var tableLength) ||
                    table.Area == ValueArea.BitGroup ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength + tableLength, out var target, out var targetLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x217 ? RuntimeOp.ScaleInterleaved : RuntimeOp.ScaleSeparated,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, table, true, target, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 1 + sourceLength + tableLength + targetLength;
                return true;
            }

            // Opcode 0x218 refuses a bit-group source address before reading the target, 5 words.
            case 0x218:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    source.Area == ValueArea.BitGroup ||
                    !TryDecodeAddress2(words, pos + 3, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.AsciiToBinary, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0x219 is the four-word form of 0x218 and applies the same bit-group rule.
            case 0x219:
            {
                if (!TryDecodeAddress4(words, pos + 1, out var source, out var sourceLength) ||
                    source.Area == ValueArea.BitGroup ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength, out var target, out var targetLength))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.AsciiToBinary, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 1 + sourceLength + targetLength;
                return true;
            }

            // Opcode 0x21A reads a value source and refuses a bit-group target, 5 words.
            case 0x21A:
            {
                if (!TryDecodeValue2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    target.Area == ValueArea.BitGroup)
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.BinaryToAscii, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0x21B is the four-word form of 0x21A and applies the same bit-group rule to
            // its target.
            case 0x21B:
            {
                if (!TryDecodeValue4(words, pos + 1, out var source, out var sourceLength) ||
                    !TryDecodeAddress4(words, pos + 1 + sourceLength, out var target, out var targetLength) ||
                    target.Area == ValueArea.BitGroup)
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.BinaryToAscii, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, true, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 1 + sourceLength + targetLength;
                return true;
            }

            // Opcode 0xB2 reads two K bit groups, each two words and at most 16 bits wide.
            case 0xB2:
            {
                if (!TryDecodeKBitGroup2(words, pos + 1, out var source) ||
                    !TryDecodeKBitGroup2(words, pos + 3, out var target) ||
                    source.Width > 16 ||
                    target.Width > 16)
                {
                    return false;
                }

                // The widths are stored divided by 4, so a 16-bit group gives 4 and an 8-bit group
                // gives 2. Integer division drops any remainder.
                instruction = new Instruction(
                    RuntimeOp.Prun, pos * 2, source.Bit, 0, -1, -1, CompareKind.Equal,
                    default, default, false, default, target.Bit, default, default,
                    -1, -1, source.Width / 4, target.Width / 4, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Opcode 0xB3 reads the target group at pos+5, so each group takes four words and the
            // span is 9. The width limit and the division are the same as in 0xB2.
            case 0xB3:
            {
                if (!TryDecodeKBitGroup2(words, pos + 1, out var source) ||
                    !TryDecodeKBitGroup2(words, pos + 5, out var target) ||
                    source.Width > 16 ||
                    target.Width > 16)
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Prun, pos * 2, source.Bit, 0, -1, -1, CompareKind.Equal,
                    default, default, true, default, target.Bit, default, default,
                    -1, -1, source.Width / 4, target.Width / 4, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 9;
                return true;
            }

            // Opcode 0x180 reads one target address, 3 words.
            case 0x180:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var target))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Rnd, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    target, default, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 3;
                return true;
            }

            // Opcode 0x1B8 reads source and target addresses and a count, 7 words.
            case 0x1B8:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var source) ||
                    !TryDecodeAddress2(words, pos + 3, out var target) ||
                    !TryDecodeValue2(words, pos + 5, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    RuntimeOp.Pop, pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    source, target, false, count, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 7;
                return true;
            }

            // Opcodes 0x1BA and 0x1BC read a target address and a shift count, 5 words. 0x1BA
            // produces the right shift and 0x1BC the left shift.
            case 0x1BA:
            case 0x1BC:
            {
                if (!TryDecodeAddress2(words, pos + 1, out var target) ||
                    !TryDecodeValue2(words, pos + 3, out var count))
                {
                    return false;
                }

                instruction = new Instruction(
                    opcode == 0x1BA ? RuntimeOp.WordLogicalShiftRight : RuntimeOp.WordLogicalShiftLeft,
                    pos * 2, default, 0, -1, -1, CompareKind.Equal,
                    target, count, false, default, default, default, default,
                    -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0,
                    false, null, null, default, default);
                consumed = 5;
                return true;
            }

            // Unknown opcodes fail with the default instruction and a length of 1.
            default:
                return false;
        }
    }
}
