using System;
using System.Collections.Generic;

namespace DorleRio.PlcStudio.Domain.Engineering;

/// <summary>
/// The editor view state and dock layout saved with a project. A null DockLayout is a project
/// saved before dock layouts existed.
/// </summary>
public sealed record WorkspaceData : ExtensibleProjectData
{
    public WorkspaceNode? DockLayout { get; init; }
    public Guid? PrimaryProgramId { get; init; }
    public int WrapColumns { get; init; } = 11;
    public bool AutoZoom { get; init; } = true;
    public int ManualZoomPercent { get; init; } = 100;
    public int FontPercent { get; init; } = 100;
    public Guid? SelectedRowId { get; init; }
    public int SelectedColumn { get; init; }
    public bool OnlyCommented { get; init; }
    public string CommentAddress { get; init; } = "X0";
}

/// <summary>One element of the dock layout tree: its kind, attributes and children.</summary>
public sealed record WorkspaceNode
{
    public string Kind { get; init; } = "";
    public Dictionary<string, string> Attributes { get; init; } = new(StringComparer.Ordinal);
    public WorkspaceNode[] Children { get; init; } = [];
}
