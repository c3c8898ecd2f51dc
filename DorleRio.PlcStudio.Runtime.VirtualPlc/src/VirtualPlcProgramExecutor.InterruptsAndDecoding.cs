/*
 * Runs the virtual PLC's interrupt handlers for each scan and decodes instruction words.
 * DispatchInterrupts first handles input edges from the high-speed counter bank, then periodic
 * timer channels. Both paths go through DispatchInputInterrupts or ExecuteProgramPath and share
 * one per-scan counter capped by MaxInterruptsPerScan. They stop as soon as _interruptsEnabled
 * becomes false. TryDecodeInstruction turns the word at a position into an Instruction by trying a
 * fixed chain of specialised decoders.
 */
using System.Diagnostics.CodeAnalysis;
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    private void DispatchInterrupts(
        VirtualPlcMemory memory,
        double elapsedMs,
        VirtualPlcHighSpeedCounterBank highSpeedCounters,
        Action<DateTime> rtcSetter,
        IVirtualPlcCommunicationRuntime communicationRuntime)
    {
        // The edges are drained before the enable check, so edges taken while interrupts are
        // disabled are not replayed later by this method.
        VirtualPlcInterruptEdgeSnapshot[] edges = highSpeedCounters.DrainInterruptEdges();
        if (!_interruptsEnabled)
        {
            return;
        }

        // Shared count of handlers run this scan, for both edge and timer interrupts. It is passed
        // by ref so the cap spans every channel.
        int executed = 0;
        // Axes are visited in ascending order, so when the cap is reached, lower axes get their
        // handlers first.
        foreach (VirtualPlcInterruptEdgeSnapshot edge in edges.OrderBy(item => item.Axis))
        {
            if (edge.Axis < 0 || edge.Axis > 5)
            {
                continue;
            }
            // Negative counts are clamped to zero before summing. For example, falling -1 and
            // rising 0 sums to 0 and leaves the flag unset.
            if (Math.Max(0, edge.FallingEdges) + Math.Max(0, edge.RisingEdges) > 0)
            {
                // This flag is set whenever the axis saw edges, even if the mask check below then
                // skips its handlers. It is never cleared here.
                memory.SetM(8170 + edge.Axis, true);
            }

            // A set M(8050 + axis) masks this axis's handlers.
            if (memory.GetM(8050 + edge.Axis))
            {
                continue;
            }

            // Falling-edge handlers run before rising-edge handlers for the same axis. A false
            // result ends the whole dispatch, timer channels included.
            if (!DispatchInputInterrupts(
                    memory,
                    elapsedMs,
                    highSpeedCounters,
                    rtcSetter,
                    communicationRuntime,
                    edge.Axis,
                    false,
                    edge.FallingEdges,
                    ref executed))
            {
                return;
            }

            if (!DispatchInputInterrupts(
                    memory,
                    elapsedMs,
                    highSpeedCounters,
                    rtcSetter,
                    communicationRuntime,
                    edge.Axis,
                    true,
                    edge.RisingEdges,
                    ref executed))
            {
                return;
            }
        }

        // Timer channels 6 to 8 use accumulator slots 0 to 2.
        for (int channel = 6; channel <= 8 && _interruptsEnabled; channel++)
        {
            int index = channel - 6;
            // If a channel has no target, a non-positive period or is masked, it is skipped
            // without touching its accumulator, so no time builds up for it.
            if (!_timerInterruptTargets.TryGetValue(channel, out TimerInterruptTarget target) ||
                target.PeriodMs <= 0 ||
                memory.GetM(8050 + channel))
            {
                continue;
            }

            // Negative elapsed time is treated as zero.
            double accumulated = _interruptTimerAccumulatedMs[index] + Math.Max(0.0, elapsedMs);
            // Each whole period runs one handler. For example, period 10, stored 4 and elapsed 25
            // gives 29, so the handler runs twice and 9 carries over. If the cap or a disable
            // stops the loop early, the leftover time stays stored for later scans.
            while (accumulated >= target.PeriodMs && executed < MaxInterruptsPerScan && _interruptsEnabled)
            {
                accumulated -= target.PeriodMs;
                ExecuteProgramPath(
                    memory,
                    elapsedMs,
                    highSpeedCounters,
                    rtcSetter,
                    communicationRuntime,
                    target.TargetPc,
                    true);
                executed++;
            }

            _interruptTimerAccumulatedMs[index] = accumulated;
        }
    }

    /// <summary>
    /// Runs the handler mapped to one channel and edge direction once per edge, within the
    /// remaining per-scan budget. It returns whether the caller may keep dispatching.
    /// </summary>
    private bool DispatchInputInterrupts(
        VirtualPlcMemory memory,
        double elapsedMs,
        VirtualPlcHighSpeedCounterBank highSpeedCounters,
        Action<DateTime> rtcSetter,
        IVirtualPlcCommunicationRuntime communicationRuntime,
        int channel,
        bool rising,
        int edgeCount,
        ref int executed)
    {
        // With no edges it returns true without checking the budget or the enable flag.
        if (edgeCount <= 0)
        {
            return true;
        }

        // Direction is encoded in the key. For example, channel 3 rising gives 301 and falling
        // gives 300.
        int key = channel * 100 + (rising ? 1 : 0);
        if (!_inputInterruptTargets.TryGetValue(key, out int target))
        {
            return true;
        }

        // Edges beyond the remaining budget are not run and are not kept. If the budget has room
        // for 2 and there are 5 edges, only 2 handlers run.
        int batch = Math.Min(edgeCount, MaxInterruptsPerScan - executed);
        // The enable flag is rechecked after each handler, so a handler that clears it stops the
        // rest.
        for (int index = 0; index < batch && _interruptsEnabled; index++)
        {
            ExecuteProgramPath(
                memory,
                elapsedMs,
                highSpeedCounters,
                rtcSetter,
                communicationRuntime,
                target,
                true);
            executed++;
        }

        return _interruptsEnabled && executed < MaxInterruptsPerScan;
    }

    /// <summary>
    /// Decodes the word at pos, which must index into words. consumed reports how many words the
    /// instruction occupies. OffsetBytes is pos * 2 because each word is two bytes.
    /// </summary>
    private static bool TryDecodeInstruction(
        ushort[] words,
        int pos,
        out Instruction instruction,
        out int consumed)
    {
        ushort word = words[pos];
        instruction = default;
        consumed = 1;
        // These four word values all decode as a one-word Nop.
        if (word is 0x0000 or 0x8000 or 0x0FFF or 0xFFFF)
        {
            instruction = new Instruction(
                RuntimeOp.Nop,
                OffsetBytes: pos * 2,
                Bit: default,
                Preset: 0,
                TimerIndex: -1,
                CounterIndex: -1,
                Compare: CompareKind.Unsupported,
                Left: default,
                Right: default,
                IsDouble: false,
                Third: default,
                EndBit: default,
                Fourth: default,
                Fifth: default,
                Pointer: -1,
                TargetIndex: -1,
                SourceStep: 1,
                TargetStep: 1);
            return true;
        }

        // The exact word 0x000F decodes as End, and 0x001C below as Fend.
        if (word == 0x000F)
        {
            instruction = new Instruction(
                RuntimeOp.End,
                OffsetBytes: pos * 2,
                Bit: default,
                Preset: 0,
                TimerIndex: -1,
                CounterIndex: -1,
                Compare: CompareKind.Unsupported,
                Left: default,
                Right: default,
                IsDouble: false,
                Third: default,
                EndBit: default,
                Fourth: default,
                Fifth: default,
                Pointer: -1,
                TargetIndex: -1,
                SourceStep: 1,
                TargetStep: 1);
            return true;
        }

        if (word == 0x001C)
        {
            instruction = new Instruction(
                RuntimeOp.Fend,
                OffsetBytes: pos * 2,
                Bit: default,
                Preset: 0,
                TimerIndex: -1,
                CounterIndex: -1,
                Compare: CompareKind.Unsupported,
                Left: default,
                Right: default,
                IsDouble: false,
                Third: default,
                EndBit: default,
                Fourth: default,
                Fifth: default,
                Pointer: -1,
                TargetIndex: -1,
                SourceStep: 1,
                TargetStep: 1);
            return true;
        }

        // This decoder takes only the single word, so consumed keeps its default of 1.
        if (TryDecodeLogicInstruction(word, pos * 2, out instruction))
        {
            return true;
        }

        // Decoders are tried in this order and the first match wins. The indexed timer/counter
        // form is checked before the plain timer/counter form.
        if (TryDecodeIndexedTimerCounter(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeTimerCounter(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeTypedSingleWord(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeExpandedInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeFlowInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeCompareInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeCompareOutInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeMovInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeDataLogicInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeRotateInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeBitShiftInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeWordShiftInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeDataProcessInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeArithmeticInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeFloatInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeZrstInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodePulseOutputInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeSpdInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        if (TryDecodeFunctionInstruction(words, pos, out instruction, out consumed))
        {
            return true;
        }

        // No decoder matched. The caller must not rely on instruction or consumed in this case.
        return false;
    }
}
