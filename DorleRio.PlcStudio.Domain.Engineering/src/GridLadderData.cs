/*
 * Saved ladder grid data is a tree of immutable records: a row holds its label declarations and
 * its cells, and each cell may hold one element. Properties are init-only, so edits use
 * with-expressions, and unset strings and arrays start empty rather than null.
 */
using System;

namespace DorleRio.PlcStudio.Domain.Engineering;

/// <summary>
/// Stores one saved grid row.
/// </summary>
public sealed record GridRowData : ExtensibleProjectData
{
    public Guid RowId { get; init; }
    public string Comment { get; init; } = "";
    public string Statement { get; init; } = "";
    /// <summary>
    /// Nullable, so a row may have no step, unlike a label, whose step is always an int.
    /// </summary>
    public int? SourceStep { get; init; }
    public bool IsContinuation { get; init; }
    public string ImportError { get; init; } = "";
    public string ImportSource { get; init; } = "";
    public PointerLabelData[] PointerLabels { get; init; } = Array.Empty<PointerLabelData>();
    public GridCellData[] Cells { get; init; } = Array.Empty<GridCellData>();
}

/// <summary>
/// Stores one label declared by the instruction list.
/// </summary>
public sealed record PointerLabelData(string Name, int SourceStep, string Comment) : ExtensibleProjectData
{
    /// <summary>
    /// Redeclaring the positional parameters keeps the constructor and Deconstruct while making
    /// each property init-only.
    /// </summary>
    public string Name { get; init; } = Name;
    public int SourceStep { get; init; } = SourceStep;
    public string Comment { get; init; } = Comment;
}

/// <summary>
/// Stores one grid cell and its occupying element.
/// </summary>
public sealed record GridCellData : ExtensibleProjectData
{
    public int Column { get; init; }
    public int Connections { get; init; }
    public int? CoveredByColumn { get; init; }
    /// <summary>
    /// Null leaves the cell without an element.
    /// </summary>
    public GridElementData? Element { get; init; }
}

/// <summary>
/// Stores one ladder grid element.
/// </summary>
public sealed record GridElementData : ExtensibleProjectData
{
    public Guid ElementId { get; init; }
    public string Kind { get; init; } = "";
    public string Operand { get; init; } = "";
    public string Parameter { get; init; } = "";
    public string Comment { get; init; } = "";
    public int? SourceStep { get; init; }
    /// <summary>
    /// An element built without these values gets a width of 16 and the operator "=".
    /// </summary>
    public int BitWidth { get; init; } = 16;
    public string ComparisonOperator { get; init; } = "=";
    public string Mnemonic { get; init; } = "";
    public string[] AdditionalOperands { get; init; } = Array.Empty<string>();
    public string InstructionCategory { get; init; } = "";
    public bool RequiresModule { get; init; }
    public int? GridSpan { get; init; }
}
