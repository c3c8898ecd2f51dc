/*
 * Rebuilds what the ladder editor shows from the program held by `editor`. RefreshWorkspace
 * recomputes column and gutter widths, builds one row view model per program row (reusing
 * unchanged ones), reconciles GridRows in place, and then refreshes the wrapped display rows, the
 * selection details and the search highlights. RefreshLadderDisplayRows reads GridRows, so
 * GridRows must be reconciled before it runs. Both reconcilers move, replace or insert items in
 * the bound collections instead of recreating them, so unchanged item instances survive a refresh.
 * The file also builds the diagnostics list, steps the zoom, keeps a capped output log, applies
 * wrap-column settings and pads programs to 32 columns.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Automation;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Full rebuild after the program or editing state changes; it stops live monitoring and drops
    /// any region selection or open cell editor, because these point at cells that may no longer
    /// exist.
    /// </summary>
    private void RefreshWorkspace()
    {
        RegisterModify.ResetContext();
        if (LadderMonitor.IsRunning) LadderMonitor.Stop("监控已停止 · 程序或编辑状态变化");
        DisplayLayoutChanging?.Invoke(this, EventArgs.Empty);
        ClearRegionSelection();
        CancelCellEditor();
        var widths = Enumerable.Repeat(LadderVisualMetrics.CellWidth, editor.Program.ColumnCount).ToArray();
        // Gutter width comes from the widest pointer label, at least 80 per label and 40 overall.
        // With no labels, DefaultIfEmpty gives 40; a label with text width 50 gives max(80, 62) =
        // 80; one with text width 100 gives 112.
        var gutter = Math.Max(40d, editor.Program.Rows.SelectMany(row => row.PointerLabels)
            .Select(label => Math.Max(80d, LadderInstructionLayout.TextWidth(label.Name, 14d) + 12d))
            .DefaultIfEmpty(40d).Max());
        // Row view models are built with the gutter width, so old rows are reused only when that
        // width has not changed.
        bool preserveVirtualRows = Math.Abs(GutterWidth - gutter) < 0.01;
        columnWidths = widths;
        GutterWidth = gutter;
        OnPropertyChanged(nameof(ColumnCount));
        OnPropertyChanged(nameof(ColumnHeaders));
        OnPropertyChanged(nameof(GridWidth));
        OnPropertyChanged(nameof(GutterWidth));
        IReadOnlyDictionary<Guid, int> blockStarts = GetDisplayBlockSteps(editor.Program);
        Dictionary<Guid, (int Index, LadderGridRowViewModel Row)> existing = GridRows
            .Select((row, index) => (row.RowId, Index: index, Row: row))
            .ToDictionary(item => item.RowId, item => (item.Index, item.Row));
        List<LadderGridRowViewModel> desiredRows = new(editor.Program.Rows.Count);
        for (int rowIndex = 0; rowIndex < editor.Program.Rows.Count; rowIndex++)
        {
            LadderGridRow source = editor.Program.Rows[rowIndex];
            // A previous row view model is kept only when it has the same id, sits at the same
            // index and shows the same content; otherwise a fresh one is built for this index.
            LadderGridRowViewModel row = preserveVirtualRows
                && existing.TryGetValue(source.RowId, out var previous)
                && previous.Index == rowIndex
                && SameDisplayedRow(previous.Row.SourceRow, source)
                ? previous.Row
                : new LadderGridRowViewModel(rowIndex, source, columnWidths, GutterWidth, blockStarts);
            foreach (var cell in row.Cells)
            {
                // Selection flags are set again on reused rows too, since the selected cell may
                // have moved while the row stayed the same.
                cell.IsSelected = cell.RowId == selectedRowId && cell.Column == selectedColumn;
                cell.IsActive = cell.IsSelected;
            }
            desiredRows.Add(row);
        }
        ReconcileRows(GridRows, desiredRows);
        RefreshLadderDisplayRows();
        RefreshSelectionSummary();
        RefreshSearchHighlights();
    }

    /// <summary>
    /// With replaceAll the display collection is swapped for a new one; otherwise it is reconciled
    /// so unchanged display rows keep their instances. The spacer always stays as the last item.
    /// </summary>
    private void RefreshLadderDisplayRows(bool replaceAll = false)
    {
        foreach (var row in GridRows)
        {
            // Every cell gets the current device comment values before the layout is built.
            foreach (var cell in row.Cells) cell.DeviceCommentValues = DeviceComments.Values;
        }
        DisplayLayoutChanging?.Invoke(this, EventArgs.Empty);
        var layout = LadderWrappedLayout.Create(editor.Program, GridRows, WrapColumns,
            GutterWidth, LadderTextScale);
        displayContentWidth = layout.Width;
        if (replaceAll)
        {
            LadderDisplayRows = new ObservableCollection<object>(
                layout.Rows.Cast<object>().Append(LadderViewportSpacer));
            OnPropertyChanged(nameof(LadderDisplayRows));
            OnPropertyChanged(nameof(GridWidth));
            OnPropertyChanged(nameof(ColumnHeaders));
            DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        // A wrapped rung gives several display rows with the same RowId, so the first cell's
        // column tells them apart. Each key must be unique, because ToDictionary throws on a
        // duplicate.
        var existing = LadderDisplayRows.OfType<LadderDisplayRowViewModel>()
            .ToDictionary(row => (row.Source.RowId, row.Cells[0].Column));
        // A previous display row is kept only if it wraps the same source instance and every
        // layout value, bridge and cell matches; any difference swaps in the newly laid-out row.
        var desired = layout.Rows.Select(row => existing.TryGetValue((row.Source.RowId, row.Cells[0].Column), out var previous)
            && ReferenceEquals(previous.Source, row.Source)
            && previous.FirstBand == row.FirstBand
            && previous.Incoming == row.Incoming
            && previous.Outgoing == row.Outgoing
            && previous.ContentWidth == row.ContentWidth
            && previous.BodyStart == row.BodyStart
            && previous.BodyEnd == row.BodyEnd
            && previous.OutputNode == row.OutputNode
            && previous.Height == row.Height
            && previous.WireY == row.WireY
            && previous.TailConnected == row.TailConnected
            && previous.Bridges.SequenceEqual(row.Bridges)
            && previous.Cells.SequenceEqual(row.Cells)
                ? previous : row);
        ReconcileObjects(LadderDisplayRows, desired.Cast<object>().Append(LadderViewportSpacer).ToArray());
        OnPropertyChanged(nameof(GridWidth));
        OnPropertyChanged(nameof(ColumnHeaders));
        DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Makes target match desired by reference with the fewest collection changes. Example: target
    /// [A,B,C], desired [B,C]. At index 0, B is found at 1 and moved, giving [B,A,C]. At index 1, C
    /// is found at 2 and moved, giving [B,C,A]. The trailing A is then removed.
    /// </summary>
    private static void ReconcileRows(
        ObservableCollection<LadderGridRowViewModel> target,
        List<LadderGridRowViewModel> desired)
    {
        var targetRows = target.ToHashSet();
        for (int index = 0; index < desired.Count; index++)
        {
            if (index < target.Count && ReferenceEquals(target[index], desired[index])) continue;
            int existing = -1;
            // The set lookup avoids a forward scan for instances that were never in target.
            if (targetRows.Contains(desired[index]))
            {
                // The scan starts after index because slots before it already hold their final
                // items.
                for (int candidate = index + 1; candidate < target.Count; candidate++)
                {
                    if (ReferenceEquals(target[candidate], desired[index])) { existing = candidate; break; }
                }
            }
            // When no instance matches, a rebuilt view model for the same RowId replaces the one
            // in this slot; otherwise the new row is inserted and pushes the rest back, and the
            // tail trim removes any leftovers.
            if (existing >= 0) target.Move(existing, index);
            else if (index < target.Count && target[index].RowId == desired[index].RowId)
                target[index] = desired[index];
            else target.Insert(index, desired[index]);
        }
        while (target.Count > desired.Count) target.RemoveAt(target.Count - 1);
    }

    /// <summary>
    /// Compares every row and element value that affects how a row is drawn. Null-conditional
    /// access makes two empty cells equal, and null AdditionalOperands count as empty.
    /// </summary>
    private static bool SameDisplayedRow(LadderGridRow left, LadderGridRow right)
    {
        if (left.RowId != right.RowId || left.Comment != right.Comment
            || left.Statement != right.Statement || left.SourceStep != right.SourceStep
            || left.IsContinuation != right.IsContinuation
            || left.PointerLabels.Count != right.PointerLabels.Count
            || left.Cells.Count != right.Cells.Count) return false;
        for (int index = 0; index < left.PointerLabels.Count; index++)
        {
            var a = left.PointerLabels[index];
            var b = right.PointerLabels[index];
            if (a.Name != b.Name || a.SourceStep != b.SourceStep || a.Comment != b.Comment) return false;
        }
        for (int index = 0; index < left.Cells.Count; index++)
        {
            var a = left.Cells[index];
            var b = right.Cells[index];
            if (a.Column != b.Column || a.Connections != b.Connections || a.CoveredByColumn != b.CoveredByColumn
                || a.Element?.ElementId != b.Element?.ElementId || a.Element?.Kind != b.Element?.Kind
                || a.Element?.Operand != b.Element?.Operand
                || a.Element?.Parameter != b.Element?.Parameter
                || a.Element?.Comment != b.Element?.Comment || a.Element?.GridSpan != b.Element?.GridSpan
                || a.Element?.BitWidth != b.Element?.BitWidth || a.Element?.ComparisonOperator != b.Element?.ComparisonOperator
                || a.Element?.Mnemonic != b.Element?.Mnemonic
                || a.Element?.SourceStep != b.Element?.SourceStep
                || !(a.Element?.AdditionalOperands ?? []).SequenceEqual(b.Element?.AdditionalOperands ?? [])) return false;
        }
        return true;
    }

    /// <summary>
    /// Works like ReconcileRows but compares only by reference, and when nothing matches it
    /// overwrites the slot instead of inserting.
    /// </summary>
    private static void ReconcileObjects(ObservableCollection<object> target, object[] desired)
    {
        // Display rows are compared by identity, so a reference comparer keeps any Equals override
        // out of the lookup.
        var targetObjects = target.ToHashSet(ReferenceEqualityComparer.Instance);
        for (int index = 0; index < desired.Length; index++)
        {
            if (index < target.Count && ReferenceEquals(target[index], desired[index])) continue;
            int existing = -1;
            if (targetObjects.Contains(desired[index]))
            {
                for (int candidate = index + 1; candidate < target.Count; candidate++)
                    if (ReferenceEquals(target[candidate], desired[index])) { existing = candidate; break; }
            }
            if (existing >= 0) target.Move(existing, index);
            else if (index < target.Count) target[index] = desired[index];
            else target.Add(desired[index]);
        }
        while (target.Count > desired.Length) target.RemoveAt(target.Count - 1);
    }

    private static IReadOnlyDictionary<Guid, int> GetDisplayBlockSteps(LadderGridProgram program)
        => LadderGridBlocks.GetVisibleSteps(program);

    /// <summary>
    /// Falls back to row 0, column 0 when the selected row has disappeared.
    /// </summary>
    private void RefreshSelectionSummary()
    {
        if (GridRows.All(row => row.RowId != selectedRowId))
        {
            selectedRowId = GridRows[0].RowId;
            selectedColumn = 0;
            selectedElementId = null;
            selectedElementKind = null;
        }
        var cell = FindSelectedCellViewModel();
        selectedElementId = cell?.ElementId;
        selectedElementKind = cell?.Kind;
        // A rung is counted as any row holding at least one element; branches are cells that carry
        // a vertical wire connection.
        int rungCount = editor.Program.Rows.Count(row => row.Cells.Any(cell => cell.Element is not null));
        int elementCount = editor.Program.Rows.Sum(row => row.Cells.Count(cell => cell.Element is not null));
        int wireCount = editor.Program.Rows.Sum(row => row.Cells.Count(static cell =>
            (cell.Connections & LadderWireConnections.Vertical) != LadderWireConnections.None));
        NetworkSummary = $"{rungCount} 个梯级 · {wireCount} 个分支 · {elementCount} 个元件";
        UpdateSelectionProperties();
        // Makes command CanExecute states re-evaluate against the new selection.
        CommandManager.InvalidateRequerySuggested();
    }

    private void UpdateSelectionProperties()
    {
        var cell = FindSelectedCellViewModel();
        RegisterModify.ShowSelection(cell);
        if (cell is null)
        {
            SelectedObjectTitle = "未选择";
            SelectedKind = "—";
            SelectedAddress = string.Empty;
            SelectedParameter = string.Empty;
            SelectedComment = string.Empty;
            SelectionSummary = "未选择";
            return;
        }
        SelectedObjectTitle = $"第 {cell.RowIndex} 行 · 第 {cell.Column} 列";
        SelectedKind = cell.KindName;
        SelectedAddress = cell.Operand;
        var element = FindSelectedElement();
        // For application instructions the parameter shows every operand after the first, joined
        // by spaces; operands D0, D1, D2 give "D1 D2".
        SelectedParameter = element is { Kind: LadderElementKind.ApplicationInstruction }
            ? string.Join(' ', element.AllOperands.Skip(1))
            : cell.Parameter;
        SelectedComment = cell.Comment;
        SelectionSummary = cell.IsEmpty
            ? $"R{cell.RowIndex} C{cell.Column} / 空"
            : $"R{cell.RowIndex} C{cell.Column} / {cell.KindName}";
    }

    private LadderGridCellViewModel? FindSelectedCellViewModel()
    {
        var row = GridRows.FirstOrDefault(row => row.RowId == selectedRowId);
        return row?.Cells.FirstOrDefault(cell => cell.Column == selectedColumn);
    }

    private LadderElement? FindSelectedElement()
    {
        return editor.Program.Rows.FirstOrDefault(item => item.RowId == selectedRowId)?.Cells[selectedColumn].Element;
    }

    private int IndexOfSelectedRow()
    {
        // Position in the program's rows, or -1 if the selected row is not found.
        return editor.Program.Rows.ToList().FindIndex(row => row.RowId == selectedRowId);
    }

    private void RefreshDiagnostics()
    {
        // ST programs are not run through the ladder validator, so the list is emptied and marked
        // as waiting for compilation.
        if (IsStProgram)
        {
            DiagnosticEntries = new();
            DiagnosticSummary = "ST待编译";
            OnPropertyChanged(nameof(DiagnosticEntries));
            return;
        }
        var diagnostics = LadderGridValidator.Validate(editor.Program, CancellationToken.None);
        DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(
            PrepareDiagnostics(editor.Program, diagnostics));
        OnPropertyChanged(nameof(DiagnosticEntries));
        int errors = diagnostics.Count(item => item.Severity == LadderDiagnosticSeverity.Error);
        int warnings = diagnostics.Count(item => item.Severity == LadderDiagnosticSeverity.Warning);
        // The summary is prefixed while the program's numbering is not current.
        DiagnosticSummary = $"{(editor.Program.IsNumberingCurrent ? string.Empty : "待编译 · ")}{errors} 个错误 · {warnings} 个警告";
    }

    private static List<DiagnosticEntryViewModel> PrepareDiagnostics(
        LadderGridProgram program,
        IReadOnlyList<LadderGridDiagnostic> diagnostics)
    {
        var rowNumbers = program.Rows.Select((row, index) => (row.RowId, index))
            .ToDictionary(item => item.RowId, item => item.index);
        var result = new List<DiagnosticEntryViewModel>(diagnostics.Count);
        foreach (var diagnostic in diagnostics)
        {
            // A diagnostic whose row is not in the program is shown as R-1.
            int row = rowNumbers.GetValueOrDefault(diagnostic.RowId, -1);
            var location = diagnostic.Column is null ? $"R{row}" : $"R{row} C{diagnostic.Column}";
            result.Add(new DiagnosticEntryViewModel(
                LocalizeSeverity(diagnostic.Severity), diagnostic.Code, location,
                diagnostic.Message, diagnostic.RowId, diagnostic.ElementId, diagnostic.Column));
        }
        return result;
    }

    private static string LocalizeSeverity(LadderDiagnosticSeverity severity) => severity switch
    {
        LadderDiagnosticSeverity.Info => "信息",
        LadderDiagnosticSeverity.Warning => "警告",
        LadderDiagnosticSeverity.Error => "错误",
        _ => "未知"
    };

    private void ChangeZoom(int delta)
    {
        // Works on whole percentages. ZoomScale 1.25 with delta 10 gives SetZoom(135); 1.005 gives
        // 100.5, which rounds away from zero to 101.
        int current = (int)Math.Round(ZoomScale * 100, MidpointRounding.AwayFromZero);
        SetZoom(current + delta);
    }

    private void SetZoom(int percent)
        => ApplyZoomSettings(false, percent);

    private void ReportPlannedAction(string source, string message, string severity = "计划")
    {
        StatusMessage = message;
        AddOutput(source, message, severity);
    }

    private void AddOutput(string source, string message, string severity)
    {
        // Drops the oldest entry first, so the log stays capped at MaximumOutputEntries.
        if (OutputEntries.Count >= MaximumOutputEntries) OutputEntries.RemoveAt(0);
        string timestamp = DateTimeOffset.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        OutputEntries.Add(new OutputEntryViewModel(timestamp, severity, source, message));
    }

    private void ClearOutput()
    {
        OutputEntries.Clear();
        StatusMessage = "输出已清空";
    }

    public int WrapColumns { get; private set; }

    public void ApplyWrapSettings(int columns)
    {
        // Wrap changes are ignored while an import is running.
        if (IsImporting) return;
        // Only listed wrap choices are accepted. The program is checked against the new width
        // before any state changes.
        if (!LadderWrappedLayout.Choices.Contains(columns)) throw new ArgumentOutOfRangeException(nameof(columns));
        ValidateDisplaySettings(columns, LadderTextScale);
        CancelCellEditor(); ClearRegionSelection();
        WrapColumns = columns;
        RefreshLadderDisplayRows();
        OnPropertyChanged(nameof(WrapColumns));
        UpdateZoomViewport(zoomViewportWidth, zoomScrollBarWidth);
        StatusMessage = $"梯形图每行 {columns} 触点，超长梯级向下续行";
    }

    public void ChooseWrapColumnsForContent()
        => ApplyWrapSettings(LadderWrappedLayout.ChooseColumns(editor.Program, LadderTextScale));

    /// <summary>
    /// The candidate program is checked against the current wrap width and text scale before it
    /// replaces the editor's program.
    /// </summary>
    private void CommitDisplayEdit(LadderGridEditorSession candidate)
    {
        LadderWrappedLayout.Validate(candidate.Program, WrapColumns, LadderTextScale);
        editor.ReplaceProgram(candidate.Program);
    }

    private void ValidateDisplaySettings(int columns, double textScale)
    {
        LadderWrappedLayout.Validate(editor.Program, columns, textScale);
    }

    /// <summary>
    /// Pads a program to at least 32 columns for editing; programs that already have 32 or more
    /// columns are wrapped as they are.
    /// </summary>
    private static LadderGridEditorSession PrepareEditor(LadderGridProgram program)
    {
        if (program.ColumnCount >= 32) return new(program);
        var padded = new LadderGridEditorSession(program);
        padded.ResizeColumns(32);
        // Padding columns are a display/editing convenience and must not by
        // themselves invalidate numbering already allocated by the logic.
        return new(padded.Program with { IsNumberingCurrent = program.IsNumberingCurrent });
    }

    /// <summary>
    /// Only real display rows count, so the trailing viewport spacer adds no height.
    /// </summary>
    public double DisplayProgramHeight => LadderDisplayRows.OfType<LadderDisplayRowViewModel>().Sum(row => row.Height);

    public void ReportWrapWireBoundary()
        => StatusMessage = "跨续接位置请分段划线；续接两端仍属于同一逻辑线路。";

    /// <summary>
    /// Finds the cell covering a column inside the source row, across all of its wrapped display
    /// rows. A cell at column 4 with span 2 matches columns 4 and 5.
    /// </summary>
    public LadderGridCellViewModel? FindDisplayCell(int rowIndex, int column)
        => LadderDisplayRows.OfType<LadderDisplayRowViewModel>()
            .Where(row => row.Source.Cells[0].RowIndex == rowIndex)
            .SelectMany(row => row.Cells)
            .FirstOrDefault(cell => column >= cell.Column && column < cell.Column + cell.Span);
}
