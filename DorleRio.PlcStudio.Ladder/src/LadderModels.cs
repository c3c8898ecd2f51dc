using System.Collections.Immutable;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// Record equality compares Cells and PointerLabels by reference, not by content.
/// </summary>
public sealed record LadderGridRow(
    Guid RowId,
    string Comment,
    IReadOnlyList<LadderGridCell> Cells)
{
    public int? SourceStep { get; init; }

    public bool IsContinuation { get; init; }

    public string Statement { get; init; } = string.Empty;

    /// <summary>
    /// Labels placed on the Boolean sink coil; execution pointer references may
    /// resolve to them instead of the source branch step.
    /// </summary>
    public IReadOnlyList<LadderPointerLabel> PointerLabels { get; init; } =
        Array.Empty<LadderPointerLabel>();

    /// <summary>
    /// Preserves source text that did not exactly prove a ladder topology.
    /// It is evidence for diagnostics, not an executable element.
    /// </summary>
    public string ImportError { get; init; } = string.Empty;

    public string ImportSource { get; init; } = string.Empty;

    /// <summary>
    /// Cells here carry no wires, unlike CreateRung. A null comment becomes empty, and a negative
    /// column count throws.
    /// </summary>
    public static LadderGridRow CreateBlank(int columnCount, string? comment = null) =>
        new(
            Guid.NewGuid(),
            comment?.Trim() ?? string.Empty,
            Enumerable.Range(0, columnCount)
                .Select(column => new LadderGridCell(column, null, LadderWireConnections.None))
                .ToArray());

    public static LadderGridRow CreateRung(
        int columnCount,
        string comment,
        params (int Column, LadderElement Element)[] elements)
    {
        // Unlisted columns get the default tuple, whose Element is null, so those cells stay
        // empty. For duplicate columns the first entry wins, and columns outside the range are
        // dropped. Every cell is wired left and right, so the rung is one unbroken line.
        var cells = Enumerable.Range(0, columnCount)
            .Select(column => new LadderGridCell(
                column,
                elements.FirstOrDefault(item => item.Column == column).Element,
                LadderWireConnections.Left | LadderWireConnections.Right))
            .ToArray();

        return new LadderGridRow(Guid.NewGuid(), comment.Trim(), cells);
    }
}

public sealed record LadderGridCell(
    int Column,
    LadderElement? Element,
    LadderWireConnections Connections)
{
    /// <summary>
    /// Set on placeholder cells that an element spans across; records the column
    /// of the owning element so it can be resized, selected, or removed as a
    /// unit. Null on normal cells.
    /// </summary>
    public int? CoveredByColumn { get; init; }
}

public sealed record LadderPointerLabel(
    string Name,
    int SourceStep,
    string Comment);

public readonly record struct LadderCellPosition(int Row, int Column);

public readonly record struct LadderWireStroke(int Row, int Column, bool Vertical);

public sealed record LadderGridFragment(
    int Width,
    IReadOnlyList<IReadOnlyList<LadderGridCell>> Rows);
