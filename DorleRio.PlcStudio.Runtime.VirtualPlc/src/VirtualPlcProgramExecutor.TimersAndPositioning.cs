/*
 * Executes the timer, counter, reset and pulse-output instructions of the virtual PLC against
 * VirtualPlcMemory. Timers keep fractional milliseconds in _timerAccumulatedMs, and counters
 * detect rising edges from their stored coil state. Resets clear these values, including the
 * high-speed counter bank. Each pulse instruction takes its axis from a Y output bit, finds that
 * axis's status base in PulseStatusBaseM, and claims the axis in the pulse axis bank using the
 * instruction's byte offset as owner key. Ownership then decides whether a call starts, updates,
 * releases or aborts the motion. Home, dual-signal home and interrupt-feed runs keep per-owner
 * state in dictionaries that are dropped on release or abort, and every pulse method mirrors the
 * bank's state back into status M bits and output bits at the end.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Moves a transfer operand by a step count. For bit-group operands the step is counted in bits
    /// and shifts the group's first bit; any other operand goes through OffsetOperand with the same
    /// count.
    /// </summary>
    private static ValueOperand OffsetTransferOperand(ValueOperand operand, int transfer)
    {
        return operand.Area == ValueArea.BitGroup
            ? OffsetBitGroupByBitOperand(operand, transfer)
            : OffsetOperand(operand, transfer);
    }

    /// <summary>
    /// Turns a word offset into a bit offset for a bit-group operand. Groups wider than 16 bits
    /// advance one group per two words, using integer division. For example, width 32 with
    /// wordOffset 4 gives 64 bits, and width 32 with wordOffset 3 gives 32. Width 8 with wordOffset
    /// 3 gives 24. The index kind and number are carried over unchanged, and an invalid shifted bit
    /// yields the default operand.
    /// </summary>
    private static ValueOperand OffsetBitGroupOperand(ValueOperand operand, int wordOffset)
    {
        var bitOffset = operand.BitWidth > 16
            ? wordOffset / 2 * operand.BitWidth
            : wordOffset * operand.BitWidth;
        var offsetBit = OffsetBitOperand(operand.Bit, bitOffset);
        return offsetBit.IsValid
            ? ValueOperand.BitGroup(new BitGroupOperand(offsetBit, operand.BitWidth, operand.IndexKind, operand.IndexNumber))
            : default;
    }

    /// <summary>
    /// Same as OffsetBitGroupOperand, except the offset is already in bits and is applied directly
    /// to the group's first bit.
    /// </summary>
    private static ValueOperand OffsetBitGroupByBitOperand(ValueOperand operand, int bitOffset)
    {
        var offsetBit = OffsetBitOperand(operand.Bit, bitOffset);
        return offsetBit.IsValid
            ? ValueOperand.BitGroup(new BitGroupOperand(offsetBit, operand.BitWidth, operand.IndexKind, operand.IndexNumber))
            : default;
    }
    /// <summary>
    /// Resolves any index register first, then writes through the firmware bit setter. Invalid bits
    /// and X-area bits are dropped, so these instructions never write an input bit.
    /// </summary>
    private static void WriteBit(VirtualPlcMemory memory, BitOperand bit, bool value)
    {
        bit = ResolveIndexedBit(memory, bit, bit.IndexKind, bit.IndexNumber);
        if (!bit.IsValid || bit.Area == BitArea.X)
        {
            return;
        }
        memory.SetFirmwareBit(bit.BitAddress, value);
    }
    /// <summary>
    /// Runs one scan of a timer coil. The timer number may be index-register adjusted and must land
    /// in 0..511, otherwise nothing happens. A negative preset is treated as 0.
    /// </summary>
    private void ExecuteTimer(VirtualPlcMemory memory, Instruction instruction, bool enabled, double elapsedMs)
    {
        var timerIndex = ResolveIndexedNumber(
            memory,
            instruction.TimerIndex,
            instruction.SourceIndexKind,
            instruction.SourceIndexNumber);
        if (timerIndex is < 0 or > 511)
        {
            return;
        }
        var presetValue = Math.Max(0, ReadInstructionPreset(memory, instruction));
        // When the coil is off, non-retentive timers lose their accumulated time, value and done
        // bit. Retentive timers keep all three, so they continue from the same point when
        // re-enabled.
        if (!enabled)
        {
            if (!IsRetentiveTimer(timerIndex))
            {
                _timerAccumulatedMs[TimerAccumulatorKey(timerIndex)] = 0d;
                memory.SetTimer(timerIndex, 0);
                if (VirtualPlcFirmwareMap.TryGetTimerBitAddress(timerIndex, out var resetBit))
                {
                    memory.SetFirmwareBit(resetBit, false);
                }
            }
            return;
        }
        var key = TimerAccumulatorKey(timerIndex);
        var baseMs = GetTimerBaseMilliseconds(timerIndex);
        // Negative elapsed time is ignored. The first time a timer is seen, a retentive timer
        // seeds its accumulator from the stored count times the base, so the count is not lost.
        // For example, base 100 ms, stored count 12 and elapsed 30 gives 1230 ms.
        var accumulated = _timerAccumulatedMs.TryGetValue(key, out var existing)
            ? existing + Math.Max(0, elapsedMs)
            : (IsRetentiveTimer(timerIndex) ? memory.GetTimer(timerIndex) * baseMs : 0) + Math.Max(0, elapsedMs);
        _timerAccumulatedMs[key] = accumulated;
        // The count is the whole number of base periods, capped at the preset; a preset of 0
        // forces the count to 0. For example, preset 50, base 100 and 1230 ms accumulated gives
        // 12; at 5000 ms or more it stays at 50. The accumulator itself keeps growing past the
        // preset.
        var value = presetValue <= 0 ? 0 : Math.Min(presetValue, (int)(accumulated / baseMs));
        memory.SetTimer(timerIndex, (ushort)Math.Clamp(value, 0, ushort.MaxValue));
        if (VirtualPlcFirmwareMap.TryGetTimerBitAddress(timerIndex, out var done))
        {
            // Done is true once the count reaches the preset, and immediately when the preset is
            // 0.
            memory.SetFirmwareBit(done, presetValue <= 0 || value >= presetValue);
        }
    }

    /// <summary>
    /// Runs one scan of a counter coil and returns its done state. The counter number must land in
    /// 0..255 after indexing, otherwise it returns false without touching memory.
    /// </summary>
    private static bool ExecuteCounter(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        var counterIndex = ResolveIndexedNumber(
            memory,
            instruction.CounterIndex,
            instruction.SourceIndexKind,
            instruction.SourceIndexNumber);
        if (counterIndex is < 0 or > 255)
        {
            return false;
        }
        // The edge is judged against the coil state stored on the previous call, and the coil is
        // updated right away so the next call compares against this one.
        var risingEdge = enabled && !memory.GetCounterCoil(counterIndex);
        memory.SetCounterCoil(counterIndex, enabled);
        var done = memory.GetCounterContact(counterIndex);
        var presetValue = ReadInstructionPreset(memory, instruction);
        // Counters below 200 are 16-bit up counters read as signed values. They change only while
        // enabled and not yet done, and reaching the preset pins the value to the preset and
        // latches done. With preset 3, three rising edges take the value 0→1→2→3, and the third
        // sets done. A value already above a lowered preset is pulled down to it, and a preset of
        // 0 is done on the first enabled scan. Turning the coil off leaves value and done
        // unchanged.
        if (counterIndex < 200)
        {
            presetValue = Math.Max(0, presetValue);
            int value = unchecked((short)memory.GetCounter(counterIndex));
            if (enabled && !done)
            {
                if (risingEdge && value < presetValue)
                {
                    value++;
                }
                if (value >= presetValue)
                {
                    value = presetValue;
                    done = true;
                }
                memory.SetCounter(counterIndex, unchecked((ushort)value));
            }
        }
        else if (risingEdge)
        {
            // Counters 200 and up step once per rising edge, and M(8000 + index) selects the
            // direction: clear means counting up. The value is never clamped. Done sets when
            // counting up lands exactly on the preset and clears when counting down lands on
            // preset − 1. With preset 5, stepping 4→5 sets done and 5→4 clears it.
            var value = memory.GetCounter32(counterIndex);
            var increasing = !memory.GetM(8000 + counterIndex);
            value = increasing ? value + 1 : value - 1;
            memory.SetCounter32(counterIndex, value);
            if (increasing && value == presetValue)
            {
                done = true;
            }
            else if (!increasing && value == presetValue - 1)
            {
                done = false;
            }
        }
        // The done state is mirrored to the counter's firmware bit only when the map has one for
        // this index.
        if (VirtualPlcFirmwareMap.TryGetCounterBitAddress(counterIndex, out var doneBit))
        {
            memory.SetFirmwareBit(doneBit, done);
        }
        return done;
    }

    /// <summary>
    /// Clears one target. An instruction timer index takes priority, then a counter index, then the
    /// bit operand. The timer and counter indexes are used as stored, without index-register
    /// resolution.
    /// </summary>
    private void ResetTarget(VirtualPlcMemory memory, Instruction instruction, VirtualPlcHighSpeedCounterBank highSpeedCounters)
    {
        if (instruction.TimerIndex >= 0)
        {
            _timerAccumulatedMs[TimerAccumulatorKey(instruction.TimerIndex)] = 0d;
            memory.SetTimer(instruction.TimerIndex, 0);
            if (VirtualPlcFirmwareMap.TryGetTimerBitAddress(instruction.TimerIndex, out var timerBit))
            {
                memory.SetFirmwareBit(timerBit, false);
            }
            return;
        }
        if (instruction.CounterIndex >= 0)
        {
            ResetCounterValue(memory, instruction.CounterIndex, highSpeedCounters);
            if (VirtualPlcFirmwareMap.TryGetCounterBitAddress(instruction.CounterIndex, out var counterBit))
            {
                memory.SetFirmwareBit(counterBit, false);
            }
            return;
        }
        var bit = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        // A T or C bit operand resets the underlying value and accumulator as well as the bit; any
        // other area only clears the bit.
        if (bit.Area == BitArea.T)
        {
            _timerAccumulatedMs[TimerAccumulatorKey(bit.Number)] = 0d;
            memory.SetTimer(bit.Number, 0);
            WriteBit(memory, bit, false);
        }
        else if (bit.Area == BitArea.C)
        {
            ResetCounterValue(memory, bit.Number, highSpeedCounters);
            WriteBit(memory, bit, false);
        }
        else
        {
            WriteBit(memory, bit, false);
        }
    }

    /// <summary>
    /// Adds the selected index register to the base number, so base 10 with a register holding 5
    /// gives 15. The result is not range-checked here, so callers check it.
    /// </summary>
    private static int ResolveIndexedNumber(
        VirtualPlcMemory memory,
        int baseNumber,
        BitIndexKind indexKind,
        int indexNumber)
    {
        return indexKind == BitIndexKind.None ? baseNumber : baseNumber + ReadIndexRegister(memory, indexKind, indexNumber);
    }

    /// <summary>
    /// A literal preset comes straight from the instruction. Otherwise it is read from memory as
    /// 32-bit when IsDouble, or as a sign-extended 16-bit value, so a stored 0xFFFF gives −1.
    /// </summary>
    private static int ReadInstructionPreset(VirtualPlcMemory memory, Instruction instruction)
    {
        return instruction.Left.Area == ValueArea.Literal
            ? instruction.Preset
            : instruction.IsDouble
                ? ReadInt32(memory, instruction.Left)
                : unchecked((short)ReadInt16(memory, instruction.Left));
    }

    private static void ResetCounterValue(VirtualPlcMemory memory, int counterIndex, VirtualPlcHighSpeedCounterBank highSpeedCounters)
    {
        // C235..C240 count in the high-speed counter bank, which writes its count back every scan.
        if (counterIndex is >= 235 and <= 240) highSpeedCounters.ClearCurrent(counterIndex - 235);
        // Counters from 200 up use the 32-bit store; lower counters use the 16-bit store.
        if (counterIndex >= 200)
        {
            memory.SetCounter32(counterIndex, 0);
            return;
        }
        memory.SetCounter(counterIndex, 0);
    }

    /// <summary>
    /// Runs an axis continuously at a signed speed. The output must be a Y bit that maps to an
    /// axis, and the direction bit must be valid, not an input, and different from the output.
    /// </summary>
    private void ExecutePulseVelocity(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        var output = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        var direction = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
        if (!IsPulseAxisOutput(output)
            || !direction.IsValid
            || direction.Area == BitArea.X
            || SameBit(output, direction))
        {
            return;
        }
        var axis = output.Number;
        var statusBase = PulseStatusBaseM[axis];
        // The instruction's byte offset is the owner key, so each instruction instance claims and
        // releases the axis on its own.
        var ownerKey = instruction.OffsetBytes;
        var pulseAxes = PulseAxes ?? _fallbackPulseAxes;
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        // M8029 is cleared on every call; this instruction never sets it again.
        memory.SetM(8029, false);

        // On disable or M8034, only the owning instruction releases the axis and clears its bits.
        // A non-owner leaves everything alone, so the outputs of the instruction driving the axis
        // are kept.
        if (!enabled || memory.GetM(8034))
        {
            if (axisState.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, false);
                WriteBit(memory, output, false);
                WriteBit(memory, direction, false);
            }
            return;
        }

        var targetVelocity = ReadSignedPulseOperand(memory, instruction.Left, instruction.IsDouble);
        // A zero speed keeps the axis's current direction. The limit check below is skipped for
        // zero speed, though, so a stop command is never blocked by a limit.
        var commandDirection = targetVelocity < 0 ? -1 : targetVelocity > 0 ? 1 : axisState.Direction;
        // M(base+9), or the limit on the commanded side, aborts the owner. Unlike a release, the
        // abort leaves M(base+8) set.
        if (memory.GetM(statusBase + 9)
            || (targetVelocity != 0 && IsAxisLimitActive(memory, statusBase, commandDirection)))
        {
            if (axisState.OwnedByCaller)
            {
                pulseAxes.AbortInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, true);
                WriteBit(memory, output, false);
                WriteBit(memory, direction, false);
            }
            return;
        }

        // A non-owner tries to claim the axis and gives up quietly if that fails. The owner pushes
        // the current speed every scan, so changes to the operand take effect while running.
        if (!axisState.OwnedByCaller)
        {
            if (!pulseAxes.TryStartVelocityInstruction(axis, ownerKey, targetVelocity, out axisState))
            {
                return;
            }
        }
        else
        {
            pulseAxes.TryUpdateVelocityInstruction(axis, ownerKey, targetVelocity, out axisState);
        }

        // The state is read again, and nothing is written unless this instruction holds the axis
        // at this point.
        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (!axisState.OwnedByCaller)
        {
            return;
        }
        // M(base) follows busy and M(base+8) stays set while owned. The pulse output follows the
        // bank's output level only while busy, and the direction bit is on for positive motion
        // while busy.
        memory.SetM(statusBase, axisState.Busy);
        memory.SetM(statusBase + 8, true);
        WriteBit(memory, output, axisState.Busy && axisState.OutputHigh);
        WriteBit(memory, direction, axisState.Busy && axisState.Direction > 0);
    }

    /// <summary>
    /// Moves an axis to a target, either relative or absolute depending on the instruction code.
    /// The guard rules for the output and direction bits are the same as for ExecutePulseVelocity.
    /// </summary>
    private void ExecutePulsePositioning(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        var output = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        var directionBit = ResolveIndexedBit(
            memory,
            instruction.EndBit,
            instruction.EndBit.IndexKind,
            instruction.EndBit.IndexNumber);
        if (!IsPulseAxisOutput(output) || !directionBit.IsValid || directionBit.Area == BitArea.X || SameBit(output, directionBit))
        {
            return;
        }

        var axis = output.Number;
        var statusBase = PulseStatusBaseM[axis];
        var ownerKey = instruction.OffsetBytes;
        var pulseAxes = PulseAxes ?? _fallbackPulseAxes;
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        memory.SetM(8029, false);

        if (!enabled || memory.GetM(8034))
        {
            if (axisState.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, false);
                WriteBit(memory, output, false);
                WriteBit(memory, directionBit, false);
            }
            return;
        }

        long target = ReadSignedPulseOperand(memory, instruction.Left, instruction.IsDouble);
        // The frequency is the absolute value of the right operand.
        var requestedFrequency = Math.Abs((long)ReadSignedPulseOperand(memory, instruction.Right, instruction.IsDouble));
        // A frequency of zero is a range error and starts nothing.
        if (requestedFrequency == 0)
        {
            SetOperationRangeError(memory);
            return;
        }
        // The frequency is capped at the bank's maximum.
        var frequency = (int)Math.Min(VirtualPlcPulseAxisBank.MaxFrequencyHz, requestedFrequency);
        // While owned, the axis's current direction is kept. A relative start uses the sign of the
        // target, with 0 counted as positive. An absolute start compares the target with the
        // current position, so target 100 from position 250 gives −1, and an equal position counts
        // as positive.
        var commandDirection = axisState.OwnedByCaller
            ? axisState.Direction
            : instruction.Code == RuntimeOp.PulseRelativePosition
                ? target < 0 ? -1 : 1
                : target < axisState.CurrentPosition ? -1 : 1;
        // M(base+9) or the limit on the moving side stops the move. The output and direction bits
        // are forced off here whether or not this instruction owns the axis.
        if (memory.GetM(statusBase + 9) || IsAxisLimitActive(memory, statusBase, commandDirection))
        {
            if (axisState.OwnedByCaller)
            {
                pulseAxes.AbortInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, true);
            }
            WriteBit(memory, output, false);
            WriteBit(memory, directionBit, false);
            return;
        }

        // Target, frequency, mode and acceleration are passed only when the move starts. While
        // owned, no update call is made, so operand changes during a move are not applied.
        if (!axisState.OwnedByCaller)
        {
            var acceleration = ReadAxisAccelerationMs(memory, statusBase);
            var mode = instruction.Code == RuntimeOp.PulseRelativePosition
                ? VirtualPlcPulseCommandMode.Relative
                : VirtualPlcPulseCommandMode.Absolute;
            if (!pulseAxes.TryStartPositioningInstruction(
                    axis,
                    ownerKey,
                    mode,
                    target,
                    frequency,
                    acceleration,
                    out axisState))
            {
                return;
            }
        }

        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (!axisState.OwnedByCaller)
        {
            return;
        }

        memory.SetM(statusBase, axisState.Busy);
        memory.SetM(statusBase + 8, true);
        WriteBit(memory, output, axisState.Busy && axisState.OutputHigh);
        WriteBit(memory, directionBit, axisState.Busy && axisState.Direction > 0);
        // M8029 is set only on the scan where the bank reports done without an abort.
        if (axisState.Done && !axisState.Aborted)
        {
            memory.SetM(8029, true);
        }
    }

    /// <summary>
    /// Homes an axis with a single dog input, read through the end-bit operand. That operand is
    /// only read, so unlike the other pulse methods it may be an X bit and is not checked against
    /// the output.
    /// </summary>
    private void ExecutePulseHome(VirtualPlcMemory memory, Instruction instruction, bool enabled, double elapsedMs)
    {
        var output = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        var clearBit = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
        if (!IsPulseAxisOutput(output) || !clearBit.IsValid)
        {
            return;
        }
        var axis = output.Number;
        var statusBase = PulseStatusBaseM[axis];
        var ownerKey = instruction.OffsetBytes;
        var pulseAxes = PulseAxes ?? _fallbackPulseAxes;
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        memory.SetM(8029, false);
        if (!enabled || memory.GetM(8034))
        {
            _homeStates.Remove(ownerKey);
            if (axisState.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, false);
                WriteBit(memory, output, false);
            }
            return;
        }
        // M(base+9) or M(base+4), the bit that IsAxisLimitActive treats as the negative limit,
        // aborts the homing run and drops its runtime state.
        if (memory.GetM(statusBase + 9) || memory.GetM(statusBase + 4))
        {
            _homeStates.Remove(ownerKey);
            if (axisState.OwnedByCaller)
            {
                pulseAxes.AbortInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, true);
                WriteBit(memory, output, false);
            }
            return;
        }
        var speedValue = ReadSignedPulseOperand(memory, instruction.Left, instruction.IsDouble);
        var creepSpeedValue = ReadSignedPulseOperand(memory, instruction.Right, instruction.IsDouble);
        var requestedHomeSpeed = Math.Abs((long)speedValue);
        var requestedCreepSpeed = Math.Abs((long)creepSpeedValue);
        // Both the home speed and the creep speed come from absolute operand values, and either
        // one being zero is a range error that starts nothing.
        if (requestedHomeSpeed == 0 || requestedCreepSpeed == 0)
        {
            SetOperationRangeError(memory);
            return;
        }
        var homeSpeed = (int)Math.Min(VirtualPlcPulseAxisBank.MaxFrequencyHz, requestedHomeSpeed);
        var creepSpeed = (int)Math.Min(VirtualPlcPulseAxisBank.MaxFrequencyHz, requestedCreepSpeed);
        // A new claim starts the run at home speed and always begins with fresh dog tracking.
        if (!axisState.OwnedByCaller)
        {
            if (!pulseAxes.TryStartHomeInstruction(
                    axis,
                    ownerKey,
                    homeSpeed,
                    ReadAxisAccelerationMs(memory, statusBase),
                    out axisState))
            {
                return;
            }
            _homeStates[ownerKey] = new HomeRuntimeState();
        }
        // If the axis is already owned but no tracking entry exists, a fresh one is created so the
        // logic below always has state to work with.
        if (!_homeStates.TryGetValue(ownerKey, out var homeState))
        {
            homeState = new HomeRuntimeState();
            _homeStates[ownerKey] = homeState;
        }
        // While the dog is on, the axis is set to creep speed and the off timer is reset. Once the
        // dog has been seen and goes off, the time it stays off is summed. At 20 ms the run
        // completes, so with 10 ms scans that takes two off scans in a row. If the dog comes back
        // on first, the off timer restarts.
        if (axisState.Busy)
        {
            var dog = ReadBit(memory, clearBit);
            if (dog)
            {
                homeState.DogSeen = true;
                homeState.DogOffMs = 0;
                pulseAxes.TryUpdateInstruction(axis, ownerKey, creepSpeed, 0, 0.5, out axisState);
            }
            else if (homeState.DogSeen)
            {
                homeState.DogOffMs += Math.Max(0, elapsedMs);
                if (homeState.DogOffMs >= 20)
                {
                    pulseAxes.CompleteHomeInstruction(axis, ownerKey);
                    axisState = pulseAxes.GetInstructionState(axis, ownerKey);
                }
            }
        }
        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (!axisState.OwnedByCaller)
        {
            return;
        }
        memory.SetM(statusBase, axisState.Busy);
        memory.SetM(statusBase + 8, true);
        WriteBit(memory, output, axisState.Busy && axisState.OutputHigh);
        if (axisState.Done && !axisState.Aborted)
        {
            memory.SetM(8029, true);
        }
    }

    /// <summary>
    /// Homes an axis using separate dog and zero inputs, which may be the same bit, and reverses
    /// off limits as needed. The output and direction bits follow the usual pulse checks, and the
    /// dog and zero bits only need to be valid.
    /// </summary>
    private void ExecutePulseDualSignalHome(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        var output = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        var direction = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
        var dog = ResolveIndexedBit(memory, instruction.SourceBit, instruction.SourceBit.IndexKind, instruction.SourceBit.IndexNumber);
        var zero = ResolveIndexedBit(memory, instruction.SecondBit, instruction.SecondBit.IndexKind, instruction.SecondBit.IndexNumber);
        if (!IsPulseAxisOutput(output)
            || !direction.IsValid
            || direction.Area == BitArea.X
            || SameBit(output, direction)
            || !dog.IsValid
            || !zero.IsValid)
        {
            return;
        }

        var axis = output.Number;
        var statusBase = PulseStatusBaseM[axis];
        var ownerKey = instruction.OffsetBytes;
        var pulseAxes = PulseAxes ?? _fallbackPulseAxes;
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        memory.SetM(8029, false);

        if (!enabled || memory.GetM(8034))
        {
            _dszrStates.Remove(ownerKey);
            if (axisState.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, false);
                WriteBit(memory, output, false);
                WriteBit(memory, direction, false);
            }
            return;
        }
        // M(base+9) aborts through AbortDualSignalHome, which also drops the runtime state.
        if (memory.GetM(statusBase + 9))
        {
            AbortDualSignalHome(memory, pulseAxes, axis, ownerKey, statusBase, output, direction);
            return;
        }

        // Speeds come from D registers at the status base. The home speed is D(base+5), capped.
        // The maximum is the unsigned 32-bit D(base+3..4). The running speed is D(base+6..7),
        // where 0 means use the maximum, and it is capped by the maximum when that is nonzero and
        // raised to at least the home speed. For example, home 500, maximum 10000 and running 0
        // gives 10000, while running 200 gives 500.
        var homeSpeed = Math.Min(VirtualPlcPulseAxisBank.MaxFrequencyHz, memory.GetDRegister(statusBase + 5));
        var maximumSpeed = ReadAxisUnsignedDoubleWord(memory, statusBase + 3);
        var requestedRunningSpeed = ReadAxisUnsignedDoubleWord(
            memory,
            statusBase + 6);
        if (requestedRunningSpeed == 0)
        {
            requestedRunningSpeed = maximumSpeed;
        }
        if (maximumSpeed > 0)
        {
            requestedRunningSpeed = Math.Min(requestedRunningSpeed, maximumSpeed);
        }
        requestedRunningSpeed = Math.Max(requestedRunningSpeed, homeSpeed);
        var runningSpeed = (int)Math.Min(VirtualPlcPulseAxisBank.MaxFrequencyHz, requestedRunningSpeed);
        if (runningSpeed <= 0 || homeSpeed <= 0)
        {
            SetOperationRangeError(memory);
            return;
        }

        // M(base+5) and M(base+6) invert the active level of the dog and zero inputs. M(base+2)
        // set means homing runs in the positive direction.
        var dogActive = ReadBit(memory, dog) != memory.GetM(statusBase + 5);
        var zeroActive = ReadBit(memory, zero) != memory.GetM(statusBase + 6);
        var homeDirection = memory.GetM(statusBase + 2) ? 1 : -1;
        // On a new claim, if the dog is already active with separate signals, or the axis starts
        // on the home-side limit with no dog, the axis first moves away from home at running
        // speed. If the dog is active and shared with zero, it heads home at home speed; otherwise
        // it heads home at running speed.
        if (!axisState.OwnedByCaller)
        {
            var sameSignal = SameBit(dog, zero);
            var dogAlreadyActive = dogActive && !sameSignal;
            var startsOnHomeLimit = !dogActive && IsAxisLimitActive(memory, statusBase, homeDirection);
            var initialDirection = dogAlreadyActive || startsOnHomeLimit ? -homeDirection : homeDirection;
            var initialSpeed = dogActive && sameSignal ? homeSpeed : runningSpeed;
            if (!pulseAxes.TryStartDirectedContinuousInstruction(
                    axis,
                    ownerKey,
                    VirtualPlcPulseCommandMode.DualSignalHome,
                    initialDirection,
                    initialSpeed,
                    ReadAxisAccelerationMs(memory, statusBase),
                    out axisState))
            {
                return;
            }
            _dszrStates[ownerKey] = new DszrRuntimeState
            {
                HomeDirection = homeDirection,
                SameSignal = sameSignal,
                DogSeen = dogActive,
                MovingAway = dogAlreadyActive || startsOnHomeLimit,
                EscapingHomeLimit = startsOnHomeLimit,
                LastZero = zeroActive
            };
        }
        // If the axis is owned but no runtime entry exists, a new one is built without the
        // moving-away or escape flags.
        if (!_dszrStates.TryGetValue(ownerKey, out var runtime))
        {
            runtime = new DszrRuntimeState
            {
                HomeDirection = homeDirection,
                SameSignal = SameBit(dog, zero),
                DogSeen = dogActive,
                LastZero = zeroActive
            };
            _dszrStates[ownerKey] = runtime;
        }
        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (axisState.Busy)
        {
            var positiveLimitActive = memory.GetM(statusBase + 3);
            var negativeLimitActive = memory.GetM(statusBase + 4);
            // Both limits active at once always aborts the run.
            if (positiveLimitActive && negativeLimitActive)
            {
                AbortDualSignalHome(memory, pulseAxes, axis, ownerKey, statusBase, output, direction);
                return;
            }
            // Hitting the limit while heading home, and not already backing off, reverses the axis
            // at running speed to escape the limit. Hitting a limit while already moving away, or
            // while heading away from home, aborts the run.
            if (IsAxisLimitActive(memory, statusBase, axisState.Direction))
            {
                if (!runtime.MovingAway && axisState.Direction == runtime.HomeDirection)
                {
                    runtime.MovingAway = true;
                    runtime.EscapingHomeLimit = true;
                    pulseAxes.TryUpdateDirectedInstruction(
                        axis,
                        ownerKey,
                        -runtime.HomeDirection,
                        runningSpeed,
                        ReadAxisAccelerationMs(memory, statusBase),
                        out axisState);
                }
                else
                {
                    AbortDualSignalHome(memory, pulseAxes, axis, ownerKey, statusBase, output, direction);
                    return;
                }
            }
            if (runtime.MovingAway)
            {
                // An escape ends as soon as the home-side limit clears. The axis then turns back
                // toward home at running speed, and the dog must be seen again.
                if (runtime.EscapingHomeLimit && !IsAxisLimitActive(memory, statusBase, runtime.HomeDirection))
                {
                    runtime.MovingAway = false;
                    runtime.EscapingHomeLimit = false;
                    runtime.DogSeen = false;
                    pulseAxes.TryUpdateDirectedInstruction(
                        axis,
                        ownerKey,
                        runtime.HomeDirection,
                        runningSpeed,
                        ReadAxisAccelerationMs(memory, statusBase),
                        out axisState);
                }
                else
                {
                    // When the run started on the dog, the axis keeps moving away until the dog
                    // has been seen and then released. It then heads home at home speed with the
                    // zero wait disarmed.
                    if (dogActive)
                    {
                        runtime.DogSeen = true;
                    }
                    if (runtime.DogSeen && !dogActive && !runtime.EscapingHomeLimit)
                    {
                        runtime.MovingAway = false;
                        runtime.DogSeen = false;
                        runtime.WaitingForZero = false;
                        pulseAxes.TryUpdateDirectedInstruction(
                            axis,
                            ownerKey,
                            runtime.HomeDirection,
                            homeSpeed,
                            ReadAxisAccelerationMs(memory, statusBase),
                            out axisState);
                    }
                }
            }
            else
            {
                // Moving toward home, the first dog activation drops the axis to home speed.
                if (dogActive && !runtime.DogSeen)
                {
                    runtime.DogSeen = true;
                    pulseAxes.TryUpdateDirectedInstruction(axis, ownerKey, runtime.HomeDirection, homeSpeed, ReadAxisAccelerationMs(memory, statusBase), out axisState);
                }
                else if (!dogActive && runtime.DogSeen)
                {
                    if (runtime.SameSignal)
                    {
                        // Sig1 == Sig2: only the dog's falling edge is the homeswitch.
                        pulseAxes.CompleteHomeInstruction(axis, ownerKey);
                    }
                    else
                    {
                        // Separate signals: leaving the dog only arms the real rising zero signal.
                        runtime.DogSeen = false;
                        // When the zero wait is armed, the current zero level is recorded, so a
                        // zero signal that is already on does not complete the run on this scan.
                        runtime.WaitingForZero = true;
                        runtime.LastZero = zeroActive;
                    }
                }
                // With separate signals, the run completes on the next rising edge of the active
                // zero level.
                if (runtime.WaitingForZero && !runtime.LastZero && zeroActive)
                {
                    pulseAxes.CompleteHomeInstruction(axis, ownerKey);
                }
            }
            // The zero level is stored on every busy scan, so edges are measured scan to scan.
            runtime.LastZero = zeroActive;
        }
        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (!axisState.OwnedByCaller)
        {
            return;
        }
        memory.SetM(statusBase, axisState.Busy);
        memory.SetM(statusBase + 8, true);
        WriteBit(memory, output, axisState.Busy && axisState.OutputHigh);
        WriteBit(memory, direction, axisState.Busy && axisState.Direction > 0);
        if (axisState.Done && !axisState.Aborted)
        {
            memory.SetM(8029, true);
        }
    }
    /// <summary>
    /// Drops the dual-signal runtime state, aborts the axis if this instruction owns it, and forces
    /// busy, output and direction off. M(base+8) ends up reflecting whether this instruction held
    /// the axis.
    /// </summary>
    private void AbortDualSignalHome(
        VirtualPlcMemory memory,
        VirtualPlcPulseAxisBank pulseAxes,
        int axis,
        int ownerKey,
        int statusBase,
        BitOperand output,
        BitOperand direction)
    {
        _dszrStates.Remove(ownerKey);
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (axisState.OwnedByCaller)
        {
            pulseAxes.AbortInstruction(axis, ownerKey);
        }
        memory.SetM(statusBase, false);
        memory.SetM(statusBase + 8, axisState.OwnedByCaller);
        WriteBit(memory, output, false);
        WriteBit(memory, direction, false);
    }

    /// <summary>
    /// Runs an axis continuously until a trigger input edge arrives, then lets the bank feed a
    /// further fixed pulse count. The pulse count is the absolute value of the left operand, and
    /// zero is accepted. The speed is the absolute value of the right operand, and a zero speed is
    /// a range error.
    /// </summary>
    private void ExecutePulseInterruptFeed(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        var output = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        var direction = ResolveIndexedBit(
            memory,
            instruction.EndBit,
            instruction.EndBit.IndexKind,
            instruction.EndBit.IndexNumber);
        if (!IsPulseAxisOutput(output) || !direction.IsValid || direction.Area == BitArea.X || SameBit(output, direction))
        {
            return;
        }

        var axis = output.Number;
        var statusBase = PulseStatusBaseM[axis];
        var ownerKey = instruction.OffsetBytes;
        var pulseAxes = PulseAxes ?? _fallbackPulseAxes;
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        memory.SetM(8029, false);

        if (!enabled || memory.GetM(8034))
        {
            _dvitStates.Remove(ownerKey);
            if (axisState.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(axis, ownerKey);
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, false);
                WriteBit(memory, output, false);
                WriteBit(memory, direction, false);
            }
            return;
        }
        if (memory.GetM(statusBase + 9))
        {
            AbortInterruptFeed(memory, pulseAxes, axis, ownerKey, statusBase, output, direction);
            return;
        }

        var postTriggerPulseCount = Math.Abs((long)ReadSignedPulseOperand(
            memory,
            instruction.Left,
            instruction.IsDouble));
        var requestedSpeed = Math.Abs((long)ReadSignedPulseOperand(
            memory,
            instruction.Right,
            instruction.IsDouble));
        if (requestedSpeed == 0)
        {
            SetOperationRangeError(memory);
            return;
        }

        var commandedSpeed = (int)Math.Min(
            VirtualPlcPulseAxisBank.MaxFrequencyHz,
            requestedSpeed);
        if (!axisState.OwnedByCaller)
        {
            // Before starting, the direction is taken from the current level of the direction bit
            // itself: set means positive. A limit on that side clears the status and output bits
            // and returns without starting and without flagging an error.
            var commandDirection = ReadBit(memory, direction) ? 1 : -1;
            if (IsAxisLimitActive(memory, statusBase, commandDirection))
            {
                memory.SetM(statusBase, false);
                memory.SetM(statusBase + 8, false);
                WriteBit(memory, output, false);
                WriteBit(memory, direction, false);
                return;
            }
            // The trigger edge defaults to rising, except for input 3, which defaults to falling.
            // M(base+7) inverts this choice. The level at start is captured, so an input that is
            // already active does not count as an edge.
            var triggerInput = ResolveDvitTriggerInput(memory, axis);
            var initialTriggerLevel = memory.GetInput(triggerInput);
            var risingEdge = triggerInput != 3;
            if (memory.GetM(statusBase + 7))
            {
                risingEdge = !risingEdge;
            }
            if (!pulseAxes.TryStartDirectedContinuousInstruction(
                    axis,
                    ownerKey,
                    VirtualPlcPulseCommandMode.InterruptFeed,
                    commandDirection,
                    commandedSpeed,
                    ReadAxisAccelerationMs(memory, statusBase),
                    out axisState))
            {
                return;
            }
            _dvitStates[ownerKey] = new DvitRuntimeState
            {
                TriggerInput = triggerInput,
                RisingEdge = risingEdge,
                LastTriggerLevel = initialTriggerLevel,
                PostTriggerPulses = postTriggerPulseCount
            };
        }
        // If the axis is owned but no runtime entry exists, it is rebuilt from the current input
        // level, so it cannot trigger on the rebuild scan.
        if (!_dvitStates.TryGetValue(ownerKey, out var runtime))
        {
            var triggerInput = ResolveDvitTriggerInput(memory, axis);
            var risingEdge = triggerInput != 3;
            if (memory.GetM(statusBase + 7))
            {
                risingEdge = !risingEdge;
            }
            runtime = new DvitRuntimeState
            {
                TriggerInput = triggerInput,
                RisingEdge = risingEdge,
                LastTriggerLevel = memory.GetInput(triggerInput),
                PostTriggerPulses = postTriggerPulseCount
            };
            _dvitStates[ownerKey] = runtime;
        }

        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (axisState.Busy)
        {
            // While busy, reaching the limit in the direction of travel aborts the feed.
            if (IsAxisLimitActive(memory, statusBase, axisState.Direction))
            {
                AbortInterruptFeed(memory, pulseAxes, axis, ownerKey, statusBase, output, direction);
                return;
            }
            // The trigger is detected once by comparing with the previous scan's level. After it
            // fires, Triggered stops further edges from re-triggering the post-trigger feed.
            if (!runtime.Triggered)
            {
                var triggerLevel = memory.GetInput(runtime.TriggerInput);
                var triggered = runtime.RisingEdge
                    ? !runtime.LastTriggerLevel && triggerLevel
                    : runtime.LastTriggerLevel && !triggerLevel;
                runtime.LastTriggerLevel = triggerLevel;
                if (triggered)
                {
                    runtime.Triggered = true;
                    pulseAxes.TryTriggerInterruptFeed(
                        axis,
                        ownerKey,
                        runtime.PostTriggerPulses,
                        out axisState);
                }
            }
        }
        axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (!axisState.OwnedByCaller)
        {
            return;
        }

        memory.SetM(statusBase, axisState.Busy);
        memory.SetM(statusBase + 8, true);
        WriteBit(memory, output, axisState.Busy && axisState.OutputHigh);
        WriteBit(memory, direction, axisState.Busy && axisState.Direction > 0);
        if (axisState.Done && !axisState.Aborted)
        {
            memory.SetM(8029, true);
        }
    }

    /// <summary>
    /// Drops the interrupt-feed state, aborts the axis if this instruction owns it, and forces
    /// busy, output and direction off. M(base+8) ends up reflecting prior ownership.
    /// </summary>
    private void AbortInterruptFeed(
        VirtualPlcMemory memory,
        VirtualPlcPulseAxisBank pulseAxes,
        int axis,
        int ownerKey,
        int statusBase,
        BitOperand output,
        BitOperand direction)
    {
        _dvitStates.Remove(ownerKey);
        var axisState = pulseAxes.GetInstructionState(axis, ownerKey);
        if (axisState.OwnedByCaller)
        {
            pulseAxes.AbortInstruction(axis, ownerKey);
        }
        memory.SetM(statusBase, false);
        memory.SetM(statusBase + 8, axisState.OwnedByCaller);
        WriteBit(memory, output, false);
        WriteBit(memory, direction, false);
    }

    /// <summary>
    /// Picks the trigger input number, which by default is the axis number clamped to 0..5. Axes 0
    /// and 1 can override it when M8336 or M8337 is set: D8336 or D8337 holding 1024..1029 maps to
    /// input 0..5, and any other value falls back to the default. For example, axis 1 with M8337 on
    /// and D8337 = 1027 uses input 3.
    /// </summary>
    private static int ResolveDvitTriggerInput(VirtualPlcMemory memory, int axis)
    {
        var fallback = Math.Clamp(axis, 0, 5);
        var editedTrigger = axis is 0 && memory.GetM(8336)
            || axis is 1 && memory.GetM(8337);
        if (!editedTrigger)
        {
            return fallback;
        }
        var logicalInput = memory.GetDRegister(axis == 0 ? 8336 : 8337);
        return logicalInput is >= 1024
            and <= 1029
            ? logicalInput - 1024
            : fallback;
    }

    /// <summary>
    /// Combines the low word in lowDRegister with the high word in the next register, then reads
    /// the result as unsigned so bit 31 does not make it negative. For example, low 20000 and high
    /// 1 gives 85536.
    /// </summary>
    private static long ReadAxisUnsignedDoubleWord(VirtualPlcMemory memory, int lowDRegister)
    {
        return (uint)(memory.GetDRegister(lowDRegister)
            | (memory.GetDRegister(lowDRegister + 1) << 16));
    }

    /// <summary>
    /// Reads a signed pulse operand as 32-bit, or as 16-bit with sign extension.
    /// </summary>
    private static int ReadSignedPulseOperand(VirtualPlcMemory memory, ValueOperand operand, bool isDouble)
    {
        return isDouble ? ReadInt32(memory, operand) : unchecked((short)ReadInt16(memory, operand));
    }

    /// <summary>
    /// Uses the larger of D(base+8) and D(base+9), with a floor of 30 ms. Zero in both gives 30,
    /// and 100 with 250 gives 250.
    /// </summary>
    private static int ReadAxisAccelerationMs(VirtualPlcMemory memory, int statusBase)
    {
        var accelerationTime = memory.GetDRegister(statusBase + 8);
        var decelerationTime = memory.GetDRegister(statusBase + 9);
        return Math.Max(30, (int)Math.Max(accelerationTime, decelerationTime));
    }

    /// <summary>
    /// The output must be a valid Y bit whose number indexes PulseStatusBaseM, and that number
    /// becomes the axis index.
    /// </summary>
    private static bool IsPulseAxisOutput(BitOperand output)
    {
        return output.IsValid
            && output.Area == BitArea.Y
            && output.Number >= 0
            && output.Number < PulseStatusBaseM.Length;
    }

    /// <summary>
    /// Zero or positive directions read M(base+3) and negative directions read M(base+4), so a
    /// direction of 0 checks the positive side.
    /// </summary>
    private static bool IsAxisLimitActive(VirtualPlcMemory memory, int statusBase, int direction)
    {
        return memory.GetM(statusBase + (direction >= 0 ? 3 : 4));
    }

    /// <summary>
    /// Compares resolved bit addresses, and an invalid operand never matches.
    /// </summary>
    private static bool SameBit(BitOperand left, BitOperand right)
    {
        return left.IsValid && right.IsValid && left.BitAddress == right.BitAddress;
    }
}
