/*
 * Runs the network services of a virtual PLC's Ethernet channels and keeps them matched to the
 * channel settings the engine reports. ApplyFromRegisters reads the engine's channel snapshots
 * and, for each channel, starts, keeps or stops a Modbus TCP slave, a host-protocol server, a
 * programming-port server or a TCP instruction transport. Each running service is held as a
 * Binding keyed by channel number, and each failed start is kept as a failure snapshot. Capture
 * returns both kinds of record together. The explicit interface methods route ladder communication
 * calls to the instruction transport of a mapped channel. `_sync` guards the shared dictionaries
 * and the suppression flag.
 */
using System.Collections.Concurrent;
using System.Net;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Created around one engine; the engine's memory or the engine itself is passed to each server it
/// starts.
/// </summary>
public sealed class VirtualPlcEthernetChannelManager(VirtualPlcEngine engine) : IDisposable, IVirtualPlcCommunicationRuntime
{
    private readonly VirtualPlcEngine _engine = engine;
    private readonly object _sync = new();
    /// <summary>
    /// Running services by channel number. A channel has at most one entry, because every Ensure
    /// method calls StopBinding before it adds a new one.
    /// </summary>
    private readonly Dictionary<int, Binding> _bindings = [];
    /// <summary>
    /// Failure snapshots by channel number. StopBinding clears an entry, so a channel never holds
    /// both a binding and a failure record.
    /// </summary>
    private readonly Dictionary<int, VirtualPlcChannelServiceSnapshot> _failedServices = [];
    /// <summary>
    /// When set, channel 0 is stopped on every apply, even if it is enabled.
    /// </summary>
    private bool _fixedProgrammingPortSuppressed;
    private bool _disposed;
    /// <summary>
    /// Channels missing from this set are stopped on the next ApplyFromRegisters.
    /// </summary>
    public HashSet<int> EnabledChannels { get; } = [];
    public Dictionary<int, IPAddress> BindAddresses { get; } = [];
    /// <summary>
    /// Channels without an entry listen on loopback.
    /// </summary>
    private IPAddress BindAddress(int number)
        => BindAddresses.GetValueOrDefault(number, IPAddress.Loopback);
    public event Action<string>? Log;

    /// <summary>
    /// Live bindings are sampled through their delegates at call time, so counters and running
    /// state are current. Failure records are returned unchanged. All are ordered by channel
    /// number.
    /// </summary>
    public IReadOnlyList<VirtualPlcChannelServiceSnapshot> Capture()
    {
        lock (_sync)
            return _bindings.Values.Select(static binding => binding.Capture())
                .Concat(_failedServices.Values)
                .OrderBy(static snapshot => snapshot.Channel)
                .ToArray();
    }

    /// <summary>
    /// Reconciles services with the current register configuration. It is meant to be called
    /// repeatedly: unchanged channels return early in their Ensure method, so only changed channels
    /// restart. A channel whose start failed has no binding, so every later call tries to start it
    /// again.
    /// </summary>
    public void ApplyFromRegisters()
    {
        if (_disposed) return;
        // The snapshot is read before the lock is taken; only Ethernet channels are managed here.
        var channels = _engine.GetChannelSnapshots()
            .Where(c => c.Kind == VirtualPlcChannelKind.Ethernet).ToArray();
        lock (_sync)
        {
            foreach (var channel in channels)
            {
                if (!EnabledChannels.Contains(channel.Number)) { StopBinding(channel.Number, "未启用网口通道"); continue; }
                // Channel 0 is the fixed programming port that SetFixedProgrammingPortSuppressed
                // can hand over.
                if (channel.Number == 0 && _fixedProgrammingPortSuppressed) { StopBinding(channel.Number, "固定编程口已让给外部功能"); continue; }
                if (channel.Mode == VirtualPlcChannelMode.ProgrammingPort) EnsureProgrammingPort(channel);
                else if (channel.Mode == VirtualPlcChannelMode.ModbusTcpSlave) EnsureModbusSlave(channel);
                else if (channel.Mode == VirtualPlcChannelMode.UpperLayerProtocol) EnsureHostProtocol(channel);
                else if (channel.Mode is VirtualPlcChannelMode.ModbusTcpMaster
                    or VirtualPlcChannelMode.Rs2TcpMaster or VirtualPlcChannelMode.Rs2TcpSlave)
                    EnsureInstructionChannel(channel);
                else StopBinding(channel.Number, "寄存器模式未启用本机服务");
            }

            // Bindings whose channel number no longer appears among the engine's Ethernet channels
            // are stopped.
            HashSet<int> valid = [.. channels.Select(static c => c.Number)];
            foreach (int key in _bindings.Keys.Where(k => !valid.Contains(k)).ToArray())
                StopBinding(key, "通道不存在");
        }
    }

