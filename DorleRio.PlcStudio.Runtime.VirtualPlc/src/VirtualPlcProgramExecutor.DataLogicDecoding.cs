/*
 * Decodes one data-movement or word-logic instruction from an array of 16-bit program words into
 * an Instruction record. The opword at the given index picks a case. Each case then reads its
 * operands from the words that follow and reports how many words the whole instruction took.
 * Paired keys use fixed two-word operand decoders for the even key and variable-width compact
 * decoders for the odd key. Both keys of a pair produce the same RuntimeOp, and a boolean argument
 * tells the two forms apart. An unknown key, or any operand that fails to decode, makes the method
 * return false.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// On success, instruction and consumed are set, and pos + consumed is the index just past this
    /// instruction. words[pos] is read without a bounds check, so pos must lie inside the array or
    /// the indexer throws IndexOutOfRangeException.
    /// </summary>
    private static bool TryDecodeDataLogicInstruction(ushort[] words, int pos, out Instruction instruction, out int consumed)
    {
        instruction = default;
        // consumed stays 1 and instruction stays default on every failure path, including the
        // default case, so a rejected opword reports a one-word size.
        consumed = 1;
        int opword = words[pos];
        // Only the low 12 bits pick the instruction, so the top four bits of the opword never
        // change which case runs. Example: 0x702a and 0x002a both select SMOV.
        int key = opword & 0x0fff;
        switch (key)
        {
            case 0x002a:
                // Five fixed two-word operands follow the opword at offsets 1, 3, 5, 7 and 9. Only
                // the fourth is decoded as an address; the rest are values. The || chain stops at
                // the first operand that fails, and the method then returns false.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand smovSource) ||
                    !TryDecodeValue2(words, pos + 3, out ValueOperand smovSourceDigit) ||
                    !TryDecodeValue2(words, pos + 5, out ValueOperand smovDigitCount) ||
                    !TryDecodeAddress2(words, pos + 7, out ValueOperand smovDestination) ||
                    !TryDecodeValue2(words, pos + 9, out ValueOperand smovDestinationDigit))
                {
                    return false;
                }
                // The second argument is pos * 2, the byte offset of the opword, because each word
                // is two bytes: an opword at index 10 is recorded as 20. The five operands fill
                // five operand slots, and false marks the fixed encoding.
                instruction = new Instruction(RuntimeOp.Smov, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, smovSource, smovSourceDigit, false, smovDigitCount, default, smovDestination, smovDestinationDigit, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                // One opword plus five operands of two words each gives 1 + 5 × 2 = 11.
                consumed = 11;
                return true;
            case 0x002c:
                // A value source at pos + 1 and an address destination at pos + 3, so the
                // instruction takes 1 + 2 + 2 = 5 words.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand cmlSource) ||
                    !TryDecodeAddress2(words, pos + 3, out ValueOperand cmlDest))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Cml, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, cmlSource, cmlDest, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 5;
                return true;
            case 0x002d:
                // Compact operands have a width reported by the decoder. Each offset is therefore
                // pos + 1 plus the widths already read, and the destination can't be located until
                // the source has decoded.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand cmlCompactSource, out int cmlSourceConsumed) ||
                    !TryDecodeAddress4(words, pos + 1 + cmlSourceConsumed, out ValueOperand cmlCompactDest, out int cmlDestConsumed))
                {
                    return false;
                }
                // The same Cml op as the fixed form, with the flag set to true to mark the
                // compact-operand encoding.
                instruction = new Instruction(RuntimeOp.Cml, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, cmlCompactSource, cmlCompactDest, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                // Example: a 2-word source and a 3-word destination give 1 + 2 + 3 = 6.
                consumed = 1 + cmlSourceConsumed + cmlDestConsumed;
                return true;
            case 0x002e:
                // Unlike the fill form below, the first operand here is decoded as an address, not
                // a value. The length is the third operand, at pos + 5.
                if (!TryDecodeAddress2(words, pos + 1, out ValueOperand copyValueSrc) ||
                    !TryDecodeAddress2(words, pos + 3, out ValueOperand copyDest) ||
                    !TryDecodeValue2(words, pos + 5, out ValueOperand copyLength))
                {
                    return false;
                }
                // The length goes into the same operand slot that SMOV uses for its digit count.
                instruction = new Instruction(RuntimeOp.BlockMove, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, copyValueSrc, copyDest, false, copyLength, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 7;
                return true;
            case 0x0030:
                // Same offsets as the block-move case, but the first operand is decoded as a value
                // rather than an address.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand fillValue) ||
                    !TryDecodeAddress2(words, pos + 3, out ValueOperand fillDest) ||
                    !TryDecodeValue2(words, pos + 5, out ValueOperand fillLength))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.FillMove, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, fillValue, fillDest, false, fillLength, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 7;
                return true;
            case 0x0031:
                // Three chained compact operands. With widths 2, 3 and 2, the destination starts
                // at pos + 3, the length at pos + 6, and consumed comes to 8.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand fillCompactValue, out int fillValueConsumed) ||
                    !TryDecodeAddress4(words, pos + 1 + fillValueConsumed, out ValueOperand fillCompactDest, out int fillDestConsumed) ||
                    !TryDecodeValue4(words, pos + 1 + fillValueConsumed + fillDestConsumed, out ValueOperand fillCompactLength, out int fillLengthConsumed))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.FillMove, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, fillCompactValue, fillCompactDest, true, fillCompactLength, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + fillValueConsumed + fillDestConsumed + fillLengthConsumed;
                return true;
            case 0x0032:
                // Both operands are decoded as addresses; this form has no value operand.
                if (!TryDecodeAddress2(words, pos + 1, out ValueOperand exchangeLeft) ||
                    !TryDecodeAddress2(words, pos + 3, out ValueOperand exchangeRight))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Exchange, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, exchangeLeft, exchangeRight, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 5;
                return true;
            case 0x0033:
                // The right operand's offset depends on the width the left address decoder
                // reported.
                if (!TryDecodeAddress4(words, pos + 1, out ValueOperand compactExchangeLeft, out int compactLeftConsumed) ||
                    !TryDecodeAddress4(words, pos + 1 + compactLeftConsumed, out ValueOperand compactExchangeRight, out int compactRightConsumed))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Exchange, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, compactExchangeLeft, compactExchangeRight, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + compactLeftConsumed + compactRightConsumed;
                return true;
            case 0x0034:
                // Same layout as the fixed CML form: a value source at pos + 1 and an address
                // destination at pos + 3.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand bcdSource) ||
                    !TryDecodeAddress2(words, pos + 3, out ValueOperand bcdDest))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Bcd, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, bcdSource, bcdDest, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 5;
                return true;
            case 0x0035:
                // Compact counterpart of 0x0034, with chained offsets built the same way as in the
                // compact CML case.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand bcdCompactSource, out int bcdSourceConsumed) ||
                    !TryDecodeAddress4(words, pos + 1 + bcdSourceConsumed, out ValueOperand bcdCompactDest, out int bcdDestConsumed))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Bcd, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, bcdCompactSource, bcdCompactDest, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + bcdSourceConsumed + bcdDestConsumed;
                return true;
            // This pair mirrors the BCD pair operand for operand; only the RuntimeOp produced
            // differs.
            case 0x0036:
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand binSource) ||
                    !TryDecodeAddress2(words, pos + 3, out ValueOperand binDest))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Bin, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, binSource, binDest, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 5;
                return true;
            case 0x0037:
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand binCompactSource, out int binSourceConsumed) ||
                    !TryDecodeAddress4(words, pos + 1 + binSourceConsumed, out ValueOperand binCompactDest, out int binDestConsumed))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Bin, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, binCompactSource, binCompactDest, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + binSourceConsumed + binDestConsumed;
                return true;
            // Three keys share one layout and one decode path. Only the RuntimeOp differs, and
            // DecodeWordLogicOp chooses it from the key.
            case 0x0044:
            case 0x0046:
            case 0x0048:
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand leftWordValue) ||
                    !TryDecodeValue2(words, pos + 3, out ValueOperand rightWordValue) ||
                    !TryDecodeAddress2(words, pos + 5, out ValueOperand wordDest))
                {
                    return false;
                }
                RuntimeOp wordOp = DecodeWordLogicOp(key);
                // The destination goes into the fourth operand slot, after the false flag, not
                // into the second slot that two-operand forms such as CML use.
                instruction = new Instruction(wordOp, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, leftWordValue, rightWordValue, false, wordDest, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                // One opword plus three two-word operands gives 1 + 3 × 2 = 7.
                consumed = 7;
                return true;
            // Compact counterparts of the three keys above. The odd key itself is passed to
            // DecodeWordLogicOp, so that mapping receives the odd keys as well.
            case 0x0045:
            case 0x0047:
            case 0x0049:
                // Offsets accumulate across three operands. With widths 3, 2 and 2, the right
                // value starts at pos + 4, the destination at pos + 6, and consumed is 8.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand compactLeftWordValue, out int compactLeftWordConsumed) ||
                    !TryDecodeValue4(words, pos + 1 + compactLeftWordConsumed, out ValueOperand compactRightWordValue, out int compactRightWordConsumed) ||
                    !TryDecodeAddress4(words, pos + 1 + compactLeftWordConsumed + compactRightWordConsumed, out ValueOperand compactWordDest, out int compactWordDestConsumed))
                {
                    return false;
                }
                RuntimeOp compactWordOp = DecodeWordLogicOp(key);
                instruction = new Instruction(compactWordOp, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, compactLeftWordValue, compactRightWordValue, true, compactWordDest, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + compactLeftWordConsumed + compactRightWordConsumed + compactWordDestConsumed;
                return true;
            case 0x004a:
                // NEG (FNC 29) works in place on one address, so there is no separate source operand.
                if (!TryDecodeAddress2(words, pos + 1, out ValueOperand negAddress))
                {
                    return false;
                }
                // The single address fills the first operand slot and the second slot stays
                // default. The instruction takes 1 + 2 = 3 words.
                instruction = new Instruction(RuntimeOp.Neg, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, negAddress, default, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 3;
                return true;
            case 0x004b:
                // One compact address: consumed is 1 plus whatever width the decoder reports.
                if (!TryDecodeAddress4(words, pos + 1, out ValueOperand negCompactAddress, out int negCompactConsumed))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Neg, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, negCompactAddress, default, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + negCompactConsumed;
                return true;
            // SWAP (FNC 147) lives outside the 0x00xx range used by the other keys here, but it still
            // follows the same pattern where the odd key is the compact form.
            case 0x0136:
                // Same one-address, in-place shape as the NEG pair: a fixed address at pos + 1 and
                // a three-word total.
                if (!TryDecodeAddress2(words, pos + 1, out ValueOperand swapAddress))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Swap, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, swapAddress, default, false, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 3;
                return true;
            case 0x0137:
                // The compact form differs from 0x0136 only in using the variable-width address
                // decoder and setting the flag to true.
                if (!TryDecodeAddress4(words, pos + 1, out ValueOperand swapCompactAddress, out int swapCompactConsumed))
                {
                    return false;
                }
                instruction = new Instruction(RuntimeOp.Swap, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, swapCompactAddress, default, true, default, default, default, default, -1, -1, 1, 1, BitIndexKind.None, 0, BitIndexKind.None, 0, false, null, null, default, default);
                consumed = 1 + swapCompactConsumed;
                return true;
            // Any other low-12-bit key falls here. The method returns false with consumed still 1
            // and instruction default.
            default:
                return false;
        }
    }
}
