/*
 * Decodes one float-related instruction from a PLC program image stored as 16-bit words.
 * TryDecodeFloatInstruction reads an opcode from the word at pos, decodes the operands that follow
 * through the operand decoders shared across the partial class, and builds a single Instruction
 * tagged with a RuntimeOp and the byte offset pos * 2. The consumed count tells the caller how
 * many words to advance to reach the next instruction. The Decode*Op helpers map raw opcode
 * numbers to RuntimeOp or CompareKind values; the float arithmetic and float unary mappers are the
 * ones this decoder calls.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Returns true only when the opcode is one of the listed float opcodes and every one of its
    /// operands decodes. Operand offsets are chained: each operand starts after the word counts
    /// reported by the operands before it, so a wider operand shifts everything behind it.
    /// </summary>
    private static bool TryDecodeFloatInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        // These defaults are what the caller sees on failure: a default instruction and a consumed
        // count of 1, the opcode word alone.
        instruction = default;
        consumed = 1;
        // Only the low 12 bits select the opcode, so the top 4 bits are ignored; for example,
        // 0x10ED and 0x00ED both decode as 237.
        const int dataMask = 0x0FFF;
        int data = words[pos] & dataMask;
        switch (data)
        {
            case 237:
                // Layout: left float value, right float value, then a padded bit operand for the
                // result. The bit operand's start depends on the word counts reported for both
                // values.
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand compareLeft, out int compareLeftWords) ||
                    !TryDecodeFloatValue4(words, pos + 1 + compareLeftWords, out ValueOperand compareRight, out int compareRightWords) ||
                    !TryDecodePaddedBit4(words, pos + 1 + compareLeftWords + compareRightWords, out BitOperand compareOutput))
                {
                    return false;
                }

                // pos * 2 converts the word index into the byte offset of the opcode word, because
                // each ushort is 2 bytes.
                instruction = new Instruction(RuntimeOp.FloatCompareOut, pos * 2, compareOutput, 0, -1, -1, CompareKind.Unsupported, compareLeft, compareRight, false, default, default, default, default, -1, -1, 1, 1);
                // The padded bit operand is always counted as 4 words. With two 4-word values this
                // gives 1 + 4 + 4 + 4 = 13 words.
                consumed = 1 + compareLeftWords + compareRightWords + 4;
                return true;

            case 239:
                // Layout: input value, low limit, high limit, then a padded bit output that takes
                // a fixed 4 words.
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand zoneInput, out int zoneInputWords) ||
                    !TryDecodeFloatValue4(words, pos + 1 + zoneInputWords, out ValueOperand zoneLow, out int zoneLowWords) ||
                    !TryDecodeFloatValue4(words, pos + 1 + zoneInputWords + zoneLowWords, out ValueOperand zoneHigh, out int zoneHighWords) ||
                    !TryDecodePaddedBit4(words, pos + 1 + zoneInputWords + zoneLowWords + zoneHighWords, out BitOperand zoneOutput))
                {
                    return false;
                }

                // The high limit does not fit the two leading value slots, so it goes into the
                // later operand slot, the one the arithmetic cases use for their output address.
                instruction = new Instruction(RuntimeOp.FloatZoneCompare, pos * 2, zoneOutput, 0, -1, -1, CompareKind.Unsupported, zoneInput, zoneLow, false, zoneHigh, default, default, default, -1, -1, 1, 1);
                consumed = 1 + zoneInputWords + zoneLowWords + zoneHighWords + 4;
                return true;

            case 241:
                // Unlike the arithmetic cases, the destination comes straight after the source,
                // and nothing follows it.
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand moveSource, out int moveSourceWords) ||
                    !TryDecodeFloatAddress4(words, pos + 1 + moveSourceWords, out ValueOperand moveDestination, out int moveDestinationWords))
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.FloatMove, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, moveSource, moveDestination, false, default, default, default, default, -1, -1, 1, 1);
                consumed = 1 + moveSourceWords + moveDestinationWords;
                return true;

            case 249:
                // This layout is fixed. Each operand must report exactly 4 words, so the second
                // and third operands are read at pos + 5 and pos + 9. Any other width rejects the
                // instruction, even if the operand itself decoded.
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand floatValue, out int floatValueWords) ||
                    floatValueWords != 4 ||
                    !TryDecodeAddress4(words, pos + 5, out ValueOperand textFormat, out int textFormatWords) ||
                    textFormatWords != 4 ||
                    !TryDecodeAddress4(words, pos + 9, out ValueOperand textDestination, out int textDestinationWords) ||
                    textDestinationWords != 4)
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.FloatToString, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, floatValue, textFormat, false, textDestination, default, default, default);
                // 1 opcode word + 3 operands × 4 words = 13.
                consumed = 13;
                return true;

            case 251:
                // A text source address and then a float destination address, each required to be
                // exactly 4 words wide.
                if (!TryDecodeAddress4(words, pos + 1, out ValueOperand textSource, out int textSourceWords) ||
                    textSourceWords != 4 ||
                    !TryDecodeFloatAddress4(words, pos + 5, out ValueOperand floatDestination, out int floatDestinationWords) ||
                    floatDestinationWords != 4)
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.StringToFloat, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, textSource, floatDestination, false);
                // 1 + 4 + 4 = 9 words.
                consumed = 9;
                return true;

            case 114:
                // The short form has fixed 2-word operands at pos + 1 and pos + 3, which totals 5
                // words. It passes false in the flag argument, while opcode 115 passes true.
                if (!TryDecodeValue2(words, pos + 1, out ValueOperand value) ||
                    !TryDecodeFloatAddress2(words, pos + 3, out ValueOperand address))
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.FloatConvert, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, value, address, false);
                consumed = 5;
                return true;

            case 115:
                // The wide form of the same FloatConvert. Both operand widths come from the
                // decoders, so consumed is not a fixed number here.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand value4, out int valueWords4) ||
                    !TryDecodeFloatAddress4(words, pos + 1 + valueWords4, out ValueOperand address4, out int addrWords4))
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.FloatConvert, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, value4, address4, true);
                consumed = 1 + valueWords4 + addrWords4;
                return true;

            case 253:
                // A fixed layout of a 4-word float source followed by a 4-word destination at pos
                // + 5. A width other than 4 makes the decode fail.
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand floatSource, out int floatSourceWords) ||
                    floatSourceWords != 4 ||
                    !TryDecodeAddress4(words, pos + 5, out ValueOperand scientificDestination, out int scientificDestinationWords) ||
                    scientificDestinationWords != 4)
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.FloatToScientific, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, floatSource, scientificDestination, false);
                consumed = 9;
                return true;

            case 255:
                // The mirror of opcode 253: the source is read with the general value decoder and
                // the destination with the float address decoder, both exactly 4 words.
                if (!TryDecodeValue4(words, pos + 1, out ValueOperand scientificSource, out int scientificSourceWords) ||
                    scientificSourceWords != 4 ||
                    !TryDecodeFloatAddress4(words, pos + 5, out ValueOperand floatResult, out int floatResultWords) ||
                    floatResultWords != 4)
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.ScientificToFloat, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, scientificSource, floatResult, false);
                consumed = 9;
                return true;

            // The four odd opcodes share one layout: two float values and a float output address.
            // The specific operation comes from DecodeFloatArithmeticOp.
            case 257:
            case 259:
            case 261:
            case 263:
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand arithmeticLeft, out int arithmeticLeftWords) ||
                    !TryDecodeFloatValue4(words, pos + 1 + arithmeticLeftWords, out ValueOperand arithmeticRight, out int arithmeticRightWords) ||
                    !TryDecodeFloatAddress4(words, pos + 1 + arithmeticLeftWords + arithmeticRightWords, out ValueOperand arithmeticOutput, out int arithmeticOutputWords))
                {
                    return false;
                }

                // Only 257, 259, 261 and 263 reach this call, so the Nop fallback of
                // DecodeFloatArithmeticOp is not hit from here.
                RuntimeOp floatArithmeticOp = DecodeFloatArithmeticOp(data);
                instruction = new Instruction(floatArithmeticOp, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, arithmeticLeft, arithmeticRight, false, arithmeticOutput, default, default, default);
                consumed = 1 + arithmeticLeftWords + arithmeticRightWords + arithmeticOutputWords;
                return true;

            // These unary math opcodes all take one float input and one float output address.
            // DecodeFloatUnaryOp turns the opcode into the specific RuntimeOp.
            case 265:
            case 267:
            case 269:
            case 271:
            case 277:
            case 279:
            case 281:
            case 283:
            case 285:
            case 287:
            case 289:
            case 291:
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand mathInput, out int mathWords) ||
                    !TryDecodeFloatAddress4(words, pos + 1 + mathWords, out ValueOperand mathOutput, out int mathOutputWords))
                {
                    return false;
                }

                RuntimeOp floatUnaryOp = DecodeFloatUnaryOp(data);
                instruction = new Instruction(floatUnaryOp, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, mathInput, mathOutput, false, default, default, default, default);
                consumed = 1 + mathWords + mathOutputWords;
                return true;

            case 273:
                // A single float address operand, with no separate source.
                if (!TryDecodeFloatAddress4(words, pos + 1, out ValueOperand inPlaceAddress, out int inPlaceWords))
                {
                    return false;
                }

                // The same operand is passed as both source and destination, so the negation
                // overwrites the value in place.
                instruction = new Instruction(RuntimeOp.FloatNeg, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, inPlaceAddress, inPlaceAddress, false, default, default, default, default);
                // For example, a 4-word address gives 1 + 4 = 5 words.
                consumed = 1 + inPlaceWords;
                return true;

            case 274:
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand truncateSource, out int truncateSourceWords) ||
                    !TryDecodeAddress2(words, pos + 1 + truncateSourceWords, out ValueOperand truncateDest))
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.IntConvert, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, truncateSource, truncateDest, false);
                consumed = 1 + truncateSourceWords + 2;
                return true;

            case 275:
                // The 4-word destination form of IntConvert. It passes true in the flag argument,
                // while opcode 274 passes false.
                if (!TryDecodeFloatValue4(words, pos + 1, out ValueOperand truncateSource4, out int truncateSourceWords4) ||
                    !TryDecodeAddress4(words, pos + 1 + truncateSourceWords4, out ValueOperand truncateDest4, out int truncateDestWords4))
                {
                    return false;
                }

                instruction = new Instruction(RuntimeOp.IntConvert, pos * 2, default, 0, -1, -1, CompareKind.Unsupported, truncateSource4, truncateDest4, true);
                consumed = 1 + truncateSourceWords4 + truncateDestWords4;
                return true;
        }

        // Any other opcode falls through to here, leaving the defaults set at the top: consumed =
        // 1 and a default instruction.
        return false;
    }

    /// <summary>
    /// Each operation covers two adjacent opcodes, for example 56 and 57 both map to Add. Any other
    /// value maps to Nop.
    /// </summary>
    private static RuntimeOp DecodeArithmeticOp(int data) => data switch
    {
        56 or 57 => RuntimeOp.Add,
        58 or 59 => RuntimeOp.Sub,
        60 or 61 => RuntimeOp.Mul,
        62 or 63 => RuntimeOp.Div,
        _ => RuntimeOp.Nop
    };

    /// <summary>
    /// Opcodes are grouped in pairs starting at 404. For example, 409 gives (409 - 404) / 2 = 2,
    /// which is Less, and 415 gives 5, which is GreaterOrEqual. 416 gives 6, which is Unsupported.
    /// Integer division truncates toward zero, so 403 yields 0 (Equal) and 402 yields -1
    /// (Unsupported).
    /// </summary>
    private static CompareKind DecodeBlockCompareKind(int data) => ((data - 404) / 2) switch
    {
        0 => CompareKind.Equal,
        1 => CompareKind.Greater,
        2 => CompareKind.Less,
        3 => CompareKind.NotEqual,
        4 => CompareKind.LessOrEqual,
        5 => CompareKind.GreaterOrEqual,
        _ => CompareKind.Unsupported
    };

    /// <summary>
    /// Maps each odd float arithmetic opcode to its RuntimeOp. Any other value gives Nop.
    /// </summary>
    private static RuntimeOp DecodeFloatArithmeticOp(int data) => data switch
    {
        257 => RuntimeOp.FloatAdd,
        259 => RuntimeOp.FloatSub,
        261 => RuntimeOp.FloatMul,
        263 => RuntimeOp.FloatDiv,
        _ => RuntimeOp.Nop
    };

    /// <summary>
    /// The opcodes step by 2, and 273 through 275 are not listed because TryDecodeFloatInstruction
    /// handles those as their own cases. Unlisted values give Nop.
    /// </summary>
    private static RuntimeOp DecodeFloatUnaryOp(int data) => data switch
    {
        265 => RuntimeOp.FloatExp,
        267 => RuntimeOp.FloatLogE,
        269 => RuntimeOp.FloatLog10,
        271 => RuntimeOp.FloatSqrt,
        277 => RuntimeOp.FloatSin,
        279 => RuntimeOp.FloatCos,
        281 => RuntimeOp.FloatTan,
        283 => RuntimeOp.FloatAsin,
        285 => RuntimeOp.FloatAcos,
        287 => RuntimeOp.FloatAtan,
        289 => RuntimeOp.FloatRad,
        291 => RuntimeOp.FloatDeg,
        _ => RuntimeOp.Nop
    };

    /// <summary>
    /// Adjacent opcode pairs share one word logic operation. Anything outside 68 to 73 gives Nop.
    /// </summary>
    private static RuntimeOp DecodeWordLogicOp(int data) => data switch
    {
        68 or 69 => RuntimeOp.WordAnd,
        70 or 71 => RuntimeOp.WordOr,
        72 or 73 => RuntimeOp.WordXor,
        _ => RuntimeOp.Nop
    };

    /// <summary>
    /// Opcodes 76 to 83 map in pairs to the four rotate variants. Any other value gives Nop.
    /// </summary>
    private static RuntimeOp DecodeRotateOp(int data) => data switch
    {
        76 or 77 => RuntimeOp.RotateRight,
        78 or 79 => RuntimeOp.RotateLeft,
        80 or 81 => RuntimeOp.RotateRightCarry,
        82 or 83 => RuntimeOp.RotateLeftCarry,
        _ => RuntimeOp.Nop
    };
}
