/*
 * Simulates a bank of high-speed counters, one per axis, with every piece of per-axis state held
 * in a private Resource and guarded by a single lock. Counts change through InjectEdge, or through
 * CaptureInputLevel when a sampled input level changes. Both also queue rising and falling
 * interrupt edges, which DrainInterruptEdges reads and clears. Density mode lets the first caller
 * of TryGetDensityState claim an axis under an owner offset, and only that owner can later update
 * or release it. ApplyToMemory copies each count into a 32-bit counter starting at C235, and
 * writes a reached flag where the firmware map has a bit for it.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal sealed class VirtualPlcHighSpeedCounterBank
{
    /// <summary>
    /// Counter number that axis 0 maps to in ApplyToMemory.
    /// </summary>
    private const int FirstHighSpeedCounter = 235;

    private readonly Resource[] _resources;
    /// <summary>
    /// One lock for the whole bank, so a drain or snapshot sees all axes at a single moment.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Zero gives an empty bank in which every axis is rejected; a negative count makes
    /// Enumerable.Range throw.
    /// </summary>
    public VirtualPlcHighSpeedCounterBank(int count)
    {
        _resources = Enumerable
            .Range(0, count)
            .Select(_ => new Resource())
            .ToArray();
    }

    public int Count => _resources.Length;

    /// <summary>
    /// Unlike ResetRuntimeState, this also zeroes Current; both drop density claims and interrupt
    /// tracking, and both keep Target.
    /// </summary>
    public void ClearValues()
    {
        lock (_sync)
        {
            foreach (var resource in _resources)
            {
                resource.Current = 0;
                resource.PendingEdges = 0;
                ClearInterruptRuntime(resource);
                ClearRuntime(resource);
            }
        }
    }

    public void ResetRuntimeState()
    {
        lock (_sync)
        {
            foreach (var resource in _resources)
            {
                resource.PendingEdges = 0;
                ClearInterruptRuntime(resource);
                ClearRuntime(resource);
            }
        }
    }

    /// <summary>
    /// Out-of-range axes are ignored without error, as in the other per-axis methods.
    /// </summary>
    public void SetTarget(int axis, int value)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            _resources[axis].Target = value;
        }
    }

    public void ClearCurrent(int axis)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            _resources[axis].Current = 0;
        }
    }

    public bool TryGetCurrent(int axis, out int value)
    {
        value = 0;
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            value = _resources[axis].Current;
            return true;
        }
    }

    /// <summary>
    /// A negative direction counts down and anything else counts up; PendingEdges grows either way.
    /// Example: edges +1, +1, -1 leave Current up by 1, two rising, one falling and PendingEdges 3.
    /// </summary>
    public void InjectEdge(int axis, int direction)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            var resource = _resources[axis];
            if (direction < 0)
            {
                resource.Current--;
                resource.PendingFallingInterruptEdges++;
            }
            else
            {
                resource.Current++;
                resource.PendingRisingInterruptEdges++;
            }
            resource.PendingEdges++;
        }
    }

    /// <summary>
    /// The first call on an axis only records the baseline level, so no edge is counted. After
    /// that, only a change of level does anything, and a falling level queues an interrupt edge
    /// without touching Current. PendingEdges is never changed here.
    /// </summary>
    public void CaptureInputLevel(int axis, bool level, int direction)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            var resource = _resources[axis];
            if (!resource.InterruptInputKnown)
            {
                resource.InterruptInputKnown = true;
                resource.InterruptLastInput = level;
                return;
            }
            if (resource.InterruptLastInput == level)
            {
                return;
            }

            resource.InterruptLastInput = level;
            if (level)
            {
                // A rising edge of the input is also one count of its counter, down when direction
                // is negative.
                resource.Current += direction < 0 ? -1 : 1;
                resource.PendingRisingInterruptEdges++;
            }
            else
            {
                resource.PendingFallingInterruptEdges++;
            }
        }
    }

    /// <summary>
    /// Returns one snapshot per axis, zero counts included, and clears the counts inside the same
    /// lock, so an edge arriving afterwards lands in the next drain.
    /// </summary>
    public VirtualPlcInterruptEdgeSnapshot[] DrainInterruptEdges()
    {
        lock (_sync)
        {
            var snapshots = new VirtualPlcInterruptEdgeSnapshot[_resources.Length];
            for (var axis = 0; axis < _resources.Length; axis++)
            {
                var resource = _resources[axis];
                snapshots[axis] = new VirtualPlcInterruptEdgeSnapshot(
                    axis,
                    resource.PendingRisingInterruptEdges,
                    resource.PendingFallingInterruptEdges);
                resource.PendingRisingInterruptEdges = 0;
                resource.PendingFallingInterruptEdges = 0;
            }

            return snapshots;
        }
    }

    /// <summary>
    /// Read-and-clear: a second call with no new edges returns 0, as does an invalid axis.
    /// </summary>
    public int ConsumePendingEdges(int axis)
    {
        if (!IsValidAxis(axis))
        {
            return 0;
        }

        lock (_sync)
        {
            var count = _resources[axis].PendingEdges;
            _resources[axis].PendingEdges = 0;
            return count;
        }
    }

    /// <summary>
    /// An axis in mode None is claimed for density by this owner offset. Later calls succeed only
    /// with the same offset. Example: after offset 8 claims axis 1, a call with offset 12 returns
    /// false until ReleaseDensity(1, 8) runs.
    /// </summary>
    public bool TryGetDensityState(
        int axis,
        int ownerOffsetBytes,
        out VirtualPlcHighSpeedDensityState state)
    {
        state = default;
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var resource = _resources[axis];
            if (resource.Mode == VirtualPlcHighSpeedCounterMode.None)
            {
                resource.Mode = VirtualPlcHighSpeedCounterMode.Density;
                resource.OwnerOffsetBytes = ownerOffsetBytes;
            }
            else if (resource.Mode != VirtualPlcHighSpeedCounterMode.Density ||
                     resource.OwnerOffsetBytes != ownerOffsetBytes)
            {
                return false;
            }

            state = new VirtualPlcHighSpeedDensityState(
                resource.DensityActive,
                resource.DensityLastInput,
                resource.DensityEdgeCount,
                resource.DensityElapsedMs);
            return true;
        }
    }

    /// <summary>
    /// Never claims an axis; writes succeed only for the owner already recorded by
    /// TryGetDensityState.
    /// </summary>
    public bool UpdateDensityState(
        int axis,
        int ownerOffsetBytes,
        VirtualPlcHighSpeedDensityState state)
    {
        if (!IsValidAxis(axis))
        {
            return false;
        }

        lock (_sync)
        {
            var resource = _resources[axis];
            if (resource.Mode != VirtualPlcHighSpeedCounterMode.Density ||
                resource.OwnerOffsetBytes != ownerOffsetBytes)
            {
                return false;
            }

            resource.DensityActive = state.Active;
            resource.DensityLastInput = state.LastInput;
            resource.DensityEdgeCount = state.EdgeCount;
            resource.DensityElapsedMs = state.ElapsedMs;
            return true;
        }
    }

    /// <summary>
    /// A call by a non-owner is a no-op. The owner's release resets only the density fields,
    /// leaving Current, Target and pending edges as they are.
    /// </summary>
    public void ReleaseDensity(int axis, int ownerOffsetBytes)
    {
        if (!IsValidAxis(axis))
        {
            return;
        }

        lock (_sync)
        {
            var resource = _resources[axis];
            if (resource.Mode == VirtualPlcHighSpeedCounterMode.Density &&
                resource.OwnerOffsetBytes == ownerOffsetBytes)
            {
                ClearRuntime(resource);
            }
        }
    }

    /// <summary>
    /// Axes in density mode keep their pending edges so their owner can still collect them with
    /// ConsumePendingEdges.
    /// </summary>
    public void DiscardPendingEdges()
    {
        lock (_sync)
        {
            foreach (var resource in _resources)
            {
                if (resource.Mode != VirtualPlcHighSpeedCounterMode.Density)
                {
                    resource.PendingEdges = 0;
                }
            }
        }
    }

    /// <summary>
    /// Reached needs a nonzero target: target 100 with current 100 is reached, while target 0 is
    /// never reached. The last argument is always 0.
    /// </summary>
    public VirtualPlcCounterSnapshot[] CaptureSnapshots()
    {
        lock (_sync)
        {
            return _resources
                .Select((resource, axis) => new VirtualPlcCounterSnapshot(
                    axis,
                    resource.Current,
                    resource.Target,
                    resource.Target != 0 && resource.Current >= resource.Target,
                    0d))
                .ToArray();
        }
    }

    /// <summary>
    /// Snapshots are taken under the lock, then memory is written outside it, so the written values
    /// belong to one consistent moment.
    /// </summary>
    public void ApplyToMemory(VirtualPlcMemory memory)
    {
        ArgumentNullException.ThrowIfNull(memory);
        var snapshots = CaptureSnapshots();
        for (var axis = 0; axis < snapshots.Length; axis++)
        {
            var snapshot = snapshots[axis];
            // Counters are consecutive from C235, e.g. axis 2 goes to C237.
            var counter = FirstHighSpeedCounter + axis;
            memory.SetCounter32(counter, snapshot.Current);
            // The reached flag is written only where the firmware map has a bit for that counter.
            if (VirtualPlcFirmwareMap.TryGetCounterBitAddress(counter, out var bitAddress))
            {
                memory.SetFirmwareBit(bitAddress, snapshot.Reached);
            }
        }
    }

    /// <summary>
    /// Guards every per-axis method against indexing past the array.
    /// </summary>
    private bool IsValidAxis(int axis)
    {
        return axis >= 0 && axis < _resources.Length;
    }

    /// <summary>
    /// Returns the axis to unclaimed mode with owner -1, the same state a new Resource starts in.
    /// </summary>
    private static void ClearRuntime(Resource resource)
    {
        resource.Mode = VirtualPlcHighSpeedCounterMode.None;
        resource.OwnerOffsetBytes = -1;
        resource.DensityActive = false;
        resource.DensityLastInput = false;
        resource.DensityEdgeCount = 0;
        resource.DensityElapsedMs = 0d;
    }

    /// <summary>
    /// Clearing InterruptInputKnown makes the next CaptureInputLevel set a new baseline instead of
    /// reporting an edge.
    /// </summary>
    private static void ClearInterruptRuntime(Resource resource)
    {
        resource.InterruptInputKnown = false;
        resource.InterruptLastInput = false;
        resource.PendingRisingInterruptEdges = 0;
        resource.PendingFallingInterruptEdges = 0;
    }

    /// <summary>
    /// Mutable per-axis state; it is touched only under the bank's lock.
    /// </summary>
    private sealed class Resource
    {
        public int Current { get; set; }
        public int Target { get; set; }
        public int PendingEdges { get; set; }
        public bool InterruptInputKnown { get; set; }
        public bool InterruptLastInput { get; set; }
        public int PendingRisingInterruptEdges { get; set; }
        public int PendingFallingInterruptEdges { get; set; }
        public VirtualPlcHighSpeedCounterMode Mode { get; set; }
        /// <summary>
        /// -1 means no owner, and it matches what ClearRuntime restores.
        /// </summary>
        public int OwnerOffsetBytes { get; set; } = -1;
        public bool DensityActive { get; set; }
        public bool DensityLastInput { get; set; }
        public int DensityEdgeCount { get; set; }
        public double DensityElapsedMs { get; set; }
    }
}
