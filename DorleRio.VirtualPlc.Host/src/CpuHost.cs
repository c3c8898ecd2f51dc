/*
 * Hosts one virtual PLC CPU and the services around it. The constructor leases an instance number
 * and address, builds the engine, and attaches two programming TCP servers and the serial and
 * Ethernet channel managers, which all log into one bounded event queue. RunScansAsync scans the
 * engine every 10 ms, re-applies channel registers and retries the fixed programming port every 30
 * ticks, and saves persistent state every 10 seconds. Handle dispatches versioned requests such as
 * run, step, snapshot and restore. Channel settings live both in the configurations dictionary and
 * in engine D registers, and the helpers here read, validate, write and roll back those registers;
 * where both locks are needed, configurationSync is taken before engine.SyncRoot.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Runtime.VirtualPlc;

namespace DorleRio.VirtualPlc.Host;

internal sealed partial class CpuHost : IDisposable
{
    /// <summary>
    /// Identifier echoed back in the hello reply and in every snapshot.
    /// </summary>
    private readonly string instance;
    private readonly VirtualPlcEngine engine;
    /// <summary>
    /// Supplies the instance number, the address every endpoint binds to and the fixed listener; it
    /// is disposed last, after state has been saved.
    /// </summary>
    private readonly InstanceLease instanceLease;
    /// <summary>
    /// Tries port 5556 on the instance address, while programming below is started with port 0 and
    /// reports its actual port through Port.
    /// </summary>
    private readonly VirtualPlcProgrammingTcpServer fixedProgramming;
    /// <summary>
    /// Stays null until RestorePersistentState succeeds; a non-null value makes a second restore
    /// fail.
    /// </summary>
    private VirtualPlcPersistenceStore? persistence;
    /// <summary>
    /// Open lock file for the restored project, held with FileShare.None until Dispose.
    /// </summary>
    private FileStream? persistenceLease;
    /// <summary>
    /// Environment.TickCount64 of the last periodic save; starting at 0 means the first save
    /// happens as soon as the tick count reaches 10 000 ms.
    /// </summary>
    private long lastPersistence;
    /// <summary>
    /// Status text for the fixed programming port, copied into snapshots.
    /// </summary>
    private string fixedProgrammingState = "";
    private readonly VirtualPlcProgrammingTcpServer programming;
    private readonly VirtualPlcEthernetChannelManager ethernet;
    private readonly VirtualPlcSerialChannelManager serial;
    /// <summary>
    /// Timestamped log lines; Log trims the queue to the newest 100.
    /// </summary>
    private readonly ConcurrentQueue<string> events = new();
    private readonly object configurationSync = new();
    /// <summary>
    /// Keyed by (Serial, Number): Ethernet channels 1–7 and serial channels 0–2, all created in the
    /// constructor. Capture looks up every channel the engine reports here, so the key set has to
    /// cover all of them.
    /// </summary>
    private readonly Dictionary<(bool Serial, int Number), VirtualPlcChannelConfiguration> configurations = new();
    /// <summary>
    /// Per-channel binding error text that Capture shows instead of the generic status when a
    /// service is not running.
    /// </summary>
    private readonly Dictionary<(bool Serial, int Number), string> bindingErrors = new();

    public CpuHost(string instance)
    {
        this.instance = instance;
        // The lease comes first because the engine is created from its number and every endpoint
        // binds to its address.
        instanceLease = InstanceLease.Acquire();
        engine = new VirtualPlcEngine(instanceLease.Number);
        fixedProgramming = new VirtualPlcProgrammingTcpServer(engine);
        fixedProgramming.Log += Log;
        programming = new VirtualPlcProgrammingTcpServer(engine);
        ethernet = new VirtualPlcEthernetChannelManager(engine);
        serial = new VirtualPlcSerialChannelManager(engine);
        // The composite runtime receives the serial manager first and the Ethernet manager second.
        engine.CommunicationRuntime = new CompositeCommunicationRuntime(serial, ethernet);
        programming.Log += Log;
        ethernet.Log += Log;
        serial.Log += Log;
        // Blocks until the internal programming server has started; the chosen port is then read
        // back from programming.Port.
        programming.StartAsync(instanceLease.Address, 0).GetAwaiter().GetResult();
        // Each Ethernet channel starts as bound, with local port 0, and is enabled in the manager
        // with the instance address as its bind address.
        for (var channel = 1; channel <= 7; channel++)
        {
            configurations[(false, channel)] = new VirtualPlcChannelConfiguration
            {
                Number = channel, BindAddress = instanceLease.Address.ToString(), LocalPort = 0, Bound = true
            };
            ethernet.EnabledChannels.Add(channel);
            ethernet.BindAddresses[channel] = instanceLease.Address;
        }
        // Serial channel 0 gets mode 1, the only mode ValidateConfiguration accepts for it;
        // channels 1 and 2 start at mode 0, which validation treats as off.
        for (var channel = 0; channel <= 2; channel++)
            configurations[(true, channel)] = new VirtualPlcChannelConfiguration { Serial = true, Number = channel, Mode = channel == 0 ? 1 : 0 };
        TryStartFixedProgramming();
        Log($"虚拟 CPU 已就绪 · STOP · 内部编程端点 {programming.Port}");
    }

    public void Log(string message)
    {
        // Uses local time formatted as HH:mm:ss, followed by two spaces and the message.
        events.Enqueue(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message);
        while (events.Count > 100) events.TryDequeue(out _);
    }

    /// <summary>
    /// Returns normally once the token is cancelled, because the cancellation exception is
    /// swallowed. Each tick runs one scan under configurationSync, so snapshots and reconfiguration
    /// never interleave with a scan.
    /// </summary>
    public async Task RunScansAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            var scans = 0;
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                lock (configurationSync) engine.ScanOnce();
                // Every 30th tick, about every 300 ms at the nominal period, channel managers
                // re-read their registers so the PLC program's register writes take effect, and a
                // fixed port that was busy is tried again.
                if (++scans % 30 == 0) lock (configurationSync)
                {
                    serial.ApplyFromRegisters();
                    ethernet.ApplyFromRegisters();
                    TryStartFixedProgramming();
                }
                // Saving uses elapsed ticks rather than scan counts, so the 10-second interval
                // holds even when ticks are delayed.
                if (Environment.TickCount64 - lastPersistence >= 10_000)
                {
                    lastPersistence = Environment.TickCount64;
                    SavePersistentState();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public VirtualPlcReply Handle(VirtualPlcRequest request)
    {
        // Any version other than 1 is rejected before the command is examined.
        if (request.Version != 1) return new VirtualPlcReply(false, "虚拟 CPU 协议版本不兼容。");
        switch (request.Command)
        {
            case "hello": return new VirtualPlcReply(true, "就绪") { ProgrammingAddress = instanceLease.Address.ToString(), ProgrammingPort = programming.Port, InstanceId = instance };
            case "restore":
                // A missing field throws ArgumentException straight out of Handle instead of
                // producing a failure reply; the same applies to validate, input, step and
                // configure.
                RestorePersistentState(request.ProjectId ?? throw new ArgumentException("缺少工程标识。"));
                break;
            case "persist":
                SavePersistentState();
                break;
            case "validate":
                VirtualPlcEngine.ValidateLogic(request.Program ?? throw new ArgumentException("缺少程序。"));
                break;
            case "snapshot": return new VirtualPlcReply(true, "已刷新") { State = Capture() };
            case "input":
                // Accepts indices from 0 to XCount − 1.
                if (request.Input is < 0 or >= VirtualPlcMemory.XCount) throw new ArgumentException("X 输入超出范围。");
                lock (engine.SyncRoot) engine.Memory.SetInput(request.Input, request.Value);
                break;
            case "run":
                lock (engine.SyncRoot) engine.Run();
                break;
            case "stop":
                lock (engine.SyncRoot) engine.Stop();
                break;
            case "step":
                if (request.ScanCount is < 1 or > 10_000) throw new ArgumentException("步进扫描数应为1–10000。");
                // The lock is taken and released for every scan, so other requests can run between
                // steps of a long run of up to 10 000 scans.
                for (var i = 0; i < request.ScanCount; i++) lock (engine.SyncRoot) engine.ScanOnce(step: true);
                break;
            case "resetFault": engine.ResetFault(); break;
            case "abort": engine.AbortProgramDownload(); break;
            case "configure":
                Configure(request.Channel ?? throw new ArgumentException("缺少通道配置。"));
                break;
            // Only stops the engine; disposal and saving are left to Dispose.
            case "exit":
                lock (engine.SyncRoot) engine.Stop();
                break;
            default: return new VirtualPlcReply(false, "不支持的虚拟 CPU 操作。");
        }
        // Every command that breaks out of the switch gets the same success reply.
        return new VirtualPlcReply(true, "操作完成");
    }

    /// <summary>
    /// Builds a snapshot in two phases. Engine values are read under both locks; the channel list
    /// is then built while still holding configurationSync. ReadConfiguration takes engine.SyncRoot
    /// again, which Monitor allows on the same thread.
    /// </summary>
    private VirtualPlcState Capture()
    {
        lock (configurationSync)
        {
            VirtualPlcState snapshot;
            lock (engine.SyncRoot)
            {
                var memory = engine.Memory;
                var image = engine.ProgramImage;
                // Collects each of M8061–M8068 that is set, as text like "M8063 / D8063=5", and
                // places it after LastFault in the joined Fault string.
                var fault = Enumerable.Range(8061, 8).Where(memory.GetM)
                    .Select(i => $"M{i} / D{i}={memory.GetDRegister(i)}").ToArray();
                snapshot = new VirtualPlcState
                {
                    InstanceId = instance,
                    FixedProgrammingEndpoint = fixedProgrammingState,
                    Running = engine.IsRunning,
                    Inputs = Enumerable.Range(0, VirtualPlcMemory.XCount).Select(memory.GetInput).ToArray(),
                    Outputs = Enumerable.Range(0, VirtualPlcMemory.YCount).Select(memory.GetOutput).ToArray(),
                    ScanCount = engine.CaptureSnapshot().ScanCount,
                    ExecutionMilliseconds = engine.LastExecutionMilliseconds,
                    ScanMilliseconds = memory.GetDRegister(8010),
                    MinimumScanMilliseconds = memory.GetDRegister(8011),
                    MaximumScanMilliseconds = memory.GetDRegister(8012),
                    Clock = $"{memory.GetDRegister(8018):D4}-{memory.GetDRegister(8017):D2}-{memory.GetDRegister(8016):D2} {memory.GetDRegister(8015):D2}:{memory.GetDRegister(8014):D2}:{memory.GetDRegister(8013):D2}",
                    ProgramBytes = image?.Analysis.LogicByteLength ?? 0,
                    ProgramHash = image == null ? "" : Convert.ToHexString(SHA256.HashData(image.Bytes.AsSpan(image.Analysis.LogicStartOffset, image.Analysis.LogicByteLength))),
                    Fault = string.Join("；", fault.Prepend(engine.LastFault ?? "").Where(s => s.Length > 0))
                };
            }
            var channelSnapshots = engine.GetChannelSnapshots();
            var networkSnapshots = ethernet.Capture();
            var serialState = serial.Capture();
            snapshot = snapshot with { Channels = channelSnapshots.Select(c =>
            {
                var isSerial = c.Kind == VirtualPlcChannelKind.Serial;
                var config = ReadConfiguration(configurations[(isSerial, c.Number)]);
                // Serial channels are matched against the serial manager's states and the others
                // against the Ethernet states, by channel number.
                var service = (isSerial ? serialState : networkSnapshots).FirstOrDefault(s => s.Channel == c.Number);
                var endpoint = service?.Endpoint ?? "";
                // Status is chosen in order: mode 0 gives closed; not bound gives not enabled; a
                // missing or stopped service gives the stored binding error, otherwise the
                // endpoint or a fallback text; a running service shows whether it is connected,
                // connecting or listening, plus the endpoint and client count.
                var status = config.Mode == 0 ? "已关闭"
                    : !config.Bound ? "未启用"
                    : service is null || !service.Running ? bindingErrors.GetValueOrDefault((isSerial, c.Number), service is not null ? endpoint : c.Mode == VirtualPlcChannelMode.Disabled ? "已关闭" : "服务未启动")
                    : $"{(VirtualPlcChannelModes.IsClient(config.Mode) ? service.ConnectedClients > 0 ? "已连接" : "连接中" : "监听中")} · {endpoint} · {service.ConnectedClients} 连接";
                return new VirtualPlcChannelState(config, c.Name, c.ModeText, status, service?.RxFrames ?? 0, service?.TxFrames ?? 0, service?.ErrorFrames ?? 0);
            }).ToArray(), SerialPorts = SerialPort.GetPortNames(), Events = events.ToArray() };
            return snapshot;
        }
    }

    /// <summary>
    /// Returns the raw registers behind a channel's configuration, which later serve as the
    /// rollback image for RestoreRegisters.
    /// </summary>
    private ushort[] ReadRegisters(VirtualPlcChannelConfiguration config)
    {
        if (config.Serial)
        {
            // Serial channel 0 has no registers and always reports mode 1.
            if (config.Number == 0) return [1];
            var modeOffset = config.Number == 1 ? 8120 : 8400;
            var mode = engine.Memory.GetDRegister(modeOffset);
            // For serial channel 2, the station is read from D8401 when the mode is 2 or 3 or has
            // bit 0x4000 set, and from D8421 otherwise.
            var stationOffset = config.Number == 1 ? 8121 : mode is 2 or 3 || (mode & 0x4000) != 0 ? 8401 : 8421;
            return [mode, engine.Memory.GetDRegister(stationOffset)];
        }
        // Each Ethernet channel has its mode in D(7030+n) and a four-register block from
        // 7042+(n−1)·4. For n = 3 the mode is D7033 and the block is D7050–D7053, returned in the
        // order local port, two remote-address words, remote port.
        var offset = 7042 + (config.Number - 1) * 4;
        return [engine.Memory.GetDRegister(7030 + config.Number), engine.Memory.GetDRegister(offset), engine.Memory.GetDRegister(offset + 1), engine.Memory.GetDRegister(offset + 2), engine.Memory.GetDRegister(offset + 3)];
    }

    /// <summary>
    /// Overlays the engine's live channel state on a stored configuration; Single throws unless
    /// exactly one engine channel matches.
    /// </summary>
    private VirtualPlcChannelConfiguration ReadConfiguration(VirtualPlcChannelConfiguration config)
    {
        lock (engine.SyncRoot)
        {
            var current = engine.GetChannelSnapshots().Single(c => (c.Kind == VirtualPlcChannelKind.Serial) == config.Serial && c.Number == config.Number);
            var expected = ReadRegisters(config);
            return config with
            {
                Bound = config.Serial ? config.Bound : current.Mode != VirtualPlcChannelMode.Disabled,
                ExpectedRegisters = expected,
                Mode = (int)current.Mode,
                RawMode = current.ModeValue,
                Station = current.StationId,
                LocalPort = config.Serial ? 0 : expected[1],
                RemoteHost = config.Serial ? config.RemoteHost : current.RemoteIp.Length == 0 ? "0.0.0.0" : current.RemoteIp,
                RemotePort = config.Serial ? config.RemotePort : expected[4]
            };
        }
    }

    private void ValidateConfiguration(VirtualPlcChannelConfiguration config)
    {
        if (!config.Serial)
        {
            // Listener port 0 is allowed and later resolves to the mode's default through
            // EffectivePort.
            if (VirtualPlcChannelModes.IsListener(config.Mode) && (!ValidIp(config.BindAddress) || config.LocalPort is < 0 or > 65535))
                throw new ArgumentException("监听地址或端口无效；端口 0 使用该模式的默认值。");
            if (VirtualPlcChannelModes.IsClient(config.Mode) && (!ValidIp(config.RemoteHost) || config.RemoteHost == "0.0.0.0" || config.RemotePort is < 1 or > 65535))
                throw new ArgumentException("请输入目标 IPv4 和 1–65535 目标端口。");
        }
        else
        {
            // Serial 0 must stay in mode 1, and mode 0 skips all other serial checks.
            if (config.Number == 0 && config.Mode != 1) throw new ArgumentException("串口 0 固定为编程口。");
            if (config.Mode == 0) return;
            if (config.Station is < 0 or > 247 || config.BaudRate is < 300 or > 921600 || config.DataBits is < 7 or > 8 ||
                config.Parity is not ("None" or "Even" or "Odd") || config.StopBits is not ("One" or "Two"))
                throw new ArgumentException("串口参数无效。");
            if (config.Bound && (string.IsNullOrWhiteSpace(config.ComPort) || config.ComPort.Equals(config.PeerPort, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("请选择本机 COM，虚拟串口对端不能相同。");
        }
        // Conflict checks compare only against other bound channels, each read through
        // ReadConfiguration so live engine values are used.
        if (!config.Bound) return;
        foreach (var other in configurations.Values.Where(c => c.Bound && (c.Serial != config.Serial || c.Number != config.Number)))
        {
            var effectiveOther = ReadConfiguration(other);
            if (config.Serial && effectiveOther.Serial && config.ComPort.Equals(effectiveOther.ComPort, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("COM 已由其他通道占用。");
            // Two listeners clash when their effective ports are equal and their bind addresses
            // match or either one is 0.0.0.0.
            if (!config.Serial && !effectiveOther.Serial && VirtualPlcChannelModes.IsListener(config.Mode) &&
                VirtualPlcChannelModes.IsListener(effectiveOther.Mode) && EffectivePort(config) == EffectivePort(effectiveOther) &&
                (config.BindAddress == effectiveOther.BindAddress || config.BindAddress == "0.0.0.0" || effectiveOther.BindAddress == "0.0.0.0"))
                throw new ArgumentException("监听地址与端口已由其他通道占用。");
        }
    }

    private static int EffectivePort(VirtualPlcChannelConfiguration config) =>
        config.LocalPort != 0 ? config.LocalPort : VirtualPlcChannelModes.DefaultPort(config.Number, config.Mode);

    private static bool ValidIp(string text) =>
        IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// Writes a configuration into the same registers that ReadRegisters reads. RawMode, when set,
    /// takes priority over Mode.
    /// </summary>
    private void WriteConfigurationRegisters(VirtualPlcChannelConfiguration config)
    {
        if (config.Serial)
        {
            if (config.Number == 0) return;
            engine.Memory.SetDRegister(config.Number == 1 ? 8120 : 8400, config.RawMode ?? (ushort)config.Mode);
            // The station register is written only for modes 2 and 3.
            if (config.Mode is 2 or 3)
                engine.Memory.SetDRegister(config.Number == 1 ? 8121 : 8401, (ushort)config.Station);
            return;
        }
        var offset = 7042 + (config.Number - 1) * 4;
        engine.Memory.SetDRegister(7030 + config.Number, config.RawMode ?? (ushort)config.Mode);
        if (VirtualPlcChannelModes.IsListener(config.Mode)) engine.Memory.SetDRegister(offset, (ushort)config.LocalPort);
        if (VirtualPlcChannelModes.IsClient(config.Mode))
        {
            var address = IPAddress.Parse(config.RemoteHost).GetAddressBytes();
            engine.Memory.SetDRegister(offset + 1, (ushort)((address[0] << 8) | address[1]));
            engine.Memory.SetDRegister(offset + 2, (ushort)((address[2] << 8) | address[3]));
            engine.Memory.SetDRegister(offset + 3, (ushort)config.RemotePort);
        }
    }

    /// <summary>
    /// Requires ExpectedRegisters, which only ReadConfiguration fills. Ethernet channels get the
    /// saved raw values written back; serial channels are rewritten from the saved configuration
    /// fields instead.
    /// </summary>
    private void RestoreRegisters(VirtualPlcChannelConfiguration before)
    {
        var expected = before.ExpectedRegisters!;
        if (before.Serial)
        {
            WriteConfigurationRegisters(before);
            return;
        }
        engine.Memory.SetDRegister(7030 + before.Number, expected[0]);
        var offset = 7042 + (before.Number - 1) * 4;
        for (var i = 1; i < expected.Length; i++) engine.Memory.SetDRegister(offset + i - 1, expected[i]);
    }

    private void ConfigureBinding(VirtualPlcChannelConfiguration config)
    {
        if (config.Serial)
        {
            // The serial endpoint is always cleared first, so an unbound channel ends up with no
            // endpoint at all.
            serial.ClearEndpoint(config.Number);
            if (config.Bound) serial.SetEndpoint(config.Number, config.ComPort, config.BaudRate, Enum.Parse<Parity>(config.Parity), config.DataBits, Enum.Parse<StopBits>(config.StopBits), config.PeerPort);
        }
        else
        {
            // Applies the registers once with the channel excluded and once more after it is
            // re-added under the new bind address. The bind address only changes for listener
            // modes.
            ethernet.EnabledChannels.Remove(config.Number);
            ethernet.ApplyFromRegisters();
            if (VirtualPlcChannelModes.IsListener(config.Mode)) ethernet.BindAddresses[config.Number] = IPAddress.Parse(config.BindAddress);
            ethernet.EnabledChannels.Add(config.Number);
            ethernet.ApplyFromRegisters();
        }
    }

    private void TryStartFixedProgramming()
    {
        // Does nothing once the server is running, so calling it every 30 scans is cheap after the
        // first success.
        if (fixedProgramming.IsRunning) return;
        try
        {
            fixedProgramming.StartAsync(instanceLease.Address, 5556, instanceLease.FixedListener).GetAwaiter().GetResult();
            fixedProgrammingState = $"{instanceLease.Address}:5556 · FX 固定编程口";
        }
        catch (SocketException)
        {
            fixedProgrammingState = $"{instanceLease.Address}:5556 · 端口被占用，内部模拟连接可继续使用";
        }
    }

    /// <summary>
    /// Binds the instance to a project folder under DataRoot/Projects/&lt;id as 32 hex digits&gt;.
    /// The lock file opened with FileShare.None stops another open of the same project while it is
    /// held.
    /// </summary>
    private void RestorePersistentState(Guid projectId)
    {
        if (projectId == Guid.Empty) throw new ArgumentException("无效的工程标识。");
        lock (configurationSync)
        {
            if (persistence is not null) throw new InvalidOperationException("此实例已关联工程，不能重复恢复。");
            var folder = Path.Combine(InstanceLease.DataRoot, "Projects", projectId.ToString("N"));
            Directory.CreateDirectory(folder);
            var lease = new FileStream(Path.Combine(folder, "active.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var store = new VirtualPlcPersistenceStore(Path.Combine(folder, "Persistent"));
            try
            {
                lock (engine.SyncRoot)
                {
                    engine.Stop();
                    // Loads the saved program only when one exists and is non-empty, and
                    // parameters only when present; KEEP data is then restored using parameters
                    // read from offset 0, length 92 of the program.
                    if (store.TryLoadProgram(out var program) && program.Length > 0) engine.LoadProgram(program, "W9.4格式固化恢复");
                    if (store.TryLoadParameters(out var parameters)) engine.WriteParameterBlock(0, parameters);
                    var restored = store.TryRestoreKeep(engine.Memory, VirtualPlcKeepParameters.FromProgram(engine.ReadProgramBlock(0, 92)));
                    // Stops again after loading so the CPU stays in STOP, as the log message
                    // states.
                    engine.Stop();
                    // Applies the instance's network defaults when D7002–D7004 hold 127, 0, 0 or
                    // D7002–D7005 hold 192, 168, 1, 88.
                    if ((engine.Memory.GetDRegister(7002) == 127 && engine.Memory.GetDRegister(7003) == 0 && engine.Memory.GetDRegister(7004) == 0) ||
                        (engine.Memory.GetDRegister(7002) == 192 && engine.Memory.GetDRegister(7003) == 168 && engine.Memory.GetDRegister(7004) == 1 && engine.Memory.GetDRegister(7005) == 88))
                        engine.SetInstanceNetworkDefaults(instanceLease.Number);
                    Log(restored ? "已恢复工程掉电保持区，CPU保持STOP。" : "此工程无有效KEEP数据，使用初始化值。");
                }
                // The store and lease are assigned only after a successful load, so a failed
                // restore leaves the instance unbound and able to retry.
                persistence = store;
                persistenceLease = lease;
            }
            catch
            {
                // On failure the lock file is closed and the exception is rethrown.
                lease.Dispose();
                throw;
            }
        }
    }

    public void Dispose()
    {
        // Detaches communication first, then disposes the servers and channel managers, then stops
        // the engine and saves state before the engine, project lock and instance lease are
        // released, so the last save happens while the project lock is still held.
        engine.CommunicationRuntime = null;
        programming.Dispose();
        fixedProgramming.Dispose();
        serial.Dispose();
        ethernet.Dispose();
        lock (engine.SyncRoot) engine.Stop();
        SavePersistentState();
        engine.Dispose();
        persistenceLease?.Dispose();
        instanceLease.Dispose();
    }
}
