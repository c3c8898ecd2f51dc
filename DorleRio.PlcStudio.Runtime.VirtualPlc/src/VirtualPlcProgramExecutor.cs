/*
 * Turns the logic area of an FX3U program image into a flat list of runtime instructions and runs
 * that list one scan at a time against a VirtualPlcMemory. Compile reads the bytes as
 * little-endian words and uses the machine-code decoder's row steps to bound each instruction. It
 * records pointer and interrupt labels as indexes into the instruction list, stops at END and
 * pairs each For with its Next before building the executor. ExecuteScan runs the main path, then
 * dispatches interrupts, then updates the annunciator, under the same lock that ResetRuntimeState
 * takes, so edge and timer state is never cleared in the middle of a scan.
 */
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Executes the limited teaching instruction whitelist from deterministic FX3U machine-code instruction rows.
/// Unsupported words are rejected explicitly.
/// </summary>
internal sealed partial class VirtualPlcProgramExecutor
{
    private const int TeachingTimerBaseMs = 100;
    private const int MaxBulkElements = 8192;
    private const int MaxStringBytes = 99;
    private const int MaxScanInstructionSteps = 100_000;
    private const int MaxCallStackDepth = 20;
    private const int MaxForStackDepth = 7;
    private const int MaxMasterControlDepth = 8;
    private const int MaxStlMergeCount = 15;
    private const int MaxInterruptsPerScan = 64;
    private readonly Instruction[] _instructions;
    /// <summary>
    /// Maps a pointer number to the index in _instructions of the first kept instruction after its
    /// label; Compile also binds P63 to the END instruction.
    /// </summary>
    private readonly Dictionary<int, int> _pointerTargets;
    /// <summary>
    /// Keyed by the raw label value (word minus 0xB800), so 0xB801 is stored under 1.
    /// </summary>
    private readonly Dictionary<int, int> _inputInterruptTargets;
    private readonly Dictionary<int, TimerInterruptTarget> _timerInterruptTargets;
    private bool _interruptsEnabled;
    /// <summary>
    /// Guards every runtime dictionary and array below; ExecuteScan and ResetRuntimeState both hold
    /// it for their whole body.
    /// </summary>
    private readonly object _stateSync = new object();
    /// <summary>
    /// Three entries, the same count as the timer interrupt groups 6 to 8 that
    /// TryDecodeInterruptLabel accepts.
    /// </summary>
    private readonly double[] _interruptTimerAccumulatedMs = new double[3];
    private readonly Dictionary<int, bool> _edgeStates = new Dictionary<int, bool>();
    private readonly Dictionary<int, double> _timerAccumulatedMs = new Dictionary<int, double>();
    private readonly Dictionary<int, Rs2RuntimeState> _rs2States = new Dictionary<int, Rs2RuntimeState>();
    private readonly Dictionary<int, AdprwRuntimeState> _adprwStates = new Dictionary<int, AdprwRuntimeState>();
    private readonly Dictionary<int, HomeRuntimeState> _homeStates = new Dictionary<int, HomeRuntimeState>();
    private readonly Dictionary<int, DszrRuntimeState> _dszrStates = new Dictionary<int, DszrRuntimeState>();
    private readonly Dictionary<int, DvitRuntimeState> _dvitStates = new Dictionary<int, DvitRuntimeState>();
    private readonly Dictionary<int, TtmrRuntimeState> _ttmrStates = new Dictionary<int, TtmrRuntimeState>();
    private readonly Dictionary<int, StmrRuntimeState> _stmrStates = new Dictionary<int, StmrRuntimeState>();
    private readonly Dictionary<int, SortRuntimeState> _sortStates = new Dictionary<int, SortRuntimeState>();
    private readonly Dictionary<int, PidRuntimeState> _pidStates = new Dictionary<int, PidRuntimeState>();
    private readonly Dictionary<int, InitialStateRuntimeState> _initialStateStates = new Dictionary<int, InitialStateRuntimeState>();
    private readonly Dictionary<int, TenKeyRuntimeState> _tenKeyStates = new Dictionary<int, TenKeyRuntimeState>();
    private readonly Dictionary<int, HexKeyRuntimeState> _hexKeyStates = new Dictionary<int, HexKeyRuntimeState>();
    private readonly Dictionary<int, int> _dutyCounters = new Dictionary<int, int>();
    private readonly Dictionary<int, HighSpeedCompareRuntimeState> _highSpeedCompareStates = new Dictionary<int, HighSpeedCompareRuntimeState>();
    private readonly AnalogReadRuntimeState[] _analogReadStates = new AnalogReadRuntimeState[10];
    private readonly AnalogWriteRuntimeState[] _analogWriteStates = new AnalogWriteRuntimeState[2];
    /// <summary>
    /// Used by ExecuteScan when the caller passes no counter bank; only this fallback is reset by
    /// ResetRuntimeState, never a caller-supplied bank.
    /// </summary>
    private readonly VirtualPlcHighSpeedCounterBank _fallbackHighSpeedCounters = new VirtualPlcHighSpeedCounterBank(6);
    private readonly VirtualPlcPulseAxisBank _fallbackPulseAxes = new VirtualPlcPulseAxisBank();
    private readonly VirtualPlcSpecialModuleBank _fallbackSpecialModules = new VirtualPlcSpecialModuleBank();
    private readonly VirtualPlcHexKeyBank _fallbackHexKeys = new VirtualPlcHexKeyBank();
    private readonly Random _random = new Random();

