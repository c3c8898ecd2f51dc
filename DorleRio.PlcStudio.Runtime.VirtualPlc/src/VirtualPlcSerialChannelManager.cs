/*
 * Runs at most one serial service per virtual PLC serial channel: a programming-port server, a
 * Modbus RTU slave or a PLC instruction transport. The choice follows the channel mode read from
 * the engine, and a service starts only when a PC-side COM endpoint has been set for that channel.
 * SetEndpoint and ApplyFromRegisters reconcile the running bindings. Each Ensure method keeps a
 * binding whose settings still match; otherwise it disposes it and starts a fresh one. Bindings
 * and endpoints are shared dictionaries guarded by _sync, and a service that fails to start is
 * logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public sealed class VirtualPlcSerialChannelManager : IDisposable , IVirtualPlcCommunicationRuntime
{
	/// <summary>
	/// Source of the serial channel snapshots and of the memory the Modbus slave serves.
	/// </summary>
	private readonly VirtualPlcEngine _engine;
	/// <summary>
	/// Set under the lock by Dispose; once set, ApplyFromRegisters returns without starting
	/// anything.
	/// </summary>
	private bool _disposed;
	private readonly object _sync = new();
	/// <summary>
	/// Keyed by channel number; each binding owns its server, which is disposed whenever the
	/// binding is removed.
	/// </summary>
	private readonly Dictionary<int, SerialBinding> _bindings = new();
	/// <summary>
	/// User-set PC-side ports, kept even while a channel's binding is stopped so a later apply can
	/// restart it.
	/// </summary>
	private readonly Dictionary<int, SerialEndpoint> _endpoints = new();
	/// <summary>
	/// Raised for the manager's own messages and for service messages, which are prefixed with the
	/// channel name in brackets.
	/// </summary>
	public event Action<string>? Log;
	public VirtualPlcSerialChannelManager(VirtualPlcEngine engine)
	{
		_engine = engine;
	}
	/// <summary>
	/// Counters in each snapshot are read live from the service through the binding's delegates at
	/// call time.
	/// </summary>
	public IReadOnlyList<VirtualPlcChannelServiceSnapshot> Capture()
	{
		lock (_sync) return _bindings.Values.Select(b=>b.Capture()).ToArray();
	}
	/// <summary>
	/// Returns a copy, so callers can enumerate it without holding the lock.
	/// </summary>
	public IReadOnlyDictionary<int, SerialEndpoint> CaptureEndpoints() { lock (_sync) return new Dictionary<int,SerialEndpoint>(_endpoints); }
	/// <summary>
	/// Both port names are trimmed before storing. The call ends by re-running ApplyFromRegisters
	/// outside the lock, because that method takes the lock itself; a change then takes effect at
	/// once.
	/// </summary>
	public void SetEndpoint(int channelNumber, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, string peerPortName = "")
	{
		if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException("PC侧COM口不能为空。", nameof(portName));
		lock (_sync) _endpoints[channelNumber] = new SerialEndpoint(portName.Trim(), baudRate, parity, dataBits, stopBits, peerPortName.Trim());
		ApplyFromRegisters();
	}
	public void ClearEndpoint(int channelNumber)
	{
		// Stopping here is enough to keep the channel down: every Ensure method stops a channel
		// that has no endpoint.
		lock (_sync) { _endpoints.Remove(channelNumber); StopBinding(channelNumber, "PC侧串口已解除"); }
	}
	/// <summary>
	/// Takes engine snapshots before locking, then picks one service per serial channel in priority
	/// order: programming, Modbus RTU slave, instruction port, or none.
	/// </summary>
	public void ApplyFromRegisters()
	{
		if (_disposed) return;
		var channels = _engine.GetChannelSnapshots().Where(static c=>c.Kind==VirtualPlcChannelKind.Serial).ToArray();
		lock (_sync)
		{
			foreach (var channel in channels)
			{
				if (channel.Mode==VirtualPlcChannelMode.Programming) EnsureProgrammingPort(channel);
				else if (channel.Mode==VirtualPlcChannelMode.ModbusRtu) EnsureModbusRtuSlave(channel);
				else if (CanUseInstructionPort(channel)) EnsureInstructionPort(channel);
				else StopBinding(channel.Number, "串口寄存器模式未启用本机服务");
			}
			// Bindings whose channel is no longer reported as serial are stopped, so stale numbers
			// do not keep a COM port open.
			var valid = channels.Select(static c=>c.Number).ToHashSet();
			foreach (var number in _bindings.Keys.Where(k=>!valid.Contains(k)).ToArray()) StopBinding(number, "通道不存在");
		}
	}
	public void StopAll(string reason)
	{
		lock (_sync) foreach (var number in _bindings.Keys.ToArray()) StopBinding(number, reason);
	}
	/// <summary>
	/// Stops the channel when no endpoint is bound, keeps a matching running binding, and otherwise
	/// restarts it.
	/// </summary>
	private void EnsureProgrammingPort(VirtualPlcChannelSnapshot channel)
	{
		if (!_endpoints.TryGetValue(channel.Number, out var endpoint)) { StopBinding(channel.Number, "未绑定PC侧COM口"); return; }
		// Port names compare case-insensitively, so "com3" and "COM3" do not cause a restart. The
		// ServiceKind check keeps a binding of another kind from being reused.
		if (_bindings.TryGetValue(channel.Number, out var existing) && existing.Mode==channel.Mode && existing.ServiceKind=="编程口" && string.Equals(existing.Endpoint.PortName,endpoint.PortName,StringComparison.OrdinalIgnoreCase) && existing.Endpoint.BaudRate==endpoint.BaudRate && existing.Endpoint.Parity==endpoint.Parity && existing.Endpoint.DataBits==endpoint.DataBits && existing.Endpoint.StopBits==endpoint.StopBits && string.Equals(existing.Endpoint.PeerPortName,endpoint.PeerPortName,StringComparison.OrdinalIgnoreCase)) return;
		// The old service is released before the new one opens, since both may target the same COM
		// port.
		StopBinding(channel.Number, "寄存器或PC侧串口配置变更");
		var server = new VirtualPlcProgrammingSerialServer(_engine);
		server.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
		// On failure the new server is disposed and nothing is stored, so the channel stays
		// unbound until the next apply tries again.
		try
		{
			server.Start(endpoint.PortName, endpoint.BaudRate, endpoint.Parity, endpoint.DataBits, endpoint.StopBits);
			// The endpoint text is computed at capture time from the server's live port and
			// configuration.
			_bindings[channel.Number]=new SerialBinding(channel.Number,channel.Name,channel.Mode,"编程口",endpoint,0,server,()=>server.IsRunning,()=>server.ConnectedClients,()=>server.RxFrames,()=>server.TxFrames,()=>server.ErrorFrames,()=>string.IsNullOrWhiteSpace(endpoint.PeerPortName)?$"{server.PortName} {server.CurrentConfigText}":$"{server.PortName} -> GX {endpoint.PeerPortName} {server.CurrentConfigText}");
			Log?.Invoke($"{channel.Name} 已启动串口编程口，本软件端口 {endpoint.PortName}，GX Works2 端口 {endpoint.GxPortText}，参数 {endpoint.ConfigText}");
		}
		catch (Exception ex) { server.Dispose(); Log?.Invoke($"{channel.Name} 启动串口编程口失败：{ex.Message}"); }
	}
	private void EnsureModbusRtuSlave(VirtualPlcChannelSnapshot channel)
	{
		if (!_endpoints.TryGetValue(channel.Number, out var endpoint)) { StopBinding(channel.Number, "未绑定PC侧COM口"); return; }
		// The station number is forced into 1..247, so it fits a byte: 0 becomes 1 and 300 becomes
		// 247.
		var unitId=(byte)Math.Clamp(channel.StationId,(ushort)1,(ushort)247);
		// Unlike the programming port, a changed station number alone also restarts the slave.
		if (_bindings.TryGetValue(channel.Number, out var existing) && existing.Mode==channel.Mode && string.Equals(existing.Endpoint.PortName,endpoint.PortName,StringComparison.OrdinalIgnoreCase) && existing.Endpoint.BaudRate==endpoint.BaudRate && existing.Endpoint.Parity==endpoint.Parity && existing.Endpoint.DataBits==endpoint.DataBits && existing.Endpoint.StopBits==endpoint.StopBits && string.Equals(existing.Endpoint.PeerPortName,endpoint.PeerPortName,StringComparison.OrdinalIgnoreCase) && existing.UnitId==unitId) return;
		StopBinding(channel.Number, "寄存器或PC侧串口配置变更");
		// The slave works on the engine memory directly rather than through the engine.
		var server = new VirtualPlcModbusRtuSerialServer(_engine.Memory);
		server.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
		try
		{
			server.Start(endpoint.PortName, endpoint.BaudRate, endpoint.Parity, endpoint.DataBits, endpoint.StopBits, unitId);
			_bindings[channel.Number]=new SerialBinding(channel.Number,channel.Name,channel.Mode,"Modbus RTU 从站",endpoint,unitId,server,()=>server.IsRunning,()=>server.ConnectedClients,()=>server.RxFrames,()=>server.TxFrames,()=>server.ErrorFrames,()=>endpoint.DisplayText);
			Log?.Invoke($"{channel.Name} 已按 {VirtualPlcConstants.FormatD(channel.ModeRegister)}={channel.ModeValue} 启动 Modbus RTU 从站，{endpoint.DisplayText}，站号 {unitId}");
		}
		catch (Exception ex) { server.Dispose(); Log?.Invoke($"{channel.Name} 启动 Modbus RTU 从站失败：{ex.Message}"); }
	}

	private void EnsureInstructionPort(VirtualPlcChannelSnapshot channel)
	{
		if (!_endpoints.TryGetValue(channel.Number, out var endpoint)) { StopBinding(channel.Number, "未绑定PC侧COM口"); return; }
		// Reuse requires the existing binding to carry an instruction transport, not just the same
		// mode and endpoint.
		if (_bindings.TryGetValue(channel.Number, out var existing) && existing.InstructionTransport is not null
			&& existing.Mode==channel.Mode && string.Equals(existing.Endpoint.PortName,endpoint.PortName,StringComparison.OrdinalIgnoreCase)
			&& existing.Endpoint.BaudRate==endpoint.BaudRate && existing.Endpoint.Parity==endpoint.Parity && existing.Endpoint.DataBits==endpoint.DataBits
			&& existing.Endpoint.StopBits==endpoint.StopBits && string.Equals(existing.Endpoint.PeerPortName,endpoint.PeerPortName,StringComparison.OrdinalIgnoreCase)) return;
		StopBinding(channel.Number, "寄存器或PC侧串口配置变更");
		var transport = new VirtualPlcSerialInstructionTransport();
		transport.Log += message => Log?.Invoke($"[{channel.Name}] {message}");
		try
		{
			transport.Start(endpoint.PortName, endpoint.BaudRate, endpoint.Parity, endpoint.DataBits, endpoint.StopBits);
			// Passing the transport as the last argument is what lets GetInstructionTransport find
			// it; the other bindings leave it null.
			_bindings[channel.Number]=new SerialBinding(channel.Number,channel.Name,channel.Mode,"PLC指令通讯口",endpoint,0,transport,()=>transport.IsRunning,()=>transport.ConnectedClients,()=>transport.RxFrames,()=>transport.TxFrames,()=>transport.ErrorFrames,()=>endpoint.DisplayText,transport);
			Log?.Invoke($"{channel.Name} 已启动 PLC 指令通讯口：{endpoint.DisplayText}");
		}
		catch (Exception ex) { transport.Dispose(); Log?.Invoke($"{channel.Name} 启动 PLC 指令通讯口失败：{ex.Message}"); }
	}
	/// <summary>
	/// Only channels 1 and 2 qualify. Besides the listed modes, bits 4–7 of ModeValue must be 8..12
	/// with bit 0x4000 clear. For example, 0x0090 gives (0x0090&gt;&gt;4)&amp;0xF = 9 and passes,
	/// while 0x4090 fails.
	/// </summary>
	private static bool CanUseInstructionPort(VirtualPlcChannelSnapshot channel)
	{
		if (channel.Number<1 || channel.Number>2) return false;
		if (channel.Mode==VirtualPlcChannelMode.ModbusRtuMaster || channel.Mode is VirtualPlcChannelMode.FreeProtocolPlc or VirtualPlcChannelMode.FreeProtocolUser) return true;
		var lowMode=(channel.ModeValue>>4)&0xF; return lowMode is >=8 and <=12 && (channel.ModeValue&0x4000)==0;
	}
	/// <summary>
	/// When the channel has no instruction transport, these members answer NotConfigured, an empty
	/// array, false or an error text instead of throwing.
	/// </summary>
	VirtualPlcSerialAcquireResult IVirtualPlcCommunicationRuntime.TryAcquireSerial(int channel, string owner)=>GetInstructionTransport(channel)?.TryAcquire(owner)??VirtualPlcSerialAcquireResult.NotConfigured;
	void IVirtualPlcCommunicationRuntime.ReleaseSerial(int channel, string owner)=>GetInstructionTransport(channel)?.Release(owner);
	bool IVirtualPlcCommunicationRuntime.TrySendSerial(int channel, string owner, byte[] data, out string error)
	{ var transport=GetInstructionTransport(channel); if (transport is not null) return transport.TrySend(owner,data,out error); error="通道未绑定 PLC 指令通讯口"; return false; }
	bool IVirtualPlcCommunicationRuntime.TrySendModbusRequest(int channel, string owner, byte[] request, out string error)
	{ var transport=GetInstructionTransport(channel); if (transport is not null) return transport.TrySend(owner,request,out error); error="通道未绑定 PLC 通讯指令端口"; return false; }
	byte[] IVirtualPlcCommunicationRuntime.ReadSerial(int channel, string owner, int maximumBytes)=>GetInstructionTransport(channel)?.Read(owner,maximumBytes)??Array.Empty<byte>();
	bool IVirtualPlcCommunicationRuntime.TryBeginModbusRtu(int channel, string owner, byte[] request, byte functionCode, int timeoutMs)=>GetInstructionTransport(channel)?.TryBeginModbus(owner,request,functionCode,timeoutMs)??false;
	/// <summary>
	/// Returns true with a NotConfigured result, so a polling caller sees a finished exchange
	/// carrying an error.
	/// </summary>
	bool IVirtualPlcCommunicationRuntime.TryPollModbusRtu(int channel, string owner, out VirtualPlcModbusExchangeResult result)
	{ var transport=GetInstructionTransport(channel); if (transport is not null) return transport.TryPollModbus(owner,out result); result=new VirtualPlcModbusExchangeResult(VirtualPlcCommunicationError.NotConfigured,Array.Empty<byte>(),"通道未绑定 PLC 指令通讯口"); return true; }
	/// <summary>
	/// Transports are collected under the lock but reset after it is released.
	/// </summary>
	void IVirtualPlcCommunicationRuntime.ResetLadderTransactions()
	{
		VirtualPlcSerialInstructionTransport[] transports;
		lock (_sync) transports=_bindings.Values.Select(x=>x.InstructionTransport).Where(x=>x is not null).Cast<VirtualPlcSerialInstructionTransport>().ToArray();
		foreach (var transport in transports) transport.ResetOwner();
	}
	/// <summary>
	/// Only the lookup is locked; callers use the returned transport after the lock is released.
	/// </summary>
	private VirtualPlcSerialInstructionTransport? GetInstructionTransport(int channel)
	{
		lock (_sync) return _bindings.TryGetValue(channel,out var binding)?binding.InstructionTransport:null;
	}
	/// <summary>
	/// Callers must already hold _sync, as every call site here does; an unbound channel is a
	/// no-op.
	/// </summary>
	private void StopBinding(int channelNumber, string reason)
	{
		if (!_bindings.Remove(channelNumber, out var binding)) return;
		binding.Server.Dispose();
		Log?.Invoke($"{binding.Name} 已停止：{reason}");
	}
	/// <summary>
	/// Idempotent. It disposes services without logging and leaves the endpoints in place.
	/// </summary>
	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed) return;
			_disposed = true;
			foreach (var binding in _bindings.Values) binding.Server.Dispose();
			_bindings.Clear();
		}
	}
	public sealed record SerialEndpoint(string PortName,int BaudRate,Parity Parity,int DataBits,StopBits StopBits,string PeerPortName="")
	{
		/// <summary>
		/// Any stop-bit setting other than Two shows as 1, for example "9600,8,None,1".
		/// </summary>
		public string ConfigText=>$"{BaudRate},{DataBits},{Parity},{(StopBits==StopBits.Two?2:1)}";
		/// <summary>
		/// Falls back to a fixed placeholder text when no peer port was given.
		/// </summary>
		public string GxPortText=>string.IsNullOrWhiteSpace(PeerPortName)?"未识别":PeerPortName;
		public string DisplayText=>string.IsNullOrWhiteSpace(PeerPortName)?$"{PortName} {ConfigText}":$"{PortName} -> GX {PeerPortName} {ConfigText}";
	}
	/// <summary>
	/// Holds delegates rather than values, so each Capture reflects the service's current counters
	/// and state.
	/// </summary>
	private sealed class SerialBinding
	{
		private readonly Func<bool> _isRunning;
		private readonly Func<int> _connectedClients;
		private readonly Func<long> _rxFrames;
		private readonly Func<long> _txFrames;
		private readonly Func<long> _errorFrames;
		private readonly Func<string> _endpointText;
		public SerialBinding(int channel,string name,VirtualPlcChannelMode mode,string serviceKind,SerialEndpoint endpoint,byte unitId,IDisposable server,Func<bool> isRunning,Func<int> connectedClients,Func<long> rxFrames,Func<long> txFrames,Func<long> errorFrames,Func<string> endpointText,VirtualPlcSerialInstructionTransport? instructionTransport=null)
		{ Channel=channel; Name=name; Mode=mode; ServiceKind=serviceKind; Endpoint=endpoint; UnitId=unitId; Server=server; _isRunning=isRunning; _connectedClients=connectedClients; _rxFrames=rxFrames; _txFrames=txFrames; _errorFrames=errorFrames; _endpointText=endpointText; InstructionTransport=instructionTransport; }
		public int Channel{get;}public string Name{get;}public VirtualPlcChannelMode Mode{get;}public string ServiceKind{get;}public SerialEndpoint Endpoint{get;}public byte UnitId{get;}public IDisposable Server{get;}public VirtualPlcSerialInstructionTransport? InstructionTransport{get;}
		/// <summary>
		/// The fifth snapshot argument is always 0 here; UnitId is 0 for non-Modbus bindings.
		/// </summary>
		public VirtualPlcChannelServiceSnapshot Capture()=>new(Channel,Name,Mode,ServiceKind,0,UnitId,_isRunning(),_connectedClients(),_rxFrames(),_txFrames(),_errorFrames(),_endpointText());
	}
}
