/*
 * Simulates six pulse-output axes for a virtual PLC; each axis keeps its owner, mode, position,
 * frequency and pulse-train phase, and one lock guards all of them. Most start methods claim a
 * free axis for an owner key and set up a job. A repeat call by the same owner leaves that job
 * alone and only reports its state, while a call from any other owner gets false plus the state.
 * The owner then adjusts a running job through the update methods. Advance is called with elapsed
 * time: it ramps frequency, turns fractional pulses into position, and stops fixed-count jobs at
 * their target. Abort ends motion but keeps ownership; Release, ReleaseAllInstructions and
 * StopAxis free the axis again.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed class VirtualPlcPulseAxisBank
{
    /// <summary>
    /// Sets the valid axis numbers to 0 through 5, as IsValidAxis checks.
    /// </summary>
    public const int AxisCount = 6;
    /// <summary>
    /// Upper bound for every DesiredFrequency; requested speeds above it are clamped, not rejected.
    /// </summary>
    public const int MaxFrequencyHz = 200_000;

    /// <summary>
    /// One lock for all axes; every method that reads or writes _axes takes it, so a caller never
    /// sees a half-initialised job.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// One AxisState per axis, created once with index equal to its Axis number; later code mutates
    /// these objects in place and never replaces them.
    /// </summary>
    private readonly AxisState[] _axes = Enumerable.Range(0, AxisCount).Select(axis => new AxisState(axis)).ToArray();

    public bool TryStartInstruction(
        int axis,
        int ownerKey,
        VirtualPlcPulseCommandMode mode,
        long pulseCount,
        int frequencyHz,
        int accelerationMs,
        double dutyCycle,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        // Inputs are checked before the lock is taken. A pulseCount of zero is accepted and means
        // an endless pulse train.
        if (!IsValidAxis(axis) || frequencyHz <= 0 || pulseCount < 0 || accelerationMs < 0 ||
            double.IsNaN(dutyCycle) || double.IsInfinity(dutyCycle))
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            // Another owner holds the axis: the call fails, but state is still filled so the
            // caller can see OwnedByCaller false and the other job's flags.
            if (item.OwnerKey.HasValue && item.OwnerKey.Value != ownerKey)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            // Only a free axis is initialised. When the current owner calls again, the job is not
            // restarted and the call just reports its progress.
            if (!item.OwnerKey.HasValue)
            {
                item.OwnerKey = ownerKey;
                item.IsLadderOwner = true;
                item.Mode = mode;
                item.Busy = true;
                item.Done = false;
                item.Aborted = false;
                item.Error = false;
                // PWM output or a zero count runs with no target; Advance keeps adding pulses to
                // the position until the job is released or aborted.
                item.Continuous = mode == VirtualPlcPulseCommandMode.Pwm || pulseCount == 0;
                // This start path always counts upward.
                item.Direction = 1;
                // Example: position 100 with pulseCount 50 gives target 150; SaturatingAdd caps
                // the sum at int.MaxValue.
                item.TargetPosition = item.Continuous
                    ? item.CurrentPosition
                    : SaturatingAdd(item.CurrentPosition, pulseCount);
                // frequencyHz is already known to be positive, so the clamp only caps it at
                // 200,000.
                item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
                item.AccelerationMs = accelerationMs;
                // InitialFrequency reads Mode, AccelerationMs and DesiredFrequency, so these must
                // be assigned before this line.
                item.CurrentFrequency = InitialFrequency(item);
                item.DutyCycle = Math.Clamp(dutyCycle, 0d, 1d);
                item.ElapsedMotionMs = 0;
                item.PulseFraction = 0d;
                item.Phase = 0d;
                // A duty cycle of 1 drives the output high at once. Any lower value leaves it low
                // until the first Advance computes the phase.
                item.OutputHigh = item.DutyCycle >= 1d;
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Retunes the owner's job in any mode, changing its speed, acceleration time and duty cycle,
    /// and leaves position and target as they are.
    /// </summary>
    public bool TryUpdateInstruction(
        int axis,
        int ownerKey,
        int frequencyHz,
        int accelerationMs,
        double dutyCycle,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis) || frequencyHz <= 0 || accelerationMs < 0)
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            // OwnerKey is nullable, so an unowned axis never equals ownerKey and cannot be
            // updated.
            if (item.OwnerKey != ownerKey)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
            item.AccelerationMs = accelerationMs;
            item.DutyCycle = Math.Clamp(dutyCycle, 0d, 1d);
            // Only plain Ramp keeps its current frequency. The next Advance recomputes it from
            // ElapsedMotionMs, which is not reset, so a ramp that has already finished reaches the
            // new speed at once.
            if (item.Mode != VirtualPlcPulseCommandMode.Ramp)
            {
                item.CurrentFrequency = item.DesiredFrequency;
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Runs the axis endlessly at a signed speed. Unlike the other start methods,
    /// ApplySignedVelocity also runs on repeat calls from the owner, so each call can change speed
    /// and direction.
    /// </summary>
    public bool TryStartVelocityInstruction(
        int axis,
        int ownerKey,
        int signedFrequencyHz,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey.HasValue && item.OwnerKey.Value != ownerKey)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            if (!item.OwnerKey.HasValue)
            {
                item.OwnerKey = ownerKey;
                item.IsLadderOwner = true;
                item.Mode = VirtualPlcPulseCommandMode.Velocity;
                item.Done = false;
                item.Aborted = false;
                item.Error = false;
                item.Continuous = true;
                item.TargetPosition = item.CurrentPosition;
                // Zero acceleration makes InitialFrequency and ResolveFrequency both return
                // DesiredFrequency, so a speed change takes effect on the next Advance.
                item.AccelerationMs = 0;
                item.DutyCycle = 0.5d;
                item.ElapsedMotionMs = 0;
                item.PulseFraction = 0d;
                item.Phase = 0d;
            }

            ApplySignedVelocity(item, signedFrequencyHz);
            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    public bool TryUpdateVelocityInstruction(
        int axis,
        int ownerKey,
        int signedFrequencyHz,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            // Besides ownership, the axis must already be in Velocity mode.
            if (item.OwnerKey != ownerKey || item.Mode != VirtualPlcPulseCommandMode.Velocity)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            ApplySignedVelocity(item, signedFrequencyHz);
            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Moves to an absolute position or by a relative distance. Unlike TryStartInstruction, the
    /// move can run in either direction and may finish on the spot.
    /// </summary>
    public bool TryStartPositioningInstruction(
        int axis,
        int ownerKey,
        VirtualPlcPulseCommandMode mode,
        long commandPosition,
        int frequencyHz,
        int accelerationMs,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis) ||
            mode is not (VirtualPlcPulseCommandMode.AbsolutePosition or VirtualPlcPulseCommandMode.RelativePosition) ||
            frequencyHz <= 0 || accelerationMs < 0)
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey.HasValue && item.OwnerKey.Value != ownerKey)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            if (!item.OwnerKey.HasValue)
            {
                // An absolute target is clamped into int range. A relative one is added with
                // saturation, so current 100 with command -30 gives target 70 and Direction -1.
                var target = mode == VirtualPlcPulseCommandMode.AbsolutePosition
                    ? Math.Clamp(commandPosition, int.MinValue, int.MaxValue)
                    : SaturatingAdd(item.CurrentPosition, commandPosition);
                item.OwnerKey = ownerKey;
                item.IsLadderOwner = true;
                item.Mode = mode;
                // If the target equals the current position the job is Done at once, with
                // frequency 0, and Advance skips it.
                item.Busy = target != item.CurrentPosition;
                item.Done = !item.Busy;
                item.Aborted = false;
                item.Error = false;
                item.Continuous = false;
                // Equal positions give +1, which does not matter because the job is not Busy.
                item.Direction = target < item.CurrentPosition ? -1 : 1;
                item.TargetPosition = target;
                item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
                item.AccelerationMs = accelerationMs;
                // Mode and AccelerationMs are assigned before this line because InitialFrequency
                // reads them.
                item.CurrentFrequency = item.Busy ? InitialFrequency(item) : 0;
                item.DutyCycle = 0.5d;
                item.ElapsedMotionMs = 0;
                item.PulseFraction = 0d;
                item.Phase = 0d;
                item.OutputHigh = false;
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Starts a homing search that runs in the negative direction with no target. Advance never
    /// ends it by itself; it stays Busy until it is completed, aborted or released.
    /// </summary>
    public bool TryStartHomeInstruction(
        int axis,
        int ownerKey,
        int frequencyHz,
        int accelerationMs,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis) || frequencyHz <= 0 || accelerationMs < 0)
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey.HasValue && item.OwnerKey.Value != ownerKey)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            if (!item.OwnerKey.HasValue)
            {
                item.OwnerKey = ownerKey;
                item.IsLadderOwner = true;
                item.Mode = VirtualPlcPulseCommandMode.Home;
                item.Busy = true;
                item.Done = false;
                item.Aborted = false;
                item.Error = false;
                item.Continuous = true;
                // -1 makes Advance decrease the position while the search runs.
                item.Direction = -1;
                item.TargetPosition = item.CurrentPosition;
                item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
                item.AccelerationMs = accelerationMs;
                item.CurrentFrequency = InitialFrequency(item);
                item.DutyCycle = 0.5d;
                item.ElapsedMotionMs = 0;
                item.PulseFraction = 0d;
                item.Phase = 0d;
                item.OutputHigh = false;
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Accepts only HomeFast or HomeHigh jobs; HomeFast is the same mode as Home, so ZRN's job
    /// completes here.
    /// </summary>
    public bool CompleteHomeInstruction(int axis, int ownerKey)
    {
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            // The owner must match and the mode must be one of the two accepted homing modes;
            // otherwise nothing changes.
            if (item.OwnerKey != ownerKey ||
                item.Mode is not (VirtualPlcPulseCommandMode.HomeFast or VirtualPlcPulseCommandMode.HomeHigh))
            {
                return false;
            }

            // Completion makes the current spot position 0 and stops output. The caller keeps
            // ownership, and Done stays readable until the axis is released.
            item.CurrentPosition = 0;
            item.TargetPosition = 0;
            item.Busy = false;
            item.Done = true;
            item.Aborted = false;
            item.CurrentFrequency = 0;
            item.OutputHigh = false;
            return true;
        }
    }

    /// <summary>
    /// Starts an endless jog. Only the sign of direction counts, so 5 and 1 act the same, and zero
    /// is rejected.
    /// </summary>
    public bool TryStartDirectedContinuousInstruction(
        int axis,
        int ownerKey,
        VirtualPlcPulseCommandMode mode,
        int direction,
        int frequencyHz,
        int accelerationMs,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis) ||
            mode is not (VirtualPlcPulseCommandMode.Jog or VirtualPlcPulseCommandMode.SequenceJog) ||
            direction == 0 || frequencyHz <= 0 || accelerationMs < 0)
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey.HasValue && item.OwnerKey.Value != ownerKey)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            if (!item.OwnerKey.HasValue)
            {
                item.OwnerKey = ownerKey;
                item.IsLadderOwner = true;
                item.Mode = mode;
                item.Busy = true;
                item.Done = false;
                item.Aborted = false;
                item.Error = false;
                item.Continuous = true;
                // Any negative value becomes -1 and any positive value becomes +1, which Advance
                // multiplies by the whole pulse count.
                item.Direction = direction < 0 ? -1 : 1;
                item.TargetPosition = item.CurrentPosition;
                item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
                item.AccelerationMs = accelerationMs;
                item.CurrentFrequency = InitialFrequency(item);
                item.DutyCycle = 0.5d;
                item.ElapsedMotionMs = 0;
                item.PulseFraction = 0d;
                item.Phase = 0d;
                item.OutputHigh = false;
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    public bool TryUpdateDirectedInstruction(
        int axis,
        int ownerKey,
        int direction,
        int frequencyHz,
        int accelerationMs,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis) || direction == 0 || frequencyHz <= 0 || accelerationMs < 0)
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey != ownerKey ||
                item.Mode is not (VirtualPlcPulseCommandMode.Jog or VirtualPlcPulseCommandMode.SequenceJog))
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            var newDirection = direction < 0 ? -1 : 1;
            // A reversal is compared after normalising to ±1, so -3 and -1 count as the same
            // direction.
            var directionChanged = newDirection != item.Direction;
            item.Direction = newDirection;
            item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
            item.AccelerationMs = accelerationMs;
            // A reversal restarts the motion profile: elapsed time and any carried part-pulse are
            // dropped, and the axis drops back to the initial frequency.
            if (directionChanged)
            {
                item.ElapsedMotionMs = 0;
                item.PulseFraction = 0d;
                item.CurrentFrequency = InitialFrequency(item);
            }
            else
            {
                // Changing SPD by itself must not look like a fresh acceleration.
                item.CurrentFrequency = Math.Min(item.CurrentFrequency, item.DesiredFrequency);
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Ends an endless InterruptFeed run by turning it into a fixed-count move of postTriggerPulses
    /// beyond the current position, in the current direction.
    /// </summary>
    public bool TryTriggerInterruptFeed(int axis, int ownerKey, long postTriggerPulses,
        out VirtualPlcPulseCommandState state)
    {
        state = default;
        if (!IsValidAxis(axis) || postTriggerPulses < 0)
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey != ownerKey || item.Mode != VirtualPlcPulseCommandMode.InterruptFeed)
            {
                state = CaptureState(item, ownerKey);
                return false;
            }

            // Example: Direction -1 and 200 pulses give delta -200, so the target is 200 below the
            // current position.
            var postTriggerDelta = postTriggerPulses * item.Direction;
            // With Continuous cleared, ResolveFrequency now applies its deceleration cap toward
            // the new target. ElapsedMotionMs is kept, so there is no new acceleration phase.
            item.Continuous = false;
            item.TargetPosition = SaturatingAdd(item.CurrentPosition, postTriggerDelta);
            // A zero-pulse trigger finishes the job at once and stops output.
            item.Done = postTriggerPulses == 0;
            item.Busy = !item.Done;
            item.Aborted = false;
            if (item.Done)
            {
                item.CurrentFrequency = 0;
                item.OutputHigh = false;
            }

            state = CaptureState(item, ownerKey);
            return true;
        }
    }

    /// <summary>
    /// Presets the position counter. Out-of-range axis numbers are silently ignored.
    /// </summary>
    public void SetCurrentPosition(int axis, int position)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            item.CurrentPosition = position;
            // A free axis has its target moved with it, so later jobs start from a consistent
            // state. An owned axis keeps its target, so a running fixed-count job measures its
            // remaining distance from the new position.
            if (!item.OwnerKey.HasValue)
            {
                item.TargetPosition = position;
            }
        }
    }

    /// <summary>
    /// Reads state without changing it. An invalid axis yields the default state, with all flags
    /// false and all values zero.
    /// </summary>
    public VirtualPlcPulseCommandState GetInstructionState(int axis, int ownerKey)
    {
        if (!IsValidAxis(axis))
        {
            return default;
        }

        lock (_sync)
        {
            return CaptureState(_axes[axis], ownerKey);
        }
    }

    /// <summary>
    /// Stops motion and marks the job Done and Aborted while keeping ownership and position.
    /// Advance then skips the axis because Busy is false.
    /// </summary>
    public bool AbortInstruction(int axis, int ownerKey)
    {
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey != ownerKey)
            {
                return false;
            }

            item.Busy = false;
            item.Done = true;
            item.Aborted = true;
            item.CurrentFrequency = 0;
            item.OutputHigh = false;
            return true;
        }
    }

    /// <summary>
    /// Frees the axis only for its owner and keeps the position. Afterwards any owner may start a
    /// new job.
    /// </summary>
    public bool ReleaseInstruction(int axis, int ownerKey)
    {
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            if (item.OwnerKey != ownerKey)
            {
                return false;
            }

            Release(item);
            return true;
        }
    }

    /// <summary>
    /// The test is the ownership kind, not Busy, so finished and aborted ladder jobs are freed too,
    /// while manual jobs are left running.
    /// </summary>
    public void ReleaseAllInstructions()
    {
        lock (_sync)
        {
            foreach (var item in _axes)
            {
                if (item.IsLadderOwner)
                {
                    Release(item);
                }
            }
        }
    }

    /// <summary>
    /// Takes the axis without any ownership check, replacing whatever job was running.
    /// </summary>
    public void StartManual(int axis, int target, int frequencyHz, int direction)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            var item = _axes[axis];
            // A reserved key per axis, for example int.MinValue + 2 for axis 2. IsLadderOwner
            // false keeps ReleaseAllInstructions from freeing it.
            item.OwnerKey = int.MinValue + axis;
            item.IsLadderOwner = false;
            item.Mode = VirtualPlcPulseCommandMode.Manual;
            item.Busy = true;
            item.Done = false;
            item.Aborted = false;
            item.Error = false;
            item.Continuous = false;
            item.TargetPosition = target;
            // Direction comes from the caller and is not worked out from target, so Advance trusts
            // the two to agree.
            item.Direction = direction < 0 ? -1 : 1;
            item.DesiredFrequency = Math.Clamp(frequencyHz, 1, MaxFrequencyHz);
            // AccelerationMs 0 makes this job run at full speed from the first Advance.
            item.CurrentFrequency = item.DesiredFrequency;
            item.AccelerationMs = 0;
            item.DutyCycle = 0.5d;
            item.ElapsedMotionMs = 0;
            item.PulseFraction = 0d;
            item.Phase = 0d;
            item.OutputHigh = false;
        }
    }

    /// <summary>
    /// Frees the axis regardless of owner, including manual jobs.
    /// </summary>
    public void StopAxis(int axis)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            Release(_axes[axis]);
        }
    }

    /// <summary>
    /// Advances simulated pulse output of all busy axes. Fixed-count outputs stop
    /// precisely at their signed target.
    /// </summary>
    public void Advance(double elapsedMs)
    {
        // Zero, negative, NaN or infinite elapsed time is ignored and nothing changes.
        if (elapsedMs <= 0d || double.IsNaN(elapsedMs) || double.IsInfinity(elapsedMs))
        {
            return;
        }

        lock (_sync)
        {
            foreach (var item in _axes)
            {
                // Idle axes gather no time, phase or pulses.
                if (!item.Busy)
                {
                    continue;
                }

                // Elapsed time is added before ResolveFrequency is called, because the ramp reads
                // it.
                item.ElapsedMotionMs += elapsedMs;
                item.CurrentFrequency = ResolveFrequency(item);
                // Example: 1000 Hz over 2.5 ms gives 2.5 pulses.
                var rawPulses = (item.CurrentFrequency * elapsedMs) / 1000d;
                // Phase is the fraction of the current pulse period that has passed; only the
                // fractional part is kept.
                item.Phase = (item.Phase + rawPulses) % 1d;
                // The output is high during the first DutyCycle share of each period. With duty
                // 0.5, phase 0.3 is high and 0.7 is low; duty 0 is always low and duty 1 always
                // high.
                item.OutputHigh = item.DutyCycle >= 1d ||
                    (item.DutyCycle > 0d && item.Phase < item.DutyCycle);
                // Part-pulses carry over between calls. From 2.5 pulses, 2 are applied and 0.5 is
                // kept.
                item.PulseFraction += rawPulses;
                var wholePulses = (long)item.PulseFraction;
                // Less than one whole pulse so far: the position stays put and the remainder waits
                // for the next call.
                if (wholePulses <= 0)
                {
                    continue;
                }

                item.PulseFraction -= wholePulses;
                // Endless jobs have no target to check and only saturate at the int range.
                if (item.Continuous)
                {
                    item.CurrentPosition = SaturatingAdd(item.CurrentPosition, wholePulses * item.Direction);
                    continue;
                }

                // The step is capped by the remaining distance so the position cannot pass the
                // target. Remaining 1 with 2 whole pulses applies 1.
                var remaining = Math.Abs(item.TargetPosition - item.CurrentPosition);
                var applied = Math.Min(remaining, wholePulses);
                item.CurrentPosition = SaturatingAdd(item.CurrentPosition, applied * item.Direction);
                // Reaching or passing the target in the travel direction ends the job, and the
                // position is snapped exactly onto the target.
                if ((item.Direction >= 0 && item.CurrentPosition >= item.TargetPosition) ||
                    (item.Direction < 0 && item.CurrentPosition <= item.TargetPosition))
                {
                    item.CurrentPosition = item.TargetPosition;
                    item.Busy = false;
                    item.Done = true;
                    item.CurrentFrequency = 0;
                    item.OutputHigh = false;
                }
            }
        }
    }

    /// <summary>
    /// Unlike Release, this also zeroes positions and returns every axis to FixedCount mode, duty
    /// 0.5 and direction +1.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            foreach (var item in _axes)
            {
                item.Reset();
            }
        }
    }

    public VirtualPlcPulseAxisSnapshot[] CaptureSnapshots()
    {
        lock (_sync)
        {
            // Snapshots are listed in axis order, with positions clamped into int range.
            return _axes.Select(item => new VirtualPlcPulseAxisSnapshot(
                item.Axis,
                item.Busy,
                item.Done,
                item.Error,
                ClampToInt(item.CurrentPosition),
                ClampToInt(item.TargetPosition),
                item.CurrentFrequency,
                item.Direction)).ToArray();
        }
    }

    /// <summary>
    /// Ramp modes with an acceleration time start at a tenth of the target speed, never below 1 Hz.
    /// For example 5000 Hz starts at 500 Hz, while 5 Hz gives 0, which is raised to 1. This value
    /// only shows in state until the first Advance replaces it.
    /// </summary>
    private static int InitialFrequency(AxisState item)
    {
        if (!UsesRamp(item.Mode) || item.AccelerationMs <= 0)
        {
            return item.DesiredFrequency;
        }

        return Math.Clamp(item.DesiredFrequency / 10, 1, item.DesiredFrequency);
    }

    /// <summary>
    /// The frequency is the target speed scaled by the lesser of acceleration progress and distance
    /// progress, so an axis speeds up over time and slows down near its target.
    /// </summary>
    private static int ResolveFrequency(AxisState item)
    {
        if (!UsesRamp(item.Mode) || item.AccelerationMs <= 0)
        {
            return item.DesiredFrequency;
        }

        // Example: 25 ms into a 100 ms acceleration gives progress 0.25.
        var accelerationProgress = Math.Min(1d, item.ElapsedMotionMs / item.AccelerationMs);
        var distanceProgress = 1d;
        if (!item.Continuous)
        {
            // Deterministic deceleration cap that cannot overshoot the requested target.
            var remaining = Math.Abs(item.TargetPosition - item.CurrentPosition);
            // This is the number of pulses a linear ramp from full speed to zero covers in
            // AccelerationMs, f·(a/1000)/2. For 10,000 Hz and 100 ms that is 500 pulses, so with
            // 250 remaining the speed falls to 5000 Hz.
            var decelerationPulses = Math.Max(1d, item.DesiredFrequency * item.AccelerationMs / 2000d);
            distanceProgress = Math.Min(1d, remaining / decelerationPulses);
        }

        // The 1/DesiredFrequency floor keeps the result at 1 Hz or more, so a fixed-count job near
        // its target still moves and finishes.
        var progress = Math.Max(1d / item.DesiredFrequency, Math.Min(accelerationProgress, distanceProgress));
        return Math.Clamp((int)Math.Round(item.DesiredFrequency * progress), 1, item.DesiredFrequency);
    }

    /// <summary>
    /// Lists the modes that get acceleration and deceleration; in every other mode the frequency is
    /// DesiredFrequency at once.
    /// </summary>
    private static bool UsesRamp(VirtualPlcPulseCommandMode mode) =>
        mode == VirtualPlcPulseCommandMode.Ramp ||
        mode is VirtualPlcPulseCommandMode.AbsolutePosition or VirtualPlcPulseCommandMode.RelativePosition or
            VirtualPlcPulseCommandMode.HomeFast or VirtualPlcPulseCommandMode.HomeHigh or VirtualPlcPulseCommandMode.InterruptFeed;

    /// <summary>
    /// OwnedByCaller compares a nullable key, so a free axis reports false; the positional second
    /// argument reports whether anyone owns it.
    /// </summary>
    private static VirtualPlcPulseCommandState CaptureState(AxisState item, int ownerKey) =>
        new(
            OwnedByCaller: item.OwnerKey == ownerKey,
            item.OwnerKey.HasValue,
            Busy: item.Busy,
            Done: item.Done,
            Aborted: item.Aborted,
            Error: item.Error,
            OutputHigh: item.OutputHigh,
            CurrentPosition: ClampToInt(item.CurrentPosition),
            TargetPosition: ClampToInt(item.TargetPosition),
            CurrentFrequency: item.CurrentFrequency,
            Direction: item.Direction);

    /// <summary>
    /// The sign gives direction and the magnitude gives speed, capped at MaxFrequencyHz. For
    /// example -3000 sets Direction -1 at 3000 Hz, and 300,000 becomes 200,000.
    /// </summary>
    private static void ApplySignedVelocity(AxisState item, int signedFrequencyHz)
    {
        // Widening to long first keeps Math.Abs from overflowing on int.MinValue.
        var magnitude = Math.Abs((long)signedFrequencyHz);
        // Zero keeps the previous direction and makes the axis idle (Busy false) while it stays
        // owned.
        if (signedFrequencyHz != 0)
        {
            item.Direction = signedFrequencyHz < 0 ? -1 : 1;
        }

        item.DesiredFrequency = (int)Math.Min(MaxFrequencyHz, magnitude);
        item.CurrentFrequency = item.DesiredFrequency;
        item.Busy = item.CurrentFrequency > 0;
        item.Done = false;
        item.Aborted = false;
        if (!item.Busy)
        {
            item.OutputHigh = false;
        }
    }

    /// <summary>
    /// Frees the axis but keeps CurrentPosition, Mode, Direction, DutyCycle and ElapsedMotionMs;
    /// the target is set to the current position.
    /// </summary>
    private static void Release(AxisState item)
    {
        item.OwnerKey = null;
        item.IsLadderOwner = false;
        item.Busy = false;
        item.Done = false;
        item.Aborted = false;
        item.Error = false;
        item.Continuous = false;
        item.CurrentFrequency = 0;
        item.DesiredFrequency = 0;
        item.AccelerationMs = 0;
        item.TargetPosition = item.CurrentPosition;
        item.PulseFraction = 0d;
        item.Phase = 0d;
        item.OutputHigh = false;
    }

    /// <summary>
    /// Adds on long values but saturates at the int range, so positions always fit later ClampToInt
    /// casts. For example int.MaxValue - 5 plus 10 gives int.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long value, long delta)
    {
        if (delta > 0 && value > int.MaxValue - delta)
        {
            return int.MaxValue;
        }

        if (delta < 0 && value < int.MinValue - delta)
        {
            return int.MinValue;
        }

        return value + delta;
    }

    private static int ClampToInt(long value) => (int)Math.Clamp(value, int.MinValue, int.MaxValue);

    private static bool IsValidAxis(int axis) => axis is >= 0 and < AxisCount;

    /// <summary>
    /// Mutable state of one axis; it is only read or written under the bank's lock.
    /// </summary>
    private sealed class AxisState
    {
        public AxisState(int axis)
        {
            Axis = axis;
        }

        public int Axis { get; }
        /// <summary>
        /// Null means the axis is free and any caller can start a job.
        /// </summary>
        public int? OwnerKey { get; set; }

        /// <summary>
        /// Distinguishes ladder instruction jobs from manual jobs; only ladder jobs
        /// are released by <see cref="ReleaseAllInstructions"/>.
        /// </summary>
        public bool IsLadderOwner { get; set; }
        public VirtualPlcPulseCommandMode Mode { get; set; }
        public bool Busy { get; set; }
        public bool Done { get; set; }
        public bool Aborted { get; set; }
        public bool Error { get; set; }
        /// <summary>
        /// When true, Advance ignores TargetPosition and keeps moving.
        /// </summary>
        public bool Continuous { get; set; }
        /// <summary>
        /// Positions are long for intermediate sums, but SaturatingAdd and the start methods keep
        /// them within int range.
        /// </summary>
        public long CurrentPosition { get; set; }
        public long TargetPosition { get; set; }
        public int CurrentFrequency { get; set; }
        public int DesiredFrequency { get; set; }
        /// <summary>
        /// Always ±1 once set by this class, and multiplied by pulse counts.
        /// </summary>
        public int Direction { get; set; } = 1;
        public int AccelerationMs { get; set; }
        /// <summary>
        /// A fraction of one period, kept between 0 and 1 by the clamps in the start and update
        /// methods.
        /// </summary>
        public double DutyCycle { get; set; } = 0.5d;
        public double ElapsedMotionMs { get; set; }
        /// <summary>
        /// The carried part-pulse, below 1 after each Advance that applies whole pulses.
        /// </summary>
        public double PulseFraction { get; set; }
        /// <summary>
        /// Position within the current pulse period, from 0 up to but not including 1.
        /// </summary>
        public double Phase { get; set; }
        public bool OutputHigh { get; set; }

        public void Reset()
        {
            OwnerKey = null;
            IsLadderOwner = false;
            // FixedCount is the idle mode that Reset returns to.
            Mode = VirtualPlcPulseCommandMode.FixedCount;
            Busy = false;
            Done = false;
            Aborted = false;
            Error = false;
            Continuous = false;
            CurrentPosition = 0;
            TargetPosition = 0;
            CurrentFrequency = 0;
            DesiredFrequency = 0;
            Direction = 1;
            AccelerationMs = 0;
            DutyCycle = 0.5d;
            ElapsedMotionMs = 0d;
            PulseFraction = 0d;
            Phase = 0d;
            OutputHigh = false;
        }
    }
}
