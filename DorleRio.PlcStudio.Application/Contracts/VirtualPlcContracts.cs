namespace DorleRio.PlcStudio.Application.Contracts;

/// <summary>
/// One command sent to the virtual CPU host over its pipe. The host refuses any Version other
/// than 1.
/// </summary>
public sealed record VirtualPlcRequest(string Command)
{
    public int Version { get; init; } = 1;
    public Guid? ProjectId { get; init; }
    public byte[]? Program { get; init; }
    public int Input { get; init; }
    public bool Value { get; init; }
    public int ScanCount { get; init; }
    public VirtualPlcChannelConfiguration? Channel { get; init; }
}

/// <summary>
/// The host's answer to one request. hello fills the programming endpoint and instance id,
/// snapshot fills State.
/// </summary>
public sealed record VirtualPlcReply(bool Success, string Message)
{
    public string? ProgrammingAddress { get; init; }
    public int ProgrammingPort { get; init; }
    public string? InstanceId { get; init; }
    public VirtualPlcState? State { get; init; }
}

/// <summary>
/// A snapshot of the virtual CPU: run state, I/O, scan timing, program and channels.
/// </summary>
public sealed record VirtualPlcState
{
    public string InstanceId { get; init; } = "";
    public string FixedProgrammingEndpoint { get; init; } = "";
    public bool Running { get; init; }
    public bool[] Inputs { get; init; } = [];
    public bool[] Outputs { get; init; } = [];
    public long ScanCount { get; init; }
    public double ExecutionMilliseconds { get; init; }
    public int ScanMilliseconds { get; init; }
    public int MinimumScanMilliseconds { get; init; }
    public int MaximumScanMilliseconds { get; init; }
    public string Clock { get; init; } = "";
    public int ProgramBytes { get; init; }
    public string ProgramHash { get; init; } = "";
    public string Fault { get; init; } = "";
    public VirtualPlcChannelState[] Channels { get; init; } = [];
    public string[] SerialPorts { get; init; } = [];
    public string[] Events { get; init; } = [];
}

/// <summary>
/// Settings of one serial (Serial) or Ethernet channel. Mode is the channel mode number 0–6;
/// RawMode keeps a register value that is not one of them. ExpectedRegisters holds the register
/// words read back from the CPU.
/// </summary>
public sealed record VirtualPlcChannelConfiguration
{
    public bool Serial { get; set; }
    public int Number { get; set; }
    public int Mode { get; set; }
    public ushort? RawMode { get; set; }
    public bool Bound { get; set; }
    public int Station { get; set; }
    public string BindAddress { get; set; } = "127.0.0.1";
    public int LocalPort { get; set; }
    public string RemoteHost { get; set; } = "0.0.0.0";
    public int RemotePort { get; set; }
    public string ComPort { get; set; } = "";
    public string PeerPort { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";
    public ushort[]? ExpectedRegisters { get; set; }
}

/// <summary>
/// A channel as shown in a snapshot: its effective configuration, display texts and frame counters.
/// </summary>
public sealed record VirtualPlcChannelState(
    VirtualPlcChannelConfiguration Configuration,
    string Name,
    string ModeText,
    string Status,
    long Received,
    long Sent,
    long Errors);

/// <summary>
/// The channel settings saved with a project.
/// </summary>
public sealed record VirtualPlcConfiguration
{
    public VirtualPlcChannelConfiguration[] Channels { get; init; } = [];
}
