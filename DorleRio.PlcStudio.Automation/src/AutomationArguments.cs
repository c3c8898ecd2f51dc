/*
 * Collects the arguments of machine automation calls into one flat record of init-only properties,
 * each starting at its own fallback value; when System.Text.Json fills the record, any property
 * the JSON leaves out keeps that fallback.
 */
using System.Text.Json;

namespace DorleRio.PlcStudio.Automation;

/// <summary>
/// Immutable JSON argument object for machine automation.
/// Defaults are applied by this type so an absent optional argument always has a defined value.
/// </summary>
public sealed record AutomationArguments
{
    public string InstanceId { get; init; } = "";
    public string ExpectedRevision { get; init; } = "";
    public string RequestId { get; init; } = "";
    /// <summary>
    /// Offset and Limit start at 0 and 200; nothing here bounds them, so negative or very large
    /// values pass through unchanged.
    /// </summary>
    public int Offset { get; init; } = 0;
    public int Limit { get; init; } = 200;
    public string Format { get; init; } = "instructions";
    public string Query { get; init; } = "";
    public string DocumentId { get; init; } = "";
    public string ProgramName { get; init; } = "";
    public string Language { get; init; } = "ladder";
    public string Source { get; init; } = "";
    public string Search { get; init; } = "";
    public string Replace { get; init; } = "";
    public string SearchMode { get; init; } = "literal";
    /// <summary>
    /// Array properties start empty rather than null, but an explicit JSON null still sets null.
    /// Record equality compares arrays by reference, so two instances with equal contents are still
    /// unequal.
    /// </summary>
    public string[] ProgramIds { get; init; } = [];
    public string ExportFormat { get; init; } = "csv";
    public string ExportPath { get; init; } = "";
    public int WatchId { get; init; } = 0;
    public string[] WatchAddresses { get; init; } = [];
    public bool Monitor { get; init; } = false;
    /// <summary>
    /// ScanCount and Count both start at 1, not 0.
    /// </summary>
    public int ScanCount { get; init; } = 1;
    public int InputIndex { get; init; } = 0;
    public bool InputValue { get; init; } = false;
    public string Target { get; init; } = "virtual";
    public string SessionId { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 0;
    public string SerialPort { get; init; } = "";
    public string Address { get; init; } = "";
    public int Count { get; init; } = 1;
    public string ValueType { get; init; } = "SignedWord";
    public string[] Values { get; init; } = [];
    public bool Run { get; init; } = false;
    public string Kind { get; init; } = "network";
    /// <summary>
    /// BaudRate starts at 9600 whatever Target, Host or Port hold.
    /// </summary>
    public int BaudRate { get; init; } = 9600;
    public VirtualInputChange[] Inputs { get; init; } = [];
    public string ValidationMode { get; init; } = "require_compilable";
    public string Scope { get; init; } = "global";
    public string ProjectName { get; init; } = "";
    public string ProjectDescription { get; init; } = "";
    public string ProjectPath { get; init; } = "";
    public AutomationInstruction[] Instructions { get; init; } = [];
    public InstructionPatch[] Patches { get; init; } = [];
    public GridEdit[] Edits { get; init; } = [];
    public string[] ExecutionOrder { get; init; } = [];
    public DorleRio.PlcStudio.Domain.Engineering.LabelDefinition[] Labels { get; init; } = [];
    /// <summary>
    /// Allocation is the only property with no initializer, so it stays null when the JSON omits
    /// it.
    /// </summary>
    public DorleRio.PlcStudio.Domain.Engineering.LabelAllocationSettings? Allocation { get; init; }
    public DeviceCommentChange[] Comments { get; init; } = [];
    /// <summary>
    /// DryRun starts false.
    /// </summary>
    public bool DryRun { get; init; } = false;
}