    private VirtualPlcProgramExecutor(
        Instruction[] instructions,
        Dictionary<int, int>? pointerTargets = null,
        Dictionary<int, int>? inputInterruptTargets = null,
        Dictionary<int, TimerInterruptTarget>? timerInterruptTargets = null)
    {
        _instructions = instructions;
        // Null maps become empty ones, so the empty executors built by Compile can still be looked
        // up without null checks.
        _pointerTargets = pointerTargets ?? new Dictionary<int, int>();
        _inputInterruptTargets = inputInterruptTargets ?? new Dictionary<int, int>();
        _timerInterruptTargets = timerInterruptTargets ?? new Dictionary<int, TimerInterruptTarget>();
    }

    /// <summary>
    /// False after Compile returned early, or when every decoded word was a label or a Nop.
    /// </summary>
    public bool HasExecutableProgram => _instructions.Length > 0;
    internal VirtualPlcPulseAxisBank? PulseAxes { get; set; }
    internal VirtualPlcSpecialModuleBank? SpecialModules { get; set; }
    internal VirtualPlcHexKeyBank? HexKeys { get; set; }

    public void ResetRuntimeState()
    {
        lock (_stateSync)
        {
            _edgeStates.Clear();
            _timerAccumulatedMs.Clear();
            _rs2States.Clear();
            _adprwStates.Clear();
            _homeStates.Clear();
            _dszrStates.Clear();
            _dvitStates.Clear();
            _ttmrStates.Clear();
            _stmrStates.Clear();
            _sortStates.Clear();
            _pidStates.Clear();
            _initialStateStates.Clear();
            _tenKeyStates.Clear();
            _hexKeyStates.Clear();
            _dutyCounters.Clear();
            _highSpeedCompareStates.Clear();
            Array.Clear(_analogReadStates);
            Array.Clear(_analogWriteStates);
            Array.Clear(_interruptTimerAccumulatedMs);
            _fallbackHighSpeedCounters.ResetRuntimeState();
            (PulseAxes ?? _fallbackPulseAxes).ReleaseAllInstructions();
            // Interrupts stay off after a reset until the program enables them again; the compiled
            // label maps are kept.
            _interruptsEnabled = false;
        }
    }