    /// <summary>
    /// Repeating the current value does nothing. Clearing the flag does not start channel 0 itself;
    /// the next ApplyFromRegisters does that.
    /// </summary>
    public void SetFixedProgrammingPortSuppressed(bool suppressed)
    {
        lock (_sync)
        {
            if (_disposed || _fixedProgrammingPortSuppressed == suppressed) return;
            _fixedProgrammingPortSuppressed = suppressed;
            if (suppressed) StopBinding(0, "固定编程口已让给外部功能");
        }
    }

    /// <summary>
    /// Removes every failure record, including those of channels that have no binding.
    /// </summary>
    public void StopAll(string reason)
    {
        lock (_sync)
        {
            foreach (int number in _bindings.Keys.ToArray()) StopBinding(number, reason);
            _failedServices.Clear();
        }
    }

    private void EnsureModbusSlave(VirtualPlcChannelSnapshot channel)
    {
        // Keeps the station number within 1 to 247. For example, StationId 0 becomes 1 and 300
        // becomes 247.
        byte unitId = (byte)Math.Clamp(channel.StationId, (ushort)1, (ushort)247);
        int port = channel.LocalPort;
        if (port <= 0) { StopBinding(channel.Number, "端口为 0"); return; }
        // The running server is kept only if mode, service label, port, endpoint and unit id all
        // match. The endpoint holds the bind address captured at start, so a changed BindAddresses
        // entry also forces a restart.
        if (_bindings.TryGetValue(channel.Number, out var current)
            && current.Mode == channel.Mode
            && current.ServiceKind == "Modbus TCP 从站"
            && current.Port == port
            && current.Capture().Endpoint == $"{BindAddress(channel.Number)}:{port}"
            && current.UnitId == unitId)
            return;

        // Runs even when no binding exists, which also clears a stale failure record before the
        // new attempt.
        StopBinding(channel.Number, "寄存器配置变更");
        VirtualPlcModbusTcpServer server = new(_engine.Memory);
        server.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
        try
        {
            IPAddress bindAddress = BindAddress(channel.Number);
            // Blocks while the lock is held until the listener has started, so the binding is
            // stored only for a server that started.
            server.StartAsync(bindAddress, port, unitId).GetAwaiter().GetResult();
            _bindings[channel.Number] = new Binding(
                channel.Number, channel.Name, channel.Mode, "Modbus TCP 从站", port, unitId,
                server, () => server.IsRunning, () => server.ConnectedClients,
                () => server.RxFrames, () => server.TxFrames, () => server.ErrorFrames,
                () => $"{bindAddress}:{port}");
            Log?.Invoke($"{channel.Name} 已按 {VirtualPlcConstants.FormatD(channel.ModeRegister)}={channel.ModeValue} 启动 Modbus TCP 从站，端口 {port}，站号 {unitId}");
        }
        catch (Exception exception)
        {
            // On failure the server is disposed and never stored, and a failure snapshot takes the
            // binding's place.
            server.Dispose();
            RecordStartFailure(channel, "Modbus TCP 从站", port, unitId, exception);
            Log?.Invoke($"{channel.Name} 启动失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Handles both master modes and the RS2 slave mode through one transport type. Slave mode
    /// listens locally; the master modes connect out.
    /// </summary>
    private void EnsureInstructionChannel(VirtualPlcChannelSnapshot channel)
    {
        bool isSlave = channel.Mode == VirtualPlcChannelMode.Rs2TcpSlave;
        string serviceKind = channel.Mode switch
        {
            VirtualPlcChannelMode.ModbusTcpMaster => "Modbus TCP 主站",
            VirtualPlcChannelMode.Rs2TcpMaster => "RS2 TCP 主站",
            _ => "RS2 TCP 从站"
        };
        string remoteHost = string.IsNullOrWhiteSpace(channel.RemoteIp)
            ? IPAddress.Loopback.ToString() : channel.RemoteIp;
        // Masters use RemotePort and fall back to LocalPort when it is 0. For example, RemotePort
        // 0 with LocalPort 502 gives 502. Slaves always use LocalPort.
        int port = isSlave ? channel.LocalPort
            : channel.RemotePort != 0 ? channel.RemotePort : channel.LocalPort;
        // The key covers direction, address and port, so a change to any of them restarts the
        // transport.
        string key = isSlave ? $"listen:{BindAddress(channel.Number)}:{port}" : $"connect:{remoteHost}:{port}";
        if (port is < 1 or > 65535) { StopBinding(channel.Number, "端口无效"); return; }
        // Host names are compared without regard to case, so a key that differs only in letter
        // case keeps the running transport.
        if (_bindings.TryGetValue(channel.Number, out var current)
            && current.Mode == channel.Mode
            && string.Equals(current.EndpointKey, key, StringComparison.OrdinalIgnoreCase)
            && current.InstructionTransport is not null)
            return;
        StopBinding(channel.Number, "寄存器配置变更");
        VirtualPlcTcpInstructionTransport transport = new();
        transport.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
        try
        {
            if (isSlave) transport.StartSlave(BindAddress(channel.Number), port);
            else transport.StartMaster(remoteHost, port);
            _bindings[channel.Number] = new Binding(
                channel.Number, channel.Name, channel.Mode, serviceKind, port, 0,
                transport, () => transport.IsRunning, () => transport.ConnectedClients,
                () => transport.RxFrames, () => transport.TxFrames, () => transport.ErrorFrames,
                () => isSlave ? $"{BindAddress(channel.Number)}:{port}" : $"{remoteHost}:{port}",
                transport, key);
            Log?.Invoke($"{channel.Name} 已启动 {serviceKind}：{key}");
        }
        catch (Exception exception)
        {
            transport.Dispose();
            RecordStartFailure(channel, serviceKind, port, 0, exception);
            Log?.Invoke($"{channel.Name} 启动 {serviceKind} 失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Restart rules match the Modbus slave, except there is no unit id.
    /// </summary>
    private void EnsureHostProtocol(VirtualPlcChannelSnapshot channel)
    {
        int port = channel.LocalPort;
        if (port <= 0) { StopBinding(channel.Number, "端口为 0"); return; }
        if (_bindings.TryGetValue(channel.Number, out var current)
            && current.Mode == channel.Mode
            && current.ServiceKind == "上位机协议（CMP）"
            && current.Port == port
            && current.Capture().Endpoint == $"{BindAddress(channel.Number)}:{port}")
            return;

        StopBinding(channel.Number, "寄存器配置变更");
        VirtualPlcHostProtocolServer server = new(_engine.Memory);
        server.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
        try
        {
            IPAddress bindAddress = BindAddress(channel.Number);
            server.StartAsync(bindAddress, port).GetAwaiter().GetResult();
            _bindings[channel.Number] = new Binding(
                channel.Number, channel.Name, channel.Mode, "上位机协议（CMP）", port, 0,
                server, () => server.IsRunning, () => server.ConnectedClients,
                () => server.RxFrames, () => server.TxFrames, () => server.ErrorFrames,
                () => $"{bindAddress}:{port}");
            Log?.Invoke($"{channel.Name} 已按 {VirtualPlcConstants.FormatD(channel.ModeRegister)}={channel.ModeValue} 启动上位机协议（CMP）：{BindAddress(channel.Number)}:{port}");
        }
        catch (Exception exception)
        {
            server.Dispose();
            RecordStartFailure(channel, "上位机协议（CMP）", port, 0, exception);
            Log?.Invoke($"{channel.Name} 上位机协议启动失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Unlike the other servers, this one receives the whole engine rather than only its memory.
    /// </summary>
    private void EnsureProgrammingPort(VirtualPlcChannelSnapshot channel)
    {
        int port = channel.LocalPort;
        if (port <= 0) { StopBinding(channel.Number, "端口为 0"); return; }
        if (_bindings.TryGetValue(channel.Number, out var current)
            && current.Mode == channel.Mode
            && current.ServiceKind == "编程口"
            && current.Port == port
            && current.Capture().Endpoint == $"{BindAddress(channel.Number)}:{port}")
            return;

        StopBinding(channel.Number, "寄存器配置变更");
        VirtualPlcProgrammingTcpServer server = new(_engine);
        server.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
        try
        {
            IPAddress bindAddress = BindAddress(channel.Number);
            server.StartAsync(bindAddress, port).GetAwaiter().GetResult();
            _bindings[channel.Number] = new Binding(
                channel.Number, channel.Name, channel.Mode, "编程口", port, 0,
                server, () => server.IsRunning, () => server.ConnectedClients,
                () => server.RxFrames, () => server.TxFrames, () => server.ErrorFrames,
                () => $"{bindAddress}:{port}");
            // A ModeRegister of 0 or less means the channel has no mode register, so the log names
            // a fixed configuration instead.
            string configuration = channel.ModeRegister > 0
                ? $"{VirtualPlcConstants.FormatD(channel.ModeRegister)}={channel.ModeValue}" : "固定配置";
            Log?.Invoke($"{channel.Name} 已按 {configuration} 启动编程口：{BindAddress(channel.Number)}:{port}");
        }
        catch (Exception exception)
        {
            server.Dispose();
            RecordStartFailure(channel, "编程口", port, 0, exception);
            Log?.Invoke($"{channel.Name} 编程口启动失败：{exception.Message}");
        }
    }
    /// <summary>
    /// Every serial and Modbus call below goes through GetInstructionTransport. Where no transport
    /// is bound, each method returns a defined failure value instead of throwing.
    /// </summary>
    VirtualPlcSerialAcquireResult IVirtualPlcCommunicationRuntime.TryAcquireSerial(int channel, string owner)
        => GetInstructionTransport(channel)?.TryAcquire(owner)
            ?? VirtualPlcSerialAcquireResult.TransportUnavailable;

    void IVirtualPlcCommunicationRuntime.ReleaseSerial(int channel, string owner)
        => GetInstructionTransport(channel)?.Release(owner);

    bool IVirtualPlcCommunicationRuntime.TrySendSerial(int channel, string owner,
        byte[] data, out string error)
    {
        if (GetInstructionTransport(channel) is { } transport)
            return transport.TrySend(owner, data, out error);
        error = "网口通道未绑定 RS2 指令连接";
        return false;
    }

    bool IVirtualPlcCommunicationRuntime.TrySendModbusRequest(int channel, string owner,
        byte[] request, out string error)
    {
        if (GetInstructionTransport(channel) is { } transport)
            return transport.TrySendModbus(owner, request, out error);
        error = "网口通道未绑定 Modbus TCP 主站连接";
        return false;
    }

    byte[] IVirtualPlcCommunicationRuntime.ReadSerial(int channel, string owner, int maximumBytes)
        => GetInstructionTransport(channel)?.Read(owner, maximumBytes) ?? [];

    bool IVirtualPlcCommunicationRuntime.TryBeginModbusRtu(int channel, string owner,
        byte[] request, byte functionCode, int timeoutMs)
        => GetInstructionTransport(channel)?.TryBeginModbus(owner, request, functionCode, timeoutMs) ?? false;

    /// <summary>
    /// With no transport this returns true, meaning the poll is finished, and passes back a
    /// TransportUnavailable result rather than reporting that it is still pending.
    /// </summary>
    bool IVirtualPlcCommunicationRuntime.TryPollModbusRtu(int channel, string owner,
        out VirtualPlcModbusExchangeResult result)
    {
        if (GetInstructionTransport(channel) is { } transport)
            return transport.TryPollModbus(owner, out result);
        result = new(VirtualPlcCommunicationError.TransportUnavailable, [], "网口通道未绑定 PLC 通讯指令连接");
        return true;
    }

    /// <summary>
    /// The transports are copied under the lock and reset outside it, so ResetOwner runs without
    /// `_sync` held.
    /// </summary>
    void IVirtualPlcCommunicationRuntime.ResetLadderTransactions()
    {
        VirtualPlcTcpInstructionTransport[] transports;
        lock (_sync)
            transports = [.. _bindings.Values.Select(binding => binding.InstructionTransport)
                .Where(transport => transport is not null)!];
        foreach (var transport in transports)
            transport.ResetOwner();
    }

    private VirtualPlcTcpInstructionTransport? GetInstructionTransport(int programChannel)
    {
        // Ladder programs use channel numbers offset by 3 from the Ethernet channels, and only
        // results 1 to 7 are accepted. For example, program channel 4 maps to channel 1, while 3
        // maps to 0 and returns null.
        int communicationChannel = programChannel - 3;
        lock (_sync)
            return communicationChannel is >= 1 and <= 7
                && _bindings.TryGetValue(communicationChannel, out var binding)
                    ? binding.InstructionTransport : null;
    }

    /// <summary>
    /// Callers must hold `_sync`. It logs only when a binding was actually removed.
    /// </summary>
    private void StopBinding(int channelNumber, string reason)
    {
        _failedServices.Remove(channelNumber);
        if (!_bindings.Remove(channelNumber, out var binding)) return;
        binding.Server.Dispose();
        Log?.Invoke($"{binding.Name} 已停止：{reason}");
    }

    private void RecordStartFailure(VirtualPlcChannelSnapshot channel, string serviceKind,
        int port, byte unitId, Exception exception)
    {
        string remoteHost = string.IsNullOrWhiteSpace(channel.RemoteIp)
            ? IPAddress.Loopback.ToString() : channel.RemoteIp;
        // Listening modes report the local bind address; the master modes report the remote host.
        bool listener = channel.Mode is VirtualPlcChannelMode.ProgrammingPort
            or VirtualPlcChannelMode.ModbusTcpSlave or VirtualPlcChannelMode.UpperLayerProtocol
            or VirtualPlcChannelMode.Rs2TcpSlave;
        string endpoint = listener ? $"{BindAddress(channel.Number)}:{port}" : $"{remoteHost}:{port}";
        // The record is shown as not running, with zero clients and zero receive and transmit
        // frames, one error frame and the failure message appended to the endpoint.
        _failedServices[channel.Number] = new(channel.Number, channel.Name, channel.Mode, serviceKind,
            port, unitId, false, 0, 0, 0, 1, $"{endpoint}，启动失败：{exception.Message}");
    }

    /// <summary>
    /// Disposes servers without logging. Afterwards ApplyFromRegisters and
    /// SetFixedProgrammingPortSuppressed return at once.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var binding in _bindings.Values) binding.Server.Dispose();
            _bindings.Clear();
            _failedServices.Clear();
        }
    }

    /// <summary>
    /// Pairs a started service with delegates that read its live state. Server is what gets
    /// disposed on stop. InstructionTransport is set only for instruction channels and is the
    /// object the interface calls use. EndpointKey is empty except for those channels.
    /// </summary>
    private sealed class Binding(int channel, string name, VirtualPlcChannelMode mode, string serviceKind,
        int port, byte unitId, IDisposable server, Func<bool> isRunning, Func<int> connectedClients,
        Func<long> rxFrames, Func<long> txFrames, Func<long> errorFrames, Func<string> endpointText,
        VirtualPlcTcpInstructionTransport? instructionTransport = null, string endpointKey = "")
    {
        public int Channel { get; } = channel;
        public string Name { get; } = name;
        public VirtualPlcChannelMode Mode { get; } = mode;
        public string ServiceKind { get; } = serviceKind;
        public int Port { get; } = port;
        public byte UnitId { get; } = unitId;
        public IDisposable Server { get; } = server;
        public VirtualPlcTcpInstructionTransport? InstructionTransport { get; } = instructionTransport;
        public string EndpointKey { get; } = endpointKey;
        private readonly Func<bool> _isRunning = isRunning;
        private readonly Func<int> _connectedClients = connectedClients;
        private readonly Func<long> _rxFrames = rxFrames;
        private readonly Func<long> _txFrames = txFrames;
        private readonly Func<long> _errorFrames = errorFrames;
        private readonly Func<string> _endpointText = endpointText;

        /// <summary>
        /// Each call invokes the delegates, so the snapshot reflects the server at that moment.
        /// </summary>
        public VirtualPlcChannelServiceSnapshot Capture() => new(
            Channel, Name, Mode, ServiceKind, Port, UnitId,
            _isRunning(), _connectedClients(), _rxFrames(), _txFrames(), _errorFrames(), _endpointText());
    }
}
