/*
 * Simulates a PLC: it holds a program area, a parameter area and register memory, and runs a
 * loaded program one scan at a time. A program arrives either whole through LoadProgram or in
 * blocks through BeginProgramDownload, WriteProgramBlock and CommitProgramDownload. The download
 * blocks are staged in a separate buffer until commit, which parses and compiles them into an
 * executor. Run and Stop switch the running flag and rewrite status flags, and ScanOnce drives
 * OnScanTimer, which refreshes clock, analog, high-speed-counter and pulse-axis registers around
 * each program scan. Engine fields are guarded by SyncRoot, and multi-register writes to Memory
 * are bracketed by BeginUpdate/EndUpdate.
 */
using System.Diagnostics;
using System.Globalization;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public sealed class VirtualPlcEngine : IDisposable
{
    /// <summary>
    /// Size in bytes of both the committed program buffer and every staged download buffer;
    /// LoadProgram rejects larger images.
    /// </summary>
    public const int ProgramCapacity = 256 * 1024;
    public const int ParameterCapacity = 16 * 1024;
    /// <summary>
    /// Byte count of the fixed header that ApplyFirmwareProgramHeader writes; parsing of a loaded
    /// image starts after it, and a fresh download starts with its length at this value.
    /// </summary>
    private const int FirmwareProgramHeaderLength = 92;
    /// <summary>
    /// Header length plus the two-byte word that ResetProgramBufferToFirmwareDefaults writes right
    /// after the header at offset 92.
    /// </summary>
    private const int FirmwareBlankProgramMarkerLength = 94;
    /// <summary>
    /// Indexed by pulse axis number; StopPulseRuntime clears the M flag at each entry and the flag
    /// eight above it.
    /// </summary>
    private static readonly int[] PulseStatusBaseM = [8340, 8350, 8360, 8370, 8440, 8450];
    /// <summary>
    /// Indexed by pulse axis number; each entry is the low word of a signed 32-bit position, with
    /// the high word in the next D register.
    /// </summary>
    private static readonly int[] PulsePositionD = [8340, 8350, 8360, 8370, 8440, 8450];
    /// <summary>
    /// Restarted by Run and paused by Stop; its elapsed time drives the M8011–M8014 clock bits and
    /// the uptime in snapshots.
    /// </summary>
    private readonly Stopwatch _uptime = new();
    /// <summary>
    /// Committed program image served by ReadProgramBlock. Downloads write into pendingProgram
    /// instead, so reads during a download still return the previous program.
    /// </summary>
    private readonly byte[] _programBuffer = new byte[ProgramCapacity];
    private readonly byte[] _parameterBuffer = new byte[ParameterCapacity];
    /// <summary>
    /// Raw values for eight analog channels, set from outside and converted into D8030 onward by
    /// ApplyAnalog on each scan.
    /// </summary>
    private readonly ushort[] _analogRawInputs = new ushort[8];
    private readonly VirtualPlcHighSpeedCounterBank _highSpeedCounters = new(6);
    private readonly VirtualPlcSpecialModuleBank _specialModules = new();
    private readonly VirtualPlcHexKeyBank _hexKeys = new();
    private readonly VirtualPlcPulseAxisBank _pulseAxes;
    /// <summary>
    /// Non-null only between BeginProgramDownload and commit, abort or clear; its presence blocks
    /// Run.
    /// </summary>
    private byte[]? pendingProgram;
    /// <summary>
    /// High-water mark of bytes written into pendingProgram, never below the header length while a
    /// download is open.
    /// </summary>
    private int pendingLength;

    private bool _disposed;
    private bool _running;
    private long _scanCount;
    /// <summary>
    /// Timestamp of the previous scan, used to measure scan time; zero means no scan has been timed
    /// yet, which OnScanTimer treats as 10 ms.
    /// </summary>
    private long _lastScanTicks;
    /// <summary>
    /// Together with _rtcBaseTicks this defines the virtual clock: the current time is this value
    /// plus the Stopwatch time elapsed since _rtcBaseTicks.
    /// </summary>
    private DateTime _rtcBaseTime;
    private long _rtcBaseTicks;
    private int _programLength;
    private VirtualPlcProgramImage? _programImage;
    private VirtualPlcProgramExecutor? _programExecutor;

    public VirtualPlcEngine(int instanceNumber = 1)
    {
        // The clock base must be set before InitializePowerOnRegisters, which reads the virtual
        // clock to seed the D8013–D8019 registers.
        _rtcBaseTime = DateTime.Now;
        _rtcBaseTicks = Stopwatch.GetTimestamp();
        // Memory is handed the same SyncRoot object the engine locks on.
        Memory = new VirtualPlcMemory(SyncRoot);
        _pulseAxes = new VirtualPlcPulseAxisBank();
        ResetProgramBufferToFirmwareDefaults();
        InitializePowerOnRegisters();
        SetInstanceNetworkDefaults(instanceNumber);
    }

    public void SetInstanceNetworkDefaults(int instanceNumber)
    {
        // Accepts 1 to 16; the number becomes the last byte of the default local IP in D7005.
        if (instanceNumber is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(instanceNumber));
        }

        lock (_sync)
        {
            // Sixteen values written to D7002 through D7017 in order; for instance 3 this gives
            // 127, 0, 0, 3 in D7002–D7005.
            int[] values =
            [
                127, 0, 0, instanceNumber,          // 7002..7005：本机 IP
                0xFF, 0x00, 0x00, 0x00,             // 7006..7009：子网掩码
                127, 0, 0, 1,                       // 7010..7013：网关
                127, 0, 0, 1                        // 7014..7017：测试 PC IP
            ];
            for (int i = 0; i < values.Length; i++)
            {
                Memory.SetDRegister(7002 + i, (ushort)values[i]);
            }
        }
    }

    internal bool DownloadInProgress => pendingProgram is not null;

    internal byte[] CaptureParameterImage()
    {
        lock (_sync)
        {
            // Returns a copy, so the caller can keep it while later WriteParameterBlock calls
            // change the live buffer.
            return (byte[])_parameterBuffer.Clone();
        }
    }

    private object _sync => SyncRoot;

    public object SyncRoot { get; } = new();

    public VirtualPlcMemory Memory { get; }

    internal IVirtualPlcCommunicationRuntime? CommunicationRuntime { get; set; }

    public event EventHandler? StateChanged;

    public bool IsRunning
    {
        get { lock (_sync) return _running; }
    }

    public string? LastFault { get; private set; }

    public object? DownloadOwner { get; set; }

    public VirtualPlcProgramImage? ProgramImage
    {
        get { lock (_sync) return _programImage; }
    }

    public int ProgramLength
    {
        get { lock (_sync) return _programLength; }
    }

    public double LastExecutionMilliseconds { get; private set; }

    public void Run()
    {
        // The executor is taken under the lock but reset after the lock is released.
        VirtualPlcProgramExecutor? executor;
        lock (_sync)
        {
            // Calling Run while already running does nothing, so scan count and clock bits are not
            // reset.
            if (_running)
            {
                return;
            }

            if (pendingProgram is not null)
            {
                throw new InvalidOperationException("程序正在下载，不能 RUN。");
            }
            if (_programExecutor is null)
            {
                throw new InvalidOperationException("请先下载可执行程序。");
            }

            // Resetting the scan count makes the next scan number 1, which is what sets M8002 for
            // exactly one scan in OnScanTimer.
            _running = true;
            _scanCount = 0;
            // Starting the scan timer here means the first scan after Run measures its time from
            // this moment rather than using the 10 ms default.
            _lastScanTicks = Stopwatch.GetTimestamp();
            _uptime.Restart();
            _highSpeedCounters.ResetRuntimeState();
            executor = _programExecutor;
        }
        executor?.ResetRuntimeState();

        Memory.BeginUpdate();
        try
        {
            // Run writes 9 to this raw byte, while Stop and power-on write 10.
            Memory.SetRawByte(480, 9);
            Memory.SetM(8000, true);
            Memory.SetM(8001, false);
            Memory.SetM(8002, true);
            Memory.SetM(8003, false);
            Memory.SetM(8037, false);
            Memory.SetDRegister(8010, 0);
            // D8011 tracks the minimum scan time and D8012 the maximum; starting them at 0xFFFF
            // and 0 lets the first measured scan replace both.
            Memory.SetDRegister(8011, 0xFFFF);
            Memory.SetDRegister(8012, 0);
        }
        finally
        {
            Memory.EndUpdate();
        }

        // Listeners and the communication runtime are notified after the memory update has been
        // closed with EndUpdate.
        StateChanged?.Invoke(this, EventArgs.Empty);
        CommunicationRuntime?.ResetLadderTransactions();
    }

    public void Stop()
    {
        lock (_sync)
        {
            // Stop is also called while the lock is already held (from downloads, clear and
            // ScanOnce); the lock is re-entrant, so this does not block.
            _running = false;
            _uptime.Stop();
        }

        Memory.BeginUpdate();
        try
        {
            Memory.SetM(8000, false);
            Memory.SetM(8001, true);
            Memory.SetM(8002, false);
            Memory.SetM(8003, true);
            Memory.SetM(8037, true);
            Memory.SetM(8011, false);
            Memory.SetM(8014, false);
            Memory.SetM(8012, false);
            Memory.SetM(8013, false);
            Memory.SetM(8161, false);
            Memory.SetRawByte(480, 10);
            // Every output Y is forced off on stop, not only the pulse outputs.
            for (int i = 0; i < VirtualPlcMemory.YCount; i++)
            {
                Memory.SetOutput(i, false);
            }

            // Also stops every pulse axis and clears its outputs and status flags; see
            // StopPulseRuntime.
            StopPulseRuntime();
        }
        finally
        {
            Memory.EndUpdate();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        CommunicationRuntime?.ResetLadderTransactions();
    }

    public void ClearMemory()
    {
        // The running state is read first so the engine can restart after the reset; Run then
        // rewrites the run flags that Memory.Reset and InitializePowerOnRegisters leave in the
        // stopped state.
        bool wasRunning = IsRunning;
        lock (_sync)
        {
            _running = false;
        }

        // Clears memory, analog inputs, counter values, pulse axes, special modules and hex keys,
        // then reapplies the power-on register defaults; the loaded program itself is kept.
        Memory.Reset();
        Array.Clear(_analogRawInputs);
        _highSpeedCounters.ClearValues();
        InitializePowerOnRegisters();
        _pulseAxes.Reset();
        _specialModules.Reset();
        _hexKeys.Reset();
        if (wasRunning)
        {
            Run();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void LoadProgram(byte[] bytes, string source)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The size check runs before anything is stopped or changed, so an oversized image leaves
        // the engine as it was.
        if (bytes.Length > ProgramCapacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bytes),
                "Program image is larger than the virtual PLC program area.");
        }

        // Pulse axes are stopped before parsing, so they stay stopped even when parsing or
        // compiling then throws.
        StopPulseRuntime();

        byte[] program = (byte[])bytes.Clone();
        // Analysis starts after the 92-byte header; Analyze and Compile run before the lock, and
        // if either throws, the previous program, buffer and executor remain in place.
        VirtualPlcProgramAnalysis analysis = VirtualPlcProgramParser.Analyze(
            bytes,
            FirmwareProgramHeaderLength);
        VirtualPlcProgramExecutor executor = VirtualPlcProgramExecutor.Compile(program, analysis);
        executor.PulseAxes = _pulseAxes;
        executor.SpecialModules = _specialModules;
        executor.HexKeys = _hexKeys;
        string? programComment = null;
        lock (_sync)
        {
            // The buffer is refilled with firmware defaults first, so bytes past the new program
            // keep their blank values rather than leftovers of a longer previous program.
            ResetProgramBufferToFirmwareDefaults();
            Buffer.BlockCopy(program, 0, _programBuffer, 0, program.Length);
            _programLength = program.Length;
            // The program comment is always null here.
            _programImage = new VirtualPlcProgramImage(program, source, DateTime.Now, analysis, programComment);
            _programExecutor = executor;
        }
        // D8060 holds the program length in bytes, capped at 65535; a 70000-byte image stores
        // 65535.
        Memory.SetDRegister(8060, (ushort)Math.Min(65535, bytes.Length));
        StateChanged?.Invoke(this, EventArgs.Empty);
        CommunicationRuntime?.ResetLadderTransactions();
    }

    public void BeginProgramDownload()
    {
        lock (_sync)
        {
            // A download always stops the PLC first; Run refuses to start until the download is
            // committed, aborted or cleared.
            Stop();
            pendingProgram = new byte[ProgramCapacity];
            // The staging buffer starts blank (0xFF) with the firmware header, and its length
            // starts at the header length, so committing with no writes loads just the header.
            Array.Fill(pendingProgram, (byte)0xFF);
            ApplyFirmwareProgramHeader(pendingProgram);
            pendingLength = FirmwareProgramHeaderLength;
        }
    }

    public void AbortProgramDownload()
    {
        lock (_sync)
        {
            pendingProgram = null;
            pendingLength = 0;
            // Abort also releases DownloadOwner; commit leaves it unchanged.
            DownloadOwner = null;
            Stop();
        }
    }

    public byte[] ReadProgramBlock(int offset, int length)
    {
        // Offset plus length must stay within the 256 KiB program area; a zero length returns an
        // empty array.
        if (offset < 0 || length < 0 || offset + length > ProgramCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        byte[] result = new byte[length];
        lock (_sync)
        {
            Buffer.BlockCopy(_programBuffer, offset, result, 0, length);
        }
        return result;
    }

    public void WriteProgramBlock(int offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > ProgramCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        lock (_sync)
        {
            // Blocks are accepted only between BeginProgramDownload and commit or abort.
            if (pendingProgram is null)
            {
                throw new InvalidOperationException("程序写入尚未开始。");
            }

            data.CopyTo(pendingProgram.AsSpan(offset, data.Length));
            // The length is a high-water mark: writing bytes 92–191 and then bytes 0–9 leaves
            // pendingLength at 192.
            pendingLength = Math.Max(pendingLength, offset + data.Length);
        }
        // ProgramLength is the committed length, not pendingLength.
        Memory.SetDRegister(8060, (ushort)Math.Min(65535, ProgramLength));
    }

    public void CommitProgramDownload(string source)
    {
        lock (_sync)
        {
            // Commit without an open download does nothing.
            if (pendingProgram is null)
            {
                return;
            }

            try
            {
                // Only the first pendingLength bytes are loaded; LoadProgram locks again
                // re-entrantly.
                LoadProgram(pendingProgram[..pendingLength], source);
            }
            finally
            {
                // The staged buffer is discarded even when LoadProgram throws, so a failed commit
                // also ends the download and the exception reaches the caller.
                pendingProgram = null;
                pendingLength = 0;
            }
        }
    }

    public void ClearProgram(string source)
    {
        lock (_sync)
        {
            Stop();
            pendingProgram = null;
            pendingLength = 0;
            // The buffer returns to its blank state and the executor is cleared, so Run throws
            // until a new program is loaded; no StateChanged is raised here.
            ResetProgramBufferToFirmwareDefaults();
            _programLength = 0;
            _programImage = null;
            _programExecutor = null;
        }
    }

    public static void ValidateLogic(byte[] logic)
    {
        // Unlike LoadProgram, analysis starts at offset 0, so this takes bare logic without the
        // firmware header.
        VirtualPlcProgramAnalysis analysis = VirtualPlcProgramParser.Analyze(
            logic,
            0);
        // The parse must consume every byte and the array may hold at most 64000 bytes (32000
        // two-byte steps); a partial parse or longer input throws FormatException.
        if (analysis.LogicByteLength != logic.Length || logic.Length > 32_000 * 2)
        {
            throw new FormatException("程序必须为不超过 32000 步、以 END 结束的完整逻辑字流。");
        }

        // The compiled executor is discarded; only a compile exception matters here.
        _ = VirtualPlcProgramExecutor.Compile(logic, analysis);
    }

    /// <summary>
    /// With step set, the program runs this one scan even while stopped (the host's "step").
    /// </summary>
    public void ScanOnce(bool step = false)
    {
        // The whole scan runs under the lock; the nested locks in OnScanTimer and its helpers
        // re-enter it.
        lock (_sync)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                OnScanTimer(step);
            }
            catch (Exception exception)
            {
                // Any exception from a scan stops the PLC, stores its message and sets M8067,
                // which ResetFault clears.
                LastFault = exception.Message;
                Memory.SetM(8067, true);
                Stop();
            }

            // Measured even for a failed scan, so it covers the time up to the fault.
            LastExecutionMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        }
    }

    public void ResetFault()
    {
        lock (_sync)
        {
            LastFault = null;
            // Clears eight flags, M8061 through M8068, and nine registers, D8061 through D8069.
            for (int flag = 8061; flag <= 8068; flag++)
            {
                Memory.SetM(flag, false);
            }
            for (int register = 8061; register <= 8069; register++)
            {
                Memory.SetDRegister(register, 0);
            }
        }
    }

    private void ResetProgramBufferToFirmwareDefaults()
    {
        // Every byte is set to 0xFF before the header is written, and the word at offset 92 ends
        // the blank layout at 94 bytes.
        Array.Fill(_programBuffer, (byte)0xFF);
        ApplyFirmwareProgramHeader(_programBuffer);
        WriteLittleEndianWord(_programBuffer, FirmwareProgramHeaderLength, 0x000F);
    }

    private static void ApplyFirmwareProgramHeader(Span<byte> buffer)
    {
        // Buffers too short to hold header plus marker are left untouched.
        if (buffer.Length < FirmwareBlankProgramMarkerLength)
        {
            return;
        }

        // The header is zeroed first so bytes not set below are zero regardless of earlier
        // contents.
        buffer[..FirmwareProgramHeaderLength].Clear();
        buffer[0x00] = 0x20;
        buffer[0x02] = 0xC0;
        buffer[0x03] = 0xE0;
        // Forty bytes, offsets 0x08 through 0x2F, are filled with 0x20.
        buffer.Slice(0x08, 0x28).Fill((byte)0x20);

        // Ten little-endian words follow at offsets 0x30 through 0x43, the last fixed content
        // before the header ends at 92.
        WriteLittleEndianWord(buffer, 0x30, 0x09F4);
        WriteLittleEndianWord(buffer, 0x32, 0x0BFF);
        WriteLittleEndianWord(buffer, 0x34, 0x01F4);
        WriteLittleEndianWord(buffer, 0x36, 0x03E7);
        WriteLittleEndianWord(buffer, 0x38, 0x0E64);
        WriteLittleEndianWord(buffer, 0x3A, 0x0EC7);
        WriteLittleEndianWord(buffer, 0x3C, 0x0EDC);
        WriteLittleEndianWord(buffer, 0x3E, 0x0EFF);
        WriteLittleEndianWord(buffer, 0x40, 0x0190);
        WriteLittleEndianWord(buffer, 0x42, 0x03FE);
    }

    /// <summary>
    /// Low byte first: 0x09F4 is stored as 0xF4 at offset and 0x09 at offset + 1.
    /// </summary>
    private static void WriteLittleEndianWord(Span<byte> buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value & 0xFF);
        buffer[offset + 1] = (byte)(value >> 8);
    }

    public byte[] ReadParameterBlock(int offset, int length)
    {
        // Same bounds rule as ReadProgramBlock, applied to the 16 KiB parameter area.
        if (offset < 0 || length < 0 || offset + length > ParameterCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        byte[] result = new byte[length];
        lock (_sync)
        {
            Buffer.BlockCopy(_parameterBuffer, offset, result, 0, length);
        }
        return result;
    }

    /// <summary>
    /// Parameters are written straight into the live buffer; there is no staging or commit step as
    /// for programs.
    /// </summary>
    public void WriteParameterBlock(int offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > ParameterCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        lock (_sync)
        {
            data.CopyTo(_parameterBuffer.AsSpan(offset, data.Length));
        }
    }

    public void SetAnalogRawInput(int channel, ushort value)
    {
        // Channels outside 0–7 are ignored without error.
        if (channel < 0 || channel >= _analogRawInputs.Length)
        {
            return;
        }

        lock (_sync)
        {
            _analogRawInputs[channel] = value;
        }
    }

    public void SetHighCounterSetValue(int axis, int value)
    {
        _highSpeedCounters.SetTarget(axis, value);
    }

    public ushort GetSpecialModuleBufferWord(int moduleNumber, int bufferAddress)
    {
        // A failed read from the module bank is reported as 0.
        return _specialModules.TryReadWord(moduleNumber, bufferAddress, out ushort value)
            ? value
            : (ushort)0;
    }

    public bool SetSpecialModuleBufferWord(int moduleNumber, int bufferAddress, ushort value)
    {
        // StateChanged is raised only when the bank accepted the word.
        bool stored = _specialModules.TryWriteWord(moduleNumber, bufferAddress, value);
        if (stored)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return stored;
    }

    public ushort[] ReadSpecialModuleBufferWords(int moduleNumber, int bufferAddress, int count)
    {
        return _specialModules.CaptureWords(moduleNumber, bufferAddress, count);
    }

    public bool SetHexKeyPressed(int key, bool pressed)
    {
        // StateChanged is raised only when the key state actually changed.
        bool changed = _hexKeys.SetPressed(key, pressed);
        if (changed)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return changed;
    }

    public bool GetHexKeyPressed(int key)
    {
        return _hexKeys.GetPressed(key);
    }

    public void InjectHighCounterEdge(int axis, int direction)
    {
        _highSpeedCounters.InjectEdge(axis, direction);
        // Counter registers are updated right away rather than waiting for the next scan.
        ApplyHighCounters();
    }

    public void StartPulseAxis(int axis, int target, int frequency, int direction)
    {
        // Axis numbers outside the bank are ignored.
        if (axis < 0 || axis >= VirtualPlcPulseAxisBank.AxisCount)
        {
            return;
        }

        // Frequency is at least 1 and direction is reduced to a sign: 0 or any positive value runs
        // forward, any negative value runs backward.
        _pulseAxes.StartManual(axis, target, Math.Max(1, frequency), direction < 0 ? -1 : 1);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void StopPulseAxis(int axis)
    {
        if (axis < 0 || axis >= VirtualPlcPulseAxisBank.AxisCount)
        {
            return;
        }

        _pulseAxes.StopAxis(axis);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<VirtualPlcChannelSnapshot> GetChannelSnapshots()
    {
        // Serial channel 0 is always in programming mode with no mode or station register;
        // channels 1 and 2 read their mode from D8120 and D8400.
        List<VirtualPlcChannelSnapshot> snapshots =
        [
            BuildSerialChannel(0, 0, 0, VirtualPlcChannelMode.Programming),
            BuildSerialChannel(1, 8120, 8121),
            BuildSerialChannel(2, 8400, 8421)
        ];

        // Ethernet channels 1 through 7 follow, giving ten snapshots in all.
        for (int channel = 1; channel <= 7; channel++)
        {
            snapshots.Add(BuildEthernetChannel(channel));
        }

        return snapshots;
    }

    public VirtualPlcSnapshot CaptureSnapshot(int visibleIoCount = 32, int visibleWordCount = 64)
    {
        // Memory is captured before the engine lock is taken, so memory and run state may come
        // from slightly different moments.
        VirtualPlcMemoryImage memory = Memory.Capture();
        bool running;
        long scanCount;
        TimeSpan uptime;
        VirtualPlcProgramImage? image;
        lock (_sync)
        {
            running = _running;
            scanCount = _scanCount;
            uptime = _uptime.Elapsed;
            image = _programImage;
        }

        return new VirtualPlcSnapshot(
            running,
            uptime,
            scanCount,
            memory.X.Take(Math.Min(visibleIoCount, memory.X.Length)).ToArray(),
            memory.Y.Take(Math.Min(visibleIoCount, memory.Y.Length)).ToArray(),
            memory.M.Take(Math.Min(128, memory.M.Length)).ToArray(),
            ReadDRegisters(memory, visibleWordCount),
            memory.T.Take(Math.Min(32, memory.T.Length)).ToArray(),
            memory.C.Take(Math.Min(32, memory.C.Length)).ToArray(),
            GetAnalogSnapshot(memory),
            GetCounterSnapshots(),
            GetPulseSnapshots(),
            GetChannelSnapshots().ToArray(),
            image);
    }

    private void InitializePowerOnRegisters()
    {
        Memory.BeginUpdate();
        try
        {
            // Power-on values leave the engine in the stopped state: the same raw byte value and
            // M8001, M8003 and M8037 that Stop writes.
            Memory.SetRawByte(480, 10);
            Memory.SetM(8001, true);
            Memory.SetM(8003, true);
            Memory.SetM(8037, true);
            Memory.SetM(8018, true);
            Memory.SetDRegister(8000, 200);
            Memory.SetDRegister(8001, 24280);
            Memory.SetDRegister(8002, 8);
            Memory.SetDRegister(8003, 16);
            Memory.SetDRegister(8020, 10);
            Memory.SetDRegister(8022, 24);
            // D8040–D8049 start at 0xFFFF and D8050–D8059 at zero.
            for (int analog = 8040; analog <= 8049; analog++)
            {
                Memory.SetDRegister(analog, 0xFFFF);
            }
            for (int analog = 8050; analog <= 8059; analog++)
            {
                Memory.SetDRegister(analog, 0);
            }
            Memory.SetDRegister(8070, 500);
            Memory.SetDRegister(8100, 5377);
            Memory.SetDRegister(8101, 16280);
            Memory.SetDRegister(8102, 0x0020);
            Memory.SetDRegister(8116, 44820);
            Memory.SetDRegister(8117, 154);
            Memory.SetDRegister(8118, 27374);
            Memory.SetDRegister(8119, 62256);
            Memory.SetDRegister(8120, 134);
            Memory.SetDRegister(8124, 2);
            Memory.SetDRegister(8125, 3);
            Memory.SetDRegister(8126, 20);
            Memory.SetDRegister(8129, 5);
            Memory.SetDRegister(8130, 10);
            Memory.SetDRegister(8132, 0);
            // Six counter blocks of seven registers each, starting at D8343, D8353, D8363, D8373,
            // D8443 and D8453.
            InitializeDefaultHighCounter(8343);
            InitializeDefaultHighCounter(8353);
            InitializeDefaultHighCounter(8363);
            InitializeDefaultHighCounter(8373);
            InitializeDefaultHighCounter(8443);
            InitializeDefaultHighCounter(8453);
            Memory.SetDRegister(8395, 256);
            Memory.SetDRegister(8400, 134);
            Memory.SetDRegister(8401, 0);
            Memory.SetDRegister(8406, 0);
            Memory.SetDRegister(8409, 5);
            Memory.SetDRegister(8410, 20);
            Memory.SetDRegister(8412, 3);
            Memory.SetDRegister(8426, 10);
            Memory.SetDRegister(8429, 5);
            Memory.SetDRegister(8431, 1);
            // The RTC registers are seeded from the virtual clock, so D8013–D8019 hold the current
            // time right after power-on.
            UpdateRtcRegisters(ReadVirtualRtc());
            Memory.SetDRegister(7030, 1);
            Memory.SetDRegister(7036, 9);
            Memory.SetDRegister(7037, 1);
            Memory.SetDRegister(7100, 1);
            Memory.SetDRegister(7101, 0);
            Memory.SetDRegister(7102, 0);
            Memory.SetDRegister(7103, 0);
            Memory.SetDRegister(7104, 0);
            Memory.SetDRegister(7105, 0);
            Memory.SetDRegister(7106, 9);
            Memory.SetDRegister(7107, 1);
        }
        finally
        {
            Memory.EndUpdate();
        }
    }

    /// <summary>
    /// Writes fixed defaults into baseRegister through baseRegister + 6.
    /// </summary>
    private void InitializeDefaultHighCounter(int baseRegister)
    {
        Memory.SetDRegister(baseRegister, 3392);
        Memory.SetDRegister(baseRegister + 1, 3);
        Memory.SetDRegister(baseRegister + 2, 1000);
        Memory.SetDRegister(baseRegister + 3, 10000);
        Memory.SetDRegister(baseRegister + 4, 0);
        Memory.SetDRegister(baseRegister + 5, 100);
        Memory.SetDRegister(baseRegister + 6, 100);
    }

    private DateTime ReadVirtualRtc()
    {
        long now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            return ReadVirtualRtcLocked(now);
        }
    }

    private DateTime ReadVirtualRtcLocked(long now)
    {
        // Elapsed seconds since the clock base, never negative; one Stopwatch.Frequency of ticks
        // adds one second.
        double elapsedSeconds = (double)Math.Max(0, now - _rtcBaseTicks) / Stopwatch.Frequency;
        try
        {
            return _rtcBaseTime.AddSeconds(elapsedSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            // If adding the elapsed time would pass the largest DateTime, the clock stops at
            // DateTime.MaxValue instead of throwing.
            return DateTime.MaxValue;
        }
    }

    private void SetVirtualRtc(DateTime value)
    {
        lock (_sync)
        {
            // Setting the clock rebases it: the new value counts forward from this timestamp.
            _rtcBaseTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            _rtcBaseTicks = Stopwatch.GetTimestamp();
        }
    }

    private bool TrySetVirtualRtcFromRegisters()
    {
        // Registers are read in D8018 down to D8013 order: year, month, day, hour, minute, second.
        if (!TryCreateRtcValue(
                Memory.GetDRegister(8018),
                Memory.GetDRegister(8017),
                Memory.GetDRegister(8016),
                Memory.GetDRegister(8015),
                Memory.GetDRegister(8014),
                Memory.GetDRegister(8013),
                out DateTime value))
        {
            return false;
        }

        SetVirtualRtc(value);
        return true;
    }

    private static bool TryCreateRtcValue(
        ushort year,
        ushort month,
        ushort day,
        ushort hour,
        ushort minute,
        ushort second,
        out DateTime value)
    {
        value = default;
        // Years below 2000 get 2000 added, so 24 becomes 2024; 1999 becomes 3999 and is rejected,
        // so only raw years 0–99 and 2000–2099 pass.
        int normalizedYear = year < 2000 ? year + 2000 : year;
        if (normalizedYear < 1970 || normalizedYear > 2099)
        {
            return false;
        }
        // Impossible dates such as month 0 or day 31 in April make the DateTime constructor throw,
        // which is reported as false.
        try
        {
            value = new DateTime(
                normalizedYear,
                month,
                day,
                hour,
                minute,
                second,
                DateTimeKind.Unspecified);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private void UpdateRtcRegisters(DateTime value)
    {
        Memory.SetDRegister(8018, (ushort)value.Year);
        Memory.SetDRegister(8017, (ushort)value.Month);
        Memory.SetDRegister(8016, (ushort)value.Day);
        Memory.SetDRegister(8015, (ushort)value.Hour);
        Memory.SetDRegister(8014, (ushort)value.Minute);
        Memory.SetDRegister(8013, (ushort)value.Second);
        // D8019 takes the DayOfWeek number, which starts at 0 for Sunday.
        Memory.SetDRegister(8019, (ushort)value.DayOfWeek);
    }

    private void OnScanTimer(bool step)
    {
        // After Dispose, scans return without touching memory.
        if (_disposed)
        {
            return;
        }

        bool run;
        long scan;
        VirtualPlcProgramExecutor? executor;
        long now = Stopwatch.GetTimestamp();
        double scanMs;
        DateTime wallClock;
        lock (_sync)
        {
            // A step request runs the program once even while stopped, and counts as a scan.
            run = _running || step;
            executor = _programExecutor;
            // Scan time is the gap between this call and the previous one in milliseconds; a gap
            // of half a Stopwatch.Frequency of ticks gives 500.
            scanMs = _lastScanTicks == 0 ? 10.0 : (now - _lastScanTicks) * 1000.0 / Stopwatch.Frequency;
            _lastScanTicks = now;
            wallClock = ReadVirtualRtcLocked(now);
            if (run)
            {
                _scanCount++;
            }
            scan = _scanCount;
            if (run)
            {
                for (int axis = 0; axis < VirtualPlcPulseAxisBank.AxisCount; axis++)
                {
                    // Positions are reloaded from D registers before advancing, so values the
                    // program or a host wrote there become the starting positions.
                    _pulseAxes.SetCurrentPosition(
                        axis,
                        ReadSignedDoubleWord(PulsePositionD[axis]));
                }
                _pulseAxes.Advance(scanMs);
            }
        }

        Memory.BeginUpdate();
        try
        {
            // With M8015 set, a valid time written to D8013–D8018 sets the clock before the
            // registers are refreshed; an invalid date is ignored and the old clock continues.
            if (Memory.GetM(8015) && TrySetVirtualRtcFromRegisters())
            {
                wallClock = ReadVirtualRtc();
            }
            UpdateRtcRegisters(wallClock);

            // When stopped and not stepping, only the clock and analog registers refresh. No
            // program runs and outputs are left as they are.
            if (!run)
            {
                ApplyAnalog();
                return;
            }

            // The clock bits come from _uptime: at 575 ms, 575/5 = 115 and 575/50 = 11 are odd, so
            // M8011 and M8012 are on; 575/500 = 1 is odd, so M8013 is on; 575/30000 = 0, so M8014
            // is off.
            long elapsed = _uptime.ElapsedMilliseconds;
            bool clock50 = (elapsed / 50) % 2 == 1;
            bool clock500 = (elapsed / 500) % 2 == 1;

            Memory.SetM(8011, (elapsed / 5) % 2 == 1);
            Memory.SetM(8014, (elapsed / 30000) % 2 == 1);
            Memory.SetM(8000, true);
            Memory.SetM(8001, false);
            // M8002 is on only for scan number 1, which Run arranges by resetting the count.
            Memory.SetM(8002, scan == 1);
            Memory.SetM(8012, clock50);
            Memory.SetM(8013, clock500);

            // Rounded and clamped to 0–65535: a measured 12.6 ms stores 13.
            ushort scanMilliseconds = (ushort)Math.Min(
                ushort.MaxValue,
                Math.Max(0, (int)Math.Round(scanMs)));
            Memory.SetDRegister(8010, scanMilliseconds);
            if (Memory.GetDRegister(8011) > scanMilliseconds)
            {
                Memory.SetDRegister(8011, scanMilliseconds);
            }

            if (Memory.GetDRegister(8012) < scanMilliseconds)
            {
                Memory.SetDRegister(8012, scanMilliseconds);
            }

            ApplyAnalog();
            // Input levels of X0–X5 feed the six counters; setting M8235 + n makes counter n count
            // down, otherwise it counts up.
            for (int input = 0; input < 6; input++)
            {
                _highSpeedCounters.CaptureInputLevel(input, Memory.GetInput(input), Memory.GetM(8235 + input) ? -1 : 1);
            }
            ApplyHighCounters();
            // With no executable program every output is forced off instead.
            if (executor?.HasExecutableProgram == true)
            {
                executor.ExecuteScan(
                    Memory,
                    scanMs,
                    _highSpeedCounters,
                    SetVirtualRtc,
                    CommunicationRuntime);
            }
            else
            {
                for (int output = 0; output < VirtualPlcMemory.YCount; output++)
                {
                    Memory.SetOutput(output, false);
                }
            }
            // Pulse status and positions are written back after the program, so its reads in this
            // scan saw the values loaded before advancing.
            ApplyPulseAxes();
            // Checked again after the program, so time values the program itself wrote to
            // D8013–D8018 take effect for the next scan.
            if (Memory.GetM(8015))
            {
                TrySetVirtualRtcFromRegisters();
            }
        }
        finally
        {
            // Pending counter edges are dropped at the end of every scan, including stopped ones
            // and scans that throw.
            _highSpeedCounters.DiscardPendingEdges();
            Memory.EndUpdate();
        }
    }

    private static ushort[] ReadDRegisters(VirtualPlcMemoryImage image, int count)
    {
        // At most 128 D registers; numbers that do not map to a valid word index read as 0.
        int actual = Math.Min(count, 128);
        ushort[] values = new ushort[actual];
        for (int d = 0; d < actual; d++)
        {
            int wordIndex = VirtualPlcConstants.DRegisterToWordIndex(d);
            values[d] = wordIndex >= 0 && wordIndex < image.PlcWords.Length
                ? image.PlcWords[wordIndex]
                : (ushort)0;
        }
        return values;
    }

    private static VirtualPlcAnalogSnapshot GetAnalogSnapshot(VirtualPlcMemoryImage image)
    {
        ushort[] values = new ushort[8];
        ushort[] modes = new ushort[8];
        ushort modeWord = image.PlcWords[VirtualPlcConstants.AdcModeRegisterIndex];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = image.PlcWords[VirtualPlcConstants.D8030Index + i];
            // Each channel uses two bits of the mode word: mode word 0x0006 gives channel 0 mode 2
            // and channel 1 mode 1.
            modes[i] = (ushort)((modeWord >> (i * 2)) & 3);
        }

        return new VirtualPlcAnalogSnapshot(
            values,
            modes,
            image.PlcWords[VirtualPlcConstants.D8050Index],
            [image.PlcWords[VirtualPlcConstants.D8112Index], image.PlcWords[VirtualPlcConstants.D8113Index]]);
    }

    private VirtualPlcCounterSnapshot[] GetCounterSnapshots()
    {
        return _highSpeedCounters.CaptureSnapshots();
    }

    private VirtualPlcPulseAxisSnapshot[] GetPulseSnapshots()
    {
        return _pulseAxes.CaptureSnapshots();
    }

    private void ApplyAnalog()
    {
        // D8050 is never left at 0; a zero is replaced with 1 on every refresh.
        if (Memory.GetDRegister(8050) == 0)
        {
            Memory.SetDRegister(8050, 1);
        }

        ushort modeWord = Memory.GetRawWord(VirtualPlcConstants.AdcModeRegisterIndex);
        ushort[] raw;
        lock (_sync)
        {
            // The raw inputs are copied under the lock so a concurrent SetAnalogRawInput cannot
            // change them mid-conversion.
            raw = (ushort[])_analogRawInputs.Clone();
        }
        for (int i = 0; i < raw.Length; i++)
        {
            int mode = (modeWord >> (i * 2)) & 3;
            ushort value = ConvertAnalogValue(raw[i], mode);
            Memory.SetRawWord(VirtualPlcConstants.D8030Index + i, value);
        }
    }

    private static ushort ConvertAnalogValue(ushort raw, int mode)
    {
        // Mode 1 divides by 4 (4000 becomes 1000), mode 2 inverts against 10000 (2500 becomes
        // 7500, anything above 10000 becomes 0), and modes 0 and 3 pass the raw value through.
        return mode switch
        {
            1 => (ushort)Math.Min(ushort.MaxValue, raw / 4),
            2 => (ushort)Math.Min(ushort.MaxValue, 10000 - Math.Min(raw, (ushort)10000)),
            _ => raw
        };
    }

    private void ApplyHighCounters()
    {
        Memory.BeginUpdate();
        try
        {
            _highSpeedCounters.ApplyToMemory(Memory);
        }
        finally
        {
            Memory.EndUpdate();
        }
    }

    private void ApplyPulseAxes()
    {
        // Snapshot index is used as the axis number for the M8300, M8310 and M8320 flags and for
        // PulsePositionD.
        VirtualPlcPulseAxisSnapshot[] snapshots = GetPulseSnapshots();
        for (int axis = 0; axis < snapshots.Length; axis++)
        {
            VirtualPlcPulseAxisSnapshot snapshot = snapshots[axis];
            Memory.SetM(8300 + axis, snapshot.Busy);
            Memory.SetM(8310 + axis, snapshot.Done);
            Memory.SetM(8320 + axis, snapshot.Error);
            // The signed position is split into two words: -2 is stored as 0xFFFE in the low
            // register and 0xFFFF in the high one.
            Memory.SetDRegister(
                PulsePositionD[axis],
                (ushort)(snapshot.CurrentPosition & 0xFFFF));
            Memory.SetDRegister(
                PulsePositionD[axis] + 1,
                (ushort)((snapshot.CurrentPosition >> 16) & 0xFFFF));
        }
    }

    private int ReadSignedDoubleWord(int register)
    {
        ushort low = Memory.GetDRegister(register);
        uint high = Memory.GetDRegister(register + 1);
        // The reverse of the split in ApplyPulseAxes: low 0xFFFE with high 0xFFFF reads back as
        // -2.
        return unchecked((int)(low | (high << 16)));
    }

    private void StopPulseRuntime()
    {
        for (int axis = 0; axis < VirtualPlcPulseAxisBank.AxisCount; axis++)
        {
            _pulseAxes.StopAxis(axis);
            // The output matching each axis number is switched off along with the axis.
            Memory.SetOutput(axis, false);
            Memory.SetM(8300 + axis, false);
            Memory.SetM(8310 + axis, false);
            Memory.SetM(8320 + axis, false);
            Memory.SetM(PulseStatusBaseM[axis], false);
            Memory.SetM(PulseStatusBaseM[axis] + 8, false);
        }
        Memory.SetM(8029, false);
    }

    private VirtualPlcChannelSnapshot BuildSerialChannel(
        int number,
        int modeRegister,
        int stationRegister,
        VirtualPlcChannelMode? fixedMode = null)
    {
        // For a fixed mode the raw value is the enum value itself, not a register read.
        ushort configuredRaw = fixedMode is not null ? (ushort)fixedMode : Memory.GetDRegister(modeRegister);
        VirtualPlcChannelMode mode = fixedMode ?? DecodeSerialMode(configuredRaw);
        int resolvedStationRegister = ResolveSerialStationRegister(number, mode, stationRegister);
        // With no station register, as for channel 0, the station is reported as 1.
        ushort station = resolvedStationRegister > 0 ? Memory.GetDRegister(resolvedStationRegister) : (ushort)1;
        return new VirtualPlcChannelSnapshot(
            "串口" + number,
            VirtualPlcChannelKind.Serial,
            number,
            modeRegister,
            configuredRaw,
            mode,
            GetSerialModeText(mode, configuredRaw),
            resolvedStationRegister,
            station,
            0,
            0,
            "",
            0,
            mode != VirtualPlcChannelMode.Off,
            GetSerialChannelStatus(mode, configuredRaw));
    }

    private static int ResolveSerialStationRegister(
        int number,
        VirtualPlcChannelMode mode,
        int stationRegister)
    {
        // Serial channel 2 in either Modbus mode reads its station from D8401; all other cases use
        // the register passed in.
        return number == 2 && mode is VirtualPlcChannelMode.ModbusMaster or VirtualPlcChannelMode.ModbusSlave
            ? 8401
            : stationRegister;
    }

    private VirtualPlcChannelSnapshot BuildEthernetChannel(int channel)
    {
        // Channel 1 reads its mode from D7031 and its four config words from D7042–D7045; each
        // later channel moves four words up, ending at D7066 for channel 7.
        int modeRegister = 7030 + channel;
        int configBase = 7042 + ((channel - 1) * 4);
        ushort configuredRaw = Memory.GetDRegister(modeRegister);
        VirtualPlcChannelMode mode = DecodeEthernetMode(configuredRaw);
        ushort port = Memory.GetDRegister(configBase);
        ushort ipHigh = Memory.GetDRegister(configBase + 1);
        ushort ipLow = Memory.GetDRegister(configBase + 2);
        ushort deviceNumber = Memory.GetDRegister(configBase + 3);
        // A zero port means none was configured, and the mode default is shown instead.
        if (port == 0)
        {
            port = GetDefaultEthernetPort(channel, mode);
        }

        // Each word holds two octets, high byte first; both words zero shows an empty address.
        string ip = ipHigh == 0 && ipLow == 0
            ? ""
            : $"{ipHigh >> 8}.{ipHigh & 0xFF}.{ipLow >> 8}.{ipLow & 0xFF}";
        return new VirtualPlcChannelSnapshot(
            $"网口通道{channel}",
            VirtualPlcChannelKind.Ethernet,
            channel,
            modeRegister,
            configuredRaw,
            mode,
            GetEthernetModeText(mode),
            8431,
            Memory.GetDRegister(8431),
            configBase,
            port,
            ip,
            deviceNumber,
            mode != VirtualPlcChannelMode.Off,
            mode == VirtualPlcChannelMode.Unsupported
                ? "暂不支持的固件扩展模式"
                : "按 D703x/D704x 解析");
    }

    private static VirtualPlcChannelMode DecodeSerialMode(ushort value)
    {
        // Flag bits are checked before exact codes: 0x4000 selects Modbus, with 0x8000 choosing
        // master (0xC000) over slave (0x4000); 0x1000 then selects the host protocol.
        if ((value & 0x4000) != 0)
        {
            return (value & 0x8000) == 0
                ? VirtualPlcChannelMode.ModbusSlave
                : VirtualPlcChannelMode.ModbusMaster;
        }
        if ((value & 0x1000) != 0)
        {
            return VirtualPlcChannelMode.HostProtocol;
        }

        return value switch
        {
            0 => VirtualPlcChannelMode.Off,
            1 => VirtualPlcChannelMode.Programming,
            2 => VirtualPlcChannelMode.ModbusMaster,
            3 => VirtualPlcChannelMode.ModbusSlave,
            5 => VirtualPlcChannelMode.Rs2Master,
            6 => VirtualPlcChannelMode.Rs2Slave,
            _ => VirtualPlcChannelMode.Unsupported
        };
    }

    private static VirtualPlcChannelMode DecodeEthernetMode(ushort value)
    {
        return value switch
        {
            0 => VirtualPlcChannelMode.Off,
            1 => VirtualPlcChannelMode.Programming,
            2 => VirtualPlcChannelMode.ModbusMaster,
            3 => VirtualPlcChannelMode.ModbusSlave,
            4 => VirtualPlcChannelMode.HostProtocol,
            5 => VirtualPlcChannelMode.Rs2Master,
            6 => VirtualPlcChannelMode.Rs2Slave,
            _ => VirtualPlcChannelMode.Unsupported
        };
    }

    private static string GetSerialModeText(VirtualPlcChannelMode mode)
        => mode switch
        {
            VirtualPlcChannelMode.Programming => "编程口",
            VirtualPlcChannelMode.ModbusMaster => "Modbus RTU 主站",
            VirtualPlcChannelMode.ModbusSlave => "Modbus RTU 从站",
            VirtualPlcChannelMode.HostProtocol => "上位机协议/PCLink",
            VirtualPlcChannelMode.Rs2Master => "RS2 主站",
            VirtualPlcChannelMode.Rs2Slave => "RS2 从站",
            VirtualPlcChannelMode.Off => "关闭",
            _ => "未支持模式"
        };

    private static string GetSerialModeText(VirtualPlcChannelMode mode, ushort rawValue)
    {
        // The power-on value 134 (0x0086) does not match any mode code, so it decodes as
        // Unsupported, but its bits 4–7 equal 8 and the text becomes the parameter-word label with
        // H0086.
        if (LooksLikeSerialParameterWord(rawValue))
        {
            return mode == VirtualPlcChannelMode.Unsupported
                ? "通信参数字 H" + rawValue.ToString("X4", CultureInfo.InvariantCulture)
                : GetSerialModeText(mode) + " 参数字 H" + rawValue.ToString("X4", CultureInfo.InvariantCulture);
        }

        return GetSerialModeText(mode);
    }

    private static string GetSerialChannelStatus(VirtualPlcChannelMode mode, ushort rawValue)
    {
        // Programming mode is reported first, before any parameter-word check.
        if (mode == VirtualPlcChannelMode.Programming)
        {
            return "编程口待接入虚拟串口";
        }

        if (LooksLikeSerialParameterWord(rawValue))
        {
            return "串口通信参数字驱动";
        }

        return mode == VirtualPlcChannelMode.Unsupported
            ? "暂不支持的串口模式/参数"
            : "寄存器驱动";
    }

    private static bool LooksLikeSerialParameterWord(ushort value)
    {
        // Bits 4–7 of the word decide it: values 8 to 12 in that nibble count as a serial
        // parameter word.
        int protocol = (value >> 4) & 0x0F;
        return protocol is >= 8 and <= 12;
    }

    private static string GetEthernetModeText(VirtualPlcChannelMode mode)
        => mode switch
        {
            VirtualPlcChannelMode.Programming => "编程口",
            VirtualPlcChannelMode.ModbusMaster => "Modbus TCP 主站",
            VirtualPlcChannelMode.ModbusSlave => "Modbus TCP 从站",
            VirtualPlcChannelMode.HostProtocol => "上位机协议（CMP）",
            VirtualPlcChannelMode.Rs2Master => "RS2 主站",
            VirtualPlcChannelMode.Rs2Slave => "RS2 从站",
            VirtualPlcChannelMode.Off => "关闭",
            _ => "未支持模式"
        };

    /// <summary>
    /// Ports for slave, host protocol and RS2 modes rise with the channel: channel 3 gets 5002,
    /// 6553, 8002 and 7002 respectively.
    /// </summary>
    private static ushort GetDefaultEthernetPort(int channel, VirtualPlcChannelMode mode)
        => mode switch
        {
            VirtualPlcChannelMode.Programming => 5551,
            VirtualPlcChannelMode.ModbusMaster => 502,
            VirtualPlcChannelMode.ModbusSlave => (ushort)(4999 + channel),
            VirtualPlcChannelMode.HostProtocol => (ushort)(6550 + channel),
            VirtualPlcChannelMode.Rs2Master => (ushort)(7999 + channel),
            VirtualPlcChannelMode.Rs2Slave => (ushort)(6999 + channel),
            _ => 0
        };

    public void Dispose()
    {
        // Setting the flag first makes any later scan return before touching memory; Stop then
        // clears outputs and pulse axes.
        _disposed = true;
        Stop();
    }
}
