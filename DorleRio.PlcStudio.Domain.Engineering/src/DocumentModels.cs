/*
 * Immutable records for engineering project data: device comments, label definitions, label
 * allocation ranges and grid program documents. Label definitions and grid programs inherit
 * ExtensibleProjectData, so JSON properties without a matching member are kept and written back
 * when the object is serialized again.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleRio.PlcStudio.Domain.Engineering;

public sealed record DeviceComment(
    string Address,
    string Text);

public sealed record LabelDefinition : ExtensibleProjectData
{
    /// <summary>
    /// A new label gets a fresh Guid unless an initializer or the deserialized JSON supplies an Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid? ProgramId { get; init; }
    public string Class { get; init; } = "VAR_GLOBAL";
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "BOOL";
    public string Constant { get; init; } = "";
    public string Device { get; init; } = "";
    public string Comment { get; init; } = "";
    public string Remark { get; init; } = "";
    public string SystemAssociation { get; init; } = "";
    public string SystemName { get; init; } = "";
    public string Attributes { get; init; } = "";
    public string AllocatedDevice { get; init; } = "";

    /// <summary>
    /// Computed from Class on each read, so the default "VAR_GLOBAL" yields false and
    /// "VAR_GLOBAL_CONSTANT" yields true.
    /// </summary>
    public bool IsConstant => Class is "VAR_CONSTANT" or "VAR_GLOBAL_CONSTANT";
}

public sealed record LabelAllocationSettings
{
    public int MStart { get; init; } = 3840;
    public int MEnd { get; init; } = 7679;
    public int DStart { get; init; } = 512;
    public int DEnd { get; init; } = 999;
    public int TStart { get; init; } = 100;
    public int TEnd { get; init; } = 199;
    public int CStart { get; init; } = 100;
    public int CEnd { get; init; } = 199;
}

public abstract record ExtensibleProjectData
{
    /// <summary>
    /// System.Text.Json fills this with unmatched properties on read and emits them on write, so
    /// fields it does not know survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record GridProgramData : ExtensibleProjectData
{
    public string Language { get; init; } = "ladder";
    public string SourceText { get; init; } = "";
    public int SchemaVersion { get; init; } = 1;
    public int TopologyVersion { get; init; } = 2;
    public Guid DocumentId { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "MAIN";
    public int ColumnCount { get; init; } = 32;
    public bool IsNumberingCurrent { get; init; } = true;
    public GridRowData[] Rows { get; init; } = Array.Empty<GridRowData>();
}
