/*
 * Runs several instructions inside the program executor: buffer-memory transfers between device
 * memory and a special-module bank, a multi-scan Modbus RTU request/response exchange over serial
 * channels, and timed alarm set, alarm reset, annunciator scan and seven-segment lookup. A Modbus
 * instruction keeps its progress in _adprwStates, keyed by the instruction's OffsetBytes. Each
 * enabled scan either starts a new exchange or advances the stored one: build the request, acquire
 * the port, send, poll, retry, finalize, wait an interval, then release. Progress is reported
 * through the channel's M bits and D registers chosen by GetSerialChannelRegisters, plus M8029.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

using DorleRio.PlcStudio.Ladder;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Moves count transfers between a special module and device memory: module to memory when
    /// writeToModule is false, memory to module otherwise. Double mode treats each transfer as two
    /// words, low word first. Any out-of-range count, bad operand or failed bank call sets the
    /// operation range error and stops.
    /// </summary>
    private void ExecuteBufferMemoryTransfer(VirtualPlcMemory memory, Instruction instruction, bool writeToModule)
    {
        // In 16-bit mode the operands are sign-extended through short, so a stored 0xFFFF becomes
        // -1 and is then rejected by the range checks.
        var unitNumber = instruction.IsDouble ? ReadInt32(memory, instruction.Left) : (short)ReadInt16(memory, instruction.Left);
        var firstAddress = instruction.IsDouble ? ReadInt32(memory, instruction.Right) : (short)ReadInt16(memory, instruction.Right);
        var count = instruction.IsDouble ? ReadInt32(memory, instruction.Fourth) : (short)ReadInt16(memory, instruction.Fourth);
        // Both limits cap a transfer at 32 words: 32 single words or 16 doubles.
        var maxCount = instruction.IsDouble ? 16 : 32;
        var wordsPerTransfer = instruction.IsDouble ? 2 : 1;
        if (count < 1 || count > maxCount || !VirtualPlcSpecialModuleBank.IsRangeValid(
                unitNumber,
                firstAddress,
                checked(count * wordsPerTransfer)))
        {
            SetOperationRangeError(memory);
            return;
        }

        var specialModules = SpecialModules ?? _fallbackSpecialModules;
        // The buffer is sized in words, so 5 double transfers take 10 entries.
        var buffer = new ushort[checked(count * wordsPerTransfer)];
        if (!writeToModule)
        {
            // Every destination is resolved before the module is read, so an invalid destination
            // stops the instruction before any memory is written.
            var destinations = new ValueOperand[count];
            for (var index = 0; index < destinations.Length; index++)
            {
                var resolved = instruction.IsDouble
                    ? TryResolveDoubleTransferOperand(memory, instruction.Third, index, writable: true, out destinations[index])
                    : TryResolveTransferOperand(memory, instruction.Third, index, writable: true, out destinations[index]);
                if (!resolved)
                {
                    SetOperationRangeError(memory);
                    return;
                }
            }

            if (!specialModules.TryReadWords(unitNumber, firstAddress, buffer))
            {
                SetOperationRangeError(memory);
                return;
            }

            for (var index = 0; index < destinations.Length; index++)
            {
                if (instruction.IsDouble)
                {
                    // Words combine low-first: buffer {0x1234, 0x0001} yields 0x00011234.
                    var value = buffer[checked(index * 2)] | (buffer[checked(index * 2 + 1)] << 16);
                    WriteInt32(memory, destinations[index], value);
                }
                else
                {
                    WriteInt16(memory, destinations[index], buffer[index]);
                }
            }

            return;
        }

        // The whole buffer is filled from memory before TryWriteWords, so a source that fails
        // part-way leaves the module untouched.
        for (var index = 0; index < count; index++)
        {
            if (instruction.IsDouble)
            {
                if (!TryResolveDoubleTransferOperand(memory, instruction.Third, index, writable: false, out var source))
                {
                    SetOperationRangeError(memory);
                    return;
                }

                var value = ReadInt32(memory, source);
                buffer[index * 2] = (ushort)value;
                buffer[index * 2 + 1] = (ushort)(value >> 16);
            }
            else
            {
                ValueOperand source;
                // A 16-bit constant source is not offset, so the same literal goes into every word
                // of the buffer.
                if (instruction.Third.Area == ValueArea.Constant)
                {
                    source = instruction.Third;
                }
                else if (!TryResolveTransferOperand(memory, instruction.Third, index, writable: false, out source))
                {
                    SetOperationRangeError(memory);
                    return;
                }

                buffer[index] = ReadInt16(memory, source);
            }
        }

        if (!specialModules.TryWriteWords(unitNumber, firstAddress, buffer))
        {
            SetOperationRangeError(memory);
        }
    }

    /// <summary>
    /// Resolves the operand for the transfer-th double, offsetting by two words per transfer; for
    /// example, transfer 3 is the base operand plus 6. A constant is accepted only as a read
    /// source.
    /// </summary>
    private static bool TryResolveDoubleTransferOperand(
        VirtualPlcMemory memory,
        ValueOperand operand,
        int transfer,
        bool writable,
        out ValueOperand resolved)
    {
        if (operand.Area == ValueArea.Constant)
        {
            resolved = operand;
            return !writable;
        }

        var elementOperand = transfer == 0 ? operand : OffsetOperand(operand, transfer * 2);
        resolved = ResolveValueOperand(memory, elementOperand, isDouble: true);
        // A bit-group double must cover at least 32 bits, and it cannot be a write target when it
        // lies in the X area.
        if (resolved.Area == ValueArea.BitGroup)
        {
            return resolved.Bit.IsValid &&
                resolved.BitWidth >= 32 &&
                (!writable || resolved.Bit.Area != BitArea.X);
        }

        // An ordinary word double needs both its word and the next word to be addressable.
        return IsAddressableWordOperand(resolved) &&
               IsAddressableWordOperand(ResolveValueOperand(memory, OffsetOperand(resolved, 1), isDouble: false));
    }

    /// <summary>
    /// Drives one Modbus instruction across scans. While disabled, it drops any stored exchange,
    /// releases the port and clears the channel flags. While enabled, it either advances the stored
    /// exchange or validates the configuration and starts a new one.
    /// </summary>
    private void ExecuteAdprw(
        VirtualPlcMemory memory,
        Instruction instruction,
        bool enabled,
        double elapsedMs,
        IVirtualPlcCommunicationRuntime? communicationRuntime)
    {
        if (!enabled)
        {
            if (_adprwStates.Remove(instruction.OffsetBytes, out var removedState))
            {
                communicationRuntime?.ReleaseSerial(removedState.Channel, removedState.Owner);
                ResetAdprwFlags(memory, removedState.Channel);
            }

            // M8029 is cleared on every scan and is set only by AdvanceAdprwState on the scan that
            // completes an exchange.
            memory.SetM(8029, false);
            return;
        }

        memory.SetM(8029, false);
        if (_adprwStates.TryGetValue(instruction.OffsetBytes, out var state))
        {
            // A true result means the exchange is finished and its post-completion interval has
            // elapsed, so the entry is removed and the next enabled scan starts a fresh request.
            if (AdvanceAdprwState(memory, state, elapsedMs, communicationRuntime))
            {
                _adprwStates.Remove(instruction.OffsetBytes);
            }

            return;
        }

        // The high byte selects the channel, with 0 meaning channel 2, and the low byte is the
        // station. For example, 0x0401 gives channel 4, station 1, and 0x0005 gives channel 2,
        // station 5.
        var unitNumber = ReadInt16(memory, instruction.Left);
        var channel = unitNumber >> 8;
        if (channel == 0)
        {
            channel = 2;
        }

        var station = (byte)unitNumber;
        if (!IsSupportedCommunicationChannel(channel) || communicationRuntime is null)
        {
            // An unsupported channel has no register set of its own, so the error code is written
            // to channel 2's registers.
            SetAdprwConfigurationError(memory, IsSupportedCommunicationChannel(channel) ? channel : 2, 217);
            return;
        }

        var registers = GetSerialChannelRegisters(channel);
        memory.SetDRegister(registers.ActionModeRegister, 9);
        // Channels 4 and up read their mode from D7030 plus channel minus 3 (channel 4 uses
        // D7031). Channels 1 and 2 read their mode from the channel's mode register.
        var mode = channel >= 4
            ? memory.GetDRegister(checked((ushort)(7030 + channel - 3)))
            : memory.GetDRegister(registers.ModeRegister);
        var modbusMode = channel >= 4
            ? mode is 2 or 16
            : mode == 2 || (mode & 0xC000) == 0xC000;
        if (!modbusMode)
        {
            SetAdprwConfigurationError(memory, channel, 217);
            return;
        }

        // The owner string ties port ownership to this instruction, so release and polling only
        // act on its own session.
        var owner = $"ADPRW:{instruction.OffsetBytes}";
        var acquire = communicationRuntime.TryAcquireSerial(channel, owner);
        if (acquire == VirtualPlcSerialAcquireResult.Busy)
        {
            // No state is stored when the port is busy, so the whole start sequence runs again on
            // the next enabled scan.
            return;
        }

        if (acquire != VirtualPlcSerialAcquireResult.Acquired)
        {
            SetAdprwConfigurationError(memory, channel, 217);
            return;
        }

        if (!TryBuildAdprwState(
                memory,
                instruction,
                channel,
                owner,
                station,
                out state,
                out var configurationError))
        {
            communicationRuntime.ReleaseSerial(channel, owner);
            SetAdprwConfigurationError(memory, channel, configurationError);
            return;
        }

        _adprwStates[instruction.OffsetBytes] = state;
        InitializeAdprwFlags(memory, channel);

        // Broadcast writes to station 0 get no reply, so the request is only sent and the exchange
        // is finalized at once as success or port error.
        if (station == 0 && state.FunctionCode is 05 or 06 or 15 or 16)
        {
            if (communicationRuntime.TrySendModbusRequest(channel, owner, state.Request, out _))
            {
                FinalizeAdprw(memory, state, ModbusResponseError.None);
            }
            else
            {
                FinalizeAdprw(memory, state, ModbusResponseError.PortUnavailable);
            }

            return;
        }

        var timeoutRegister = channel >= 4 ? (ushort)8425 : registers.TimeoutRegister;
        // The timeout is read from the channel's register and floored at 50 ms, so a register
        // value of 0 still gives a 50 ms wait.
        var timeoutMilliseconds = Math.Max(50, (int)memory.GetDRegister(timeoutRegister));
        if (!communicationRuntime.TryBeginModbusRtu(channel, owner, state.Request, state.FunctionCode, timeoutMilliseconds))
        {
            // A failed start is finalized with the state still stored, so later scans count down
            // the interval and release the port as usual.
            FinalizeAdprw(memory, state, ModbusResponseError.PortUnavailable);
        }
    }

    /// <summary>
    /// Advances a stored exchange. It returns true only once a finalized exchange has waited out
    /// DelayRemainingMs, after releasing the port, clearing the busy bit and pulsing M8029 on.
    /// Otherwise it polls for a reply and finalizes or retries.
    /// </summary>
    private static bool AdvanceAdprwState(
        VirtualPlcMemory memory,
        AdprwRuntimeState state,
        double elapsedMs,
        IVirtualPlcCommunicationRuntime? communicationRuntime)
    {
        if (state.Finalized)
        {
            state.DelayRemainingMs -= Math.Max(0, elapsedMs);
            if (state.DelayRemainingMs <= 0)
            {
                communicationRuntime?.ReleaseSerial(state.Channel, state.Owner);
                memory.SetM(GetSerialChannelRegisters(state.Channel).BusyBit, false);
                memory.SetM(8029, true);
                return true;
            }

            return false;
        }

        if (communicationRuntime is null ||
            !communicationRuntime.TryPollModbusRtu(state.Channel, state.Owner, out var rtuResult))
        {
            // No result yet, or no runtime, leaves the exchange pending for the next scan.
            return false;
        }

        var responseError = rtuResult.Error switch
        {
            VirtualPlcCommunicationError.None => ValidateAndApplyAdprwResponse(memory, state, rtuResult.Response!),
            VirtualPlcCommunicationError.Timeout => ModbusResponseError.Timeout,
            _ => ModbusResponseError.PortUnavailable
        };
        if (responseError == ModbusResponseError.None)
        {
            FinalizeAdprw(memory, state, responseError);
            return false;
        }

        var registers = GetSerialChannelRegisters(state.Channel);
        var retryLimit = memory.GetDRegister(registers.RetryLimitRegister);
        // Each failure resends while Attempt is below the retry-limit register. The running count
        // goes into the retry register and the retry bit is set. A limit of 0 finalizes the first
        // failure.
        if (state.Attempt < retryLimit)
        {
            state.Attempt++;
            memory.SetDRegister(registers.RetryCurrentRegister, (ushort)state.Attempt);
            memory.SetM(registers.RetryBit, true);
            var timeoutRegister = state.Channel >= 4 ? (ushort)8425 : registers.TimeoutRegister;
            var timeoutMilliseconds = Math.Max(50, (int)memory.GetDRegister(timeoutRegister));
            if (communicationRuntime.TryBeginModbusRtu(
                    state.Channel,
                    state.Owner,
                    state.Request,
                    state.FunctionCode,
                    timeoutMilliseconds))
            {
                return false;
            }

            // A resend that cannot start ends the exchange with the port error instead of the
            // failure that caused the retry.
            responseError = ModbusResponseError.PortUnavailable;
        }

        FinalizeAdprw(memory, state, responseError);
        return false;
    }

    /// <summary>
    /// Builds the RTU request frame and the memory targets for its reply. On rejection, errorCode
    /// stays 218 unless the station or command check picks 213 or 212. The frame is station,
    /// command, big-endian address, command-specific fields, then the CRC.
    /// </summary>
    private static bool TryBuildAdprwState(
        VirtualPlcMemory memory,
        Instruction instruction,
        int channel,
        string owner,
        byte station,
        out AdprwRuntimeState state,
        out ushort errorCode)
    {
        state = null!;
        errorCode = 218;
        // Only the low byte of the command operand is kept as the function code.
        var command = (byte)ReadInt16(memory, instruction.Right);
        var address = ReadInt16(memory, instruction.Third);
        var quantity = ReadInt16(memory, instruction.Fourth);
        var targets = Array.Empty<ValueOperand>();
        List<byte> request = new(260)
        {
            station,
            command,
            unchecked((byte)(address >> 8)),
            unchecked((byte)address)
        };

        if (station > 247 || (command is not (01 or 02 or 03 or 04 or 05 or 06 or 15 or 16)))
        {
            // A listed command with a bad station gives 213. An unlisted command gives 212
            // whatever the station.
            errorCode = command is 01 or 02 or 03 or 04 or 05 or 06 or 15 or 16 ? (ushort)213 : (ushort)212;
            return false;
        }

        // Reads cannot go to the broadcast station 0, since no reply would come back to fill the
        // targets.
        if (station == 0 && command is 01 or 02 or 03 or 04)
        {
            return false;
        }

        switch (command)
        {
            case 01 or 02:
                if (quantity is < 1 or > 2000 ||
                    !TryResolveByteWordTargets(memory, instruction.Fifth, (quantity + 15) / 16, out targets))
                {
                    return false;
                }

                AppendBigEndian(request, quantity);
                break;
            case 03 or 04:
                if (quantity is < 1 or > 125 ||
                    !TryResolveByteWordTargets(memory, instruction.Fifth, quantity, out targets))
                {
                    return false;
                }

                AppendBigEndian(request, quantity);
                break;
            case 05:
                if (quantity != 0)
                {
                    return false;
                }

                // A nonzero source writes the coil on as 0xFF00. Zero writes 0x0000.
                AppendBigEndian(request, ReadInt16(memory, instruction.Fifth) != 0 ? (ushort)0xFF00 : (ushort)0x0000);
                break;
            case 06:
                if (quantity != 0)
                {
                    return false;
                }

                AppendBigEndian(request, ReadInt16(memory, instruction.Fifth));
                break;
            case 15:
                if (quantity is < 1 or > 1968 ||
                    !TrySnapshotCommunicationWords(memory, instruction.Fifth, (quantity + 15) / 16, out var sourceWords))
                {
                    return false;
                }

                AppendBigEndian(request, quantity);
                var byteCount = unchecked((byte)((quantity + 7) / 8));
                request.Add(byteCount);
                for (var index = 0; index < byteCount; index++)
                {
                    request.Add(unchecked((byte)(sourceWords[index / 2] >> ((index & 1) * 8))));
                }

                break;
            case 16:
                if (quantity is < 1 or > 123 ||
                    !TrySnapshotCommunicationWords(memory, instruction.Fifth, quantity, out var values))
                {
                    return false;
                }

                AppendBigEndian(request, quantity);
                // The byte count is two per register, at most 246 for the 123-register limit, so
                // it fits in one byte.
                request.Add(unchecked((byte)(quantity * 2)));
                foreach (var value in values)
                {
                    AppendBigEndian(request, value);
                }

                break;
        }

        // The CRC covers every byte so far and is appended low byte first.
        var crc = CalculateModbusCrc(request.ToArray());
        request.Add(unchecked((byte)crc));
        request.Add(unchecked((byte)(crc >> 8)));
        state = new AdprwRuntimeState(
            channel,
            owner,
            station,
            command,
            quantity,
            request.ToArray(),
            targets);
        errorCode = 0;
        return true;
    }

    /// <summary>
    /// Copies source words into a new array at build time, so later ladder writes do not change a
    /// request already in progress. A constant can only supply a single word.
    /// </summary>
    private static bool TrySnapshotCommunicationWords(
        VirtualPlcMemory memory,
        ValueOperand source,
        int count,
        out ushort[] words)
    {
        words = new ushort[count];
        if (source.Area == ValueArea.Constant)
        {
            if (count != 1)
            {
                return false;
            }

            words[0] = (ushort)source.Literal;
            return true;
        }

        for (var index = 0; index < count; index++)
        {
            if (!TryResolveByteWordOperand(memory, source, index, false, out var operand))
            {
                return false;
            }

            words[index] = ReadInt16(memory, operand);
        }

        return true;
    }

    /// <summary>
    /// Checks a reply against the stored request and writes read data to the targets only after the
    /// length checks pass. A reply that fails a check leaves memory unchanged.
    /// </summary>
    private static ModbusResponseError ValidateAndApplyAdprwResponse(
        VirtualPlcMemory memory,
        AdprwRuntimeState state,
        byte[] response)
    {
        if (response.Length < 5)
        {
            return ModbusResponseError.Format;
        }

        // The CRC is computed over everything except the last two bytes and compared with those
        // bytes read low-first.
        var receivedCrc = CalculateModbusCrc(response.AsSpan(0, response.Length - 2));
        var responseCrc = unchecked((ushort)(response[^2] | (response[^1] << 8)));
        if (receivedCrc != responseCrc)
        {
            return ModbusResponseError.Crc;
        }

        if (response[0] != state.Station)
        {
            return ModbusResponseError.Station;
        }

        // An exception reply with code 1 maps to UnsupportedFunction. Any other exception code is
        // treated as a format error.
        if (response[1] == (state.FunctionCode | 0x80))
        {
            if (response.Length < 3 || response[2] != 0x01)
            {
                return ModbusResponseError.Format;
            }

            return ModbusResponseError.UnsupportedFunction;
        }

        if (response[1] != state.FunctionCode)
        {
            return ModbusResponseError.UnsupportedFunction;
        }

        if (state.FunctionCode is 01 or 02)
        {
            var requiredBytes = (state.Quantity + 7) / 8;
            // The length is station, function, byte count, data and two CRC bytes. For 20 coils: 3
            // data bytes, 8 bytes total.
            if (response[2] != requiredBytes || response.Length != requiredBytes + 5)
            {
                return ModbusResponseError.Format;
            }

            var words = new ushort[state.Targets.Length];
            for (var bit = 0; bit < state.Quantity; bit++)
            {
                // Bits unpack least-significant first. Bit 17 comes from byte 2, bit 1, and lands
                // in word 1, bit 1.
                if ((response[3 + bit / 8] & (1 << (bit & 7))) != 0)
                {
                    words[bit / 16] |= unchecked((ushort)(1 << (bit & 15)));
                }
            }

            for (var index = 0; index < words.Length; index++)
            {
                WriteInt16(memory, state.Targets[index], words[index]);
            }

            return ModbusResponseError.None;
        }

        if (state.FunctionCode is 03 or 04)
        {
            var requiredBytes = state.Quantity * 2;
            if (response[2] != requiredBytes || response.Length != requiredBytes + 5)
            {
                return ModbusResponseError.Format;
            }

            var words = new ushort[state.Quantity];
            for (var index = 0; index < words.Length; index++)
            {
                // Each register arrives high byte first.
                words[index] = unchecked((ushort)((response[3 + index * 2] << 8) | response[4 + index * 2]));
            }

            for (var index = 0; index < words.Length; index++)
            {
                WriteInt16(memory, state.Targets[index], words[index]);
            }

            return ModbusResponseError.None;
        }

        // A write reply is 8 bytes whose first six echo the request's station, function, address
        // and quantity or value.
        if (response.Length != 8)
        {
            return ModbusResponseError.Format;
        }

        for (var index = 0; index < 6; index++)
        {
            if (response[index] != state.Request[index])
            {
                return ModbusResponseError.Format;
            }
        }

        return ModbusResponseError.None;
    }

    /// <summary>
    /// Prepares the channel for a new exchange: busy set, completion, error, timeout and retry
    /// flags and counters cleared.
    /// </summary>
    private static void InitializeAdprwFlags(VirtualPlcMemory memory, int channel)
    {
        var registers = GetSerialChannelRegisters(channel);
        memory.SetM(8029, false);
        memory.SetM(registers.EndBit, false);
        memory.SetM(registers.BusyBit, true);
        memory.SetM(registers.ErrorBit, false);
        memory.SetM(registers.ErrorSummaryBit, false);
        memory.SetM(registers.TimeoutBit, false);
        memory.SetM(registers.RetryBit, false);
        memory.SetDRegister(registers.ErrorCodeRegister, 0);
        memory.SetDRegister(registers.RetryCurrentRegister, 0);
        memory.SetDRegister(registers.ActionModeRegister, 9);
    }

    /// <summary>
    /// Marks the exchange complete and loads the channel's interval register as the wait before the
    /// port is released. Busy stays set until AdvanceAdprwState finishes that wait.
    /// </summary>
    private static void FinalizeAdprw(
        VirtualPlcMemory memory,
        AdprwRuntimeState state,
        ModbusResponseError error)
    {
        var registers = GetSerialChannelRegisters(state.Channel);
        state.Finalized = true;
        state.DelayRemainingMs = memory.GetDRegister(registers.IntervalRegister);
        if (error == ModbusResponseError.None)
        {
            memory.SetM(registers.EndBit, true);
            memory.SetDRegister(registers.ErrorCodeRegister, 0);
            return;
        }

        var errorCode = error switch
        {
            ModbusResponseError.Timeout => (ushort)211,
            ModbusResponseError.Crc => (ushort)205,
            ModbusResponseError.UnsupportedFunction => (ushort)212,
            ModbusResponseError.Station => (ushort)213,
            ModbusResponseError.PortUnavailable => (ushort)217,
            _ => (ushort)218
        };
        memory.SetM(registers.ErrorBit, true);
        memory.SetM(registers.ErrorSummaryBit, true);
        // The timeout bit is written on every error, so it is cleared again for non-timeout
        // errors.
        memory.SetM(registers.TimeoutBit, error == ModbusResponseError.Timeout);
        memory.SetDRegister(registers.ErrorCodeRegister, errorCode);
    }

    /// <summary>
    /// Only the error code register is written. No flags change and no state is stored, so the
    /// instruction tries to start again on the next enabled scan.
    /// </summary>
    private static void SetAdprwConfigurationError(VirtualPlcMemory memory, int channel, ushort errorCode)
    {
        var registers = GetSerialChannelRegisters(channel);
        memory.SetDRegister(registers.ErrorCodeRegister, errorCode);
    }

    /// <summary>
    /// Clears the status flags and retry count but leaves the error code register as it was.
    /// </summary>
    private static void ResetAdprwFlags(VirtualPlcMemory memory, int channel)
    {
        var registers = GetSerialChannelRegisters(channel);
        memory.SetM(registers.EndBit, false);
        memory.SetM(registers.BusyBit, false);
        memory.SetM(registers.ErrorBit, false);
        memory.SetM(registers.ErrorSummaryBit, false);
        memory.SetM(registers.TimeoutBit, false);
        memory.SetM(registers.RetryBit, false);
        memory.SetDRegister(registers.RetryCurrentRegister, 0);
    }

    private static void ResetRs2Flags(VirtualPlcMemory memory, int channel)
    {
        var registers = GetSerialChannelRegisters(channel);
        memory.SetM(registers.SendWaitBit, false);
        memory.SetM(registers.SendRequestBit, false);
        memory.SetM(registers.ReceiveCompleteBit, false);
        memory.SetM(registers.TimeoutBit, false);
    }

    /// <summary>
    /// Sets M8063 and writes 6301 to D8063. The channel's timeout bit is set only when timeout is
    /// true and is never cleared here.
    /// </summary>
    private static void SetRs2CommunicationError(VirtualPlcMemory memory, int channel, bool timeout)
    {
        var registers = GetSerialChannelRegisters(channel);
        memory.SetM(8063, true);
        memory.SetDRegister(8063, 6301);
        if (timeout)
        {
            memory.SetM(registers.TimeoutBit, true);
        }
    }

    /// <summary>
    /// Channel 1 and channel 2 have their own register sets. Every other channel number shares the
    /// third set. A new set is built on each call.
    /// </summary>
    private static SerialChannelRegisters GetSerialChannelRegisters(int channel)
    {
        return channel == 1
            ? new SerialChannelRegisters(8120, 8121, 8122, 8123, 8129, 8124, 8125, 8123, 8120, 8121, 8122, 8123, 8129, 8128, 8063, 8128, 8132, 8130, 8139)
            : channel == 2
                ? new SerialChannelRegisters(8400, 8401, 8402, 8403, 8409, 8404, 8405, 8403, 8400, 8401, 8402, 8403, 8409, 8408, 8402, 8408, 8406, 8410, 8439)
                : new SerialChannelRegisters(8420, 8421, 8422, 8423, 8429, 8424, 8425, 8423, 8420, 8421, 8422, 8423, 8429, 8428, 8422, 8428, 8426, 8430, 8439);
    }

    private static bool IsSupportedCommunicationChannel(int channel)
    {
        // The pattern groups as 1, 2, or the range 4 to 10, so channel 3 and anything above 10 are
        // rejected.
        return channel is 1 or 2 or >= 4 and <= 10;
    }

    private static void AppendBigEndian(List<byte> buffer, ushort value)
    {
        buffer.Add(unchecked((byte)(value >> 8)));
        buffer.Add(unchecked((byte)value));
    }

    /// <summary>
    /// Runs a timer on the given timer operand and sets the S900–S999 alarm bit once the timer
    /// reaches the preset in Right. The bit is never cleared here. An invalid timer or alarm bit
    /// sets M8067 and writes 6705 to D8067.
    /// </summary>
    private void ExecuteAlarmSet(VirtualPlcMemory memory, Instruction instruction, bool enabled, double elapsedMs)
    {
        var timerOperand = ResolveValueOperand(memory, instruction.Left, isDouble: false);
        if (timerOperand.Area != ValueArea.Timer || timerOperand.Index is < 0 or > 511)
        {
            memory.SetM(8067, true);
            memory.SetDRegister(8067, 6705);
            return;
        }

        var timerKey = TimerAccumulatorKey(timerOperand.Index);
        // The disabled branch runs before the alarm bit is checked, so the timer resets even when
        // the alarm operand is out of range.
        if (!enabled)
        {
            _timerAccumulatedMs[timerKey] = 0;
            memory.SetTimer(timerOperand.Index, 0);
            if (VirtualPlcFirmwareMap.TryGetTimerBitAddress(timerOperand.Index, out var timerBitAddress))
            {
                memory.SetFirmwareBit(timerBitAddress, false);
            }

            return;
        }

        var alarmBit = ResolveIndexedBit(
            memory,
            instruction.Bit,
            instruction.Bit.IndexKind,
            instruction.Bit.IndexNumber);
        if (alarmBit.Area != BitArea.S || alarmBit.Number is < 900 or > 999)
        {
            memory.SetM(8067, true);
            memory.SetDRegister(8067, 6705);
            return;
        }

        // The preset is read as signed 16-bit, with negatives clamped to 0. A preset of 0 makes
        // the output true on the first enabled scan.
        var required = Math.Max(0, (int)unchecked((short)ReadInt16(memory, instruction.Right)));
        var accumulatedMilliseconds = _timerAccumulatedMs.TryGetValue(timerKey, out var current)
            ? current + Math.Max(0, elapsedMs)
            : Math.Max(0, elapsedMs);
        _timerAccumulatedMs[timerKey] = accumulatedMilliseconds;

        var baseMilliseconds = GetTimerBaseMilliseconds(timerOperand.Index);
        // Whole time-base units are capped at the preset. With a 100 ms base and preset 30, 2550
        // ms gives 25 with the output off, and 3000 ms gives 30 with the output on.
        var elapsedUnits = required <= 0
            ? 0
            : Math.Min(required, (int)(accumulatedMilliseconds / baseMilliseconds));
        memory.SetTimer(timerOperand.Index, unchecked((ushort)elapsedUnits));
        var timerOutput = required <= 0 || elapsedUnits >= required;
        if (VirtualPlcFirmwareMap.TryGetTimerBitAddress(timerOperand.Index, out var outputBitAddress))
        {
            memory.SetFirmwareBit(outputBitAddress, timerOutput);
        }

        if (timerOutput)
        {
            WriteBit(memory, alarmBit, true);
        }
    }

    /// <summary>
    /// Clears only the lowest-numbered active alarm from S900 to S999 per call.
    /// </summary>
    private static void ExecuteAlarmReset(VirtualPlcMemory memory)
    {
        for (var number = 900; number <= 999; number++)
        {
            // The ascending scan clears S900 before S901. With no alarm active, nothing changes.
            if (memory.GetFirmwareBit(VirtualPlcFirmwareMap.SBitAddress(number)))
            {
                memory.SetFirmwareBit(VirtualPlcFirmwareMap.SBitAddress(number), false);
                return;
            }
        }
    }

    /// <summary>
    /// Updates only while M8049 is on. It reports the lowest active S900–S999 number in D8049 with
    /// M8048 on, or 0xFFFF with M8048 off when none is active.
    /// </summary>
    private static void UpdateAnnunciator(VirtualPlcMemory memory)
    {
        if (!memory.GetM(8049))
        {
            return;
        }

        for (var number = 900; number <= 999; number++)
        {
            if (memory.GetFirmwareBit(VirtualPlcFirmwareMap.SBitAddress(number)))
            {
                memory.SetM(8048, true);
                memory.SetDRegister(8049, unchecked((ushort)number));
                return;
            }
        }

        memory.SetM(8048, false);
        memory.SetDRegister(8049, 0xFFFF);
    }

    private static void ExecuteSevenSegmentDecode(VirtualPlcMemory memory, Instruction instruction)
    {
        ReadOnlySpan<byte> encoding =
        [
            0x3F, 0x06, 0x5B, 0x4F,
            0x66, 0x6D, 0x7D, 0x27,
            0x7F, 0x6F, 0x77, 0x7C,
            0x39, 0x5E, 0x79, 0x71
        ];

        // Only the low four bits select a table entry, so a source of 0x1A selects entry 10. The
        // byte is written as a 16-bit value with its upper bits zero.
        var index = ReadInt16(memory, instruction.Left) & 0x0F;
        WriteInt16(memory, instruction.Right, encoding[index]);
    }
}
