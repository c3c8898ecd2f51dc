/*
 * Simulates pulse-output instructions (position, ramp and PWM) and a pulse-density (SPD)
 * measurement against virtual PLC memory. The file also holds lookup tables, timer helpers, stack
 * snapshot helpers and per-instruction runtime state types for the other parts of the executor.
 * ExecutePulseOutput resolves a Y output and asks a shared pulse-axis bank, keyed by output number
 * and instruction offset, to start, update, abort or release a run. It then mirrors the axis state
 * into status M bits, M8029 and the output bit. ExecuteSpd keeps its window state in the
 * high-speed counter bank between scans, adding edges and elapsed time until a window closes.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed partial class VirtualPlcProgramExecutor
{
    /// <summary>
    /// Entry n zeroes nibble n, bits 4n to 4n+3, of a 16-bit word. SmovDecimalPowers holds 10^0 to
    /// 10^4.
    /// </summary>
    private static readonly ushort[] SmovNibbleClearMasks = [0xFFF0, 0xFF0F, 0xF0FF, 0x0FFF];
    private static readonly int[] SmovDecimalPowers = [1, 10, 100, 1000, 10000];

    private static readonly int[] IndexRegisterDNumbers =
    [
        8028, 8029, 8182, 8183, 8184, 8185, 8186, 8187,
        8188, 8189, 8190, 8191, 8192, 8193, 8194, 8195,
    ];

    /// <summary>
    /// Indexed by pulse output number, so only Y0 to Y5 are accepted. From base b, bit b mirrors
    /// Busy, b+8 is the running flag and b+9 is read as a stop request. For example, Y2 uses M8360,
    /// M8368 and M8369.
    /// </summary>
    private static readonly int[] PulseStatusBaseM = [8340, 8350, 8360, 8370, 8440, 8450];

    private void ExecutePulseOutput(VirtualPlcMemory memory, Instruction instruction, bool enabled)
    {
        // Index registers are applied first. Any result that is not a Y output in the table's
        // range makes the instruction a silent no-op.
        var output = ResolveIndexedBit(memory, instruction.Bit, instruction.Bit.IndexKind, instruction.Bit.IndexNumber);
        if (!output.IsValid || output.Area != BitArea.Y || output.Number < 0 || output.Number >= PulseStatusBaseM.Length)
        {
            return;
        }

        var outputNumber = output.Number;
        var baseM = PulseStatusBaseM[outputNumber];
        // The instruction's offset identifies this occurrence, so two instructions driving the
        // same output are tracked as separate owners by the axis bank.
        var operationIndex = instruction.OffsetBytes;
        var pulseAxes = PulseAxes ?? _fallbackPulseAxes;
        var state = pulseAxes.GetInstructionState(outputNumber, operationIndex);
        // M8029 is cleared on every call. Only the instruction that owns the run releases it and
        // clears its status bits and output, so a run owned by another instruction is left alone.
        if (!enabled)
        {
            memory.SetM(8029, false);
            if (state.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(outputNumber, operationIndex);
                memory.SetM(baseM, false);
                memory.SetM(baseM + 8, false);
                WriteBit(memory, output, false);
            }
            return;
        }

        memory.SetM(8029, false);
        // While M8034 is on, an owned run is released exactly as on disable.
        if (memory.GetM(8034))
        {
            if (state.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(outputNumber, operationIndex);
                memory.SetM(baseM, false);
                memory.SetM(baseM + 8, false);
                WriteBit(memory, output, false);
            }
            return;
        }

        // A stop request on base+9 aborts rather than releases the run, and leaves base+8 set,
        // unlike the release paths.
        if (memory.GetM(baseM + 9))
        {
            if (state.OwnedByCaller)
            {
                pulseAxes.AbortInstruction(outputNumber, operationIndex);
                memory.SetM(baseM, false);
                memory.SetM(baseM + 8, true);
                WriteBit(memory, output, false);
            }
            return;
        }

        // 16-bit operands are sign-extended through short, so 0xFFFF reads as -1 and fails the
        // range check below.
        var lhs = instruction.IsDouble ? ReadInt32(memory, instruction.Left) : (short)ReadInt16(memory, instruction.Left);
        var rhs = instruction.IsDouble ? ReadInt32(memory, instruction.Right) : (short)ReadInt16(memory, instruction.Right);
        // Only PulseRamp reads a third operand, as acceleration. The other modes pass 0.
        var acceleration = instruction.Code == RuntimeOp.PulseRamp
            ? instruction.IsDouble ? ReadInt32(memory, instruction.Third) : (short)ReadInt16(memory, instruction.Third)
            : 0;
        var mode = instruction.Code == RuntimeOp.PulseRamp ? VirtualPlcPulseCommandMode.Ramp : VirtualPlcPulseCommandMode.Position;
        long pulseCount;
        int frequency;
        double dutyCycle;

        if (instruction.Code == RuntimeOp.PulsePwm)
        {
            mode = VirtualPlcPulseCommandMode.Pwm;
            pulseCount = 0;
            // With M8500 on, lhs is the duty in thousandths, clamped to 0..1000, and rhs is the
            // frequency. For example, lhs 250 gives duty 0.25.
            if (memory.GetM(8500))
            {
                dutyCycle = Math.Clamp(lhs, 0, 1000) / 1000d;
                frequency = rhs;
            }
            else
            {
                // Otherwise lhs is the high time and rhs the period, both in ms. lhs 30 and rhs 40
                // give duty 0.75 and frequency round(1000/40) = 25. A period of 2000 rounds to 0,
                // which is raised to 1.
                var highMilliseconds = Math.Max(0, lhs);
                var period = rhs;
                if (period <= 0)
                {
                    // A non-positive period flags the error and returns before the axis bank is
                    // touched.
                    SetOperationRangeError(memory);
                    return;
                }

                highMilliseconds = Math.Min(highMilliseconds, period);
                dutyCycle = highMilliseconds / (double)period;
                frequency = Math.Max(1, (int)Math.Round(1000d / period));
            }
        }
        else
        {
            // In position and ramp modes, lhs is the frequency and rhs the pulse count, with a
            // fixed 50% duty.
            frequency = lhs;
            pulseCount = rhs;
            dutyCycle = 0.5;
        }

        // PWM always has pulse count 0 and so passes this check, but a ramp needs a non-zero
        // count. On error, an owned run is released.
        if (frequency <= 0 || pulseCount < 0 || acceleration < 0 ||
            (instruction.Code == RuntimeOp.PulseRamp && pulseCount == 0))
        {
            SetOperationRangeError(memory);
            if (state.OwnedByCaller)
            {
                pulseAxes.ReleaseInstruction(outputNumber, operationIndex);
                memory.SetM(baseM, false);
                memory.SetM(baseM + 8, false);
                WriteBit(memory, output, false);
            }
            return;
        }

        // A new run starts only when this instruction does not already own the axis. If the bank
        // refuses, nothing is written. An owned non-ramp run gets its frequency and duty updated
        // live, and the update result is ignored.
        if (!state.OwnedByCaller)
        {
            if (!pulseAxes.TryStartInstruction(outputNumber, operationIndex, mode, pulseCount, frequency, acceleration, dutyCycle, out state))
            {
                return;
            }
        }
        else if (instruction.Code != RuntimeOp.PulseRamp)
        {
            _ = pulseAxes.TryUpdateInstruction(outputNumber, operationIndex, frequency, acceleration, dutyCycle, out _);
        }

        // Re-read because the start or update may have changed the state. If ownership was not
        // gained, nothing is written.
        state = pulseAxes.GetInstructionState(outputNumber, operationIndex);
        if (!state.OwnedByCaller)
        {
            return;
        }

        memory.SetM(baseM, state.Busy);
        memory.SetM(baseM + 8, true);
        // The output is high only while Busy and the axis reports a high phase. M8029 was cleared
        // at the top, so it is on only in scans that see a completed, unaborted run.
        WriteBit(memory, output, state.Busy && state.OutputHigh);
        if (state.Done && !state.Aborted)
        {
            memory.SetM(8029, true);
        }
    }

    /// <summary>
    /// Counts edges on X0 to X3 over a window of Left ms. It writes the last result to Right, the
    /// running count to the next operand and the remaining ms after that. These follow at word
    /// offsets 1 and 2, or 2 and 4 in 32-bit form.
    /// </summary>
    private void ExecuteSpd(VirtualPlcMemory memory, Instruction instruction, bool enabled, double elapsedMs, VirtualPlcHighSpeedCounterBank highSpeedCounters)
    {
        if (instruction.Bit.Area != BitArea.X || instruction.Bit.Number is < 0 or > 3)
        {
            return;
        }

        var slot = instruction.Bit.Number;
        var resources = highSpeedCounters ?? _fallbackHighSpeedCounters;
        if (!enabled)
        {
            // Disabling drops this instruction's density state, so the next enable starts with a
            // fresh window.
            resources.ReleaseDensity(slot, instruction.OffsetBytes);
            return;
        }

        if (!resources.TryGetDensityState(slot, instruction.OffsetBytes, out var state))
        {
            return;
        }

        // The window is at least 1 ms, so a zero or negative setting becomes 1.
        var windowMs = instruction.IsDouble ? Math.Max(1, ReadInt32(memory, instruction.Left)) : Math.Max(1, (int)(short)ReadInt16(memory, instruction.Left));
        var countOperand = OffsetOperand(instruction.Right, instruction.IsDouble ? 2 : 1);
        var remainingOperand = OffsetOperand(instruction.Right, instruction.IsDouble ? 4 : 2);
        var currentInput = ReadBit(memory, instruction.Bit);

        // The first enabled scan only arms the measurement. It records the current input level, so
        // an input that is already high is not counted as an edge.
        if (!state.Active)
        {
            resources.UpdateDensityState(slot, instruction.OffsetBytes, new VirtualPlcHighSpeedDensityState(true, currentInput, 0, 0));
            WriteSpdValue(memory, countOperand, 0, instruction.IsDouble);
            WriteSpdValue(memory, remainingOperand, windowMs, instruction.IsDouble);
            return;
        }

        var count = state.EdgeCount;
        if (currentInput && !state.LastInput)
        {
            count++;
        }

        // Edges seen by the scan-level comparison are added to edges the counter bank collected
        // between scans.
        count += resources.ConsumePendingEdges(slot);
        var elapsed = state.ElapsedMs + Math.Max(0, elapsedMs);
        var measurementComplete = false;
        // Closing a window publishes the count and carries the remainder. With window 100 and
        // elapsed 130, 30 ms carry over and 70 remain. Elapsed 250 closes just one window,
        // carrying 50.
        if (elapsed >= windowMs)
        {
            WriteSpdValue(memory, countOperand, count, instruction.IsDouble);
            WriteSpdValue(memory, instruction.Right, count, instruction.IsDouble);
            count = 0;
            elapsed %= windowMs;
            measurementComplete = true;
        }

        // Remaining never reaches 0. Its lowest value is 1.
        var remaining = Math.Max(1, windowMs - (int)Math.Floor(elapsed));
        if (!measurementComplete)
        {
            WriteSpdValue(memory, countOperand, count, instruction.IsDouble);
        }

        WriteSpdValue(memory, remainingOperand, remaining, instruction.IsDouble);
        resources.UpdateDensityState(
            slot,
            instruction.OffsetBytes,
            new VirtualPlcHighSpeedDensityState(true, currentInput, count, elapsed));
    }

    private static void WriteSpdValue(VirtualPlcMemory memory, ValueOperand operand, int value, bool isDouble)
    {
        if (isDouble)
        {
            WriteInt32(memory, operand, value);
        }
        else
        {
            // The 16-bit form keeps only the low 16 bits of the value.
            WriteInt16(memory, operand, (ushort)value);
        }
    }

    /// <summary>
    /// Keys are always negative: index 0 gives -1 and 7 gives -8. Negative indices clamp to -1, and
    /// the upper clamp keeps the subtraction from overflowing.
    /// </summary>
    private static int TimerAccumulatorKey(int timerIndex)
        => -1 - Math.Clamp(timerIndex, 0, int.MaxValue - 1);

    /// <summary>
    /// T200..T245 count in 10 ms, T246..T249 and T256..T511 in 1 ms, and all others in 100 ms,
    /// T250..T255 included.
    /// </summary>
    private static int GetTimerBaseMilliseconds(int timerIndex)
    {
        return timerIndex switch
        {
            >= 200 and <= 245 => 10,
            >= 246 and <= 249 or >= 256 and <= 511 => 1,
            _ => 100,
        };
    }

    /// <summary>
    /// The retentive range spans two bases: 246..249 use 1 ms and 250..255 use 100 ms.
    /// </summary>
    private static bool IsRetentiveTimer(int timerIndex)
        => timerIndex is >= 246 and <= 255;

    /// <summary>
    /// Lets try-style parsers fail in one expression, with the out bit defaulted.
    /// </summary>
    private static bool FailBit(out BitOperand bit)
    {
        bit = default;
        return false;
    }

    /// <summary>
    /// A Stack enumerates top first, so reversing gives bottom-first order. RestoreStack pushes in
    /// that order and rebuilds the same stack: pushes a, b, c capture as [a, b, c] and restore with
    /// c on top.
    /// </summary>
    private static bool[] CaptureStack(Stack<bool> stack)
        => stack.Reverse().ToArray();

    private static Stack<bool> RestoreStack(bool[] values)
    {
        var stack = new Stack<bool>();
        foreach (var value in values)
        {
            stack.Push(value);
        }

        return stack;
    }

    private sealed class InitialStateRuntimeState
    {
        public bool TransferStartLatch { get; set; }
        public bool PreviousStart { get; set; }
        /// <summary>
        /// ModeGroup starts at -1 and TransferHold at true before any scan updates them.
        /// </summary>
        public int ModeGroup { get; set; } = -1;
        public bool TransferHold { get; set; } = true;
    }

    private sealed class TenKeyRuntimeState
    {
        public bool[] PreviousKeys { get; } = new bool[10];
    }

    private sealed class HexKeyRuntimeState
    {
        public int Phase { get; set; }
        /// <summary>
        /// Both keys start at -1, outside the 0..15 index range of PreviousKeys.
        /// </summary>
        public int ActiveKey { get; set; } = -1;
        public int PendingKey { get; set; } = -1;
        public bool[] PreviousKeys { get; } = new bool[16];
    }

    private sealed class Rs2RuntimeState
    {
        public Rs2RuntimeState(int channel, string owner)
        {
            Channel = channel;
            Owner = owner;
        }

        public int Channel { get; }
        public string Owner { get; }
        public double IdleElapsedMs { get; set; }
        /// <summary>
        /// Received bytes accumulate here across scans, and IdleElapsedMs is tracked alongside
        /// them.
        /// </summary>
        public List<byte> ReceiveBuffer { get; } = [];
    }

    private sealed class AdprwRuntimeState
    {
        /// <summary>
        /// The request bytes and target operands are fixed at construction. Only Attempt, Finalized
        /// and DelayRemainingMs change afterwards.
        /// </summary>
        public AdprwRuntimeState(int channel, string owner, byte station, byte functionCode, ushort quantity, byte[] request, ValueOperand[] targets)
        {
            Channel = channel;
            Owner = owner;
            Station = station;
            FunctionCode = functionCode;
            Quantity = quantity;
            Request = request;
            Targets = targets;
        }

        public int Channel { get; }
        public string Owner { get; }
        public byte Station { get; }
        public byte FunctionCode { get; }
        public ushort Quantity { get; }
        public byte[] Request { get; }
        public ValueOperand[] Targets { get; }
        public int Attempt { get; set; }
        public bool Finalized { get; set; }
        public double DelayRemainingMs { get; set; }
    }

    private sealed class HomeRuntimeState
    {
        public bool DogSeen { get; set; }
        public double DogOffMs { get; set; }
    }

    private sealed class DszrRuntimeState
    {
        public int HomeDirection { get; set; }
        public bool SameSignal { get; set; }
        public bool DogSeen { get; set; }
        public bool MovingAway { get; set; }
        public bool EscapingHomeLimit { get; set; }
        public bool WaitingForZero { get; set; }
        public bool LastZero { get; set; }
    }

    private sealed class DvitRuntimeState
    {
        public int TriggerInput { get; set; }
        public bool RisingEdge { get; set; }
        public bool LastTriggerLevel { get; set; }
        public bool Triggered { get; set; }
        public long PostTriggerPulses { get; set; }
    }

    private sealed class PidRuntimeState
    {
        public ValueOperand ParameterBase { get; set; }
        public double AccumulatedMs { get; set; }
        public bool Initialized { get; set; }
    }

    private sealed class TtmrRuntimeState
    {
        public double ElapsedMs { get; set; }
    }

    private sealed class StmrRuntimeState
    {
        public bool HasBeenEnabled { get; set; }
        public bool PreviousEnabled { get; set; }
        public double ElapsedMs { get; set; }
    }

    private sealed class SortRuntimeState
    {
        public SortRuntimeState(ValueOperand[] targets, int lines, int columns, int sortColumn)
        {
            Targets = targets;
            Lines = lines;
            Columns = columns;
            SortColumn = sortColumn;
        }

        /// <summary>
        /// NextRow and Done let a sort progress over several calls against fixed dimensions.
        /// </summary>
        public ValueOperand[] Targets { get; }
        public int Lines { get; }
        public int Columns { get; }
        public int SortColumn { get; }
        public int NextRow { get; set; }
        public bool Done { get; set; }
    }

    private sealed class AnalogReadRuntimeState
    {
        public bool Initialized { get; set; }
        public float Previous1 { get; set; }
        public float Previous2 { get; set; }
        public float Filtered { get; set; }
    }

    private sealed class AnalogWriteRuntimeState
    {
        public bool Initialized { get; set; }
        public float Filtered { get; set; }
    }

    /// <summary>
    /// Groups the range bounds, input bounds, filter and dead zone read for an analog channel.
    /// </summary>
    private readonly record struct AnalogConfiguration(
        float RangeHigh,
        float RangeLow,
        int InputHigh,
        int InputLow,
        int Filter,
        float DeadZone);

    private readonly record struct HighSpeedCompareRuntimeState(int LastValue);

    private readonly partial record struct SerialChannelRegisters(
        int ModeRegister,
        int SendWaitBit,
        int SendRequestBit,
        int ReceiveCompleteBit,
        int TimeoutRegister,
        int StxRegister,
        int EtxRegister,
        int ReceiveMonitorRegister,
        int EndBit,
        int BusyBit,
        int ErrorBit,
        int ErrorSummaryBit,
        int TimeoutBit,
        int RetryBit,
        int ErrorCodeRegister,
        int RetryCurrentRegister,
        int RetryLimitRegister,
        int IntervalRegister,
        int ActionModeRegister);

    /// <summary>
    /// Shared zero-length array, so returning no instructions allocates nothing.
    /// </summary>
    private static readonly Instruction[] EmptyInstructions = [];
}
