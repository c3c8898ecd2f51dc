using System.Text.Json.Serialization;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Application.Contracts;

/// <summary>
/// How register values are read, written and shown. The names are also the automation
/// valueType strings (matched case-insensitively), so "SignedWord" is the default word.
/// </summary>
public enum PlcValueFormat
{
    Bit,
    SignedWord,
    UnsignedWord,
    SignedDoubleWord,
    UnsignedDoubleWord,
    Float
}

public enum PlcOnlineState { Disconnected, Connecting, Connected, Disconnecting, Fault }

public enum PlcRunState { Unknown, Run, Stop }

public enum PlcLinkKind { Serial, Tcp }

/// <summary>Count consecutive elements from Address; a double-word format takes two words each.</summary>
public sealed record PlcRegisterRequest(string Address, int Count, PlcValueFormat Format);

/// <summary>
/// Value is decimal text in the requested format ("1"/"0" for a bit, invariant text for a float);
/// Hex is the raw bytes low byte first.
/// </summary>
public sealed record PlcRegisterValue(string Address, string Value, string Hex);

public sealed record PlcReadResult(OperationResult Result, IReadOnlyList<PlcRegisterValue> Values);

/// <summary>The connection settings saved with a project.</summary>
public sealed record PlcConnectionSettings : ExtensibleProjectData
{
    public PlcLinkKind Kind { get; init; } = PlcLinkKind.Serial;
    public string SerialPort { get; init; } = "COM1";
    public int BaudRate { get; init; } = 9600;
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 5556;
    /// <summary>The local interface a network scan found the PLC through; null lets the system choose.</summary>
    public string? PreferredLocalAddress { get; init; }
    public int TimeoutMilliseconds { get; init; } = 2000;

    [JsonIgnore]
    public string Target => Kind == PlcLinkKind.Serial ? $"{SerialPort} · {BaudRate}" : $"{Host}:{Port}";
}

public sealed record PlcConnectionSnapshot(PlcOnlineState State, PlcRunState RunState, string Target, string Detail);

public sealed record ConnectedDeviceRecord(DateTimeOffset Time, string Kind, string Target, string RunState);

/// <summary>Address is a serial port name or a host; ServicePort is the TCP port (0 for serial).</summary>
public sealed record PlcDiscoveredDevice(string Address, int ServicePort, string? LocalAddress, string Description);

public sealed record PlcDiscoveryResult(OperationResult Result, IReadOnlyList<PlcDiscoveredDevice> Devices);

public sealed record PlcProgramTransferProgress(string Message, int CompletedBytes, int TotalBytes);

public sealed record PlcProgramDownloadRequest(
    ReadOnlyMemory<byte> ProgramImage,
    string? TargetDescriptor,
    string? InstructionSet,
    string? CompilerVersion,
    string? InputHash);

public sealed record PlcProgramReadResult(OperationResult Result, ReadOnlyMemory<byte> ProgramImage);

/// <summary>EndAddress is the programming address of the END instruction.</summary>
public sealed record PlcProgramDownloadResult(OperationResult Result, int WrittenBytes, int VerifiedBytes, int EndAddress);

public interface IPlcConnectionService
{
    PlcConnectionSnapshot Snapshot { get; }
    event EventHandler<PlcConnectionSnapshot>? StateChanged;
    IReadOnlyList<string> GetSerialPorts();
    Task<OperationResult> ConnectAsync(PlcConnectionSettings settings, CancellationToken token);
    Task DisconnectAsync(CancellationToken token);
    Task<OperationResult> SetRunStateAsync(bool run, CancellationToken token);
    Task<PlcReadResult> ReadAsync(PlcRegisterRequest request, CancellationToken token);
    Task<OperationResult> WriteAsync(PlcRegisterRequest request, IReadOnlyList<string> values, CancellationToken token);
}

public interface IPlcProgramTransferService
{
    Task<PlcProgramReadResult> ReadProgramAsync(IProgress<PlcProgramTransferProgress>? progress, CancellationToken token);
    Task<PlcProgramDownloadResult> DownloadProgramAsync(PlcProgramDownloadRequest request, IProgress<PlcProgramTransferProgress>? progress, CancellationToken token);
}

public interface IPlcDiscoveryService
{
    Task<PlcDiscoveryResult> ScanSerialAsync(int baudRate, CancellationToken token);
    Task<PlcDiscoveryResult> ScanAutomationTerminalsAsync(int port, CancellationToken token);
}

/// <summary>The virtual CPU host process the studio starts for simulation.</summary>
public interface IVirtualPlcSession
{
    bool IsActive { get; }
    /// <summary>The compile input hash of the program last downloaded through this session.</summary>
    string? ProgramInputHash { get; }
    event EventHandler? SimulationChanged;
    Task<OperationResult> StartSimulationAsync(byte[] programImage, CancellationToken token);
    Task<VirtualPlcReply> ControlAsync(VirtualPlcRequest request, CancellationToken token);
    Task EndSimulationAsync(CancellationToken token);
}
