/*
 * Implements the executor's device-style instructions and its PID loop. These are a step-sequence
 * initializer driven by eight mode switches, two keypad readers that shift pressed digits into a
 * word, a matrix scanner, potentiometer and analog channel conversions with median and lag
 * filtering, and a sampled PID controller. Each method works on the shared VirtualPlcMemory and a
 * decoded Instruction. Several keep per-instruction runtime state in dictionaries keyed by the
 * instruction's OffsetBytes, so edge detection and filters survive between scans; analog filter
 * state is kept per channel instead. Failures are reported through SetOperationRangeError or
 * SetPidError and an early return, so outputs not yet written keep their previous values.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Acts only while enabled. It reads eight consecutive control bits starting at the mode
    /// operand and picks a mode group from them. On a group change it clears the state range and S0
    /// to S19 (unless M8043 is on) and possibly the outputs, then sets the S relay numbered by the
    /// group. It then derives M8040 to M8042 from the start and stop controls and the runtime
    /// latches, sets M8047 and refreshes the S relay monitor.
    /// </summary>
    private void ExecuteInitialState(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        if (!enabled)
        {
            return;
        }

        BitOperand mode = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        BitOperand firstState = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
        BitOperand lastState = ResolveIndexedBit(memory, instruction.SourceBit, instruction.SourceBit.IndexKind, instruction.SourceBit.IndexNumber);
        // The mode bit must be in X or M and both state bounds in S. The first state must be at
        // least S20 and the last must not precede it. Any other combination raises
        // the operation range error and changes nothing.
        if ((mode.Area != BitArea.X && mode.Area != BitArea.M) || firstState.Area != BitArea.S || lastState.Area != BitArea.S ||
            firstState.Number < 20 || lastState.Number < firstState.Number)
        {
            SetOperationRangeError(memory);
            return;
        }

        // The controls are the mode bit plus offsets 0 to 7. If any offset runs past the end of
        // its area, the instruction stops with a range error before any runtime state or relay
        // changes.
        bool[] controls = new bool[8];
        for (int i = 0; i < controls.Length; i++)
        {
            BitOperand control = OffsetBitOperand(mode, i);
            if (!control.IsValid)
            {
                SetOperationRangeError(memory);
                return;
            }

            controls[i] = ReadBit(memory, control);
        }

        // Priority order: control 0 gives group 0, otherwise control 1 gives group 1, otherwise
        // any of controls 2 to 4 gives group 2. With none on the result is -1 and the stored group
        // is kept. Example: controls 1 and 3 both on give group 1.
        int requestedGroup = controls[0] ? 0 : controls[1] ? 1 : controls[2] || controls[3] || controls[4] ? 2 : -1;
        // Among controls 2 to 4 the lowest one that is on wins. It selects the sub-mode inside
        // group 2 that decides the transfer-start and transfer-inhibit flags below.
        int mutuallyExclusiveGroup = controls[2] ? 0 : controls[3] ? 1 : controls[4] ? 2 : -1;
        // Keying by byte offset gives each occurrence of the instruction in the program its own
        // group, latches and previous start value.
        if (!_initialStateStates.TryGetValue(instruction.OffsetBytes, out InitialStateRuntimeState? runtime))
        {
            runtime = new InitialStateRuntimeState();
            _initialStateStates[instruction.OffsetBytes] = runtime;
        }

        // A switch happens only when a group is requested and differs from the stored one. The
        // clearing below is skipped when the stored group is negative or M8043 is on.
        if (requestedGroup >= 0 && requestedGroup != runtime.ModeGroup)
        {
            if (runtime.ModeGroup >= 0 && !memory.GetM(8043))
            {
                // Clears every S relay from the first to the last state inclusive; numbers that
                // BitOperand.TryCreate rejects are skipped.
                for (int state = firstState.Number; state <= lastState.Number; state++)
                {
                    if (BitOperand.TryCreate(BitArea.S, state, out BitOperand stateBit))
                    {
                        WriteBit(memory, stateBit, false);
                    }
                }

                // S0 to S19 are cleared as well, so only the S relay set for the new group remains
                // on among them.
                for (int state = 0; state <= 19; state++)
                {
                    if (!BitOperand.TryCreate(BitArea.S, state, out BitOperand saveBit))
                    {
                        continue;
                    }

                    WriteBit(memory, saveBit, false);
                }

                // When M8045 is off, output indices 0 through 0xBF (192 outputs) are also reset.
                if (!memory.GetM(8045))
                {
                    for (int output = 0; output < 0xC0; output++)
                    {
                        memory.SetOutput(output, false);
                    }
                }
            }

            // The group number doubles as the S number, so groups 0, 1 and 2 set S0, S1 and S2.
            if (BitOperand.TryCreate(BitArea.S, requestedGroup, out BitOperand targetState))
            {
                WriteBit(memory, targetState, true);
            }

            if (requestedGroup == 1)
            {
                memory.SetM(8043, false);
            }

            // Every switch clears the start latch and sets the hold, so transfer stays inhibited
            // in the new group until start is pressed.
            runtime.TransferStartLatch = false;
            runtime.TransferHold = true;
            runtime.ModeGroup = requestedGroup;
        }

        // Start is control 5 in group 1 and control 6 in group 2; in group 0 or with no group it
        // is never pressed. Stop is control 7 regardless of group.
        bool startPressed = requestedGroup == 1 ? controls[5] :
            requestedGroup == 2 && controls[6];
        bool stopPressed = controls[7];

        // M8042 is on only in the scan where start turns on. PreviousStart is updated on every
        // enabled scan, so holding start produces one pulse.
        bool rising = startPressed && !runtime.PreviousStart;
        runtime.PreviousStart = startPressed;
        memory.SetM(8042, rising);

        // Stop is applied before start, so when both are pressed in the same scan start wins and
        // the hold ends up cleared.
        if (stopPressed)
        {
            runtime.TransferHold = true;
            if (mutuallyExclusiveGroup == 2)
            {
                runtime.TransferStartLatch = false;
            }
        }
        if (startPressed)
        {
            runtime.TransferHold = false;
        }

        // This uses this scan's requested group, not the stored one, so with no controls on it is
        // -1 and transfer is inhibited. In group 2, sub-mode 0 inhibits unless start is held this
        // scan, and sub-modes 1 and 2 follow the hold.
        bool transferInhibit = requestedGroup switch
        {
            0 => true,
            1 => runtime.TransferHold,
            2 => mutuallyExclusiveGroup switch
            {
                0 => !startPressed,
                1 => runtime.TransferHold,
                2 => runtime.TransferHold,
                _ => true,
            },
            _ => true,
        };

        // Only group 2 can allow contact transfer. Sub-modes 0 and 1 follow the start level;
        // sub-mode 2 follows the latch, which start sets and stop clears.
        bool contactTransfer = requestedGroup == 2 && mutuallyExclusiveGroup switch
        {
            0 or 1 => startPressed,
            2 => runtime.TransferStartLatch,
            _ => false,
        };

        // Setting the latch after computing contactTransfer still turns transfer on in the very
        // scan where start is first seen.
        if (requestedGroup == 2 && mutuallyExclusiveGroup == 2 && startPressed)
        {
            runtime.TransferStartLatch = true;
            contactTransfer = true;
        }

        memory.SetM(8040, transferInhibit);
        memory.SetM(8041, contactTransfer);
        memory.SetM(8047, true);
        UpdateStateRelayMonitor(memory);
    }

    /// <summary>
    /// M8046 reports whether any S relay is active, and D8040..D8047 contain the first eight
    /// active S numbers. Unused monitor slots are set to 0xFFFF.
    /// </summary>
    private static void UpdateStateRelayMonitor(VirtualPlcMemory memory)
    {
        int found = 0;
        // Scans S0 to S899 in ascending order and stops after eight hits, so the slots hold the
        // lowest active numbers in order. Example: with only S0 and S25 on, D8040 is 0, D8041 is
        // 25, D8042 to D8047 are 0xFFFF and M8046 is on.
        for (int state = 0; state <= 899 && found < 8; state++)
        {
            BitOperand stateBit;
            if (!BitOperand.TryCreate(BitArea.S, state, out stateBit) || !ReadBit(memory, stateBit))
            {
                continue;
            }

            memory.SetDRegister(8040 + found, (ushort)state);
            found++;
        }

        for (int index = found; index < 8; index++)
        {
            memory.SetDRegister(8040 + index, 65535);
        }

        memory.SetM(8046, found > 0);
    }

    /// <summary>
    /// The source must be in X or M, and the destination must offer eleven writable bits. Bits 0 to
    /// 9 mirror the ten keys and bit 10 is on when any key is on. Each new key press shifts one
    /// decimal digit into the Left operand.
    /// </summary>
    private void ExecuteTenKeyInput(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        BitOperand source = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        if (!TryGetWritableBitRange(ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber), 11, out BitOperand[] destinations) ||
            source.Area is not (BitArea.X or BitArea.M))
        {
            // The runtime state is dropped on an operand error as well as on disable, so edge
            // detection starts fresh on the next valid enabled scan.
            _tenKeyStates.Remove(instruction.OffsetBytes);
            SetOperationRangeError(memory);
            return;
        }

        if (!enabled)
        {
            _tenKeyStates.Remove(instruction.OffsetBytes);
            for (int i = 0; i < destinations.Length; i++)
            {
                WriteBit(memory, destinations[i], false);
            }
            return;
        }

        // IsDouble selects a 32-bit destination; otherwise the value is a single 16-bit word.
        if (!(instruction.IsDouble
            ? TryResolveDoubleTransferOperand(memory, instruction.Left, 0, writable: true, out ValueOperand destination)
            : TryResolveTransferOperand(memory, instruction.Left, 0, writable: true, out destination)))
        {
            SetOperationRangeError(memory);
            return;
        }

        bool[] states = new bool[10];
        for (int i = 0; i < states.Length; i++)
        {
            BitOperand key = OffsetBitOperand(source, i);
            if (!key.IsValid)
            {
                SetOperationRangeError(memory);
                return;
            }

            states[i] = ReadBit(memory, key);
            WriteBit(memory, destinations[i], states[i]);
        }

        WriteBit(memory, destinations[10], states.Any(value => value));

        if (!_tenKeyStates.TryGetValue(instruction.OffsetBytes, out TenKeyRuntimeState? runtime))
        {
            runtime = new TenKeyRuntimeState();
            _tenKeyStates[instruction.OffsetBytes] = runtime;
        }

        // Only the lowest-numbered key with a rising edge this scan counts. Other keys pressed in
        // the same scan are still recorded in PreviousKeys, so they do not register later while
        // they are held.
        int pressed = -1;
        for (int i = 0; i < states.Length; i++)
        {
            if (pressed < 0 && states[i] && !runtime.PreviousKeys[i])
            {
                pressed = i;
            }

            runtime.PreviousKeys[i] = states[i];
        }

        if (pressed < 0)
        {
            return;
        }

        if (instruction.IsDouble)
        {
            // Keeps the last seven decimal digits before shifting, so the value stays within eight
            // digits. Example: 12345678 with key 9 becomes 2345678 times 10 plus 9, which is
            // 23456789.
            uint current = (uint)ReadInt32(memory, destination) % 10000000u;
            uint next = current * 10 + (uint)pressed;
            WriteInt32(memory, destination, (int)next);
            return;
        }

        // The 16-bit form keeps three digits. Example: 1234 with key 5 becomes 234 times 10 plus
        // 5, which is 2345.
        int shortCurrent = ReadInt16(memory, destination) % 1000;
        int shortNext = shortCurrent * 10 + pressed;
        WriteInt16(memory, destination, (ushort)shortNext);
    }

    /// <summary>
    /// Simulates a multiplexed scan: four Y row outputs are driven in turn, the executor writes the
    /// four X column inputs from a captured key array, and eight destination bits report keys 10 to
    /// 15 and two summary flags. Each enabled scan advances an eight-step phase. A key press is
    /// committed into the Left operand once per press.
    /// </summary>
    private void ExecuteHexKeyInput(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        BitOperand columns = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        BitOperand rows = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
        BitOperand destination = ResolveIndexedBit(memory, instruction.SourceBit, instruction.SourceBit.IndexKind, instruction.SourceBit.IndexNumber);
        if (columns.Area != BitArea.X || rows.Area != BitArea.Y ||
            !TryGetWritableBitRange(rows, 4, out BitOperand[] outputs) ||
            !TryGetWritableBitRange(destination, 8, out BitOperand[] outputBits))
        {
            _hexKeyStates.Remove(instruction.OffsetBytes);
            SetOperationRangeError(memory);
            return;
        }

        if (!enabled)
        {
            _hexKeyStates.Remove(instruction.OffsetBytes);
            foreach (BitOperand output in outputs)
            {
                WriteBit(memory, output, false);
            }

            foreach (BitOperand output in outputBits)
            {
                WriteBit(memory, output, false);
            }

            // Disabling also clears the four column inputs that this instruction writes, together
            // with M8029.
            for (int i = 0; i < 4; i++)
            {
                memory.SetInput(columns.Number + i, false);
            }

            memory.SetM(8029, false);
            return;
        }

        if (!(instruction.IsDouble
            ? TryResolveDoubleTransferOperand(memory, instruction.Left, 0, writable: true, out ValueOperand destinationValue)
            : TryResolveTransferOperand(memory, instruction.Left, 0, writable: true, out destinationValue)))
        {
            SetOperationRangeError(memory);
            return;
        }

        if (!_hexKeyStates.TryGetValue(instruction.OffsetBytes, out HexKeyRuntimeState? runtime))
        {
            runtime = _hexKeyStates[instruction.OffsetBytes] = new HexKeyRuntimeState();
        }

        // The captured array is indexed up to 15, so it must hold at least sixteen keys. Indexes 0
        // to 9 are treated as digits. PendingKey holds a new press waiting for its row's turn, and
        // ActiveKey holds a committed key; each is cleared once that key is released.
        bool[] rawKeys = (HexKeys ?? _fallbackHexKeys).Capture();
        if (runtime.ActiveKey >= 0 && !rawKeys[runtime.ActiveKey])
        {
            runtime.ActiveKey = -1;
        }

        if (runtime.PendingKey >= 0 && !rawKeys[runtime.PendingKey])
        {
            runtime.PendingKey = -1;
        }

        // A new key is taken only while no key is active or pending, so holding one key blocks all
        // others. Among new presses the lowest-numbered key wins.
        if (runtime.ActiveKey < 0 && runtime.PendingKey < 0)
        {
            for (int key = 0; key < rawKeys.Length; key++)
            {
                if (rawKeys[key] && !runtime.PreviousKeys[key])
                {
                    runtime.PendingKey = key;
                    break;
                }
            }
        }

        Array.Copy(rawKeys, runtime.PreviousKeys, rawKeys.Length);

        // Destination bits 0 to 5 mirror keys 10 to 15. Bit 6 is on when any of keys 10 to 15 is
        // down, and bit 7 when any of keys 0 to 9 is down.
        for (int row = 0; row < 6; row++)
        {
            WriteBit(memory, outputBits[row], rawKeys[10 + row]);
        }

        WriteBit(memory, outputBits[6], rawKeys.Skip(10).Any(value => value));
        WriteBit(memory, outputBits[7], rawKeys.Take(10).Any(value => value));

        // Phase runs 0 to 7 and each row is driven for two scans. Example: Phase 5 drives row 2,
        // and the columns then show keys 8 to 11.
        int phase = runtime.Phase / 2;
        for (int i = 0; i < outputs.Length; i++)
        {
            WriteBit(memory, outputs[i], i == phase);
        }

        for (int i = 0; i < 4; i++)
        {
            memory.SetInput(columns.Number + i, rawKeys[phase * 4 + i]);
        }

        // A pending key is committed only on the odd phase of its own row, the second scan that
        // row is driven. Example: key 6 lies in row 1 and is committed when Phase is 3.
        if ((runtime.Phase & 1) != 0 && runtime.PendingKey >= 0 && runtime.PendingKey / 4 == phase)
        {
            int key = runtime.PendingKey;
            // With M8167 on, keys 0 to 15 shift in as hex nibbles: 0x1234 with key 10 gives 0x234A
            // after masking to 16 bits. With it off, only keys 0 to 9 shift in decimally, and keys
            // 10 to 15 become active without changing the value.
            bool replace = memory.GetM(8167);
            if (key <= 9 || replace)
            {
                if (instruction.IsDouble)
                {
                    uint current = (uint)ReadInt32(memory, destinationValue);
                    uint next = replace ? (current << 4 | (uint)key) : ((current % 10000000u) * 10 + (uint)key);
                    WriteInt32(memory, destinationValue, (int)next);
                }
                else
                {
                    uint current = ReadInt16(memory, destinationValue);
                    uint next = replace
                        ? ((current << 4 | (uint)key) & 0xFFFF)
                        : ((current % 1000u) * 10 + (uint)key);
                    WriteInt16(memory, destinationValue, (ushort)next);
                }
            }

            // Marking the key active keeps it from being committed again until it is released.
            runtime.ActiveKey = key;
            runtime.PendingKey = -1;
        }

        // M8029 is on in the scan with Phase 7, the last step of a full sweep over the four rows.
        // The mask then wraps Phase back to 0.
        memory.SetM(8029, runtime.Phase == 7);
        runtime.Phase = (runtime.Phase + 1) & 7;
    }

    /// <summary>
    /// The row count comes from Left and must be 1 to 8. The eight X columns are read once. Every
    /// row output is then switched on, and each row's block of eight destination bits receives the
    /// same eight column values.
    /// </summary>
    private static void ExecuteMatrixInput(VirtualPlcMemory memory, Instruction instruction)
    {
        BitOperand columns = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        BitOperand rows = ResolveIndexedBit(memory, instruction.EndBit, instruction.EndBit.IndexKind, instruction.EndBit.IndexNumber);
        BitOperand destination = ResolveIndexedBit(memory, instruction.SourceBit, instruction.SourceBit.IndexKind, instruction.SourceBit.IndexNumber);
        // The signed cast turns a word such as 0xFFFF into -1, which the range check then rejects.
        int count = (short)ReadInt16(memory, instruction.Left);

        if (count is < 1 or > 8 || columns.Area != BitArea.X || rows.Area != BitArea.Y ||
            !TryGetWritableBitRange(rows, count, out BitOperand[] outputs) ||
            !TryGetWritableBitRange(destination, count * 8, out BitOperand[] bits))
        {
            SetOperationRangeError(memory);
            return;
        }

        bool[] columnStates = new bool[8];
        for (int column = 0; column < columnStates.Length; column++)
        {
            BitOperand bit = OffsetBitOperand(columns, column);
            // All eight columns must stay inside the X area, even when fewer rows are used.
            if (!bit.IsValid || bit.Area != BitArea.X)
            {
                SetOperationRangeError(memory);
                return;
            }

            columnStates[column] = ReadBit(memory, bit);
        }

        for (int row = 0; row < count; row++)
        {
            WriteBit(memory, outputs[row], true);
            for (int column = 0; column < columnStates.Length; column++)
            {
                WriteBit(memory, bits[row * 8 + column], columnStates[column]);
            }
        }
    }

    /// <summary>
    /// Selector 0 reads D8030 and selector 1 reads D8031; any other selector yields 0. The value is
    /// scaled by Preset over 2000 with integer division. Example: raw 1000 with Preset 255 gives
    /// 127.
    /// </summary>
    private static void ExecutePotentiometerRead(VirtualPlcMemory memory, Instruction instruction)
    {
        int selector = ReadInt16(memory, instruction.Left);
        int raw = selector switch
        {
            0 => memory.GetDRegister(8030),
            1 => memory.GetDRegister(8031),
            _ => 0,
        };
        int value = raw * instruction.Preset / 2000;
        WriteInt16(memory, instruction.Right, (ushort)value);
    }

    private void ExecuteAnalogRead(VirtualPlcMemory memory, Instruction instruction)
    {
        // The channel is the low byte of Left, capped at 9. Example: 0x010C gives 12, which
        // becomes 9.
        int channel = Math.Min(ReadInt16(memory, instruction.Left) & 0xFF, 9);
        if (!TryReadAnalogConfiguration(memory, instruction.Right, out AnalogConfiguration configuration))
        {
            SetOperationRangeError(memory);
            return;
        }

        int raw = memory.GetRawWord(VirtualPlcConstants.D8030Index + channel);
        // The raw word is clamped into the input range before it is mapped linearly onto the
        // output range.
        raw = Math.Clamp(raw, configuration.InputLow, configuration.InputHigh);

        float inputSpan = configuration.InputHigh - configuration.InputLow;
        float outputSpan = configuration.RangeHigh - configuration.RangeLow;
        // A zero input span maps every value to RangeLow instead of dividing by zero. Example:
        // InputLow 0, InputHigh 4000, RangeLow 0, RangeHigh 100 and raw 1000 give 1000 times 100
        // over 4000, which is 25.
        float rawValue = inputSpan == 0
            ? configuration.RangeLow
            : configuration.RangeLow + (raw - configuration.InputLow) * outputSpan / inputSpan;
        rawValue = Math.Clamp(rawValue, configuration.RangeLow, configuration.RangeHigh);

        AnalogReadRuntimeState runtime = _analogReadStates[channel] ??= new AnalogReadRuntimeState();
        // On the first call both history slots are seeded with the current value, so the first
        // median equals it.
        float previous1 = runtime.Initialized ? runtime.Previous1 : rawValue;
        float previous2 = runtime.Initialized ? runtime.Previous2 : rawValue;
        // The median of the current and two previous mapped values suppresses a one-scan spike.
        // Example: 10, then 90, then 10 gives 10.
        float median = Median3(rawValue, previous1, previous2);
        runtime.Previous2 = previous1;
        runtime.Previous1 = rawValue;

        if (!runtime.Initialized)
        {
            runtime.Filtered = median;
            runtime.Initialized = true;
        }

        float currentFiltered = runtime.Filtered;
        // Filter is at least 1, so each call moves 1/Filter of the way toward the median. Example:
        // filtered 20, median 30 and Filter 4 give 22.5.
        float next = currentFiltered + (median - currentFiltered) / configuration.Filter;
        // A step smaller than DeadZone is discarded and the output holds. Example: with DeadZone
        // 3, the step of 2.5 above keeps 20.
        if (configuration.DeadZone > 0 && Math.Abs(next - currentFiltered) < configuration.DeadZone)
        {
            next = currentFiltered;
        }

        next = Math.Clamp(next, configuration.RangeLow, configuration.RangeHigh);
        runtime.Filtered = next;
        WriteFloat32(memory, instruction.Third, next);
    }

    /// <summary>
    /// Only channels 0 and 1 are handled; any other channel returns without an error. The float
    /// target from Third is clamped, lag-filtered and dead-zoned like an analog read. It is then
    /// mapped back into the input range, rounded and written to D8112 plus the channel.
    /// </summary>
    private void ExecuteAnalogWrite(VirtualPlcMemory memory, Instruction instruction)
    {
        int channel = ReadInt16(memory, instruction.Left);
        if (channel is < 0 or > 1)
        {
            return;
        }

        if (!TryReadAnalogConfiguration(memory, instruction.Right, out AnalogConfiguration configuration))
        {
            SetOperationRangeError(memory);
            return;
        }

        float target = ReadFloat32(memory, instruction.Third);
        if (!float.IsFinite(target))
        {
            SetOperationRangeError(memory);
            return;
        }

        target = Math.Clamp(target, configuration.RangeLow, configuration.RangeHigh);
        // Filter state is kept per channel. The first call seeds it with the target, so the first
        // output equals the target.
        AnalogWriteRuntimeState runtime = _analogWriteStates[channel] ??= new AnalogWriteRuntimeState();
        if (!runtime.Initialized)
        {
            runtime.Filtered = target;
            runtime.Initialized = true;
        }

        float current = runtime.Filtered;
        float filtered = current + (target - current) / configuration.Filter;
        if (configuration.DeadZone > 0 && Math.Abs(filtered - current) < configuration.DeadZone)
        {
            filtered = current;
        }

        filtered = Math.Clamp(filtered, configuration.RangeLow, configuration.RangeHigh);
        runtime.Filtered = filtered;

        // This check comes after the filter state is stored, so a zero span still updates the
        // state but writes no output.
        float outputSpan = configuration.RangeHigh - configuration.RangeLow;
        if (outputSpan == 0)
        {
            SetOperationRangeError(memory);
            return;
        }

        // Example: RangeLow 0, RangeHigh 100, InputLow 0, InputHigh 4000 and filtered 25 give
        // 1000. Adding 0.5 before truncating rounds non-negative values to nearest, and the result
        // is clamped to 0 to 4095.
        float raw = configuration.InputLow + (filtered - configuration.RangeLow) *
            (configuration.InputHigh - configuration.InputLow) / outputSpan;
        raw = Math.Clamp(raw, configuration.InputLow, configuration.InputHigh);
        int output = Math.Clamp((int)(raw + 0.5f), 0, 4095);
        memory.SetDRegister(8112 + channel, (ushort)output);
    }

    /// <summary>
    /// Left is the set point and Right the feedback. Third is the base of a 30-word parameter block
    /// and Fourth is the 16-bit output. When disabled, the state is dropped and the output is
    /// written 0. When enabled, a new sample is computed only after the elapsed time reaches the
    /// sampling period in word 0.
    /// </summary>
    private void ExecutePid(VirtualPlcMemory memory, Instruction instruction, bool enabled, double elapsedMs)
    {
        if (!TryResolveTransferOperand(memory, instruction.Fourth, 0, writable: true, out ValueOperand output))
        {
            SetOperationRangeError(memory);
            return;
        }

        int key = instruction.OffsetBytes;
        if (!enabled)
        {
            _pidStates.Remove(key);
            WriteInt16(memory, output, 0);
            return;
        }

        // All thirty parameter words must resolve as writable, otherwise the instruction stops
        // with a range error.
        ValueOperand[] operands = new ValueOperand[30];
        for (int i = 0; i < operands.Length; i++)
        {
            if (!TryResolveTransferOperand(memory, instruction.Third, i, writable: true, out operands[i]))
            {
                SetOperationRangeError(memory);
                return;
            }
        }

        // The state is rebuilt when the parameter block's base changes, so moving the block reruns
        // the initialization sample.
        if (!_pidStates.TryGetValue(key, out PidRuntimeState? runtime) || runtime.ParameterBase != operands[0])
        {
            runtime = new PidRuntimeState
            {
                ParameterBase = operands[0],
            };
            _pidStates[key] = runtime;
        }

        // The sampling period is a signed millisecond count; zero or negative values are treated
        // as 1 ms.
        int samplingMilliseconds = (short)ReadInt16(memory, operands[0]);
        if (samplingMilliseconds <= 0)
        {
            samplingMilliseconds = 1;
        }

        // The accumulator is reset to zero rather than reduced by the period, so leftover time is
        // discarded. Example: a 100 ms period with 30 ms scans samples on every fourth scan, at
        // 120 ms.
        runtime.AccumulatedMs += Math.Max(0, elapsedMs);
        if (runtime.AccumulatedMs < samplingMilliseconds)
        {
            return;
        }

        runtime.AccumulatedMs = 0;

        // Word scaling: word 2 is clamped to 0 to 99, word 3 over 100 is the gain, word 4 times
        // 0.1 is the integral time in seconds, word 5 over 100 is capped at 1, and word 6 times
        // 0.01 is the derivative time in seconds. Example: word 3 equal to 150 gives a gain of
        // 1.5.
        ushort control = ReadInt16(memory, operands[1]);
        int decimalPlaces = Math.Clamp((int)(short)ReadInt16(memory, operands[2]), 0, 99);
        float proportionalGain = ReadInt16(memory, operands[3]) / 100f;
        float integralTime = ReadInt16(memory, operands[4]) * 0.1f;
        float integralCoefficient = Math.Min(1f, ReadInt16(memory, operands[5]) / 100f);
        float derivativeTime = ReadInt16(memory, operands[6]) * 0.01f;
        float samplingSeconds = samplingMilliseconds / 1000f;
        // A nonzero integral time is raised to at least five sampling periods. Example: a 100 ms
        // period gives at least 0.5 s.
        if (integralTime > 0)
        {
            integralTime = Math.Max(integralTime, 5f * samplingSeconds);
        }

        // Control word bits: bit 0 reverses the error sign, bits 1 and 2 enable the two alarm
        // checks, bit 4 skips the calculation, and bit 5 limits the output with words 22 and 23.
        bool reverseActing = (control & 0x0001) != 0;
        bool alarmBand = (control & 0x0002) != 0;
        bool alarmChange = (control & 0x0004) != 0;
        bool ignoreAddressMacro = (control & 0x0010) != 0;
        bool limitByStoredBounds = (control & 0x0020) != 0;

        // With bit 4 set, a range error is raised and the output repeats the float stored in word
        // 18. That value is 0 before initialization or when it is not finite.
        if (ignoreAddressMacro)
        {
            SetOperationRangeError(memory);
            float stored = runtime.Initialized ? ReadFloat32(memory, operands[18]) : 0;
            WritePidOutput(memory, output, float.IsFinite(stored) ? stored : 0);
            return;
        }

        int upperLimit = (short)ReadInt16(memory, operands[22]);
        int lowerLimit = (short)ReadInt16(memory, operands[23]);
        // Reversed limits are reported with a PID error and swapped; this is checked only when bit
        // 5 is set.
        if (limitByStoredBounds && upperLimit <= lowerLimit)
        {
            SetPidError(memory, 6748);
            (upperLimit, lowerLimit) = (lowerLimit, upperLimit);
        }

        int setPoint = (short)ReadInt16(memory, instruction.Left);
        int feedback = (short)ReadInt16(memory, instruction.Right);
        // Word 29 is a percentage, capped at 100, that scales the set point inside
        // integratorUpdate.
        float integrationLimit = Math.Min(100, (int)ReadInt16(memory, operands[29])) / 100f;

        // The first sample only seeds the float slots: words 10 and 12 get the feedback, words 14
        // and 18 get 0, and word 16 gets the starting error term. Word 24 and the output are both
        // set to 0.
        if (!runtime.Initialized)
        {
            float initialHistory = feedback;
            float feedbackChange = reverseActing
                ? integrationLimit * setPoint - initialHistory
                : initialHistory - integrationLimit * setPoint;
            WriteFloat32(memory, operands[10], initialHistory);
            WriteFloat32(memory, operands[12], initialHistory);
            WriteFloat32(memory, operands[14], 0);
            WriteFloat32(memory, operands[16], feedbackChange);
            WriteFloat32(memory, operands[18], 0);
            WriteInt16(memory, operands[24], 0);
            WritePidOutput(memory, output, 0);
            runtime.Initialized = true;
            return;
        }

        // Stored floats that read as NaN or infinity fall back: the history to the current
        // feedback, the previous feedback to the history, and the rest to 0.
        float fallbackHistory = (short)feedback;
        float previousHistory = ReadFinitePidFloat(memory, operands[10], fallbackHistory);
        float previousFeedback = ReadFinitePidFloat(memory, operands[12], previousHistory);
        float previousIntegral = ReadFinitePidFloat(memory, operands[14], 0);
        float previousChange = ReadFinitePidFloat(memory, operands[16], 0);
        float previousOutput = ReadFinitePidFloat(memory, operands[18], 0);

        // Word 2 acts as a percentage weight of the previous history. Example: feedback 100,
        // previous history 80 and word 2 equal to 50 give 100 plus 0.5 times -20, which is 90.
        float history = decimalPlaces == 0
            ? feedback
            : feedback + (decimalPlaces / 100f) * (previousHistory - feedback);
        // A change outside the 16-bit range flags error 6742, but the calculation continues.
        float feedbackDelta = history - previousHistory;
        if (feedbackDelta > 32767 || feedbackDelta < -32768)
        {
            SetPidError(memory, 6742);
        }

        // A direct-acting loop uses history minus set point as the error; a reverse-acting loop
        // uses the opposite sign. The error is then clamped to plus or minus 32767.
        float error = reverseActing ? setPoint - history : history - setPoint;
        float integratorUpdate = reverseActing
            ? integrationLimit * setPoint - history
            : history - integrationLimit * setPoint;

        if (error > 32767)
        {
            SetPidError(memory, 6743);
            error = 32767;
        }
        else if (error < -32767)
        {
            SetPidError(memory, 6743);
            error = -32767;
        }

        float integralChange = 0;
        float proposedOutput;
        // With both times zero, the output is absolute: gain times integratorUpdate, with no
        // dependence on the previous output.
        if (integralTime <= float.Epsilon && derivativeTime <= float.Epsilon)
        {
            proposedOutput = proportionalGain * integratorUpdate;
        }
        else
        {
            // integralChange carries a second-difference term of the history. It is smoothed by
            // blending in the previous value with the weight integralCoefficient times Td over (Ts
            // plus integralCoefficient times Td).
            if (derivativeTime > 0 && integralCoefficient > 0)
            {
                float divisor = Math.Max(float.Epsilon, samplingSeconds + integralCoefficient * derivativeTime);
                float phase = reverseActing
                    ? -2f * previousHistory + history + previousFeedback
                    : 2f * previousHistory - history - previousFeedback;
                integralChange = derivativeTime / divisor * phase +
                    integralCoefficient * derivativeTime / divisor * previousIntegral;
            }

            // The integration step is dropped when it would push further past a limit the previous
            // output has already reached.
            bool atUpperLimit = limitByStoredBounds ? previousOutput >= upperLimit : previousOutput >= 32767;
            bool atLowerLimit = limitByStoredBounds ? previousOutput <= lowerLimit : previousOutput <= -32768;
            float unscaledIntegration = 0;
            if (integralTime > float.Epsilon)
            {
                // Example: Ts 0.1 s, Ti 1 s and error 50 give an increment of 5.
                float proposed = samplingSeconds / integralTime * error;
                if (!(atUpperLimit && proposed > 0) && !(atLowerLimit && proposed < 0))
                {
                    unscaledIntegration = proposed;
                }

                // If gain times the increment leaves the 16-bit range, error 6744 is set and the
                // increment is cut so that gain times it equals the bound.
                float scaled = proportionalGain * unscaledIntegration;
                if (scaled > 32767 || scaled < -32768)
                {
                    SetPidError(memory, 6744);
                    float bounded = scaled > 0 ? 32767f : -32768f;
                    unscaledIntegration = proportionalGain != 0 ? bounded / proportionalGain : 0;
                }
            }

            // This is a velocity form. The output moves by gain times the sum of the change in
            // integratorUpdate since the last sample, the integral increment and the
            // derivative-style term. Example: gain 1, integratorUpdate 10 against a previous 8,
            // increment 5 and term 0 give a change of 7.
            float outputChange = proportionalGain * (integratorUpdate - previousChange + unscaledIntegration + integralChange);
            proposedOutput = previousOutput + outputChange;
        }

        if (limitByStoredBounds)
        {
            if (proposedOutput > upperLimit)
            {
                SetPidError(memory, 6747);
                proposedOutput = upperLimit;
            }
            else if (proposedOutput < lowerLimit)
            {
                SetPidError(memory, 6747);
                proposedOutput = lowerLimit;
            }
        }
        else if (proposedOutput > 32767)
        {
            SetPidError(memory, 6747);
            proposedOutput = 32767;
        }
        else if (proposedOutput < -32768)
        {
            SetPidError(memory, 6747);
            proposedOutput = -32768;
        }

        ushort alarmFlags = 0;
        // The feedback-change alarm only sets the PID error; it does not set a bit in word 24.
        if (alarmBand)
        {
            int limitChange = ReadInt16(memory, operands[20]);
            int negativeLimitChange = ReadInt16(memory, operands[21]);
            if (feedbackDelta >= limitChange || -feedbackDelta >= negativeLimitChange)
            {
                SetPidError(memory, 6749);
            }
        }

        // The output-change alarm compares against words 22 and 23, the same words bit 5 uses as
        // output limits. When triggered it sets bit 15 of word 24.
        if (alarmChange)
        {
            int upperChange = ReadInt16(memory, operands[22]);
            int lowerChange = ReadInt16(memory, operands[23]);
            float controlChange = proposedOutput - previousOutput;
            if (controlChange >= upperChange || -controlChange >= lowerChange)
            {
                alarmFlags |= 0x8000;
                SetPidError(memory, 6749);
            }
        }

        // The history shifts by one sample: word 12 receives the old word 10 value and word 10 the
        // new history, and word 16 keeps integratorUpdate for the next difference.
        WriteFloat32(memory, operands[16], integratorUpdate);
        WriteFloat32(memory, operands[12], previousHistory);
        WriteFloat32(memory, operands[10], history);
        WriteFloat32(memory, operands[14], integralChange);
        WriteFloat32(memory, operands[18], proposedOutput);
        WriteInt16(memory, operands[24], alarmFlags);
        WritePidOutput(memory, output, proposedOutput);
    }

    private static float ReadFinitePidFloat(VirtualPlcMemory memory, ValueOperand operand, float fallback)
    {
        float value = ReadFloat32(memory, operand);
        return float.IsFinite(value) ? value : fallback;
    }

    /// <summary>
    /// The cast truncates toward zero before the clamp. Example: -3.7 gives -3, and 40000.2 gives
    /// 32767.
    /// </summary>
    private static void WritePidOutput(VirtualPlcMemory memory, ValueOperand output, float value)
    {
        int limited = Math.Clamp((int)value, short.MinValue, short.MaxValue);
        WriteInt16(memory, output, (ushort)(short)limited);
    }

    /// <summary>
    /// A later error in the same sample overwrites D8067, so the last code reported wins while
    /// M8067 stays on.
    /// </summary>
    private static void SetPidError(VirtualPlcMemory memory, int code)
    {
        memory.SetM(8067, true);
        memory.SetDRegister(8067, (ushort)code);
    }

    /// <summary>
    /// Resolves nine consecutive read-only words from start. Floats are read at 0, 2 and 7 and
    /// words at 4, 5 and 6. It fails only when a word cannot be resolved or either of the first two
    /// floats is not finite. A zero filter is raised to 1, a non-finite dead zone becomes 0, and
    /// zero pairs get defaults.
    /// </summary>
    private static bool TryReadAnalogConfiguration(
        VirtualPlcMemory memory,
        ValueOperand start,
        out AnalogConfiguration configuration)
    {
        configuration = default;
        ValueOperand[] operands = new ValueOperand[9];
        for (int i = 0; i < operands.Length; i++)
        {
            if (!TryResolveTransferOperand(memory, start, i, writable: false, out operands[i]))
            {
                return false;
            }
        }

        float inputHigh = ReadFloat32(memory, operands[0]);
        float rangeHigh = ReadFloat32(memory, operands[2]);
        int outputHigh = (short)ReadInt16(memory, operands[4]);
        int outputLow = (short)ReadInt16(memory, operands[5]);
        int filter = ReadInt16(memory, operands[6]);
        float deadZone = ReadFloat32(memory, operands[7]);

        if (!float.IsFinite(inputHigh) || !float.IsFinite(rangeHigh))
        {
            return false;
        }

        if (!float.IsFinite(deadZone))
        {
            deadZone = 0;
        }
        deadZone = Math.Abs(deadZone);

        if (filter <= 0)
        {
            filter = 1;
        }

        // When both first floats are zero they default to 4095 and 0.
        if (inputHigh == 0 && rangeHigh == 0)
        {
            inputHigh = 4095;
            rangeHigh = 0;
        }

        // When both integer bounds are zero they likewise default to 4095 and 0.
        if (outputHigh == 0 && outputLow == 0)
        {
            outputHigh = 4095;
            outputLow = 0;
        }

        // Bounds given in reverse order are swapped.
        if (inputHigh < rangeHigh)
        {
            (inputHigh, rangeHigh) = (rangeHigh, inputHigh);
        }

        if (outputHigh < outputLow)
        {
            (outputHigh, outputLow) = (outputLow, outputHigh);
        }

        configuration = new AnalogConfiguration(
            inputHigh,
            rangeHigh,
            outputHigh,
            outputLow,
            filter,
            deadZone);
        return true;
    }

    /// <summary>
    /// Three compare-and-swap steps sort the values, and the middle one is returned. Example: (5,
    /// 1, 3) becomes (1, 5, 3), then (1, 3, 5), and 3 is returned.
    /// </summary>
    private static float Median3(float first, float second, float third)
    {
        if (first > second)
        {
            (first, second) = (second, first);
        }

        if (second > third)
        {
            (second, third) = (third, second);
        }

        if (first > second)
        {
            (first, second) = (second, first);
        }

        return second;
    }
}
