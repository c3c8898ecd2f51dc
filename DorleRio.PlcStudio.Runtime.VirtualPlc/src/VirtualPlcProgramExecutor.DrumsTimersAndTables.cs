/*
 * Executes a group of table, drum, timer, queue and byte-packing instructions for the virtual PLC,
 * reading operands from VirtualPlcMemory and writing results back through the shared Read/Write
 * and transfer-operand helpers. Range or resolution failures go to SetOperationRangeError,
 * SetDataTableError or set M8067, and the instruction returns at that point. State that must
 * survive between scans is held in dictionaries keyed by instruction.OffsetBytes, or by the M bit
 * number for duty. Disabling an instruction removes or resets that state. Multi-scan instructions
 * such as sort and the incremental drum signal completion through M8029.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Keeps the last counter value per instruction offset, so the single-limit forms can detect a
    /// limit that was jumped over between two scans rather than hit exactly.
    /// </summary>
    private void ExecuteHighSpeedCompare(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool enabled,
        VirtualPlcHighSpeedCounterBank highSpeedCounters)
    {
        // Forgetting the stored value means the first scan after re-enabling can only match on
        // equality, never on a crossing.
        if (!enabled) { _highSpeedCompareStates.Remove(instruction.OffsetBytes); return; }
        var source = ResolveValueOperand(memory, instruction.Third, isDouble: true);
        // Only counters 235 to 240 are accepted, mapped to bank slots 0 to 5. For example, counter
        // 237 becomes slot 2, and any other operand gives -1 and the range error below.
        int counterIndex = source.Area == ValueArea.Counter && source.Index is >= 235 and <= 240 ? source.Index - 235 : -1;
        if (counterIndex < 0 || !highSpeedCounters.TryGetCurrent(counterIndex, out int current) || instruction.Bit.Area is not (BitArea.M or BitArea.Y))
        {
            SetOperationRangeError(memory);
            return;
        }
        // The zone form writes three consecutive bits: below bottom, inside the inclusive
        // bottom..top band, above top. With bottom 100, top 200 and current 150 it writes false,
        // true, false.
        if (instruction.Code == RuntimeOp.HighSpeedCompareZone)
        {
            int bottom = ReadInt32(memory, instruction.Left);
            int top = ReadInt32(memory, instruction.Right);
            bool less = current < bottom;
            bool equal = current >= bottom && current <= top;
            // If the bits after the first don't exist, nothing is written and only the error is
            // raised.
            if (!TryWriteConsecutiveBits(memory, instruction.Bit, less, equal, !less && !equal))
                SetOperationRangeError(memory);
            _highSpeedCompareStates[instruction.OffsetBytes] = new HighSpeedCompareRuntimeState(current);
            return;
        }
        // Single-limit form: matches on equality, or on a crossing when a previous value exists.
        int limit = ReadInt32(memory, instruction.Left);
        bool match = current == limit;
        if (_highSpeedCompareStates.TryGetValue(instruction.OffsetBytes, out var previous))
        {
            // A crossing in either direction counts. For example, previous 95, limit 100 and
            // current 105 matches even though the counter never equalled 100.
            match |= previous.LastValue < limit && current > limit;
            match |= previous.LastValue > limit && current < limit;
        }
        // The set form writes true on a match and any other code writes false. Scans without a
        // match leave the bit untouched.
        if (match) WriteBit(memory, instruction.Bit, instruction.Code == RuntimeOp.HighSpeedCompareSet);
        _highSpeedCompareStates[instruction.OffsetBytes] = new HighSpeedCompareRuntimeState(current);
    }

    /// <summary>
    /// Both following bit numbers are validated before any write, so the three bits are written
    /// together or not at all.
    /// </summary>
    private static bool TryWriteConsecutiveBits(VirtualPlcMemory memory, BitOperand first, bool firstValue, bool secondValue, bool thirdValue)
    {
        if (!BitOperand.TryCreate(first.Area, first.Number + 1, out var second) ||
            !BitOperand.TryCreate(first.Area, first.Number + 2, out var third))
            return false;
        WriteBit(memory, first, firstValue);
        WriteBit(memory, second, secondValue);
        WriteBit(memory, third, thirdValue);
        return true;
    }

    /// <summary>
    /// Copies literal bytes into consecutive words, one byte per word when M8161 is on, otherwise
    /// two bytes per word. One extra word is included: with 5 bytes, 8-bit mode writes 6 words and
    /// 16-bit mode writes 5/2+1 = 3 words, the unfilled bytes being zero.
    /// </summary>
    private static void ExecuteAsciiConstant(VirtualPlcMemory memory, Instruction instruction)
    {
        var text = instruction.LiteralBytes ?? Array.Empty<byte>();
        int count = memory.GetM(8161) ? text.Length + 1 : text.Length / 2 + 1;
        int step = TransferElementStep(instruction.Right);
        // Every destination is resolved before any write, so a range failure leaves memory
        // unchanged.
        var destinations = new ValueOperand[count];
        for (int index = 0; index < count; index++)
        {
            if (!TryResolveTransferOperand(memory, instruction.Right, index * step, writable: true, out destinations[index]))
            {
                SetOperationRangeError(memory);
                return;
            }
        }
        if (memory.GetM(8161))
        {
            for (int index = 0; index < destinations.Length; index++)
            {
                ushort value = index < text.Length ? text[index] : (byte)0;
                WriteInt16(memory, destinations[index], value);
            }
            return;
        }
        for (int index = 0; index < destinations.Length; index++)
        {
            int source = index * 2;
            ushort low = source < text.Length ? text[source] : (byte)0;
            ushort high = source + 1 < text.Length ? text[source + 1] : (byte)0;
            // The earlier byte goes in the low half: bytes 0x12, 0x34 become 0x3412.
            WriteInt16(memory, destinations[index], (ushort)(low | (high << 8)));
        }
    }

    /// <summary>
    /// Drives count consecutive output bits from a table of limit/next pairs. Output i is on while
    /// the current value lies in the window of pair i. A count of zero or less does nothing and
    /// raises no error.
    /// </summary>
    private static void ExecuteAbsoluteDrum(VirtualPlcMemory memory, Instruction instruction)
    {
        int count = instruction.IsDouble
            ? ReadInt32(memory, instruction.Third)
            : (short)ReadInt16(memory, instruction.Third);
        if (count <= 0) return;
        if (count > MaxBulkElements)
        {
            SetOperationRangeError(memory);
            return;
        }
        // The output range is checked in full before any table read, so a bad range writes
        // nothing.
        var firstOutput = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        if (!TryGetWritableBitRange(firstOutput, count, out var outputs))
        {
            SetOperationRangeError(memory);
            return;
        }
        int current = instruction.IsDouble
            ? ReadInt32(memory, instruction.Right)
            : (short)ReadInt16(memory, instruction.Right);
        var limits = new int[count];
        var nexts = new int[count];
        // Table stride is BitWidth bits for a bit-group operand, otherwise one word, or two for
        // the double form. Pair i uses elements 2i and 2i+1.
        int limitStep = instruction.Left.Area == ValueArea.BitGroup ? instruction.Left.BitWidth : (instruction.IsDouble ? 2 : 1);
        // All pairs are read before any output is written.
        for (int index = 0; index < count; index++)
        {
            int entry = index * 2;
            if (!TryResolveTransferOperand(memory, instruction.Left, entry * limitStep, writable: false, out var limit) ||
                !TryResolveTransferOperand(memory, instruction.Left, (entry + 1) * limitStep, writable: false, out var next))
            {
                SetOperationRangeError(memory);
                return;
            }
            limits[index] = instruction.IsDouble ? ReadInt32(memory, limit) : (short)ReadInt16(memory, limit);
            nexts[index] = instruction.IsDouble ? ReadInt32(memory, next) : (short)ReadInt16(memory, next);
        }
        for (int index = 0; index < count; index++)
        {
            int limit = limits[index];
            int next = nexts[index];
            // When limit <= next, the window is limit <= current < next. Otherwise it wraps: limit
            // 300 and next 50 is on for current >= 300 or current < 50. Equal values give an empty
            // window.
            bool value = limit <= next ? current >= limit && current < next : current >= limit || current < next;
            WriteBit(memory, outputs[index], value);
        }
    }

    /// <summary>
    /// Right holds a counter word followed by a step-index word, with one output bit per step. The
    /// current step's output stays on until the counter reaches that step's limit. Then the output
    /// is cleared, the counter is zeroed and the index advances.
    /// </summary>
    private static void ExecuteIncrementalDrum(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        if (!enabled)
        {
            // M8029 is cleared on every scan and set only on the scan where the index wraps back
            // to zero.
            memory.SetM(8029, false);
            return;
        }
        memory.SetM(8029, false);
        int count = (short)ReadInt16(memory, instruction.Third);
        if (count <= 0) return;
        if (count > MaxBulkElements)
        {
            SetOperationRangeError(memory);
            return;
        }
        int valueStep = TransferElementStep(instruction.Right);
        if (!TryResolveTransferOperand(memory, instruction.Right, 0, writable: true, out var counter) ||
            !TryResolveTransferOperand(memory, instruction.Right, valueStep, writable: true, out var index))
        {
            SetOperationRangeError(memory);
            return;
        }
        int step = ReadInt16(memory, index);
        // The stored step index must lie in 0..count-1 before it is used to pick an output and a
        // limit.
        if (step < 0 || step >= count)
        {
            SetOperationRangeError(memory);
            return;
        }
        var firstOutput = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        if (!TryGetWritableBitRange(firstOutput, count, out var outputs))
        {
            SetOperationRangeError(memory);
            return;
        }
        int limitStep = TransferElementStep(instruction.Left);
        if (!TryResolveTransferOperand(memory, instruction.Left, step * limitStep, writable: false, out var limit))
        {
            SetOperationRangeError(memory);
            return;
        }
        // The output is turned on before the comparison, so a limit that has already been reached
        // leaves it off again within the same scan.
        WriteBit(memory, outputs[step], true);
        int limitValue = (short)ReadInt16(memory, limit);
        if (ReadInt16(memory, counter) < limitValue) return;
        WriteBit(memory, outputs[step], false);
        WriteInt16(memory, counter, 0);
        int nextStep = step + 1;
        // For example, count 3 and step 2 gives nextStep 3, which wraps to 0 and sets M8029.
        if (nextStep >= count)
        {
            nextStep = 0;
            memory.SetM(8029, true);
        }
        WriteInt16(memory, index, (ushort)nextStep);
    }

    /// <summary>
    /// Accumulates enabled time per instruction offset. The whole number of TeachingTimerBaseMs
    /// ticks goes to the second word of Left, and a mode-scaled copy goes to the first word.
    /// </summary>
    private void ExecuteTeachingTimer(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool enabled,
        double elapsedMs)
    {
        if (!TryResolveTransferOperand(memory, instruction.Left, 0, writable: true, out var setResult) ||
            !TryResolveTransferOperand(memory, instruction.Left, TransferElementStep(instruction.Left), writable: true, out var currentResult))
        {
            // Dropping the state on a resolution failure makes the next valid scan reseed from
            // memory.
            _ttmrStates.Remove(instruction.OffsetBytes);
            SetOperationRangeError(memory);
            return;
        }
        if (!enabled)
        {
            _ttmrStates.Remove(instruction.OffsetBytes);
            // Disabling clears only the current word. The set word keeps its last value.
            WriteInt16(memory, currentResult, 0);
            return;
        }
        int mode = (short)ReadInt16(memory, instruction.Right);
        if (mode is < 0 or > 2)
        {
            SetOperationRangeError(memory);
            return;
        }
        if (!_ttmrStates.TryGetValue(instruction.OffsetBytes, out var state))
        {
            // Seeding from the current word lets a value already in memory keep accumulating
            // rather than restart at zero.
            state = new TtmrRuntimeState { ElapsedMs = ReadInt16(memory, currentResult) * TeachingTimerBaseMs };
            _ttmrStates[instruction.OffsetBytes] = state;
        }
        state.ElapsedMs += Math.Max(0, elapsedMs);
        // The tick count is clamped to 32767 so it fits a signed 16-bit word.
        int output = Math.Min(32767, (int)Math.Floor(state.ElapsedMs / TeachingTimerBaseMs));
        WriteInt16(memory, currentResult, (ushort)output);
        // Mode 0 divides by 10, mode 1 copies and mode 2 multiplies by 10. With output 123 these
        // give 12, 123 and 1230.
        int converted = mode switch
        {
            0 => output / 10,
            1 => output,
            _ => output * 10,
        };
        // Results of 32767 or more are not written, so the set word keeps its previous value. For
        // example, mode 2 with output 3300 would give 33000 and is skipped.
        if (converted < 32767)
            WriteInt16(memory, setResult, (ushort)converted);
    }

    /// <summary>
    /// Runs a two-phase timer on a timer index 0..511 with four output bits. While enabled, outputs
    /// 0 and 2 are on until the set time elapses, then output 3 replaces output 2. After disabling,
    /// outputs 0, 1 and 3 stay on for another set time before everything is cleared and the state
    /// is dropped.
    /// </summary>
    private void ExecuteSpecialTimer(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool enabled,
        double elapsedMs)
    {
        var currentOperand = ResolveValueOperand(memory, instruction.Left, isDouble: false);
        var firstOutput = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        if (currentOperand.Area != ValueArea.Timer || currentOperand.Index is < 0 or > 511 ||
            !TryGetWritableBitRange(firstOutput, 4, out var outputs))
        {
            _stmrStates.Remove(instruction.OffsetBytes);
            SetOperationRangeError(memory);
            return;
        }
        // A negative set time is treated as 0. That completes the enabled phase at once and ends
        // the disabled phase on its first scan.
        int setTime = Math.Max(0, (int)(short)ReadInt16(memory, instruction.Right));
        int baseMs = GetTimerBaseMilliseconds(currentOperand.Index);
        if (!_stmrStates.TryGetValue(instruction.OffsetBytes, out var state))
        {
            // Without stored state, any output already on creates state as if previously enabled,
            // so the off phase still runs to completion.
            bool outputActive = outputs.Any(bit => ReadBit(memory, bit));
            if (!enabled && !outputActive)
            {
                ClearSpecialTimer(memory, currentOperand.Index, outputs);
                return;
            }
            state = new StmrRuntimeState { HasBeenEnabled = enabled || outputActive, PreviousEnabled = enabled };
            _stmrStates[instruction.OffsetBytes] = state;
        }
        if (enabled)
        {
            // A rising edge restarts elapsed time for the on phase.
            if (!state.PreviousEnabled) state.ElapsedMs = 0;
            state.HasBeenEnabled = true;
            state.PreviousEnabled = true;
            state.ElapsedMs += Math.Max(0, elapsedMs);
            // For example, set time 50, a 100 ms base and 3250 ms elapsed give 32. The contact
            // stays off until the count reaches 50.
            int output = setTime <= 0 ? 0 : Math.Min(setTime, (int)(state.ElapsedMs / baseMs));
            bool outputEnabled = setTime <= 0 || output >= setTime;
            memory.SetTimer(currentOperand.Index, (ushort)output);
            SetTimerContact(memory, currentOperand.Index, outputEnabled);
            WriteBit(memory, outputs[0], true);
            WriteBit(memory, outputs[1], false);
            WriteBit(memory, outputs[2], !outputEnabled);
            WriteBit(memory, outputs[3], outputEnabled);
            return;
        }
        // A falling edge restarts elapsed time for the off phase.
        if (state.PreviousEnabled) state.ElapsedMs = 0;
        state.PreviousEnabled = false;
        if (!state.HasBeenEnabled)
        {
            ClearSpecialTimer(memory, currentOperand.Index, outputs);
            _stmrStates.Remove(instruction.OffsetBytes);
            return;
        }
        state.ElapsedMs += Math.Max(0, elapsedMs);
        int reset = setTime <= 0 ? 0 : Math.Min(setTime, (int)(state.ElapsedMs / baseMs));
        // The off phase ends when its count reaches the set time. The timer, contact and outputs
        // are then cleared and the state is removed.
        if (setTime <= 0 || reset >= setTime)
        {
            ClearSpecialTimer(memory, currentOperand.Index, outputs);
            _stmrStates.Remove(instruction.OffsetBytes);
            return;
        }
        memory.SetTimer(currentOperand.Index, (ushort)reset);
        SetTimerContact(memory, currentOperand.Index, false);
        WriteBit(memory, outputs[0], true);
        WriteBit(memory, outputs[1], true);
        WriteBit(memory, outputs[2], false);
        WriteBit(memory, outputs[3], true);
    }

    /// <summary>
    /// Builds count bits by offsetting from the first bit. The range fails on any invalid bit or
    /// any X-area bit, and the partly filled array is then ignored by callers.
    /// </summary>
    private static bool TryGetWritableBitRange(BitOperand firstBit, int count, out BitOperand[] bits)
    {
        bits = new BitOperand[count];
        for (int index = 0; index < count; index++)
        {
            var candidate = OffsetBitOperand(firstBit, index);
            if (!candidate.IsValid || candidate.Area == BitArea.X)
                return false;
            bits[index] = candidate;
        }
        return true;
    }

    /// <summary>
    /// When the firmware map has no contact address for the index, nothing is written.
    /// </summary>
    private static void SetTimerContact(VirtualPlcMemory memory, int timerIndex, bool value)
    {
        if (VirtualPlcFirmwareMap.TryGetTimerBitAddress(timerIndex, out int address))
            memory.SetFirmwareBit(address, value);
    }

    /// <summary>
    /// Zeroes the timer value, turns its contact off and clears every listed output.
    /// </summary>
    private static void ClearSpecialTimer(VirtualPlcMemory memory, int timerIndex, IReadOnlyList<BitOperand> outputs)
    {
        memory.SetTimer(timerIndex, 0);
        SetTimerContact(memory, timerIndex, false);
        for (int index = 0; index < outputs.Count; index++)
            WriteBit(memory, outputs[index], false);
    }

    /// <summary>
    /// Third holds an output word followed by a counter word. Each enabled scan increments the
    /// counter, and the output moves linearly from start toward end over period scans. With start
    /// 0, end 1000 and period 4, successive scans give 250, 500, 750 and 1000, and M8029 is set on
    /// the last.
    /// </summary>
    private static void ExecuteRamp(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        int counterStep = TransferElementStep(instruction.Third);
        if (!TryResolveTransferOperand(memory, instruction.Third, 0, writable: true, out var output) ||
            !TryResolveTransferOperand(memory, instruction.Third, counterStep, writable: true, out var counter))
        {
            SetOperationRangeError(memory);
            return;
        }
        if (!enabled)
        {
            memory.SetM(8029, false);
            // Disabling resets only the counter. The output keeps its last value.
            WriteInt16(memory, counter, 0);
            return;
        }
        int period = (short)ReadInt16(memory, instruction.Fourth);
        if (period <= 0)
        {
            memory.SetM(8029, false);
            SetOperationRangeError(memory);
            return;
        }
        memory.SetM(8029, false);
        int start = (short)ReadInt16(memory, instruction.Left);
        int end = (short)ReadInt16(memory, instruction.Right);
        int count = ReadInt16(memory, counter);
        // With M8026 on and the counter already at period, the counter holds, so the output stays
        // at the end value.
        if (!memory.GetM(8026) || count != period)
            count++;
        int boundedCount = Math.Min(count, period);
        // The double result is truncated toward zero. Start 0, end 10, period 3 and count 1 give
        // 3.33, written as 3.
        int result = (int)(start + (end - start) * ((double)boundedCount / period));
        WriteInt16(memory, output, (ushort)(short)result);
        if (count >= period)
        {
            memory.SetM(8029, true);
            // With M8026 off the ramp restarts from 0 on the next scan. With M8026 on it holds at
            // period.
            count = memory.GetM(8026) ? period : 0;
        }
        WriteInt16(memory, counter, (ushort)count);
    }

    /// <summary>
    /// The first enabled scan validates the table, copies the source into the target and stores the
    /// state. That scan and each later one then makes one selection pass, which moves the row with
    /// the smallest sort-column value into position NextRow. The table is column-major: row r of
    /// column c is element c*rows + r. M8029 stays on once done until the instruction is disabled.
    /// </summary>
    private void ExecuteSort(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool enabled)
    {
        if (!enabled)
        {
            _sortStates.Remove(instruction.OffsetBytes);
            memory.SetM(8029, false);
            return;
        }
        memory.SetM(8029, false);
        if (!_sortStates.TryGetValue(instruction.OffsetBytes, out var state))
        {
            int rows = ReadInt16(memory, instruction.Right);
            int columns = ReadInt16(memory, instruction.Third);
            int sortColumn = ReadInt16(memory, instruction.Fifth);
            // Rows must be 1..32, columns 1..6, and the one-based sort column must be no greater
            // than columns.
            if (rows < 1 || rows > 32 || columns < 1 || columns > 6 ||
                sortColumn < 1 || sortColumn > columns)
            {
                SetOperationRangeError(memory);
                return;
            }
            int lineCount = rows * columns;
            int sourceStep = TransferElementStep(instruction.Left);
            int targetStep = TransferElementStep(instruction.Fourth);
            var sources = new ValueOperand[lineCount];
            var targets = new ValueOperand[lineCount];
            for (int index = 0; index < lineCount; index++)
            {
                if (!TryResolveTransferOperand(memory, instruction.Left, index * sourceStep, false, out sources[index]) ||
                    !TryResolveTransferOperand(memory, instruction.Fourth, index * targetStep, true, out targets[index]))
                {
                    SetOperationRangeError(memory);
                    return;
                }
            }
            // An identical source and target (an in-place sort) is allowed. Any other overlap is
            // rejected.
            if (!sources.SequenceEqual(targets) && TablesOverlap(sources, targets))
            {
                SetOperationRangeError(memory);
                return;
            }
            // The whole source is read before any target write.
            var snapshot = new ushort[lineCount];
            for (int index = 0; index < lineCount; index++) snapshot[index] = ReadInt16(memory, sources[index]);
            for (int index = 0; index < lineCount; index++) WriteInt16(memory, targets[index], snapshot[index]);
            state = new SortRuntimeState(targets, rows, columns, sortColumn - 1);
            _sortStates[instruction.OffsetBytes] = state;
            // A single row is already sorted, so the sort completes in the same scan.
            if (rows <= 1)
            {
                state.Done = true;
                memory.SetM(8029, true);
                return;
            }
        }
        if (state.Done)
        {
            memory.SetM(8029, true);
            return;
        }
        // When the state was just created, this first pass runs in the same scan as the copy.
        int first = state.NextRow;
        int selected = first;
        // Values are compared as signed 16-bit. The strict comparison keeps the earliest row among
        // equal minima.
        short selectedValue = (short)ReadInt16(memory, state.Targets[state.SortColumn * state.Lines + first]);
        for (int row = first + 1; row < state.Lines; row++)
        {
            short value = (short)ReadInt16(memory, state.Targets[state.SortColumn * state.Lines + row]);
            if (value < selectedValue)
            {
                selectedValue = value;
                selected = row;
            }
        }
        if (selected != first)
        {
            // Every column of the two rows is swapped, so rows stay intact.
            for (int column = 0; column < state.Columns; column++)
            {
                int firstIndex = column * state.Lines + first;
                int selectedIndex = column * state.Lines + selected;
                ushort value = ReadInt16(memory, state.Targets[firstIndex]);
                ushort pivot = ReadInt16(memory, state.Targets[selectedIndex]);
                WriteInt16(memory, state.Targets[firstIndex], pivot);
                WriteInt16(memory, state.Targets[selectedIndex], value);
            }
        }
        state.NextRow++;
        // With 4 rows, passes run at NextRow 0, 1 and 2. After the third pass NextRow is 3 and the
        // sort is done.
        if (state.NextRow >= state.Lines - 1)
        {
            state.Done = true;
            memory.SetM(8029, true);
        }
    }

    /// <summary>
    /// Compares every pair of operands from the two tables and stops at the first overlap.
    /// </summary>
    private static bool TablesOverlap(IReadOnlyList<ValueOperand> left, IReadOnlyList<ValueOperand> right)
    {
        for (int leftIndex = 0; leftIndex < left.Count; leftIndex++)
        {
            for (int rightIndex = 0; rightIndex < right.Count; rightIndex++)
                if (OperandsOverlap(left[leftIndex], right[rightIndex])) return true;
        }
        return false;
    }

    /// <summary>
    /// Different areas never overlap. Bit groups overlap when their bit ranges intersect: bit 10
    /// width 8 covers 10..17 and meets bit 16 width 4. A width of 0 counts as 1. Word operands
    /// overlap only when they share an addressable index.
    /// </summary>
    private static bool OperandsOverlap(ValueOperand left, ValueOperand right)
    {
        if (left.Area != right.Area) return false;
        if (left.Area == ValueArea.BitGroup)
        {
            if (left.Bit.Area != right.Bit.Area) return false;
            int leftEnd = left.Bit.Number + Math.Max(1, left.BitWidth);
            int rightEnd = right.Bit.Number + Math.Max(1, right.BitWidth);
            return left.Bit.Number < rightEnd && right.Bit.Number < leftEnd;
        }
        return IsAddressableWordOperand(left) && left.Index == right.Index;
    }

    /// <summary>
    /// Only M8330 to M8334 are allowed. A per-bit counter cycles through high+low scans, and the
    /// bit is on for the first high of them. With high 2 and low 3 the pattern is on, on, off, off,
    /// off, repeating.
    /// </summary>
    private void ExecuteDuty(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        // While disabled, neither the bit nor its counter changes.
        if (!enabled) return;
        var replacedBit = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        if (!replacedBit.IsValid || replacedBit.Area != BitArea.M || replacedBit.Number is < 8330 or > 8334)
        {
            SetOperationRangeError(memory);
            return;
        }
        int high = ReadInt16(memory, instruction.Left);
        int low = ReadInt16(memory, instruction.Right);
        int total = high + low;
        if (total <= 0)
        {
            WriteBit(memory, replacedBit, false);
            _dutyCounters[replacedBit.Number] = 0;
            return;
        }
        // Taking the modulo keeps a stored phase in range after high or low has shrunk.
        int state = _dutyCounters.TryGetValue(replacedBit.Number, out int storedState) ? storedState % total : 0;
        WriteBit(memory, replacedBit, state < high);
        state++;
        if (state >= total) state = 0;
        _dutyCounters[replacedBit.Number] = state;
    }

    /// <summary>
    /// Computes the Modbus CRC-16: start value 0xFFFF, the reflected polynomial 0xA001, and no
    /// final XOR. Empty input returns 0xFFFF.
    /// </summary>
    private static ushort CalculateModbusCrc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte octet in data)
        {
            crc ^= octet;
            for (int count = 0; count < 8; count++)
                crc = (crc & 1) == 0 ? (ushort)(crc >> 1) : (ushort)((crc >> 1) ^ 0xA001);
        }
        return crc;
    }

    /// <summary>
    /// Splits source words into bytes, low byte first, one byte per destination element. Count is
    /// the number of bytes, capped at MaxBulkElements without an error. Count 3 reads words 0 and 1
    /// and writes low0, high0, low1. On failure M8067 is set and the writes already made stay.
    /// </summary>
    private static void ExecuteWordToByte(VirtualPlcMemory memory, Instruction instruction)
    {
        int sourceCount = ReadUnsignedCount16(memory, instruction.Third);
        if (sourceCount <= 0) return;
        sourceCount = Math.Min(sourceCount, MaxBulkElements);
        ushort current;
        if (!TryReadUInt16Transfer(memory, instruction.Left, 0, out current))
        {
            memory.SetM(8067, true);
            return;
        }
        for (int index = 0; index < sourceCount; index++)
        {
            byte value = (byte)(((index & 1) == 0 ? current : (current >> 8)) & 0xFF);
            if (!TryWriteInt16Transfer(memory, instruction.Right, index, value))
            {
                memory.SetM(8067, true);
                return;
            }
            // The next source word is read only when another byte is needed. (index+1)>>1 picks
            // the word holding that byte.
            if (index + 1 < sourceCount && !TryReadUInt16Transfer(memory, instruction.Left, (index + 1) >> 1, out current))
            {
                memory.SetM(8067, true);
                return;
            }
        }
    }

    /// <summary>
    /// Packs the low byte of each source element into words, low half first. The word is written
    /// after every byte, so with an odd count the last word has a zero high byte: 0x12, 0x34, 0x56
    /// give 0x3412 and 0x0056.
    /// </summary>
    private static void ExecuteByteToWord(VirtualPlcMemory memory, Instruction instruction)
    {
        int sourceCount = ReadUnsignedCount16(memory, instruction.Third);
        if (sourceCount <= 0) return;
        sourceCount = Math.Min(sourceCount, MaxBulkElements);
        ushort assembled = 0;
        for (int index = 0; index < sourceCount; index++)
        {
            ushort value;
            if (!TryReadUInt16Transfer(memory, instruction.Left, index, out value))
            {
                memory.SetM(8067, true);
                return;
            }
            assembled = (index & 1) == 0 ? (ushort)(value & 0xFF) : (ushort)(assembled | ((value & 0xFF) << 8));
            if (!TryWriteInt16Transfer(memory, instruction.Right, index >> 1, assembled))
            {
                memory.SetM(8067, true);
                return;
            }
        }
    }

    /// <summary>
    /// Combines the low 4 bits of up to four source elements, putting element i in bits 4i..4i+3:
    /// 0x1, 0x2, 0x3 give 0x321. Counts above 4 set M8067 without writing.
    /// </summary>
    private static void ExecuteUnifyNibbles(VirtualPlcMemory memory, Instruction instruction)
    {
        int sourceCount = ReadUnsignedCount16(memory, instruction.Third);
        if (sourceCount == 0) return;
        if (sourceCount > 4)
        {
            memory.SetM(8067, true);
            return;
        }
        ushort combined = 0;
        for (int index = 0; index < sourceCount; index++)
        {
            ushort value;
            if (!TryReadUInt16Transfer(memory, instruction.Left, index, out value))
            {
                memory.SetM(8067, true);
                return;
            }
            combined = (ushort)(combined | ((value & 0xF) << (index * 4)));
        }
        WriteInt16(memory, instruction.Right, combined);
    }

    /// <summary>
    /// Splits the source word into up to four nibbles, lowest first: 0x4321 with count 2 writes 1
    /// and 2.
    /// </summary>
    private static void ExecuteDistributeNibbles(VirtualPlcMemory memory, Instruction instruction)
    {
        int sourceCount = ReadUnsignedCount16(memory, instruction.Third);
        if (sourceCount == 0) return;
        if (sourceCount > 4)
        {
            memory.SetM(8067, true);
            return;
        }
        ushort combined = ReadInt16(memory, instruction.Left);
        for (int index = 0; index < sourceCount; index++)
        {
            ushort value = (ushort)((combined >> (index * 4)) & 0xF);
            if (!TryWriteInt16Transfer(memory, instruction.Right, index, value))
            {
                memory.SetM(8067, true);
                return;
            }
        }
    }

    /// <summary>
    /// The pointer word is followed by the queue elements and holds the number stored. Depth counts
    /// the pointer too, so capacity is depth-1 and depth must be 2..512. A new value goes to
    /// element pointer+1. With depth 5 and pointer 4 the queue is full, so M8022 is set and nothing
    /// is written.
    /// </summary>
    private static void ExecuteFifoWrite(VirtualPlcMemory memory, Instruction instruction)
    {
        memory.SetM(8022, false);
        int depth = (short)ReadInt16(memory, instruction.Third);
        if (depth is <= 1 or >= 513)
        {
            SetOperationRangeError(memory);
            return;
        }
        var pointer = ResolveValueOperand(memory, instruction.Right, isDouble: false);
        if (!IsWritableWordOrBitGroup(pointer))
        {
            SetOperationRangeError(memory);
            return;
        }
        int currentPointer = (short)ReadInt16(memory, pointer);
        if (currentPointer < 0)
        {
            SetOperationRangeError(memory);
            return;
        }
        if (currentPointer >= depth - 1)
        {
            memory.SetM(8022, true);
            return;
        }
        ushort value = ReadInt16(memory, instruction.Left);
        int element = currentPointer + 1;
        int step = TransferElementStep(pointer);
        if (!TryResolveTransferOperand(memory, pointer, element * step, writable: true, out var destination))
        {
            SetOperationRangeError(memory);
            return;
        }
        WriteInt16(memory, destination, value);
        WriteInt16(memory, pointer, (ushort)(short)element);
    }

    /// <summary>
    /// Outputs the oldest element, then shifts all depth-1 slots down by one and decrements the
    /// pointer. The final slot keeps its old value. M8020 is set when the queue is empty before the
    /// read or becomes empty after it.
    /// </summary>
    private static void ExecuteFifoRead(VirtualPlcMemory memory, Instruction instruction)
    {
        memory.SetM(8020, false);
        int depth = (short)ReadInt16(memory, instruction.Third);
        var pointer = ResolveValueOperand(memory, instruction.Left, isDouble: false);
        var output = ResolveValueOperand(memory, instruction.Right, isDouble: false);
        if (depth is <= 1 or >= 513 || !IsWritableWordOrBitGroup(pointer) || !IsWritableWordOrBitGroup(output))
        {
            SetOperationRangeError(memory);
            return;
        }
        int currentPointer = (short)ReadInt16(memory, pointer);
        if (currentPointer < 0 || currentPointer > depth - 1)
        {
            SetOperationRangeError(memory);
            return;
        }
        if (currentPointer == 0)
        {
            memory.SetM(8020, true);
            return;
        }
        int step = TransferElementStep(pointer);
        // Every slot is resolved and read before any write.
        var sources = new ValueOperand[depth - 1];
        var values = new ushort[depth - 1];
        for (int index = 0; index < depth - 1; index++)
        {
            if (!TryResolveTransferOperand(memory, pointer, (index + 1) * step, writable: true, out sources[index]))
            {
                SetOperationRangeError(memory);
                return;
            }
            values[index] = ReadInt16(memory, sources[index]);
        }
        WriteInt16(memory, output, values[0]);
        for (int index = 0; index < depth - 2; index++) WriteInt16(memory, sources[index], values[index + 1]);
        int remaining = currentPointer - 1;
        WriteInt16(memory, pointer, (ushort)(short)remaining);
        memory.SetM(8020, remaining == 0);
    }

    /// <summary>
    /// Returns the newest element, found at the offset given by the pointer, and decrements the
    /// pointer. The element itself is left in memory.
    /// </summary>
    private static void ExecutePop(VirtualPlcMemory memory, Instruction instruction)
    {
        memory.SetM(8020, false);
        int depth = (short)ReadInt16(memory, instruction.Third);
        var pointer = ResolveValueOperand(memory, instruction.Left, isDouble: false);
        var output = ResolveValueOperand(memory, instruction.Right, isDouble: false);
        if (depth is <= 1 or >= 513 || !IsWritableWordOrBitGroup(pointer) || !IsWritableWordOrBitGroup(output))
        {
            SetOperationRangeError(memory);
            return;
        }
        int currentPointer = (short)ReadInt16(memory, pointer);
        if (currentPointer < 0 || currentPointer > depth - 1)
        {
            SetOperationRangeError(memory);
            return;
        }
        if (currentPointer == 0)
        {
            memory.SetM(8020, true);
            return;
        }
        int element = currentPointer;
        int step = TransferElementStep(pointer) * element;
        if (!TryResolveTransferOperand(memory, pointer, step, writable: false, out var source))
        {
            SetOperationRangeError(memory);
            return;
        }
        ushort value = ReadInt16(memory, source);
        int remaining = currentPointer - 1;
        WriteInt16(memory, output, value);
        WriteInt16(memory, pointer, (ushort)(short)remaining);
        memory.SetM(8020, remaining == 0);
    }

    /// <summary>
    /// The count word is followed by entries 1..count. The entry at the one-based deleteIndex is
    /// written to the output, later entries shift up, the last slot is zeroed and the count drops
    /// by one. Count 4 with entries a, b, c, d and index 2 outputs b and leaves a, c, d, 0 with
    /// count 3.
    /// </summary>
    private static void ExecuteDataTableDelete(VirtualPlcMemory memory, Instruction instruction)
    {
        var countOperand = ResolveValueOperand(memory, instruction.Right, isDouble: false);
        var output = ResolveValueOperand(memory, instruction.Left, isDouble: false);
        // A count operand that isn't an addressable word yields -1 and so takes the error path.
        int count = IsAddressableWordOperand(countOperand)
            ? (short)ReadInt16(memory, countOperand)
            : -1;
        int deleteIndex = (short)ReadInt16(memory, instruction.Third);
        if (count <= 0 || count > MaxBulkElements ||
            deleteIndex <= 0 || deleteIndex > count || !IsWritableWordOrBitGroup(output))
        {
            SetDataTableError(memory);
            return;
        }
        var sources = new ValueOperand[count];
        var values = new ushort[count];
        // All entries are read before the output and the shift are written.
        for (int index = 0; index < count; index++)
        {
            if (!TryResolveDataTableElement(memory, countOperand, index + 1, out sources[index]))
            {
                SetDataTableError(memory);
                return;
            }
            values[index] = ReadInt16(memory, sources[index]);
        }
        WriteInt16(memory, output, values[deleteIndex - 1]);
        for (int index = deleteIndex - 1; index < count - 1; index++)
            WriteInt16(memory, sources[index], values[index + 1]);
        WriteInt16(memory, sources[count - 1], 0);
        WriteInt16(memory, countOperand, (ushort)(short)(count - 1));
    }

}
