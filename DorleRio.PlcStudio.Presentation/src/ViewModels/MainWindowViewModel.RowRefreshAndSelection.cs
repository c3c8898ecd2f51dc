/*
 * Keeps the ladder grid and its wrapped display rows in step with the editor's program after an
 * edit, and manages the user's rectangular region selection over those rows. The two refresh
 * methods compare the previous program with editor.Program and patch GridRows and
 * LadderDisplayRows in place. They return false when the change cannot be limited that way. The
 * selection methods share the fields regionCells, regionDisplayRows, selectionRegion and the
 * selectedRowId/selectedColumn anchors. SelectedPlacements turns that state into grid placements
 * for the copy, cut and delete commands wired up here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns true when nothing visible changed or every changed row was replaced in place.
    /// Returns false when the column count differs, rows changed position, the counts are out of
    /// sync, or a changed row touches vertical wires, pointer labels or spans several display rows.
    /// </summary>
    private bool RefreshChangedIndependentRows(LadderGridProgram before)
    {
        LadderGridProgram after = editor.Program;
        // A column-count change alters every row's width, so no single row can be patched.
        if (before.ColumnCount != after.ColumnCount)
        {
            return false;
        }
        // Inserts and removals go through the single-row path, which only accepts a difference of
        // exactly one row.
        if (before.Rows.Count != after.Rows.Count)
        {
            return RefreshSingleIndependentRowChange(before, after);
        }
        // GridRows must mirror the program's rows one-to-one, because changed rows are written
        // back by index.
        if (GridRows.Count != after.Rows.Count)
        {
            return false;
        }

        LadderDisplayRowViewModel[] display = LadderDisplayRows.OfType<LadderDisplayRowViewModel>().ToArray();
        // Groups display rows by their logical row id. A logical row that wraps across several
        // display rows yields an array longer than one, and the loop below refuses such rows.
        Dictionary<Guid, (LadderDisplayRowViewModel Row, int DisplayIndex)[]> displayByLogical = display
            .Select((row, index) => (Row: row, DisplayIndex: index))
            .GroupBy(pair => pair.Row.Source.RowId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var changes = new List<(int Index, LadderGridRowViewModel Row, int DisplayIndex, LadderDisplayRowViewModel DisplayRow)>();
        // Step numbers are computed once for the whole new program, so each rebuilt row shows the
        // same steps a full rebuild would.
        IReadOnlyDictionary<Guid, int> displaySteps = GetDisplayBlockSteps(after);
        for (int index = 0; index < after.Rows.Count; index++)
        {
            LadderGridRow oldRow = before.Rows[index];
            LadderGridRow newRow = after.Rows[index];
            // Position-by-position identity is required; any reordering falls back to a full
            // refresh.
            if (oldRow.RowId != newRow.RowId)
            {
                return false;
            }
            // A row instance shared by both programs is treated as unchanged without comparing its
            // cells.
            if (ReferenceEquals(oldRow, newRow))
            {
                continue;
            }
            if (oldRow.SourceStep != newRow.SourceStep ||
                !oldRow.Cells.SequenceEqual(newRow.Cells))
            {
                // Vertical connections link to neighbouring rows and pointer labels affect layout
                // outside the row, so a change involving either cannot be confined to this row.
                if (oldRow.Cells.Concat(newRow.Cells).Any(cell => (cell.Connections & LadderWireConnections.Vertical) != LadderWireConnections.None) ||
                    !oldRow.PointerLabels.SequenceEqual(newRow.PointerLabels) ||
                    !displayByLogical.TryGetValue(newRow.RowId, out var displayRows) ||
                    displayRows.Length != 1)
                {
                    return false;
                }

                // New cell view models do not carry device comments, so the current comment values
                // are attached to each one.
                var rowModel = new LadderGridRowViewModel(index, newRow, columnWidths, GutterWidth, displaySteps);
                foreach (LadderGridCellViewModel cell in rowModel.Cells)
                {
                    cell.DeviceCommentValues = DeviceComments.Values;
                }
                // The wrap layout runs on a one-row copy of the program, so only this row is laid
                // out. More than one output row means the edit made it wrap, which this path
                // cannot place.
                LadderWrappedLayout.Result rewritten = LadderWrappedLayout.Create(after with { Rows = [newRow] }, [rowModel], WrapColumns, GutterWidth, LadderTextScale);
                if (rewritten.Rows.Count != 1)
                {
                    return false;
                }
                // The replacement takes the old display row's band and top, so it sits in the same
                // place unless heights are recomputed below.
                int block = displayRows[0].Row.Cells[0].DisplayBand;
                double top = displayRows[0].Row.Cells[0].DisplayTop;
                foreach (LadderGridCellViewModel cell in rewritten.Rows[0].Cells)
                {
                    cell.DisplayBand = block;
                    cell.DisplayTop = top;
                }
                changes.Add((index, rowModel, displayRows[0].DisplayIndex, rewritten.Rows[0]));
            }
        }
        // No changed rows means no layout events are raised and nothing is cleared.
        if (changes.Count == 0)
        {
            return true;
        }
        // Editing the program stops a running monitor before the display is altered.
        if (LadderMonitor.IsRunning)
        {
            LadderMonitor.Stop("监控已停止 · 程序编辑");
        }

        // Listeners are told before and after the mutation. Region selection and the cell editor
        // are cleared because they refer to cells that are about to be replaced.
        DisplayLayoutChanging?.Invoke(this, EventArgs.Empty);
        ClearRegionSelection();
        CancelCellEditor();

        // Heights are doubles, so differences up to 0.01 count as equal.
        bool wrappedHeightChanged = changes.Any(change => Math.Abs(display[change.DisplayIndex].Height - change.DisplayRow.Height) > 0.01);
        foreach ((int index, LadderGridRowViewModel row, int displayIndex, LadderDisplayRowViewModel displayRow) in changes)
        {
            foreach (LadderGridCellViewModel cell in row.Cells)
            {
                // The single-cell selection is restored on the new cells from the stored row id
                // and column, and the active flag mirrors it.
                cell.IsSelected = cell.RowId == selectedRowId && cell.Column == selectedColumn;
                cell.IsActive = cell.IsSelected;
            }
            GridRows[index] = row;
            // The local array is updated first, so the top recalculation uses the new heights
            // before the observable collection is touched.
            display[displayIndex] = displayRow;
        }
        if (wrappedHeightChanged)
        {
            // Tops are cumulative heights: display heights 20, 30 and 20 give tops 0, 20 and 50.
            double top = 0;
            for (int i = 0; i < display.Length; i++)
            {
                foreach (LadderGridCellViewModel cell in display[i].Cells)
                {
                    cell.DisplayTop = top;
                }
                top += display[i].Height;
            }
        }
        // The bound collection is replaced only after all tops are final, so views never see stale
        // positions.
        foreach ((_, _, int displayIndex, LadderDisplayRowViewModel displayRow) in changes)
        {
            LadderDisplayRows[displayIndex] = displayRow;
        }
        RefreshSelectionSummary();
        DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Handles one inserted or removed row whose neighbours kept their order, e.g. before A,B,C and
    /// after A,X,B,C. The scan stops at index 1, and before[1..] must equal after[2..].
    /// </summary>
    private bool RefreshSingleIndependentRowChange(LadderGridProgram before, LadderGridProgram after)
    {
        int delta = after.Rows.Count - before.Rows.Count;
        if (Math.Abs(delta) != 1 || GridRows.Count != before.Rows.Count)
        {
            return false;
        }

        int index = 0;
        int sharedCount = Math.Min(before.Rows.Count, after.Rows.Count);
        while (index < sharedCount && before.Rows[index].RowId == after.Rows[index].RowId)
        {
            index++;
        }
        if (delta > 0)
        {
            // For an insert, every later old row must appear one position further on in the new
            // program.
            if (Enumerable.Range(index, before.Rows.Count - index)
                .Any(offset => before.Rows[offset].RowId != after.Rows[offset + 1].RowId))
            {
                return false;
            }
        }
        else if (Enumerable.Range(index, after.Rows.Count - index)
            .Any(offset => before.Rows[offset + 1].RowId != after.Rows[offset].RowId))
        {
            return false;
        }

        // The changed row is the new row for an insert and the removed row for a delete.
        LadderGridRow changed = delta > 0 ? after.Rows[index] : before.Rows[index];
        // Only a row without pointer labels and vertical wires can be added or removed without
        // affecting other rows.
        if (changed.PointerLabels.Count != 0 || changed.Cells.Any(cell => (cell.Connections & LadderWireConnections.Vertical) != LadderWireConnections.None))
        {
            return false;
        }

        var oldDisplay = LadderDisplayRows.OfType<LadderDisplayRowViewModel>().ToList();
        var changedDisplay = LadderDisplayRows
            .OfType<LadderDisplayRowViewModel>()
            .Select((row, displayIndex) => (Row: row, DisplayIndex: displayIndex))
            .Where(item => item.Row.Source.RowId == changed.RowId)
            .ToArray();
        // A removed row must occupy exactly one display row, so a single RemoveAt removes all of
        // it.
        if (delta < 0 && changedDisplay.Length != 1)
        {
            return false;
        }

        LadderGridRowViewModel? insertedLogical = null;
        LadderDisplayRowViewModel? insertedDisplay = null;
        int insertionStart = 0;
        if (delta > 0)
        {
            IReadOnlyDictionary<Guid, int> displaySteps = GetDisplayBlockSteps(after);
            insertedLogical = new LadderGridRowViewModel(index, changed, columnWidths, GutterWidth, displaySteps);
            foreach (LadderGridCellViewModel cell in insertedLogical.Cells)
            {
                cell.DeviceCommentValues = DeviceComments.Values;
            }
            // The inserted row is laid out alone and must not wrap.
            LadderWrappedLayout.Result rewritten = LadderWrappedLayout.Create(after with { Rows = [changed] }, [insertedLogical], WrapColumns, GutterWidth, LadderTextScale);
            if (rewritten.Rows.Count != 1)
            {
                return false;
            }
            insertedDisplay = rewritten.Rows[0];

            // A new physical block is placed where its corresponding logical
            // row belongs.
            insertionStart = index + 1 < after.Rows.Count
                ? oldDisplay.FindIndex(row => row.Source.RowId == after.Rows[index + 1].RowId)
                : oldDisplay.Count;
            // The new block goes before the display row of the next logical row, or at the end
            // when appended. A next row without a display row makes the index -1.
            if (insertionStart < 0)
            {
                return false;
            }
        }
        else
        {
            // Deletion removes the display row at the removed row's position.
            insertionStart = changedDisplay[0].DisplayIndex;
        }

        DisplayLayoutChanging?.Invoke(this, EventArgs.Empty);
        ClearRegionSelection();
        CancelCellEditor();

        if (delta > 0)
        {
            GridRows.Insert(index, insertedLogical!);
            LadderDisplayRows.Insert(insertionStart, insertedDisplay!);
            // oldDisplay is kept as a parallel list so tops and bands can be recomputed without
            // reading the observable collection.
            oldDisplay.Insert(insertionStart, insertedDisplay!);
        }
        else
        {
            GridRows.RemoveAt(index);
            LadderDisplayRows.RemoveAt(insertionStart);
            oldDisplay.RemoveAt(insertionStart);
        }
        // Rows from the change onward shift by one, so their indices are rewritten; after an
        // insert at 1, rows 1 through the end are renumbered.
        for (int row = index; row < GridRows.Count; row++)
        {
            GridRows[row].UpdateRowIndex(row);
        }

        // Recalculation starts at the bottom of the preceding display row, e.g. top 40 and height
        // 20 give 60. Bands are reset to display positions.
        double top = insertionStart == 0
            ? 0
            : oldDisplay[insertionStart - 1].Cells[0].DisplayTop + oldDisplay[insertionStart - 1].Height;
        for (int displayIndex = insertionStart; displayIndex < oldDisplay.Count; displayIndex++)
        {
            foreach (LadderGridCellViewModel cell in oldDisplay[displayIndex].Cells)
            {
                cell.DisplayTop = top;
                cell.DisplayBand = displayIndex;
            }
            top += oldDisplay[displayIndex].Height;
        }

        // The previously selected cell, if still present, is found again by its stored anchors and
        // re-highlighted.
        LadderGridCellViewModel? selectedCell = FindSelectedCellViewModel();
        if (selectedCell is not null)
        {
            selectedCell.IsSelected = true;
            selectedCell.IsActive = true;
        }
        RefreshSelectionSummary();
        DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool IsWireWrite
    {
        get => wireMode == "write";
        // Setting false clears the mode only when write is the current mode. Unchecking write
        // while erase is active keeps erase.
        set => SetWireMode(value ? "write" : IsWireWrite ? "" : wireMode);
    }

    public bool IsWireErase
    {
        get => wireMode == "erase";
        set => SetWireMode(value ? "erase" : IsWireErase ? "" : wireMode);
    }

    public bool IsCsvView => csvView;
    /// <summary>
    /// The ladder view is shown only when neither the CSV view nor a structured-text program is
    /// active.
    /// </summary>
    public bool IsLadderView => !csvView && !IsStProgram;
    public string ConversionButtonText => csvView ? "转回梯形图" : "梯形图转换";
    public string CsvText
    {
        get => csvText;
        private set => SetProperty(ref csvText, value);
    }
    public ObservableCollection<CsvInstructionRowViewModel> CsvInstructions { get; }
    public ICommand CopySelectionCommand { get; private set; } = null!;
    public ICommand CutSelectionCommand { get; private set; } = null!;
    public ICommand PasteSelectionCommand { get; private set; } = null!;
    public ICommand ToggleCsvViewCommand { get; private set; } = null!;
    public ICommand SaveCsvCommand { get; private set; } = null!;
    /// <summary>
    /// Copy, cut and paste are disabled while importing or in CSV view. Paste also needs a copied
    /// region, and saving CSV needs a loaded CSV import.
    /// </summary>
    private void InitializeAdvancedEditing()
    {
        CopySelectionCommand = new RelayCommand(_ => ExecuteEdit(CopySelectedRegion), _ => !IsImporting && !IsCsvView);
        // Cut copies and then deletes inside one ExecuteEdit call.
        CutSelectionCommand = new RelayCommand(_ => ExecuteEdit(() => { CopySelectedRegion(); DeleteSelectedRegion(); }), _ => !IsImporting && !IsCsvView);
        PasteSelectionCommand = new RelayCommand(_ => ExecuteEdit(PasteSelectedRegion), _ => copiedRegion != null && !IsImporting && !IsCsvView);
        ToggleCsvViewCommand = new RelayCommand(_ => ConvertCsvView(), _ => !IsImporting);
        SaveCsvCommand = new RelayCommand(_ => SaveCsv(), _ => !IsImporting && csvImport != null);
    }

    /// <summary>
    /// Any mode change cancels the cell editor. An empty mode shows the region-selection label.
    /// </summary>
    private void SetWireMode(string mode)
    {
        wireMode = mode;
        CancelCellEditor();
        OnPropertyChanged(nameof(IsWireWrite));
        OnPropertyChanged(nameof(IsWireErase));
        EditorMode = mode == "write" ? "划线写入" : mode == "erase" ? "划线删除" : "区域选择";
    }

    /// <summary>
    /// Builds a rectangle from two cells and keeps display rows whose first cell's top lies between
    /// them. The rectangle is then widened until no cell is cut in half.
    /// </summary>
    public void SelectRegion(LadderGridCellViewModel first, LadderGridCellViewModel last)
    {
        LadderGridCellViewModel? previous = FindSelectedCellViewModel();
        double top = Math.Min(first.DisplayTop, last.DisplayTop);
        double bottom = Math.Max(first.DisplayTop, last.DisplayTop);
        double left = Math.Min(first.DisplayX, last.DisplayX);
        double right = Math.Max(first.DisplayX + first.Width, last.DisplayX + last.Width);
        LadderDisplayRowViewModel[] rows = LadderDisplayRows.OfType<LadderDisplayRowViewModel>()
            .Where(row => row.Cells.Count > 0 && row.Cells[0].DisplayTop >= top && row.Cells[0].DisplayTop <= bottom)
            .ToArray();
        bool widened;
        do
        {
            double previousLeft = left;
            double previousRight = right;
            foreach (LadderGridCellViewModel cell in rows.SelectMany(row => row.Cells))
            {
                if (cell.DisplayX < right && cell.DisplayX + cell.Width > left)
                {
                    left = Math.Min(left, cell.DisplayX);
                    right = Math.Max(right, cell.DisplayX + cell.Width);
                }
            }
            // Each pass only grows the bounds to edges of crossed cells. For example, bounds 40–80
            // with a cell at 60 of width 40 grow to 40–100, then repeat until a pass changes
            // nothing.
            widened = previousLeft != left || previousRight != right;
        } while (widened);
        (double Top, double Bottom, double Left, double Right) region = (top, bottom, left, right);
        // Selecting the same rectangle again only moves the active cell and anchors, leaving the
        // highlight intact.
        if (selectionRegion == region)
        {
            if (previous != null)
            {
                previous.IsActive = false;
            }

            last.IsActive = true;
            selectedRowId = last.RowId;
            selectedColumn = last.Column;
            selectedElementId = last.ElementId;
            selectedElementKind = last.Kind;
            return;
        }

        if (previous != null)
        {
            previous.IsSelected = false;
            previous.IsActive = false;
        }
        // The previous highlight is removed from both cells and rows before the new one is built.
        foreach (LadderGridCellViewModel cell in regionCells)
        {
            cell.IsSelected = false;
            cell.IsActive = false;
        }
        foreach (LadderDisplayRowViewModel oldRow in regionDisplayRows)
        {
            oldRow.SetSelection(0, 0);
        }
        regionCells.Clear();
        regionDisplayRows.Clear();
        foreach (LadderDisplayRowViewModel row in rows)
        {
            // Each row draws the selection band from the left bound with the region's width.
            row.SetSelection(left, right - left);
            regionDisplayRows.Add(row);
            foreach (LadderGridCellViewModel cell in row.Cells.Where(cell => cell.DisplayX < right && cell.DisplayX + cell.Width > left))
            {
                regionCells.Add(cell);
                cell.IsSelected = true;
            }
        }
        last.IsActive = true;
        selectionRegion = region;
        selectedRowId = last.RowId;
        selectedColumn = last.Column;
        selectedElementId = last.ElementId;
        selectedElementKind = last.Kind;
        RegisterModify.ShowSelection(last);
        // The width in cells is the region width divided by CellWidth, formatted without decimals.
        SelectionSummary = $"已选 {rows.Length} 显示行 × {(right - left) / LadderVisualMetrics.CellWidth:0} 格";
        StatusMessage = "复制、剪切和删除作用于高亮范围内的完整元件与连线。";
    }

    private void ClearRegionSelection()
    {
        selectionRegion = null;
        foreach (LadderGridCellViewModel cell in regionCells)
        {
            cell.IsSelected = false;
            cell.IsActive = false;
        }
        regionCells.Clear();
        foreach (LadderDisplayRowViewModel row in regionDisplayRows)
        {
            row.SetSelection(0, 0);
        }
        regionDisplayRows.Clear();
    }

    /// <summary>
    /// With no region, only the single selected cell is used, if any. Cells are ordered by display
    /// top, then by x.
    /// </summary>
    private LadderGridPlacement[] SelectedPlacements()
    {
        IEnumerable<LadderGridCellViewModel> source = selectionRegion is null
            ? new[] { FindSelectedCellViewModel() }.OfType<LadderGridCellViewModel>()
            : regionCells;
        LadderGridCellViewModel[] cells = source
            .OrderBy(cell => cell.DisplayTop)
            .ThenBy(cell => cell.DisplayX)
            .ToArray();
        if (cells.Length == 0)
        {
            return [];
        }

        // Logical coordinates are used when the selection contains a terminal instruction or a
        // wrapped continuation cell, or splits a logical row over several display tops. Offsets
        // are then relative to the lowest row index and column, and spans are kept.
        bool logicalRows = cells.Any(cell => cell.Kind is { } kind && LadderInstructionSemantics.IsTerminal(kind)) ||
            cells.Any(cell => cell.DisplayStartColumn != 0) ||
            cells.GroupBy(cell => cell.RowId).Any(group => group.Select(cell => cell.DisplayTop).Distinct().Count() > 1);
        if (logicalRows)
        {
            int firstRow = cells.Min(cell => cell.RowIndex);
            int firstColumn = cells.Min(cell => cell.Column);
            return cells.Select(cell => new LadderGridPlacement(
                cell.RowIndex,
                cell.Column,
                cell.RowIndex - firstRow,
                cell.Column - firstColumn,
                cell.Span)).ToArray();
        }

        // Otherwise offsets come from geometry. The row offset is the rank of each row index in
        // display order, and the column offset and span are rounded multiples of CellWidth; a cell
        // two CellWidths wide gets span 2.
        double left = cells.Min(cell => cell.DisplayX);
        var rowOrder = cells
            .Select(cell => cell.RowIndex)
            .Distinct()
            .Select((row, index) => (row, index))
            .ToDictionary(item => item.row, item => item.index);
        return cells.Select(cell => new LadderGridPlacement(
            cell.RowIndex,
            cell.Column,
            rowOrder[cell.RowIndex],
            (int)Math.Round((cell.DisplayX - left) / LadderVisualMetrics.CellWidth),
            (int)Math.Round(cell.Width / LadderVisualMetrics.CellWidth))).ToArray();
    }
    private void CopySelectedRegion()
    {
        // An empty copy means only END was selected. Command requery is forced so paste's
        // CanExecute sees the new copied region.
        copiedRegion = editor.CopyCells(SelectedPlacements());
        StatusMessage = copiedRegion.Rows.Count == 0
            ? "END 不参与复制。"
            : $"已复制 {copiedRegion.Rows.Count} 行 × {copiedRegion.Width} 格，可覆盖粘贴。";
        CommandManager.InvalidateRequerySuggested();
    }

    private void DeleteSelectedRegion()
    {
        LadderGridPlacement[] placements = SelectedDeletionPlacements();
        if (placements.Length == 0)
        {
            return;
        }
        LadderGridProgram before = editor.Program;
        editor.DeleteCells(placements);
        // The editor keeps the same program instance when nothing was deleted, so no change is
        // recorded.
        if (ReferenceEquals(before, editor.Program))
        {
            return;
        }
        MarkChanged("已删除高亮范围内的完整元件与连线，END 保留");
    }
}
