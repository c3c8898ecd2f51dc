/*
 * Builds one display row from a LadderGridRow. It picks the line number, creates a cell view model
 * for each cell not covered by a spanning neighbour, and measures statement, note and pointer text
 * to size the row. Those height and margin values are then pushed onto every cell, so all cells in
 * a row share one height. After construction only the row index changes, through UpdateRowIndex.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class LadderGridRowViewModel
{
    public LadderGridRowViewModel(int rowIndex, LadderGridRow row, IReadOnlyList<double>? columnWidths = null, double gutterWidth = 40d, IReadOnlyDictionary<Guid, int>? blockSteps = null)
    {
        SourceRow = row;
        RowId = row.RowId;
        // The line number prefers the blockSteps entry for this row, then the first pointer
        // label's step, then the row's own step.
        var lineNumber = blockSteps is not null && blockSteps.TryGetValue(row.RowId, out var blockStep)
            ? blockStep
            : row.PointerLabels.Count > 0 ? row.PointerLabels[0]?.SourceStep : row.SourceStep;
        // Continuation rows without pointer labels show no number, but only when no blockSteps map
        // is given.
        if (blockSteps is null && row.IsContinuation && row.PointerLabels.Count == 0)
        {
            lineNumber = null;
        }
        LineNumber = lineNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        IsEnd = row.Cells.Any(static cell => cell.Element?.Kind == LadderElementKind.End);
        Comment = row.Comment;
        ImportError = row.ImportError;
        ImportSource = row.ImportSource;
        // Cells covered by a spanning element are skipped, so Cells holds one entry per element
        // start plus any uncovered empty cells.
        Cells = new ObservableCollection<LadderGridCellViewModel>(row.Cells
            .Where(static cell => cell.CoveredByColumn is null)
            .Select(cell => new LadderGridCellViewModel(row.RowId, rowIndex, cell, row.Cells.Count, columnWidths)));
        Statement = string.IsNullOrWhiteSpace(row.Statement)
            ? string.Empty
            : "* " + row.Statement;
        PointerText = string.Join('\n', row.PointerLabels.Select(static label => label.Name));
        PointerTooltip = string.Join('\n', row.PointerLabels.Select(static label => $"{label.Name} · 步 {label.SourceStep} {label.Comment}"));
        var rowWidth = Cells.Sum(static cell => cell.Width) + gutterWidth;
        // The statement wraps within the row width less one cell width plus the gutter again,
        // never below 1.
        var availableStatementWidth = Math.Max(1, rowWidth - LadderVisualMetrics.CellWidth + gutterWidth);
        var statementHeight = LadderInstructionLayout.CommentHeight(Statement, availableStatementWidth);
        // The annotation band is as tall as the tallest cell note, then raised to at least the
        // pointer text height measured at gutter width.
        var annotationHeight = Cells.Max(static cell => LadderInstructionLayout.CommentHeight(cell.NoteText, cell.NoteWidth + LadderVisualMetrics.AnnotationPadding));
        annotationHeight = Math.Max(annotationHeight, LadderInstructionLayout.CommentHeight(PointerText, gutterWidth));
        PointerMargin = new Thickness(LadderVisualMetrics.AnnotationGap, statementHeight + LadderVisualMetrics.TextMargin, LadderVisualMetrics.AnnotationGap, 0);
        // Row height stacks the header, statement, annotation band and one ladder row.
        Height = LadderPointerLayout.HeaderHeight + statementHeight + annotationHeight + LadderVisualMetrics.Row;
        NumberMargin = new Thickness(0, statementHeight + annotationHeight + LadderVisualMetrics.CellWidth - LadderVisualMetrics.RailWidth, LadderVisualMetrics.TextMargin, 0);
        // Every cell gets the same offset, margin and height, so notes line up below the statement
        // across the row.
        foreach (var cell in Cells)
        {
            cell.AnnotationOffset = statementHeight + annotationHeight;
            cell.NoteMargin = new Thickness(LadderVisualMetrics.AnnotationGap, statementHeight + LadderVisualMetrics.TextMargin, LadderVisualMetrics.AnnotationGap, 0);
            cell.Height = Height;
        }
    }
    public Guid RowId { get; }
    public LadderGridRow SourceRow { get; }
    /// <summary>
    /// An empty row id marks a spacer row rather than program content.
    /// </summary>
    public bool IsViewportSpacer => RowId == Guid.Empty;
    public string LineNumber { get; }
    public bool IsEnd { get; }
    public string Comment { get; }
    public string Statement { get; }
    public bool HasStatement => Statement.Length > 0;
    public double Height { get; }
    public Thickness NumberMargin { get; }
    public string PointerText { get; }
    public string PointerTooltip { get; }
    public Thickness PointerMargin { get; }
    public string ImportError { get; }
    public string ImportSource { get; }
    public bool HasImportError => ImportError.Length > 0;
    /// <summary>
    /// A row counts as skipped only when it has an import error and every cell is empty.
    /// </summary>
    public bool IsSkipped => HasImportError && Cells.All(static cell => cell.IsEmpty);
    public string ImportTooltip => ImportError + '\n' + ImportSource;
    /// <summary>
    /// Tabs and newlines become spaces, so the preview stays on one line.
    /// </summary>
    public string ImportPreview => "已跳过 · " + ImportSource.Replace('\t', ' ').Replace('\n', ' ');
    public ObservableCollection<LadderGridCellViewModel> Cells { get; }

    internal void UpdateRowIndex(int rowIndex)
    {
        foreach (var cell in Cells)
        {
            cell.UpdateRowIndex(rowIndex);
        }
    }
}