    public static VirtualPlcProgramExecutor Compile(
        byte[] image,
        VirtualPlcProgramAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(analysis);
        // A missing or out-of-range logic area yields an executor with no instructions instead of
        // an exception.
        if (analysis.LogicByteLength <= 0 ||
            analysis.LogicStartOffset < 0 ||
            analysis.LogicStartOffset >= image.Length)
        {
            return new VirtualPlcProgramExecutor(EmptyInstructions);
        }

        // Clamps the length to the bytes left in the image and rounds down to whole words, e.g.
        // length 101 with 190 bytes left gives 100.
        var byteLength = Math.Min(analysis.LogicByteLength, image.Length - analysis.LogicStartOffset) & ~1;
        // Reached when only a single byte of logic is available, which rounds down to zero.
        if (byteLength <= 0)
        {
            return new VirtualPlcProgramExecutor(EmptyInstructions);
        }

        var words = new ushort[byteLength / 2];
        for (int source = 0, target = 0; source + 1 < byteLength; source += 2, target++)
        {
            var offset = analysis.LogicStartOffset + source;
            // Little-endian: the bytes 0x34, 0x12 form the word 0x1234.
            words[target] = (ushort)(image[offset] | (image[offset + 1] << 8));
        }

        var instructions = new List<Instruction>(words.Length);
        var pointerTargets = new Dictionary<int, int>();
        var inputInterruptTargets = new Dictionary<int, int>();
        var timerInterruptTargets = new Dictionary<int, TimerInterruptTarget>();
        var decoding = Fx3uMachineCodeDecoder.Decode(
            image.AsSpan(analysis.LogicStartOffset, byteLength),
            "MAIN");
        var decodedRows = decoding.Instructions;
        var instructionStepByWord = new Dictionary<int, int>();
        if (decoding.Succeeded && decodedRows is not null)
        {
            for (var rowIndex = 0; rowIndex < decodedRows.Count; rowIndex++)
            {
                // Maps each row's starting word to the word where the next row starts, or to the
                // end of the area for the last row, e.g. steps 0, 1 and 3 over 5 words give 0→1,
                // 1→3 and 3→5. When decoding fails, this map stays empty.
                instructionStepByWord[decodedRows[rowIndex].Step] =
                    rowIndex + 1 < decodedRows.Count ? decodedRows[rowIndex + 1].Step : words.Length;
            }
        }

        var i = 0;
        while (i < words.Length)
        {
            if (TryDecodeInterruptLabel(words[i], out var interruptLabel))
            {
                if (interruptLabel.Kind == InterruptLabelKind.Input)
                {
                    // The target is instructions.Count, which is the index the next kept
                    // instruction will get; a repeated label overwrites the earlier one.
                    inputInterruptTargets[interruptLabel.RawNumber] = instructions.Count;
                }
                else if (interruptLabel.Kind == InterruptLabelKind.Timer &&
                    interruptLabel.PeriodMs > 0)
                {
                    timerInterruptTargets[interruptLabel.Channel] = new TimerInterruptTarget(
                        interruptLabel.Channel,
                        interruptLabel.PeriodMs,
                        instructions.Count);
                }

                // Interrupt labels always take one word, and an Other label is consumed without
                // being registered.
                i++;
                continue;
            }

            if (TryDecodePointerLabel(words, i, out var pointerIndex, out var pointerConsumed))
            {
                pointerTargets[pointerIndex] = instructions.Count;
                i += Math.Max(1, pointerConsumed);
                continue;
            }

            // With a known step, TryDecodeInstruction gets exactly that instruction's words at
            // position 0, so it cannot read into the next row; otherwise it gets the whole array
            // at position i.
            var hasDecodedStep = instructionStepByWord.TryGetValue(i, out var decodedStepEnd);
            if (TryDecodeInstruction(
                hasDecodedStep ? words.AsSpan(i, decodedStepEnd - i).ToArray() : words,
                hasDecodedStep ? 0 : i,
                out var instruction,
                out var consumed))
            {
                if (hasDecodedStep)
                {
                    // The slice starts at 0, so the offset is rewritten to the word's byte
                    // position within the logic area.
                    instruction = instruction with { OffsetBytes = i * 2 };
                }
                instruction = ApplyExecutionMode(words[i], instruction);
                // Nops are dropped, so a label placed before a Nop resolves to the next real
                // instruction.
                if (instruction.Code != RuntimeOp.Nop)
                {
                    instructions.Add(instruction);
                }
                i += Math.Max(1, consumed);
                if (instruction.Code == RuntimeOp.End)
                {
                    // A P63 label seen before END keeps its target; otherwise P63 is bound to the
                    // END instruction itself.
                    if (pointerTargets.ContainsKey(63))
                    {
                        break;
                    }

                    pointerTargets[63] = instructions.Count - 1;
                    // Words after END are never decoded, so any labels placed there are not
                    // registered.
                    break;
                }
                continue;
            }

            // One unsupported word aborts the whole compile; no partial executor is returned.
            throw new FormatException($"仿真不支持步 {i} 的指令或操作数（0x{words[i]:X4}），程序未加载。");
        }

        // Runs only after the list is complete, because the stored targets are final list indexes.
        ResolveForNextTargets(instructions);
        return new VirtualPlcProgramExecutor(instructions.ToArray(), pointerTargets, inputInterruptTargets, timerInterruptTargets);
    }

    private static Instruction ApplyExecutionMode(ushort word, Instruction instruction)
    {
        // The high nibble is the mode and the low 12 bits the address: 0x1020 is marked as pulse
        // execution, while 0x1005 is left unchanged because its address is below 0x10.
        var mode = (word >> 12) & 0x000F;
        var address = word & 0x0FFF;
        if (mode != 0x0001 || address < 0x0010)
        {
            return instruction;
        }

        return instruction with { IsPulseExecution = true };
    }

