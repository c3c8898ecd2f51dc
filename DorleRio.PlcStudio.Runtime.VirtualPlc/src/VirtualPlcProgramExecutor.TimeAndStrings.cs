/*
 * Implements the virtual PLC handlers for inserting into data tables, shifting words, drawing
 * random numbers, doing arithmetic on clock times and comparing them, reading and writing the
 * real-time clock, adding, subtracting and comparing blocks of values, handling ASCII strings and
 * converting Gray code. Each handler reads its operands from the shared VirtualPlcMemory through
 * helpers such as ReadInt16, OffsetOperand and ResolveValueOperand, checks them, and writes its
 * results back into that same memory. On invalid input most handlers set M8067 and return, and the
 * range and string helpers also store 6706 in D8067. Strings are stored as bytes packed two to a
 * word, low byte first, and end at the first zero byte. Clock times take three consecutive words
 * holding hour, minute and second.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// The counter operand (Right) holds the table length, and the table elements are the words
    /// that follow it. The handler inserts the Left value at the 1-based position held in Third and
    /// shifts the later entries one slot toward the end.
    /// </summary>
    private static void ExecuteDataTableInsert(VirtualPlcMemory memory, Instruction instruction)
    {
        var counter = ResolveValueOperand(memory, instruction.Right, isDouble: false);
        // A counter that does not resolve to an addressable word becomes -1, so the range check
        // below rejects it.
        var count = IsAddressableWordOperand(counter) ? unchecked((short)ReadInt16(memory, counter)) : -1;
        var insertedValue = unchecked((short)ReadInt16(memory, instruction.Third));
        // The position must lie in 1..count+1, and position count+1 appends the value. Example:
        // count 3 accepts positions 1 to 4, while 0 or 5 raise the error. The count must also stay
        // below MaxBulkElements.
        if (count < 0 || count >= MaxBulkElements || insertedValue <= 0 || insertedValue > count + 1)
        {
            SetDataTableError(memory);
            return;
        }

        // The code resolves every element, including the new slot after the last entry, before it
        // writes anything, so a failed element leaves the table and the counter unchanged.
        // oldValues saves the current entries so the shift can read them while it overwrites
        // slots.
        var elements = new ValueOperand[count + 1];
        var oldValues = new ushort[count];
        for (var i = 0; i <= count; i++)
        {
            if (!TryResolveDataTableElement(memory, counter, i + 1, out elements[i]))
            {
                SetDataTableError(memory);
                return;
            }

            if (i < count)
            {
                oldValues[i] = ReadInt16(memory, elements[i]);
            }
        }

        var newValue = ReadInt16(memory, instruction.Left);
        // The shift walks from the tail down to the insert position. Example: table 10,20,30 with
        // value 99 at position 2 moves 30 into slot 4 and 20 into slot 3, then writes 99 to slot
        // 2, which gives 10,99,20,30.
        for (var index = count - 1; index >= insertedValue - 1; index--)
        {
            WriteInt16(memory, elements[index + 1], oldValues[index]);
        }

        WriteInt16(memory, elements[insertedValue - 1], newValue);
        // The counter is written last, after the shift, and the length grows by one.
        WriteInt16(memory, counter, unchecked((ushort)(short)(count + 1)));
    }
    /// <summary>
    /// Element n is the word n positions after the table operand. The element is resolved as a
    /// single word and accepted only if it is an addressable word.
    /// </summary>
    private static bool TryResolveDataTableElement(
        VirtualPlcMemory memory,
        ValueOperand table,
        int elementOffset,
        out ValueOperand element)
    {
        element = ResolveValueOperand(memory, OffsetOperand(table, elementOffset), isDouble: false);
        return IsAddressableWordOperand(element);
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this accepts either an addressable word or a valid
    /// bit group whose bit area is not X.
    /// </summary>
    private static bool IsWritableWordOrBitGroup(ValueOperand operand)
    {
        return IsAddressableWordOperand(operand)
            || operand.Area == ValueArea.BitGroup && operand.Bit.IsValid && operand.Bit.Area != BitArea.X;
    }

    /// <summary>
    /// A transfer of 0 uses the operand as it is, and any other transfer offsets it through
    /// OffsetTransferOperand before resolving it as a word.
    /// </summary>
    private static bool TryResolveTransferOperand(
        VirtualPlcMemory memory,
        ValueOperand operand,
        int transfer,
        bool writable,
        out ValueOperand resolved)
    {
        var offset = transfer == 0 ? operand : OffsetTransferOperand(operand, transfer);
        resolved = ResolveValueOperand(memory, offset, isDouble: false);
        // A writable target must pass IsWritableWordOrBitGroup, which excludes X bit groups. A
        // source may be an addressable word or any valid bit group, X included.
        return writable ? IsWritableWordOrBitGroup(resolved) : IsAddressableWordOperand(resolved) ||
            resolved.Area == ValueArea.BitGroup && resolved.Bit.IsValid;
    }
    private static void SetDataTableError(VirtualPlcMemory memory) => SetOperationRangeError(memory);

    /// <summary>
    /// Sets the same M8067 and D8067 pair that SetStringOperationError sets. Every data-table
    /// failure goes through SetDataTableError into this method.
    /// </summary>
    private static void SetOperationRangeError(VirtualPlcMemory memory)
    {
        memory.SetM(8067, true);
        memory.SetDRegister(8067, 6706);
    }

    /// <summary>
    /// Shifts the Left word in place by the unsigned count in Right. M8022 receives the last bit
    /// shifted out.
    /// </summary>
    private static void ExecuteWordLogicalShift(VirtualPlcMemory memory, Instruction instruction, bool shiftLeft)
    {
        var value = ReadInt16(memory, instruction.Left);
        var count = ReadUnsignedCount16(memory, instruction.Right);
        // A zero count clears M8022 and writes the unchanged value back.
        if (count == 0)
        {
            memory.SetM(8022, false);
            WriteInt16(memory, instruction.Left, value);
            return;
        }

        var carry = false;
        var result = (ushort)0;
        // A count above 16 skips this block, so the result is 0 and M8022 is cleared.
        if (count <= 16)
        {
            // The carry is the bit that lands just past the edge on the final step. Example:
            // shifting 0x8001 left by 1 tests bit 15 of 0x8001, sets the carry and gives 0x0002.
            // With a count of 16 the result is 0 and the carry is the bit that was at the far end.
            carry = shiftLeft
                ? (value << count - 1 & 0x8000) != 0
                : (value >> count - 1 & 0x0001) != 0;
            result = shiftLeft
                ? (ushort)(value << count)
                : (ushort)(value >> count);
        }

        memory.SetM(8022, carry);
        WriteInt16(memory, instruction.Left, result);
    }

    /// <summary>
    /// This handler is not static because it draws from the _random field. D8310 and D8311 set the
    /// bounds.
    /// </summary>
    private void ExecuteRnd(VirtualPlcMemory memory, Instruction instruction)
    {
        var minimum = memory.GetDRegister(8310);
        var maximum = memory.GetDRegister(8311);
        // Equal or reversed bounds set M8067 and leave the destination unchanged.
        if (maximum <= minimum)
        {
            memory.SetM(8067, true);
            return;
        }

        // Random.Next(min, max) excludes max, so with bounds 1 and 10 the result is a value from 1
        // to 9.
        WriteInt16(memory, instruction.Left, unchecked((ushort)_random.Next(minimum, maximum)));
    }

    /// <summary>
    /// Reads hour, minute and second from Left through ReadTimeComponent and stores the total
    /// number of seconds in Right, as a word or as a double word.
    /// </summary>
    private static void ExecuteHoursToSeconds(VirtualPlcMemory memory, Instruction instruction)
    {
        var hours = ReadTimeComponent(memory, instruction.Left, 0);
        var minutes = ReadTimeComponent(memory, instruction.Left, 1);
        var seconds = ReadTimeComponent(memory, instruction.Left, 2);
        // The word form allows at most 9 hours, and the double-word form allows 32767 hours.
        var hourLimit = instruction.IsDouble ? 32767 : 9;
        if (hours > hourLimit || minutes > 59 || seconds > 59)
        {
            memory.SetM(8067, true);
            return;
        }

        var total = hours * 3600 + minutes * 60 + seconds;
        // The word form can still exceed 32767 within 9 hours. For example, 9:06:07 gives 32767
        // and is stored, but 9:06:08 gives 32768 and sets M8067.
        if (!instruction.IsDouble && total > short.MaxValue)
        {
            memory.SetM(8067, true);
            return;
        }

        if (instruction.IsDouble)
        {
            WriteInt32(memory, instruction.Right, total);
        }
        else
        {
            WriteInt16(memory, instruction.Right, unchecked((ushort)(short)total));
        }
    }

    /// <summary>
    /// A negative total returns silently without writing anything. Whole days are dropped before
    /// the total is split into hours, minutes and seconds.
    /// </summary>
    private static void ExecuteSecondsToHours(VirtualPlcMemory memory, Instruction instruction)
    {
        var total = instruction.IsDouble
            ? ReadInt32(memory, instruction.Left)
            : unchecked((short)ReadInt16(memory, instruction.Left));
        if (total < 0)
        {
            return;
        }

        // Example: 90061 seconds leaves 3661 after removing one day, which becomes 1 hour, 1
        // minute and 1 second.
        var daySeconds = total % 86400;
        var hours = daySeconds / 3600;
        var minutes = daySeconds / 60 % 60;
        var seconds = daySeconds % 60;
        WriteTimeComponent(memory, instruction.Right, 0, hours, instruction.IsDouble);
        WriteTimeComponent(memory, instruction.Right, 1, minutes, instruction.IsDouble);
        WriteTimeComponent(memory, instruction.Right, 2, seconds, instruction.IsDouble);
    }

    /// <summary>
    /// Component 0 reads the operand itself, and components 1 and 2 read the words after it. A
    /// constant or bit-group source returns the same value for all three components.
    /// </summary>
    private static int ReadTimeComponent(VirtualPlcMemory memory, ValueOperand source, int component)
    {
        var allComponents = component == 0 || source.Area is ValueArea.Constant or ValueArea.BitGroup;
        var element = allComponents ? source : OffsetOperand(source, component);
        return unchecked((short)ReadInt16(memory, element));
    }

    /// <summary>
    /// In the double-word form each component takes two words, so minutes go to offset 2 and
    /// seconds to offset 4. A bit-group target receives every component, so the seconds are written
    /// last and remain.
    /// </summary>
    private static void WriteTimeComponent(
        VirtualPlcMemory memory,
        ValueOperand target,
        int component,
        int value,
        bool isDouble)
    {
        var element = component == 0 || target.Area == ValueArea.BitGroup
            ? target
            : OffsetOperand(target, component * (isDouble ? 2 : 1));
        if (isDouble)
        {
            WriteInt32(memory, element, value);
        }
        else
        {
            WriteInt16(memory, element, unchecked((ushort)(short)value));
        }
    }

    /// <summary>
    /// Adds two hh:mm:ss times stored as three words each, starting with the seconds so the carry
    /// moves upward. The hour wraps at 24 and the final carry is dropped.
    /// </summary>
    private static void ExecuteTimeAdd(VirtualPlcMemory memory, Instruction instruction)
    {
        var carry = 0;
        for (var component = 2; component >= 0; component--)
        {
            var left = ReadInt16(memory, OffsetOperand(instruction.Left, component));
            var right = ReadInt16(memory, OffsetOperand(instruction.Right, component));
            var raw = unchecked((ushort)(left + right + carry));
            var modulo = component == 0 ? 24 : 60;
            // Example: 23:59:50 plus 00:00:15 gives seconds 65, which writes 5 with a carry.
            // Minutes become 59+1 = 60, which writes 0 with a carry. Hours become 24, which wraps
            // to 00:00:05.
            carry = raw >= modulo ? 1 : 0;
            WriteInt16(memory, OffsetOperand(instruction.Third, component), unchecked((ushort)(raw % modulo)));
        }
    }

    /// <summary>
    /// Subtracts in the same seconds-first order, where a negative raw result borrows one from the
    /// next component.
    /// </summary>
    private static void ExecuteTimeSubtract(VirtualPlcMemory memory, Instruction instruction)
    {
        var borrow = 0;
        for (var component = 2; component >= 0; component--)
        {
            var left = ReadInt16(memory, OffsetOperand(instruction.Left, component));
            var right = ReadInt16(memory, OffsetOperand(instruction.Right, component));
            var raw = unchecked((short)(left - right - borrow));
            var modulo = component == 0 ? 24 : 60;
            // Example: 00:00:05 minus 00:00:10 gives seconds -5, which writes 55 and borrows.
            // Minutes become -1, which writes 59, and hours become -1, which writes 23, so the
            // result is 23:59:55.
            borrow = raw < 0 ? 1 : 0;
            WriteInt16(memory, OffsetOperand(instruction.Third, component), unchecked((ushort)((modulo + raw) % modulo)));
        }
    }

    /// <summary>
    /// The first time comes from three separate operands, Left, Right and Third, and the second
    /// time from three consecutive words at Fourth. The outputs are the Bit operand and the two
    /// bits after it.
    /// </summary>
    private static void ExecuteTimeCompare(VirtualPlcMemory memory, Instruction instruction)
    {
        var leftHour = unchecked((short)ReadInt16(memory, instruction.Left));
        var leftMinute = unchecked((short)ReadInt16(memory, instruction.Right));
        var leftSecond = unchecked((short)ReadInt16(memory, instruction.Third));
        if (!TryMakeTimeOfDay(leftHour, leftMinute, leftSecond, out var left) ||
            !TryReadTimeOfDay(memory, instruction.Fourth, out var right))
        {
            memory.SetM(8067, true);
            return;
        }

        WriteTimeCompareResult(memory, instruction.Bit, left, right);
    }

    /// <summary>
    /// Sorts a time from Third into one of three zones around the start (Left) and stop (Right)
    /// times. Any component outside hh 0-23 or mm/ss 0-59 sets M8067 and writes no bits.
    /// </summary>
    private static void ExecuteTimeZoneCompare(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadTimeOfDay(memory, instruction.Left, out var start) ||
            !TryReadTimeOfDay(memory, instruction.Right, out var stop) ||
            !TryReadTimeOfDay(memory, instruction.Third, out var value))
        {
            memory.SetM(8067, true);
            return;
        }

        // A start later than the stop collapses the window to that single instant. For example,
        // start 10:00 and stop 08:00 report "inside" only at exactly 10:00.
        if (start > stop)
        {
            stop = start;
        }

        var lowOut = instruction.Bit;
        var insideOut = OffsetBitOperand(lowOut, 1);
        var highOut = OffsetBitOperand(lowOut, 2);
        // All three outputs are cleared first, so exactly one of them ends up set.
        WriteBit(memory, lowOut, false);
        WriteBit(memory, insideOut, false);
        WriteBit(memory, highOut, false);
        if (value < start)
        {
            WriteBit(memory, lowOut, true);
        }
        else if (value <= stop)
        {
            WriteBit(memory, insideOut, true);
        }
        else
        {
            WriteBit(memory, highOut, true);
        }
    }

    private static bool TryReadTimeOfDay(VirtualPlcMemory memory, ValueOperand source, out int totalSeconds)
    {
        var hour = ReadTimeComponent(memory, source, 0);
        var minute = ReadTimeComponent(memory, source, 1);
        var second = ReadTimeComponent(memory, source, 2);
        return TryMakeTimeOfDay(hour, minute, second, out totalSeconds);
    }

    /// <summary>
    /// Rejects any component out of range, and totalSeconds is then 0. Example: 13:05:09 gives
    /// 46800 + 300 + 9 = 47109.
    /// </summary>
    private static bool TryMakeTimeOfDay(int hour, int minute, int second, out int totalSeconds)
    {
        totalSeconds = 0;
        if (hour is < 0 or > 23 || minute is < 0 or > 59 || second is < 0 or > 59)
        {
            return false;
        }

        totalSeconds = hour * 3600 + minute * 60 + second;
        return true;
    }

    /// <summary>
    /// Compares as seconds since midnight and sets exactly one of the three bits: the target bit
    /// for greater, target+1 for equal, target+2 for less.
    /// </summary>
    private static void WriteTimeCompareResult(
        VirtualPlcMemory memory,
        BitOperand target,
        int left,
        int right)
    {
        var greaterOut = target;
        var equalOut = OffsetBitOperand(greaterOut, 1);
        var lessOut = OffsetBitOperand(greaterOut, 2);
        WriteBit(memory, greaterOut, false);
        WriteBit(memory, equalOut, false);
        WriteBit(memory, lessOut, false);
        if (left > right)
        {
            WriteBit(memory, greaterOut, true);
        }
        else if (left == right)
        {
            WriteBit(memory, equalOut, true);
        }
        else
        {
            WriteBit(memory, lessOut, true);
        }
    }

    /// <summary>
    /// Copies seven D registers into consecutive words at Left, in the order D8018 down to D8013
    /// and then D8019.
    /// </summary>
    private static void ExecuteRtcRead(VirtualPlcMemory memory, Instruction instruction)
    {
        var rtc = new[]
        {
            memory.GetDRegister(8018), memory.GetDRegister(8017), memory.GetDRegister(8016),
            memory.GetDRegister(8015), memory.GetDRegister(8014), memory.GetDRegister(8013),
            memory.GetDRegister(8019),
        };
        for (var index = 0; index < rtc.Length; index++)
        {
            // A bit-group target receives every value in turn, so the last value, from D8019,
            // remains.
            var target = index == 0 || instruction.Left.Area == ValueArea.BitGroup
                ? instruction.Left
                : OffsetOperand(instruction.Left, index);
            WriteInt16(memory, target, rtc[index]);
        }
    }

    /// <summary>
    /// Does nothing unless M8018 is on and a clock setter was supplied. Left holds six consecutive
    /// words that feed the year, month, day, hour, minute and second arguments of DateTime.
    /// </summary>
    private static void ExecuteRtcWrite(VirtualPlcMemory memory, Instruction instruction, Action<DateTime>? rtcSetter)
    {
        if (!memory.GetM(8018) || rtcSetter is null)
        {
            return;
        }

        var year = unchecked((short)ReadInt16(memory, instruction.Left));
        // Years below 2000 get 2000 added, so 24 becomes 2024. A negative year such as -50 becomes
        // 1950 and is then rejected by the range check.
        if (year < 2000)
        {
            year += 2000;
        }

        if (year is < 1970 or > 2099)
        {
            return;
        }

        // DateTime throws ArgumentOutOfRangeException for an invalid month, day or time. The
        // exception is caught, and the clock setter is never called.
        try
        {
            var timestamp = new DateTime(
                year,
                unchecked((short)ReadInt16(memory, OffsetOperand(instruction.Left, 1))),
                unchecked((short)ReadInt16(memory, OffsetOperand(instruction.Left, 2))),
                unchecked((short)ReadInt16(memory, OffsetOperand(instruction.Left, 3))),
                unchecked((short)ReadInt16(memory, OffsetOperand(instruction.Left, 4))),
                unchecked((short)ReadInt16(memory, OffsetOperand(instruction.Left, 5))),
                DateTimeKind.Unspecified);
            rtcSetter(timestamp);
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>
    /// Combines Left and Right element by element into Third, for count elements read from Fourth.
    /// A count of zero or below is a silent no-op.
    /// </summary>
    private static void ExecuteBlockAddSubtract(VirtualPlcMemory memory, Instruction instruction, bool subtract)
    {
        var count = instruction.IsDouble
            ? ReadInt32(memory, instruction.Fourth)
            : unchecked((short)ReadInt16(memory, instruction.Fourth));
        if (count <= 0)
        {
            return;
        }

        // Counts above MaxBulkElements are cut to that limit rather than rejected.
        var actualCount = (int)Math.Min(count, MaxBulkElements);
        var stride = instruction.IsDouble ? 2 : 1;
        // When Right is a constant, the same Right value is used for every element instead of
        // being offset.
        var constantLeft = instruction.Right.Area == ValueArea.Constant;
        for (var index = 0; index < actualCount; index++)
        {
            var offset = index * stride;
            var destination = offset == 0 ? instruction.Third : OffsetOperand(instruction.Third, offset);
            // This check runs per element, so elements already written before a ROM or constant
            // destination is reached keep their new values.
            if (destination.Area is ValueArea.ProgramRom or ValueArea.Constant)
            {
                memory.SetM(8067, true);
                return;
            }

            if (instruction.IsDouble)
            {
                if (!TryReadInt32Offset(memory, instruction.Left, offset, out var left) ||
                    !TryReadInt32Offset(memory, instruction.Right, constantLeft ? 0 : offset, out var right))
                {
                    memory.SetM(8067, true);
                    return;
                }

                var result = subtract ? left - right : left + right;
                WriteInt32(memory, destination, result);
            }
            else
            {
                if (!TryReadInt16Offset(memory, instruction.Left, offset, out var left) ||
                    !TryReadInt16Offset(memory, instruction.Right, constantLeft ? 0 : offset, out var right))
                {
                    memory.SetM(8067, true);
                    return;
                }

                // The 16-bit form wraps, so 32767 + 1 stores -32768.
                var result = subtract
                    ? unchecked((short)(left - right))
                    : unchecked((short)(left + right));
                WriteInt16(memory, destination, unchecked((ushort)result));
            }
        }
    }

    /// <summary>
    /// Compares up to count element pairs, writes one result bit for each pair, and sets M8090 to
    /// the AND of all results. M8090 is cleared first so that a failure leaves it off.
    /// </summary>
    private static void ExecuteBlockCompare(VirtualPlcMemory memory, Instruction instruction)
    {
        memory.SetM(8090, false);
        var count = instruction.IsDouble
            ? ReadInt32(memory, instruction.Third)
            : unchecked((short)ReadInt16(memory, instruction.Third));
        // An empty or negative count sets M8090 and touches no output bits.
        if (count <= 0)
        {
            memory.SetM(8090, true);
            return;
        }
        if (count > MaxBulkElements || !instruction.Bit.IsValid || instruction.Bit.Area == BitArea.X)
        {
            memory.SetM(8067, true);
            return;
        }

        // The first pass checks and clears every output bit before any comparison, so an invalid
        // output bit is found before a result is written.
        for (var index = 0; index < count; index++)
        {
            var output = index == 0 ? instruction.Bit : OffsetBitOperand(instruction.Bit, index);
            if (!output.IsValid)
            {
                memory.SetM(8067, true);
                return;
            }

            WriteBit(memory, output, false);
        }

        var stride = instruction.IsDouble ? 2 : 1;
        // A constant Left is reused for every element, while Right is always offset by the stride.
        var constantLeft = instruction.Left.Area == ValueArea.Constant;
        var allMatch = true;
        for (var index = 0; index < count; index++)
        {
            var offset = index * stride;
            bool matches;
            if (instruction.IsDouble)
            {
                if (!TryReadInt32Offset(memory, instruction.Left, constantLeft ? 0 : offset, out var left) ||
                    !TryReadInt32Offset(memory, instruction.Right, offset, out var right))
                {
                    memory.SetM(8067, true);
                    return;
                }
                matches = EvaluateBlockCompare(left, right, instruction.Compare);
            }
            else
            {
                if (!TryReadInt16Offset(memory, instruction.Left, constantLeft ? 0 : offset, out var left) ||
                    !TryReadInt16Offset(memory, instruction.Right, offset, out var right))
                {
                    memory.SetM(8067, true);
                    return;
                }
                matches = EvaluateBlockCompare(left, right, instruction.Compare);
            }

            WriteBit(memory, index == 0 ? instruction.Bit : OffsetBitOperand(instruction.Bit, index), matches);
            allMatch &= matches;
        }

        memory.SetM(8090, allMatch);
    }

    /// <summary>
    /// Compare kinds not listed here evaluate as false.
    /// </summary>
    private static bool EvaluateBlockCompare(int left, int right, CompareKind compare)
    {
        return compare switch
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
    /// <summary>
    /// Left holds the field width and decimal count, and Right holds the value. The formatted ASCII
    /// goes to Third. The width must be 2-8, or 2-13 for double words, and the decimal count 0-5,
    /// or 0-10 for double words.
    /// </summary>
    private static void ExecuteIntToString(VirtualPlcMemory memory, Instruction instruction)
    {
        var size = ReadStringFormatComponent(memory, instruction.Left, 0, instruction.IsDouble);
        var decimalCount = ReadStringFormatComponent(memory, instruction.Left, 1, instruction.IsDouble);
        var maxFormatSize = instruction.IsDouble ? 13 : 8;
        var maxDecimalCount = instruction.IsDouble ? 10 : 5;
        if (size < 2 || size > maxFormatSize || decimalCount < 0 || decimalCount > maxDecimalCount)
        {
            memory.SetM(8067, true);
            return;
        }

        var value = instruction.IsDouble
            ? ReadInt32(memory, instruction.Right)
            : unchecked((short)ReadInt16(memory, instruction.Right));
        var bytes = FormatFirmwareInteger(value, size, decimalCount);
        if (!TryWriteAsciiBytes(memory, instruction.Third, bytes))
        {
            memory.SetM(8067, true);
        }
    }

    /// <summary>
    /// Component 0 reads the format operand itself. Component 1 reads the next value, one word
    /// later for the word form or two words later for the double-word form, and only the low 16
    /// bits are kept. A constant or bit-group format yields the same number for both components.
    /// </summary>
    private static int ReadStringFormatComponent(
        VirtualPlcMemory memory,
        ValueOperand format,
        int component,
        bool isDouble)
    {
        var allComponents = component == 0 || format.Area is ValueArea.Constant or ValueArea.BitGroup;
        var element = allComponents ? format : OffsetOperand(format, isDouble ? 2 : 1);
        return isDouble
            ? unchecked((short)ReadInt32(memory, element))
            : unchecked((short)ReadInt16(memory, element));
    }

    /// <summary>
    /// Builds a sign byte, either a space or '-', followed by count-1 characters. Digits are
    /// collected least significant first and then reversed. Example: 1234 with width 6 and 2
    /// decimals collects '4','3','.','2','1' and becomes " 12.34". The value 5 with width 5 and 2
    /// decimals becomes " 0.05".
    /// </summary>
    private static byte[] FormatFirmwareInteger(int value, int count, int decimalCount)
    {
        var text = new List<byte>(count + 2)
        {
            value < 0 ? (byte)'-' : (byte)' ',
        };
        // The unchecked negation means int.MinValue still yields the magnitude 2147483648.
        var magnitude = value < 0 ? unchecked((uint)-value) : unchecked((uint)value);
        var integralDigits = 0;
        var decimalState = 0;
        for (var index = count - 1; index > 0; index--)
        {
            // A zero value emits a single '0' and stops, so the text is " 0" whatever the width.
            if (value == 0)
            {
                text.Add((byte)'0');
                break;
            }

            var serializedLength = text.Count;
            // The point goes in once exactly decimalCount characters follow the sign, which puts
            // it before the last decimalCount digits after the reversal.
            if (decimalCount == serializedLength - 1 && decimalCount != 0)
            {
                text.Add((byte)'.');
                decimalState = 1;
                continue;
            }

            // After the digits run out, zeros fill the fraction up to the point, and one more zero
            // goes before the point. Later positions get spaces, which become leading padding
            // after the reversal. Example: 7 with width 4 and no decimals becomes "   7".
            if (magnitude == 0)
            {
                if (integralDigits < decimalCount && decimalState == 0)
                {
                    text.Add((byte)'0');
                }
                else if (decimalState == 1)
                {
                    decimalState = 2;
                    text.Add((byte)'0');
                }
                else
                {
                    text.Add((byte)' ');
                }

                continue;
            }

            text.Add(unchecked((byte)('0' + magnitude % 10)));
            magnitude /= 10;
            integralDigits++;
        }

        text.Reverse(1, text.Count - 1);
        // One or two zero bytes are appended so the total length is even, which fills whole words
        // and includes at least one terminating zero.
        var terminatorCount = (text.Count & 1) == 0 ? 2 : 1;
        var bytes = new byte[text.Count + terminatorCount];
        text.CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>
    /// Reads a string from Left and writes its length and its number of decimal places into Right.
    /// The parsed value goes to Third.
    /// </summary>
    private static void ExecuteStringToInt(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadNullTerminatedAscii(memory, instruction.Left, out var bytes))
        {
            memory.SetM(8067, true);
            return;
        }

        // The decimal places are the characters after the first '.'. For example, "12.34" gives 2.
        // Spaces and points are removed before parsing.
        var point = 0;
        for (var index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] != '.')
            {
                continue;
            }

            point = bytes.Length - index - 1;
            break;
        }

        var result = ParseFirmwareAtoi(bytes
            .Where(value => value is not (byte)' ' and not (byte)'.')
            .ToArray());
        WriteInt16(memory, instruction.Right, unchecked((ushort)(short)bytes.Length));
        // For a bit-group target the point count goes to the same operand as the length and
        // replaces it.
        var pointTarget = instruction.Right.Area == ValueArea.BitGroup
            ? instruction.Right
            : OffsetOperand(instruction.Right, 1);
        WriteInt16(memory, pointTarget, unchecked((ushort)(short)point));
        if (instruction.IsDouble)
        {
            WriteInt32(memory, instruction.Third, result);
        }
        else
        {
            WriteInt16(memory, instruction.Third, unchecked((ushort)(short)result));
        }
    }

    /// <summary>
    /// Either operand may be a literal from the instruction instead of memory. The combined length
    /// must fit within MaxStringBytes before anything is written.
    /// </summary>
    private static void ExecuteStringConcat(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadStringOperand(memory, instruction.Left, instruction.LiteralBytes, out var left) ||
            !TryReadStringOperand(memory, instruction.Right, instruction.SecondLiteralBytes, out var right) ||
            left.Length + right.Length > MaxStringBytes)
        {
            SetStringOperationError(memory);
            return;
        }

        var result = new byte[left.Length + right.Length];
        left.CopyTo(result, 0);
        right.CopyTo(result, left.Length);
        if (!TryWriteNullTerminatedString(memory, instruction.Third, result))
        {
            SetStringOperationError(memory);
        }
    }

    private static void ExecuteStringLength(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadNullTerminatedAscii(memory, instruction.Left, out var bytes))
        {
            SetStringOperationError(memory);
            return;
        }

        WriteInt16(memory, instruction.Right, unchecked((ushort)(short)bytes.Length));
    }

    /// <summary>
    /// Copies the leftmost or rightmost n characters, where n comes from Third. Example: "ABCDEF"
    /// with n = 2 gives "AB", or "EF" when takeRight is set. n = 0 writes an empty string.
    /// </summary>
    private static void ExecuteStringSlice(VirtualPlcMemory memory, Instruction instruction, bool takeRight)
    {
        if (!TryReadNullTerminatedAscii(memory, instruction.Left, out var bytes))
        {
            SetStringOperationError(memory);
            return;
        }

        var requested = unchecked((short)ReadInt16(memory, instruction.Third));
        if (requested < 0 || requested > bytes.Length)
        {
            SetStringOperationError(memory);
            return;
        }

        var start = takeRight ? bytes.Length - requested : 0;
        var result = bytes.AsSpan(start, requested).ToArray();
        if (!TryWriteNullTerminatedString(memory, instruction.Right, result))
        {
            SetStringOperationError(memory);
        }
    }

    /// <summary>
    /// Third holds a 1-based start and a count, where -1 means to the end. Example: "ABCDEF" with
    /// start 3 and count 2 gives "CD", and with count -1 gives "CDEF".
    /// </summary>
    private static void ExecuteStringMidRead(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadStringRange(memory, instruction.Third, out var start, out var count))
        {
            SetStringOperationError(memory);
            return;
        }
        // A zero count returns before the source is read, so no error is raised even when the
        // source is invalid.
        if (count == 0)
        {
            return;
        }
        if (!TryReadNullTerminatedAscii(memory, instruction.Left, out var source))
        {
            SetStringOperationError(memory);
            return;
        }

        if (start < 1 || start > source.Length || count < -1)
        {
            SetStringOperationError(memory);
            return;
        }

        var sourceOffset = start - 1;
        var available = source.Length - sourceOffset;
        var copyCount = count == -1 ? available : count;
        if (copyCount > available)
        {
            SetStringOperationError(memory);
            return;
        }

        var result = source.AsSpan(sourceOffset, copyCount).ToArray();
        if (!TryWriteNullTerminatedString(memory, instruction.Right, result))
        {
            SetStringOperationError(memory);
        }
    }

    /// <summary>
    /// Overlays up to count characters of Left onto the string at Right, starting at the 1-based
    /// position, and may extend that string. Example: destination "ABCDEF" with source "xy" at
    /// start 6 gives a required length of max(6, 5+2) = 7 and the result "ABCDExy".
    /// </summary>
    private static void ExecuteStringMidWrite(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadStringRange(memory, instruction.Third, out var start, out var count))
        {
            SetStringOperationError(memory);
            return;
        }
        if (count == 0)
        {
            return;
        }
        if (!TryReadNullTerminatedAscii(memory, instruction.Left, out var source) ||
            !TryReadNullTerminatedAscii(memory, instruction.Right, out var destination))
        {
            SetStringOperationError(memory);
            return;
        }
        if (start < 1 || start > destination.Length || count < -1)
        {
            SetStringOperationError(memory);
            return;
        }

        // Counts larger than the source are cut to the source length, and -1 takes the whole
        // source.
        var copyCount = count == -1 ? source.Length : Math.Min(count, source.Length);
        var destinationOffset = start - 1;
        var requiredLength = Math.Max(destination.Length, destinationOffset + copyCount);
        if (requiredLength > MaxStringBytes)
        {
            SetStringOperationError(memory);
            return;
        }

        var combined = new byte[requiredLength];
        destination.CopyTo(combined, 0);
        source.AsSpan(0, copyCount).CopyTo(combined.AsSpan(destinationOffset));
        if (!TryWriteNullTerminatedString(memory, instruction.Right, combined))
        {
            SetStringOperationError(memory);
        }
    }

    /// <summary>
    /// Searches Right for the Left pattern starting at the 1-based position in Fourth. It stores
    /// the 1-based match position in Third, or 0 when there is no match.
    /// </summary>
    private static void ExecuteStringSearch(VirtualPlcMemory memory, Instruction instruction)
    {
        var start = unchecked((short)ReadInt16(memory, instruction.Fourth));
        // A start of zero or below returns silently and leaves Third unchanged.
        if (start <= 0)
        {
            return;
        }
        if (!TryReadStringOperand(memory, instruction.Left, instruction.LiteralBytes, out var pattern) ||
            !TryReadNullTerminatedAscii(memory, instruction.Right, out var source))
        {
            SetStringOperationError(memory);
            return;
        }

        if (start > source.Length)
        {
            SetStringOperationError(memory);
            return;
        }

        var found = IndexOfBytes(source, pattern, start - 1);
        WriteInt16(memory, instruction.Third, unchecked((ushort)(short)(found < 0 ? 0 : found + 1)));
    }
    private static void ExecuteStringMove(VirtualPlcMemory memory, Instruction instruction)
    {
        if (!TryReadStringOperand(memory, instruction.Left, instruction.LiteralBytes, out var bytes) ||
            !TryWriteNullTerminatedString(memory, instruction.Right, bytes))
        {
            SetStringOperationError(memory);
        }
    }
    /// <summary>
    /// A literal is copied so later changes cannot reach the instruction's bytes. It is accepted
    /// only up to MaxStringBytes. Without a literal the string is read from memory.
    /// </summary>
    private static bool TryReadStringOperand(
        VirtualPlcMemory memory,
        ValueOperand address,
        byte[]? literalBytes,
        out byte[] bytes)
    {
        if (literalBytes is not null)
        {
            bytes = literalBytes.ToArray();
            return bytes.Length <= MaxStringBytes;
        }

        return TryReadNullTerminatedAscii(memory, address, out bytes);
    }

    /// <summary>
    /// Reads the start from the first word and the count from the next. Both outputs stay 0 when
    /// either word cannot be read.
    /// </summary>
    private static bool TryReadStringRange(
        VirtualPlcMemory memory,
        ValueOperand range,
        out int start,
        out int count)
    {
        start = 0;
        count = 0;
        if (!TryReadInt16Offset(memory, range, 0, out var rawStart) ||
            !TryReadInt16Offset(memory, range, 1, out var rawCount))
        {
            return false;
        }

        start = rawStart;
        count = rawCount;
        return true;
    }

    /// <summary>
    /// An empty pattern matches at start. When the pattern is longer than the rest of the source,
    /// lastStart is below start and the result is -1.
    /// </summary>
    private static int IndexOfBytes(byte[] source, byte[] value, int start)
    {
        if (value.Length == 0)
        {
            return start;
        }

        var lastStart = source.Length - value.Length;
        for (var index = start; index <= lastStart; index++)
        {
            if (source.AsSpan(index, value.Length).SequenceEqual(value))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Pads with one or two zero bytes to an even length. "ABC" gets one zero (4 bytes) and "AB"
    /// gets two, so the packed words always contain the zero byte that TryReadNullTerminatedAscii
    /// stops at.
    /// </summary>
    private static bool TryWriteNullTerminatedString(
        VirtualPlcMemory memory,
        ValueOperand destination,
        ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaxStringBytes)
        {
            return false;
        }

        var total = (bytes.Length & 1) == 0 ? 2 : 1;
        var image = new byte[bytes.Length + total];
        bytes.CopyTo(image);
        return TryWriteAsciiBytes(memory, destination, image);
    }
    /// <summary>
    /// Used by every string handler. It sets the same pair as SetOperationRangeError.
    /// </summary>
    private static void SetStringOperationError(VirtualPlcMemory memory)
    {
        memory.SetM(8067, true);
        memory.SetDRegister(8067, 6706);
    }
    /// <summary>
    /// Reads at most 50 words, the low byte before the high byte, and stops at the first zero byte.
    /// A source with no zero byte in 50 words, at most 100 characters, or with any word that is not
    /// addressable, fails with an empty result.
    /// </summary>
    private static bool TryReadNullTerminatedAscii(
        VirtualPlcMemory memory,
        ValueOperand source,
        out byte[] bytes)
    {
        var values = new List<byte>(32);
        for (var offset = 0; offset < 50; offset++)
        {
            var address = offset == 0 ? source : OffsetOperand(source, offset);
            var resolved = ResolveValueOperand(memory, address, isDouble: false);
            if (!IsAddressableWordOperand(resolved))
            {
                bytes = Array.Empty<byte>();
                return false;
            }

            var word = ReadInt16(memory, resolved);
            var low = unchecked((byte)word);
            if (low == 0)
            {
                bytes = values.ToArray();
                return true;
            }

            values.Add(low);
            var high = unchecked((byte)(word >> 8));
            if (high == 0)
            {
                bytes = values.ToArray();
                return true;
            }

            values.Add(high);
        }

        bytes = Array.Empty<byte>();
        return false;
    }
    /// <summary>
    /// Converts between binary and Gray code from Left to Right, in 16-bit or 32-bit form depending
    /// on IsDouble.
    /// </summary>
    private static void ExecuteGrayConvert(VirtualPlcMemory memory, Instruction instruction, bool encode)
    {
        if (instruction.IsDouble)
        {
            var value = ReadInt32(memory, instruction.Left);
            // A negative input skips the conversion and writes all ones, which is -1.
            var converted = value < 0 ? uint.MaxValue : encode ? BinaryToGray((uint)value) : GrayToBinary((uint)value);
            WriteInt32(memory, instruction.Right, unchecked((int)converted));
            return;
        }

        var input = unchecked((short)ReadInt16(memory, instruction.Left));
        var output = input < 0 ? ushort.MaxValue : encode ? BinaryToGray(unchecked((ushort)input)) : GrayToBinary(unchecked((ushort)input));
        WriteInt16(memory, instruction.Right, unchecked((ushort)output));
    }

    /// <summary>
    /// Example: 6 (110) XOR 3 (011) gives 5 (101).
    /// </summary>
    private static uint BinaryToGray(uint value) => value ^ (value >> 1);
    /// <summary>
    /// XORs the value with each of its right shifts until nothing is left. Example: 5 (101) XOR 2
    /// (010) XOR 1 (001) gives 6 (110), which undoes BinaryToGray.
    /// </summary>
    private static uint GrayToBinary(uint value)
    {
        var result = 0u;
        for (var shifted = value; shifted != 0; shifted >>= 1)
        {
            result ^= shifted;
        }

        return result;
    }
}
