using System;

namespace DorleRio.PlcStudio.Domain.Engineering;

/// <summary>
/// Stores top-level project data.
/// </summary>
public sealed record ProjectSettingsData : ExtensibleProjectData
{
    /// <summary>
    /// Defaults pair the FX3U series with its matching instruction set when a project leaves them
    /// unset.
    /// </summary>
    public string TargetSeries { get; init; } = "FX3U";
    public string InstructionSet { get; init; } = "DorleRio.FX3U";
}

/// <summary>
/// Stores project labels and device comments.
/// </summary>
public sealed record ProjectSymbolsData : ExtensibleProjectData
{
    /// <summary>
    /// Empty, not null, when unset.
    /// </summary>
    public DeviceComment[] DeviceComments { get; init; } = Array.Empty<DeviceComment>();
    public LabelDefinition[] Labels { get; init; } = Array.Empty<LabelDefinition>();
    public LabelAllocationSettings Allocation { get; init; } = new();
}
