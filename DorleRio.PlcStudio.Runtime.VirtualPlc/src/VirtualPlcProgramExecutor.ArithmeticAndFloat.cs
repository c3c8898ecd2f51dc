/*
 * Implements the arithmetic, comparison, table scaling, ASCII conversion and single-precision
 * float instructions of the virtual PLC executor. Each Execute method takes the shared
 * VirtualPlcMemory and one decoded Instruction, reads its operands (Left, Right, Third, Fourth,
 * Bit, EndBit) through helpers in the other parts of the partial class, and writes the result and
 * any M flags back to memory. IsDouble selects between a 32-bit path (ReadInt32/WriteInt32) and a
 * 16-bit path that reinterprets raw words as signed shorts. Failures are reported through M bits
 * such as M8067 or through SetOperationRangeError, and many invalid cases simply return early with
 * the destination left unchanged.
 */
using System;
using System.Collections.Generic;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Applies one of three range operations to the value at Third, with Left as low and Right as
    /// high, and writes the result to Fourth. Limit clamps into [low, high]. Band gives the
    /// distance outside the range and 0 inside. Zone adds low to negative values and high to
    /// positive ones. Examples: Band with low -10, high 10 and value 25 gives 15; Zone with low -5,
    /// high 5 and value -3 gives -8.
    /// </summary>
    private static void ExecuteRangeTransform(
        VirtualPlcMemory memory,
        Instruction instruction,
        RangeTransformKind kind)
    {
        if (instruction.IsDouble)
        {
            var low = ReadInt32(memory, instruction.Left);
            var high = ReadInt32(memory, instruction.Right);
            var value = ReadInt32(memory, instruction.Third);
            // For Limit and Band an inverted range (low > high) writes nothing. Zone skips this
            // check because it adds low and high instead of comparing against them.
            if (kind != RangeTransformKind.Zone && low > high)
            {
                return;
            }

            var transformed = kind switch
            {
                RangeTransformKind.Limit when value < low => low,
                RangeTransformKind.Limit when value > high => high,
                RangeTransformKind.Limit => value,
                RangeTransformKind.Band when value < low => value - low,
                RangeTransformKind.Band when value > high => value - high,
                RangeTransformKind.Band => 0,
                RangeTransformKind.Zone when value < 0 => value + low,
                RangeTransformKind.Zone when value > 0 => value + high,
                RangeTransformKind.Zone => 0,
                _ => 0,
            };
            WriteInt32(memory, instruction.Fourth, transformed);
            return;
        }

        // The 16-bit path reads the raw unsigned words as signed shorts, so 0xFFFF reads as -1 and
        // every comparison below is signed.
        var lowWord = unchecked((short)ReadInt16(memory, instruction.Left));
        var highWord = unchecked((short)ReadInt16(memory, instruction.Right));
        var valueWord = unchecked((short)ReadInt16(memory, instruction.Third));
        if (kind != RangeTransformKind.Zone && lowWord > highWord)
        {
            return;
        }

        // Arithmetic on shorts is promoted to int, so Band and Zone can leave the short range
        // here. For example, Zone with value 30000 and high 10000 gives 40000.
        var transformedWord = kind switch
        {
            RangeTransformKind.Limit when valueWord < lowWord => lowWord,
            RangeTransformKind.Limit when valueWord > highWord => highWord,
            RangeTransformKind.Limit => valueWord,
            RangeTransformKind.Band when valueWord < lowWord => valueWord - lowWord,
            RangeTransformKind.Band when valueWord > highWord => valueWord - highWord,
            RangeTransformKind.Band => 0,
            RangeTransformKind.Zone when valueWord < 0 => valueWord + lowWord,
            RangeTransformKind.Zone when valueWord > 0 => valueWord + highWord,
            RangeTransformKind.Zone => 0,
            _ => 0,
        };
        // The cast to ushort keeps only the low 16 bits, so the 40000 above is stored as 0x9C40
        // and reads back as -25536.
        WriteInt16(memory, instruction.Fourth, unchecked((ushort)transformedWord));
    }

    /// <summary>
    /// Does a piecewise-linear table lookup. The table at Right starts with a point count and is
    /// followed by the points. The segment whose X range contains the sample at Left is
    /// interpolated, and the result goes to Third. With separatedTable the table holds all X values
    /// first and then all Y values; otherwise each X is followed by its Y. Offsets are in words, so
    /// the 32-bit path steps by 2 per value. If no segment contains the sample, nothing is written.
    /// </summary>
    private static void ExecuteScale(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool separatedTable)
    {
        if (instruction.IsDouble)
        {
            var sampled = ReadInt32(memory, instruction.Left);
            if (!TryReadInt32Offset(memory, instruction.Right, 0, out var tableCount))
            {
                return;
            }
            // A table with fewer than two points has no segment, so nothing is written.
            if (tableCount <= 1)
            {
                return;
            }
            // A count above MaxBulkElements sets M8067 and writes nothing.
            if (tableCount > MaxBulkElements)
            {
                memory.SetM(8067, true);
                return;
            }

            for (var segment = 0; segment < tableCount - 1; segment++)
            {
                // For segment 1 of an interleaved 32-bit table, x1 is read at word 6, y1 at 8, x2
                // at 10 and y2 at 12, after the two-word count. With separatedTable and a count of
                // 4, segment 1 reads x1 at 4, x2 at 6, y1 at 12 and y2 at 14.
                var lowerX = separatedTable ? 2 + (segment * 2) : 2 + (segment * 4);
                var lowerY = separatedTable ? lowerX + 2 : lowerX + 4;
                var upperX = separatedTable ? 2 + (tableCount * 2) + (segment * 2) : lowerX + 2;
                var upperY = separatedTable ? upperX + 2 : lowerY + 2;
                // The pairing is x1 from lowerX, y1 from upperX, x2 from lowerY and y2 from
                // upperY. Any unreadable word ends the instruction without writing.
                if (!TryReadInt32Offset(memory, instruction.Right, lowerX, out var x1) ||
                    !TryReadInt32Offset(memory, instruction.Right, upperX, out var y1) ||
                    !TryReadInt32Offset(memory, instruction.Right, lowerY, out var x2) ||
                    !TryReadInt32Offset(memory, instruction.Right, upperY, out var y2))
                {
                    return;
                }
                // Segments are scanned in order. The first one whose X values are not strictly
                // increasing, or span more than 65535, ends the instruction without writing, even
                // if a later segment would match.
                if (!IsValidScaleSegment(x1, x2))
                {
                    return;
                }
                // Both ends are inclusive, so a sample equal to a shared breakpoint is handled by
                // the earlier segment.
                if (sampled >= x1 && sampled <= x2)
                {
                    WriteInt32(
                        memory,
                        instruction.Third,
                        FirmwareInterpolate(x1, y1, x2, y2, sampled));
                    return;
                }
            }

            return;
        }

        // The 16-bit path uses the same layout with one word per value. The count word is signed,
        // so 0xFFFF (-1) takes the count <= 1 exit.
        var sampledWord = unchecked((short)ReadInt16(memory, instruction.Left));
        if (!TryReadInt16Offset(memory, instruction.Right, 0, out var countWord))
        {
            return;
        }
        var count = countWord;
        if (count <= 1)
        {
            return;
        }
        if (count > MaxBulkElements)
        {
            memory.SetM(8067, true);
            return;
        }

        for (var segment = 0; segment < count - 1; segment++)
        {
            // For interleaved segment s the four values sit at words 1+2s through 4+2s. For a
            // separated table, the X values occupy words 1..count and the Y values
            // count+1..2*count.
            var lowerX = separatedTable ? 1 + segment : 1 + (segment * 2);
            var lowerY = separatedTable ? lowerX + 1 : lowerX + 2;
            var upperX = separatedTable ? 1 + count + segment : lowerX + 1;
            var upperY = separatedTable ? upperX + 1 : lowerY + 1;
            if (!TryReadInt16Offset(memory, instruction.Right, lowerX, out var rawX1) ||
                !TryReadInt16Offset(memory, instruction.Right, upperX, out var rawY1) ||
                !TryReadInt16Offset(memory, instruction.Right, lowerY, out var rawX2) ||
                !TryReadInt16Offset(memory, instruction.Right, upperY, out var rawY2))
            {
                return;
            }
            var x1 = rawX1;
            var x2 = rawX2;
            var y1 = rawY1;
            var y2 = rawY2;
            if (!IsValidScaleSegment(x1, x2))
            {
                return;
            }
            if (sampledWord >= x1 && sampledWord <= x2)
            {
                // The int result is truncated to 16 bits when written.
                var result = FirmwareInterpolate(x1, y1, x2, y2, sampledWord);
                WriteInt16(memory, instruction.Third, unchecked((ushort)result));
                return;
            }
        }
    }

    /// <summary>
    /// Requiring x1 &lt; x2 also keeps FirmwareInterpolate from dividing by zero. The long cast
    /// lets the width check handle spans such as -2000000000..2000000000 without int overflow.
    /// </summary>
    private static bool IsValidScaleSegment(int x1, int x2)
    {
        return x1 < x2 && (long)x2 - x1 <= 65535;
    }

    /// <summary>
    /// Interpolates in double as y1 + (y2-y1)*(x-x1)/(x2-x1), then computes (r*10+5)/10 and casts,
    /// which truncates toward zero. In effect this adds 0.5 and truncates: 2.5 gives 3 and 2.4
    /// gives 2, while -2.5 gives -2 and -2.7 gives -2.
    /// </summary>
    private static int FirmwareInterpolate(int x1, int y1, int x2, int y2, int x)
    {
        var deltaY = y2 - y1;
        var deltaX = x - x1;
        return (int)(((((double)deltaY * deltaX / (x2 - x1)) + y1) * 10D + 5D) / 10D);
    }

    /// <summary>
    /// Parses a fixed-width ASCII number at Left and stores it at Right. The field is 6 bytes for a
    /// word and 11 for a double word, packed low byte first into consecutive words.
    /// </summary>
    private static void ExecuteAsciiToBinary(VirtualPlcMemory memory, Instruction instruction)
    {
        var byteCount = instruction.IsDouble ? 11 : 6;
        // If any source word lies outside an addressable area, nothing is written.
        if (!TryReadAsciiBytes(memory, instruction.Left, byteCount, out var sourceBytes))
        {
            return;
        }

        for (var index = 0; index < sourceBytes.Length; index++)
        {
            // NUL and space bytes become '0' before parsing. For example, ' 12345' becomes
            // '012345', which parses to 12345, and '-  123' becomes '-00123', which parses to
            // -123.
            if (sourceBytes[index] == 0 || sourceBytes[index] == ' ')
            {
                sourceBytes[index] = (byte)'0';
            }
        }

        // Eleven bytes hold a sign plus ten digits, which covers every int.
        var value = ParseFirmwareAtoi(sourceBytes);
        if (instruction.IsDouble)
        {
            WriteInt32(memory, instruction.Right, value);
            return;
        }

        // The word path keeps the low 16 bits, so '+40000' is stored as 0x9C40.
        WriteInt16(memory, instruction.Right, unchecked((ushort)value));
    }

    /// <summary>
    /// Formats a signed value as right-aligned decimal text and writes it as packed ASCII to Right.
    /// The field is 6 characters for a word and 11 for a double word, and a negative value puts '-'
    /// in the first column. For example, the word -42 becomes '-   42'.
    /// </summary>
    private static void ExecuteBinaryToAscii(VirtualPlcMemory memory, Instruction instruction)
    {
        var value = instruction.IsDouble
            ? ReadInt32(memory, instruction.Left)
            : unchecked((short)ReadInt16(memory, instruction.Left));
        var digitCount = instruction.IsDouble ? 11 : 6;
        // Widening to long before negating keeps int.MinValue representable. Its magnitude,
        // 2147483648, has ten digits and still fits the 11-character field.
        var magnitude = value < 0 ? -(long)value : value;
        var digits = magnitude.ToString(System.Globalization.CultureInfo.InvariantCulture)
            .PadLeft(digitCount, ' ')
            .ToCharArray();
        if (value < 0)
        {
            digits[0] = '-';
        }

        // M8091 controls the output length. For words it gives 6 bytes (3 words) when set and 8
        // bytes (4 words, ending in two NULs) when clear. Double words always get 12 bytes, and
        // the last byte is a space when M8091 is set and NUL when it is clear.
        var zeroSuppressionEnabled = memory.GetM(8091);
        var outputByteCount = instruction.IsDouble ? 12 : zeroSuppressionEnabled ? 6 : 8;
        var outputBytes = new byte[outputByteCount];
        // Only the first digitCount bytes are filled from the text; the rest keep the array's
        // initial 0.
        for (var index = 0; index < digitCount; index++)
        {
            outputBytes[index] = (byte)digits[index];
        }

        if (instruction.IsDouble)
        {
            outputBytes[11] = zeroSuppressionEnabled ? (byte)' ' : (byte)0;
        }

        // The boolean result is ignored. TryWriteAsciiBytes checks every destination word before
        // writing any, so an unaddressable destination leaves memory unchanged.
        TryWriteAsciiBytes(memory, instruction.Right, outputBytes);
    }

    /// <summary>
    /// Unpacks byteCount bytes from consecutive words at source, low byte first, so 6 bytes read 3
    /// words. With an odd count such as 11, the high byte of the last (sixth) word is dropped. Each
    /// word operand is resolved separately through ResolveValueOperand before its area and index
    /// are checked.
    /// </summary>
    private static bool TryReadAsciiBytes(
        VirtualPlcMemory memory,
        ValueOperand source,
        int byteCount,
        out byte[] bytes)
    {
        bytes = new byte[byteCount];
        var wordCount = (byteCount + 1) / 2;
        for (var wordIndex = 0; wordIndex < wordCount; wordIndex++)
        {
            var word = wordIndex == 0 ? source : OffsetOperand(source, wordIndex);
            var resolved = ResolveValueOperand(memory, word, isDouble: false);
            // Returns false at the first word that cannot be addressed, possibly with bytes partly
            // filled. ExecuteAsciiToBinary then discards them.
            if (!IsAddressableWordOperand(resolved))
            {
                return false;
            }

            var value = ReadInt16(memory, resolved);
            var byteIndex = wordIndex * 2;
            bytes[byteIndex] = unchecked((byte)value);
            if (byteIndex + 1 < byteCount)
            {
                bytes[byteIndex + 1] = unchecked((byte)(value >> 8));
            }
        }

        return true;
    }

    /// <summary>
    /// Packs bytes two per word, low byte first, into consecutive words at destination. Every
    /// destination word is resolved and checked before any is written, so a failure leaves memory
    /// untouched.
    /// </summary>
    private static bool TryWriteAsciiBytes(
        VirtualPlcMemory memory,
        ValueOperand destination,
        ReadOnlySpan<byte> bytes)
    {
        var wordCount = (bytes.Length + 1) / 2;
        var destinations = new ValueOperand[wordCount];
        for (var wordIndex = 0; wordIndex < wordCount; wordIndex++)
        {
            var word = wordIndex == 0 ? destination : OffsetOperand(destination, wordIndex);
            var resolved = ResolveValueOperand(memory, word, isDouble: false);
            if (!IsAddressableWordOperand(resolved))
            {
                return false;
            }

            destinations[wordIndex] = resolved;
        }

        for (var wordIndex = 0; wordIndex < wordCount; wordIndex++)
        {
            var byteIndex = wordIndex * 2;
            // An odd final byte is written with a zero high byte.
            int value = bytes[byteIndex];
            if (byteIndex + 1 < bytes.Length)
            {
                value |= bytes[byteIndex + 1] << 8;
            }

            WriteInt16(memory, destinations[wordIndex], unchecked((ushort)value));
        }

        return true;
    }

    /// <summary>
    /// Accepts only PlcWord, Timer, Counter and R operands whose index lies within DCount, TCount,
    /// CCount or RCount. Every other area, including None, is rejected.
    /// </summary>
    private static bool IsAddressableWordOperand(ValueOperand operand)
    {
        return operand.Area switch
        {
            ValueArea.PlcWord => operand.Index >= 0 && operand.Index < VirtualPlcMemory.DCount,
            ValueArea.Timer => operand.Index >= 0 && operand.Index < VirtualPlcMemory.TCount,
            ValueArea.Counter => operand.Index >= 0 && operand.Index < VirtualPlcMemory.CCount,
            ValueArea.R => operand.Index >= 0 && operand.Index < VirtualPlcMemory.RCount,
            _ => false,
        };
    }

    /// <summary>
    /// Works like C atoi. It skips leading ASCII whitespace, takes one optional sign, and then
    /// accumulates decimal digits up to the first non-digit, ignoring the rest. An empty or
    /// non-numeric field gives 0. For example, '-00123' gives -123 and '12a4' gives 12.
    /// </summary>
    private static int ParseFirmwareAtoi(ReadOnlySpan<byte> bytes)
    {
        var index = 0;
        while (index < bytes.Length && IsAsciiWhitespace(bytes[index]))
        {
            index++;
        }

        var negative = false;
        if (index < bytes.Length && (bytes[index] == '+' || bytes[index] == '-'))
        {
            negative = bytes[index] == '-';
            index++;
        }

        var value = 0;
        while (index < bytes.Length && bytes[index] >= '0' && bytes[index] <= '9')
        {
            value = (value * 10) + (bytes[index] - '0');
            index++;
        }

        return negative ? -value : value;
    }

    private static bool IsAsciiWhitespace(byte value)
    {
        // Matches space plus tab, LF, VT, FF and CR (0x09 through 0x0D), the set C's isspace
        // accepts in the default locale.
        return value == ' ' || (value >= 0x09 && value <= 0x0D);
    }

    /// <summary>
    /// Copies SourceStep groups from Bit to EndBit. Each step reads a group with ReadBitByte and
    /// writes it with WriteBitByte, and each side advances by its own area's PrunGroupStride.
    /// Nothing is copied unless both bit operands are valid and SourceStep equals TargetStep with a
    /// value from 1 to 4. For example, 2 steps copy the group at offset 0 and then at 1 * stride.
    /// </summary>
    private static void ExecutePrun(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!instruction.Bit.IsValid ||
            !instruction.EndBit.IsValid ||
            instruction.SourceStep != instruction.TargetStep ||
            instruction.SourceStep is <= 0 or > 4)
        {
            return;
        }

        var stepCount = instruction.SourceStep;
        for (var step = 0; step < stepCount; step++)
        {
            // Source and destination strides are computed separately because the two operands can
            // lie in different areas.
            var sourceStride = step * PrunGroupStride(instruction.Bit.Area);
            var destinationStride = step * PrunGroupStride(instruction.EndBit.Area);
            var value = ReadBitByte(memory, instruction.Bit, sourceStride);
            WriteBitByte(memory, instruction.EndBit, destinationStride, value);
        }
    }

    /// <summary>
    /// Adds or subtracts Left and Right into Third. The result is computed one size wider (long for
    /// double words, int for words), so WriteArithmeticFlags sees the true value against the target
    /// range before truncation. For example, word 30000 + 10000 reaches the flags as 40000 and is
    /// stored as -25536.
    /// </summary>
    private static void ExecuteAddSub(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool subtract)
    {
        if (instruction.IsDouble)
        {
            long left = ReadInt32(memory, instruction.Left);
            long right = ReadInt32(memory, instruction.Right);
            var result = subtract ? left - right : left + right;
            WriteArithmeticFlags(memory, result, int.MinValue, int.MaxValue);
            WriteInt32(memory, instruction.Third, unchecked((int)result));
            return;
        }

        var leftInt = unchecked((short)ReadInt16(memory, instruction.Left));
        var rightInt = unchecked((short)ReadInt16(memory, instruction.Right));
        var resultInt = subtract ? leftInt - rightInt : leftInt + rightInt;
        WriteArithmeticFlags(memory, resultInt, short.MinValue, short.MaxValue);
        // Casting through short to ushort keeps the low 16 bits of the int result.
        WriteInt16(memory, instruction.Third, unchecked((ushort)(short)resultInt));
    }

    /// <summary>
    /// Compares Left and Right as signed values and sets exactly one of three consecutive bits
    /// starting at Bit. The first bit marks Left &gt; Right, the second Left == Right and the third
    /// Left &lt; Right.
    /// </summary>
    private static void ExecuteCompareOut(VirtualPlcMemory memory, Instruction instruction)
    {
        var left = instruction.IsDouble
            ? ReadInt32(memory, instruction.Left)
            : unchecked((short)ReadInt16(memory, instruction.Left));
        var right = instruction.IsDouble
            ? ReadInt32(memory, instruction.Right)
            : unchecked((short)ReadInt16(memory, instruction.Right));

        var equalBit = instruction.Bit;
        var greaterBit = OffsetBitOperand(instruction.Bit, 1);
        var lessBit = OffsetBitOperand(instruction.Bit, 2);
        // All three bits are cleared first so the result from the previous scan does not persist.
        WriteBit(memory, equalBit, false);
        WriteBit(memory, greaterBit, false);
        WriteBit(memory, lessBit, false);
        if (left > right)
        {
            WriteBit(memory, equalBit, true);
        }
        else if (left == right)
        {
            WriteBit(memory, greaterBit, true);
        }
        else
        {
            WriteBit(memory, lessBit, true);
        }
    }

    /// <summary>
    /// Tests Left against Right and Third and sets one of three consecutive bits starting at Bit,
    /// after clearing all three.
    /// </summary>
    private static void ExecuteZoneCompare(VirtualPlcMemory memory, Instruction instruction)
    {
        var input = instruction.IsDouble
            ? ReadInt32(memory, instruction.Left)
            : unchecked((short)ReadInt16(memory, instruction.Left));
        var low = instruction.IsDouble
            ? ReadInt32(memory, instruction.Right)
            : unchecked((short)ReadInt16(memory, instruction.Right));
        var high = instruction.IsDouble
            ? ReadInt32(memory, instruction.Third)
            : unchecked((short)ReadInt16(memory, instruction.Third));
        // Only the word path replaces low with input when input is larger. The double-word path
        // compares against Right unchanged.
        if (!instruction.IsDouble && input > low)
        {
            low = input;
        }

        var lowBit = instruction.Bit;
        var inRangeBit = OffsetBitOperand(instruction.Bit, 1);
        var highBit = OffsetBitOperand(instruction.Bit, 2);
        WriteBit(memory, lowBit, false);
        WriteBit(memory, inRangeBit, false);
        WriteBit(memory, highBit, false);
        // The first bit is set when input > high, otherwise the second when high <= low, otherwise
        // the third.
        if (input > high)
        {
            WriteBit(memory, lowBit, true);
        }
        else if (high <= low)
        {
            WriteBit(memory, inRangeBit, true);
        }
        else
        {
            WriteBit(memory, highBit, true);
        }
    }

    /// <summary>
    /// Stores the full-width signed product at Third: a word multiply writes a 32-bit result and a
    /// double-word multiply a 64-bit one, so the product never wraps. For example, 300 * 300 is
    /// stored as 90000. M8304 is set when the product is zero and cleared otherwise.
    /// </summary>
    private static void ExecuteMultiply(VirtualPlcMemory memory, Instruction instruction)
    {
        if (instruction.IsDouble)
        {
            long left = ReadInt32(memory, instruction.Left);
            long right = ReadInt32(memory, instruction.Right);
            var result = left * right;
            memory.SetM(8304, result == 0);
            WriteInt64(memory, instruction.Third, result);
            return;
        }

        var leftWord = unchecked((short)ReadInt16(memory, instruction.Left));
        var rightWord = unchecked((short)ReadInt16(memory, instruction.Right));
        var product = leftWord * rightWord;
        memory.SetM(8304, product == 0);
        WriteInt32(memory, instruction.Third, product);
    }

    /// <summary>
    /// Signed division that truncates toward zero. The quotient goes to Third and the remainder,
    /// which takes the dividend's sign, goes to the operand 2 words on for double words or 1 word
    /// on for words. For example, -7 / 2 gives -3 with remainder -1. M8304 and M8306 are cleared
    /// first, and a zero divisor sets M8067 and writes nothing.
    /// </summary>
    private static void ExecuteDivide(VirtualPlcMemory memory, Instruction instruction)
    {
        if (instruction.IsDouble)
        {
            long left = ReadInt32(memory, instruction.Left);
            long right = ReadInt32(memory, instruction.Right);
            memory.SetM(8304, false);
            memory.SetM(8306, false);
            if (right == 0)
            {
                memory.SetM(8067, true);
                return;
            }

            var quotient = left / right;
            var remainder = left % right;
            memory.SetM(8304, quotient == 0);
            // The only quotient above int.MaxValue is int.MinValue / -1 = 2147483648. It sets
            // M8306 and is stored wrapped as int.MinValue.
            memory.SetM(8306, quotient > int.MaxValue);
            WriteInt32(memory, instruction.Third, unchecked((int)quotient));
            var remainderOperand = OffsetOperand(instruction.Third, 2);
            // The remainder is skipped when the offset operand's Area is None.
            if (remainderOperand.Area != ValueArea.None)
            {
                WriteInt32(memory, remainderOperand, unchecked((int)remainder));
            }
            return;
        }

        var dividend = unchecked((short)ReadInt16(memory, instruction.Left));
        var divisor = unchecked((short)ReadInt16(memory, instruction.Right));
        memory.SetM(8304, false);
        memory.SetM(8306, false);
        if (divisor == 0)
        {
            memory.SetM(8067, true);
            return;
        }

        var quotientWord = dividend / divisor;
        var remainderWord = dividend % divisor;
        memory.SetM(8304, quotientWord == 0);
        // In int arithmetic, -32768 / -1 = 32768 is the only word case that sets M8306; it is
        // stored as -32768.
        memory.SetM(8306, quotientWord > short.MaxValue);
        WriteInt16(memory, instruction.Third, unchecked((ushort)(short)quotientWord));
        var remainderTargetOperand = OffsetOperand(instruction.Third, 1);
        if (remainderTargetOperand.Area != ValueArea.None)
        {
            WriteInt16(memory, remainderTargetOperand, unchecked((ushort)(short)remainderWord));
        }
    }

    /// <summary>
    /// Writes the integer square root of Left to Right, truncating any fraction. M8021 is set when
    /// the root is not exact and M8020 when the input is 0. Both are cleared first, and a negative
    /// input sets M8067 and writes nothing. For example, 10 gives 3 with M8021 set, while 16 gives
    /// 4 with both flags clear.
    /// </summary>
    private static void ExecuteSqrt(VirtualPlcMemory memory, Instruction instruction)
    {
        memory.SetM(8020, false);
        memory.SetM(8021, false);
        if (instruction.IsDouble)
        {
            var value = ReadInt32(memory, instruction.Left);
            if (value < 0)
            {
                memory.SetM(8067, true);
                return;
            }

            var root = Math.Sqrt(value);
            var integerRoot = (int)root;
            if (root - integerRoot > 0d)
            {
                memory.SetM(8021, true);
            }
            else if (value == 0)
            {
                memory.SetM(8020, true);
            }

            WriteInt32(memory, instruction.Right, integerRoot);
            return;
        }

        var word = unchecked((short)ReadInt16(memory, instruction.Left));
        if (word < 0)
        {
            memory.SetM(8067, true);
            return;
        }

        var wordRoot = Math.Sqrt(word);
        // The square root of a non-negative short is at most about 181, so the short cast loses
        // only the fraction.
        var integerWordRoot = unchecked((short)wordRoot);
        if (wordRoot - integerWordRoot > 0d)
        {
            memory.SetM(8021, true);
        }
        else if (word == 0)
        {
            memory.SetM(8020, true);
        }

        WriteInt16(memory, instruction.Right, unchecked((ushort)integerWordRoot));
    }

    /// <summary>
    /// Converts a signed integer to a single-precision float at Right. Double-word magnitudes above
    /// 2^24 can round: 16777217 becomes 16777216.
    /// </summary>
    private static void ExecuteFloatConvert(VirtualPlcMemory memory, Instruction instruction)
    {
        float value = instruction.IsDouble
            ? ReadInt32(memory, instruction.Left)
            : unchecked((short)ReadInt16(memory, instruction.Left));
        WriteFloat32(memory, instruction.Right, value);
    }

    /// <summary>
    /// Uses the same bit mapping as ExecuteCompareOut but on floats. If either operand is NaN, no
    /// comparison holds and all three bits stay cleared.
    /// </summary>
    private static void ExecuteFloatCompareOut(
        VirtualPlcMemory memory,
        Instruction instruction)
    {
        var left = ReadFloat32(memory, instruction.Left);
        var right = ReadFloat32(memory, instruction.Right);
        var equalBit = instruction.Bit;
        var greaterBit = OffsetBitOperand(instruction.Bit, 1);
        var lessBit = OffsetBitOperand(instruction.Bit, 2);
        WriteBit(memory, equalBit, false);
        WriteBit(memory, greaterBit, false);
        WriteBit(memory, lessBit, false);
        if (left > right)
        {
            WriteBit(memory, equalBit, true);
        }
        else if (left == right)
        {
            WriteBit(memory, greaterBit, true);
        }
        else if (left < right)
        {
            WriteBit(memory, lessBit, true);
        }
    }

    /// <summary>
    /// Raises low to input when input is larger, then sets the first bit when input &gt; high, the
    /// second when input &lt;= high and high &lt;= low, and the third when low &lt; high. With NaN
    /// operands possibly none of these hold, and all three bits can stay cleared.
    /// </summary>
    private static void ExecuteFloatZoneCompare(
        VirtualPlcMemory memory,
        Instruction instruction)
    {
        var input = ReadFloat32(memory, instruction.Left);
        var low = ReadFloat32(memory, instruction.Right);
        var high = ReadFloat32(memory, instruction.Third);
        if (input > low)
        {
            low = input;
        }

        var lowBit = instruction.Bit;
        var inRangeBit = OffsetBitOperand(instruction.Bit, 1);
        var highBit = OffsetBitOperand(instruction.Bit, 2);
        WriteBit(memory, lowBit, false);
        WriteBit(memory, inRangeBit, false);
        WriteBit(memory, highBit, false);
        if (input > high)
        {
            WriteBit(memory, lowBit, true);
        }
        else if (input <= high && high <= low)
        {
            WriteBit(memory, inRangeBit, true);
        }
        else if (low < high)
        {
            WriteBit(memory, highBit, true);
        }
    }

    private static void ExecuteFloatMove(VirtualPlcMemory memory, Instruction instruction)
    {
        WriteFloat32(memory, instruction.Right, ReadFloat32(memory, instruction.Left));
    }

    /// <summary>
    /// Formats the float at Left as a NUL-terminated ASCII string at Third, controlled by three
    /// words at Right. Word 0 selects fixed (0) or exponent (1) format, word 1 the total width and
    /// word 2 the decimal places. Non-finite values, nonzero magnitudes below 1.175494e-38 (the
    /// smallest normal float), unreadable or invalid control words, and text too wide for the width
    /// all call SetOperationRangeError.
    /// </summary>
    private static void ExecuteFloatToString(
        VirtualPlcMemory memory,
        Instruction instruction)
    {
        var value = ReadFloat32(memory, instruction.Left);
        var absolute = MathF.Abs(value);
        if (!float.IsFinite(value) ||
            (absolute > 0f && absolute < 1.175494e-38f) ||
            !TryReadInt16Offset(memory, instruction.Right, 0, out var format) ||
            !TryReadInt16Offset(memory, instruction.Right, 1, out var totalDigits) ||
            !TryReadInt16Offset(memory, instruction.Right, 2, out var decimalDigits) ||
            !IsFloatStringFormatValid(format, totalDigits, decimalDigits))
        {
            SetOperationRangeError(memory);
            return;
        }

        // The sign comes from the raw bit pattern, so negative zero still prints '-'. The
        // formatters work on the absolute value.
        var negative = BitConverter.SingleToInt32Bits(value) < 0;
        var text = format == 0
            ? FormatFloatFixed(value, negative, totalDigits, decimalDigits)
            : FormatFloatExponent(value, negative, totalDigits, decimalDigits);
        if (text is null ||
            !TryWriteNullTerminatedString(
                memory,
                instruction.Third,
                System.Text.Encoding.ASCII.GetBytes(text)))
        {
            SetOperationRangeError(memory);
        }
    }

    /// <summary>
    /// Allows widths of 2 to 24 and 0 to 7 decimals, then checks that the parts fit. Fixed format
    /// needs a sign column, one integer digit and the point, so decimals + 3. Exponent format needs
    /// the sign, a mantissa digit, the point and 'E±dd', so decimals + 7, or 6 with no decimals.
    /// </summary>
    private static bool IsFloatStringFormatValid(int format, int totalDigits, int decimalDigits)
    {
        if (format is not (0 or 1) ||
            totalDigits is < 2 or > 24 ||
            decimalDigits is < 0 or > 7)
        {
            return false;
        }

        return format == 0
            ? decimalDigits == 0 ? totalDigits >= 2 : totalDigits >= decimalDigits + 3
            : decimalDigits == 0 ? totalDigits >= 6 : totalDigits >= decimalDigits + 7;
    }

    /// <summary>
    /// Rounds the magnitude half away from zero in double, prints exactly decimalDigits places, and
    /// right-aligns the text after a '-' or space sign column. Returns null when the digits need
    /// more than totalDigits - 1 characters. For example, -2.5 with width 4 and 0 decimals gives '-
    /// 3'.
    /// </summary>
    private static string? FormatFloatFixed(
        float value,
        bool negative,
        int totalDigits,
        int decimalDigits)
    {
        var rounded = Math.Round(Math.Abs(value), decimalDigits, MidpointRounding.AwayFromZero);
        var text = rounded.ToString($"F{decimalDigits}", System.Globalization.CultureInfo.InvariantCulture);
        if (text.Length > totalDigits - 1)
        {
            return null;
        }

        return (negative ? "-" : " ") + text.PadLeft(totalDigits - 1, ' ');
    }

    /// <summary>
    /// Normalizes the magnitude to a mantissa in [1, 10) and a power-of-ten exponent, rounds the
    /// mantissa, and renormalizes if rounding reaches 10; 9.996 with 2 decimals becomes 1.00E+01.
    /// Zero keeps mantissa 0 and exponent 0, giving '0.00E+00' with 2 decimals.
    /// </summary>
    private static string? FormatFloatExponent(
        float value,
        bool negative,
        int totalDigits,
        int decimalDigits)
    {
        var absolute = Math.Abs(value);
        var exponent = 0;
        var mantissa = 0d;
        if (absolute > 0d)
        {
            exponent = (int)Math.Floor(Math.Log10(absolute));
            mantissa = absolute / Math.Pow(10d, exponent);
            mantissa = Math.Round(mantissa, decimalDigits, MidpointRounding.AwayFromZero);
            if (mantissa >= 10d)
            {
                mantissa /= 10d;
                exponent++;
            }
        }

        // The exponent is written with at most two digits.
        if (Math.Abs(exponent) > 99)
        {
            return null;
        }

        var mantissaText = mantissa.ToString($"F{decimalDigits}", System.Globalization.CultureInfo.InvariantCulture);
        // For example, 1500 with 2 decimals gives '1.50E+03', and 0.015625 with 1 decimal gives
        // '1.6E-02'.
        var text = $"{mantissaText}E{(exponent < 0 ? '-' : '+')}{Math.Abs(exponent):D2}";
        if (text.Length > totalDigits - 1)
        {
            return null;
        }

        return (negative ? "-" : " ") + text.PadLeft(totalDigits - 1, ' ');
    }

    /// <summary>
    /// Parses a NUL-terminated ASCII string of 1 to 24 bytes at Left and writes a float to Right,
    /// which is resolved as a writable double-word transfer operand. Spaces are dropped anywhere in
    /// the string. Any character other than digits, '+', '-', '.' and uppercase 'E' raises the
    /// range error. For example, ' -1.5E 2' becomes '-1.5E2', which is -150.
    /// </summary>
    private static void ExecuteStringToFloat(
        VirtualPlcMemory memory,
        Instruction instruction)
    {
        if (!TryReadNullTerminatedAscii(memory, instruction.Left, out var bytes) ||
            bytes.Length is < 1 or > 24 ||
            !TryResolveDoubleTransferOperand(memory, instruction.Right, 0, writable: true, out var destination))
        {
            SetOperationRangeError(memory);
            return;
        }

        var filtered = new List<byte>(bytes.Length);
        foreach (var character in bytes)
        {
            if (character == ' ')
            {
                continue;
            }

            if (!((character >= '0' && character <= '9') ||
                  character == '+' || character == '-' || character == '.' || character == 'E'))
            {
                SetOperationRangeError(memory);
                return;
            }

            filtered.Add(character);
        }

        var text = System.Text.Encoding.ASCII.GetString(filtered.ToArray());
        // An all-space input leaves an empty string, which is rejected, as is any text
        // double.TryParse refuses, such as '1-2'.
        if (text.Length == 0 ||
            !double.TryParse(
                text,
                System.Globalization.NumberStyles.AllowLeadingSign |
                    System.Globalization.NumberStyles.AllowDecimalPoint |
                    System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed))
        {
            SetOperationRangeError(memory);
            return;
        }

        // Parsing in double lets out-of-range input be classified. Non-finite results or
        // magnitudes above float.MaxValue saturate to ±float.MaxValue and set M8022. Nonzero
        // magnitudes below the smallest normal float are clamped to ±1.175494e-38 and set M8021.
        // M8020 marks a zero result.
        var absolute = Math.Abs(parsed);
        var belowSupportedMagnitude =
            absolute > 0d && absolute < 1.1754943508222875e-38;
        var overflow = !double.IsFinite(parsed) || absolute > 3.4028234663852886e38;
        float value;
        if (overflow)
        {
            value = parsed < 0d ? float.MinValue : float.MaxValue;
        }
        else if (belowSupportedMagnitude)
        {
            value = parsed < 0d ? -1.175494e-38F : 1.175494e-38F;
        }
        else
        {
            // In range, the double is rounded to the nearest float.
            value = unchecked((float)parsed);
        }

        memory.SetM(8020, value == 0f);
        memory.SetM(8021, belowSupportedMagnitude);
        memory.SetM(8022, overflow);
        WriteFloat32(memory, destination, value);
    }

    /// <summary>
    /// Packs a positive float into scientific form at Right: the low 16 bits hold a mantissa scaled
    /// into 1000..10000 and the high 16 bits a signed power of ten. Zero returns without writing,
    /// and negative or non-finite values raise the range error. For example, 1.5 is scaled to 1500
    /// with exponent -3 and packed as 0xFFFD05DC.
    /// </summary>
    private static void ExecuteFloatToScientific(
        VirtualPlcMemory memory,
        Instruction instruction)
    {
        var value = ReadFloat32(memory, instruction.Left);
        if (value == 0f)
        {
            return;
        }

        if (!float.IsFinite(value) || value < 0f)
        {
            SetOperationRangeError(memory);
            return;
        }

        double mantissa = value;
        var exponent = 0;
        while (mantissa < 1000d)
        {
            mantissa *= 10d;
            exponent--;
        }

        // The second loop divides down values above 10000, and a value of exactly 10000 stays. For
        // example, 123456 becomes 1234 with exponent 2, with the fraction truncated.
        while (mantissa > 10000d)
        {
            mantissa /= 10d;
            exponent++;
        }

        var mantissaInteger = (int)mantissa;
        // The mantissa is masked to 16 bits so it cannot overwrite the exponent in the high half.
        var packed = unchecked((exponent << 16) | (mantissaInteger & 0xFFFF));
        WriteInt32(memory, instruction.Right, packed);
    }

    /// <summary>
    /// Reverses the packed form: the low 16 bits are an unsigned mantissa, the high 16 bits a
    /// signed exponent, and the value is mantissa times 10^exponent. For example, 0xFFFD05DC gives
    /// 1500 / 10^3 = 1.5. A negative exponent divides by a positive power instead of multiplying by
    /// a fraction. A result too large for a float, such as mantissa 1000 with exponent 40, raises
    /// the range error.
    /// </summary>
    private static void ExecuteScientificToFloat(
        VirtualPlcMemory memory,
        Instruction instruction)
    {
        var packed = ReadInt32(memory, instruction.Left);
        var mantissa = packed & 0xFFFF;
        var exponent = unchecked((short)(packed >> 16));
        float value = exponent < 0
            ? (float)(mantissa / Math.Pow(10d, -exponent))
            : (float)(mantissa * Math.Pow(10d, exponent));
        if (!float.IsFinite(value))
        {
            SetOperationRangeError(memory);
            return;
        }

        WriteFloat32(memory, instruction.Right, value);
    }

    /// <summary>
    /// Converts the float at Left to an integer at Right, truncating toward zero, so 3.9 gives 3
    /// and -3.9 gives -3.
    /// </summary>
    private static void ExecuteIntConvert(VirtualPlcMemory memory, Instruction instruction)
    {
        var value = ReadFloat32(memory, instruction.Left);
        if (instruction.IsDouble)
        {
            WriteInt32(memory, instruction.Right, (int)value);
        }
        else
        {
            WriteInt16(memory, instruction.Right, unchecked((ushort)(short)value));
        }
    }

    /// <summary>
    /// Applies one single-precision operation to Left and Right and writes the result to Third
    /// without touching any flag. Division by zero therefore stores infinity or NaN, and an unknown
    /// kind stores 0.
    /// </summary>
    private static void ExecuteFloatBinary(
        VirtualPlcMemory memory,
        Instruction instruction,
        FloatBinaryKind kind)
    {
        var left = ReadFloat32(memory, instruction.Left);
        var right = ReadFloat32(memory, instruction.Right);
        var result = kind switch
        {
            FloatBinaryKind.Add => left + right,
            FloatBinaryKind.Subtract => left - right,
            FloatBinaryKind.Multiply => left * right,
            FloatBinaryKind.Divide => left / right,
            _ => 0F,
        };
        WriteFloat32(memory, instruction.Third, result);
    }

    /// <summary>
    /// Computes the function in double from the float input and rounds back to float. Out-of-domain
    /// inputs, such as LogE of a negative number or Asin of 2, yield NaN, which is written as is.
    /// Rad and Deg convert with Math.PI, so 180 becomes about 3.1415927.
    /// </summary>
    private static void ExecuteFloatUnary(
        VirtualPlcMemory memory,
        Instruction instruction,
        FloatUnaryKind kind)
    {
        var value = ReadFloat32(memory, instruction.Left);
        var result = kind switch
        {
            FloatUnaryKind.Exp => (float)Math.Exp(value),
            FloatUnaryKind.LogE => (float)Math.Log(value),
            FloatUnaryKind.Log10 => (float)Math.Log10(value),
            FloatUnaryKind.Sqrt => (float)Math.Sqrt(value),
            FloatUnaryKind.Negate => -value,
            FloatUnaryKind.Sin => (float)Math.Sin(value),
            FloatUnaryKind.Cos => (float)Math.Cos(value),
            FloatUnaryKind.Tan => (float)Math.Tan(value),
            FloatUnaryKind.Asin => (float)Math.Asin(value),
            FloatUnaryKind.Acos => (float)Math.Acos(value),
            FloatUnaryKind.Atan => (float)Math.Atan(value),
            FloatUnaryKind.Rad => (float)(value / 180d * Math.PI),
            FloatUnaryKind.Deg => (float)(value / Math.PI * 180d),
            _ => 0F,
        };
        // Sqrt is the only kind that touches a flag: M8020 is cleared, then set when the result is
        // exactly zero. Every other kind leaves M8020 unchanged.
        if (kind == FloatUnaryKind.Sqrt)
        {
            memory.SetM(8020, false);
            if (result == 0F)
            {
                memory.SetM(8020, true);
            }
        }
        WriteFloat32(memory, instruction.Right, result);
    }
}