    private static bool TryDecodePointerLabel(
        ushort[] words,
        int pos,
        out int pointerIndex,
        out int consumed)
    {
        pointerIndex = -1;
        consumed = 1;
        if (pos < 0 || pos >= words.Length)
        {
            return false;
        }

        var header = words[pos];
        var prefix = (ushort)(header & 0xFF00);
        // The interrupt check in Compile runs first, but its range 0xB800 to 0xBB83 cannot overlap
        // these prefixes.
        if (prefix == 0xB000)
        {
            // P0..P255 are encoded in one word.
            pointerIndex = header & 0x00FF;
            return true;
        }

        // A 0xB1xx or 0xB2xx word in the last position is not a label and falls through to
        // instruction decoding.
        if (pos + 1 < words.Length &&
            (prefix is 0xB100 or 0xB200))
        {
            // Higher pointer numbers are encoded in two words.
            var low = words[pos + 1];
            // The second word's low byte becomes the high byte, masked to 12 bits, e.g. 0xB10A
            // followed by 0x0001 gives 0x10A, which is P266.
            pointerIndex = (((low & 0x00FF) << 8) | (header & 0x00FF)) & 0x0FFF;
            consumed = 2;
            return true;
        }

        return false;
    }

    private static bool TryDecodeInterruptLabel(ushort word, out InterruptLabel label)
    {
        label = default;
        // The upper bound keeps the value below 900, so groups run from 0 to 8.
        if (word < 0xB800 || word >= 0xBB84)
        {
            return false;
        }

        var value = word - 0xB800;
        var channel = value / 100;
        var sequence = value % 100;
        // Groups 0 to 5 are input interrupts only with sequence 0 or 1; sequence 1 sets the Rising
        // flag. Group 0 with any other sequence falls through to Other.
        if (channel is >= 0 and <= 5 && sequence is 0 or 1)
        {
            label = new InterruptLabel(InterruptLabelKind.Input, value, channel, sequence, sequence == 1);
            return true;
        }
        // Timer groups 6 to 8 are accepted for every sequence; Compile then registers only those
        // with a positive PeriodMs.
        if (channel is >= 6 and <= 8)
        {
            label = new InterruptLabel(InterruptLabelKind.Timer, value, channel, sequence, false);
            return true;
        }

        // Groups 1 to 5 with sequences other than 0 or 1 also end here.
        label = new InterruptLabel(InterruptLabelKind.Other, value, channel, sequence, false);
        return true;
    }

    private static void ResolveForNextTargets(List<Instruction> instructions)
    {
        // A stack pairs each Next with the nearest open For, so nested loops resolve from the
        // inside out.
        var forStack = new Stack<int>();
        for (var i = 0; i < instructions.Count; i++)
        {
            if (instructions[i].Code == RuntimeOp.For)
            {
                forStack.Push(i);
                continue;
            }

            if (instructions[i].Code == RuntimeOp.Next && forStack.Count > 0)
            {
                var forIndex = forStack.Pop();
                // For For at 3 and Next at 7, the For gets target 8, just past the loop, and the
                // Next gets target 4, the first body instruction. An unmatched Next or For keeps
                // its decoded target.
                instructions[forIndex] = instructions[forIndex] with { TargetIndex = i + 1 };
                instructions[i] = instructions[i] with { TargetIndex = forIndex + 1 };
            }
        }
    }

    public void ExecuteScan(
        VirtualPlcMemory memory,
        double elapsedMs,
        VirtualPlcHighSpeedCounterBank? highSpeedCounters = null,
        Action<DateTime>? rtcSetter = null,
        IVirtualPlcCommunicationRuntime? communicationRuntime = null)
    {
        // A null memory throws before the lock is taken.
        ArgumentNullException.ThrowIfNull(memory);
        lock (_stateSync)
        {
            var counters = highSpeedCounters ?? _fallbackHighSpeedCounters;
            // The main program runs before any interrupt, and the interrupt routines see the same
            // elapsed time and counter bank.
            ExecuteProgramPath(memory, elapsedMs, counters, rtcSetter, communicationRuntime, 0, false);
            DispatchInterrupts(memory, elapsedMs, counters, rtcSetter, communicationRuntime);
            // The annunciator is updated last, after both the main program and the interrupts have
            // written memory.
            UpdateAnnunciator(memory);
        }
    }
}
