/*
 * Imports a ladder program from CSV into the main window's view model, and also serves grid cell
 * navigation, zoom and the mnemonic input box. ImportCsv lets csvImport read and confirm the file
 * while reporting progress, builds the new editor session and row view models away from or between
 * UI work, then swaps editor, rows, wrapped layout and diagnostics in one block. The busy state is
 * cleared in finally whatever happened. The mnemonic members share MnemonicInput and
 * selectedMnemonicInputMode: setting the text re-derives the mode, and choosing a mode rewrites
 * the text with that mode's prefix. Zoom goes through UpdateZoomViewport, which recomputes
 * ZoomScale from the last viewport width it accepted.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Windows;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Domain;
using LadderOperand = DorleRio.PlcStudio.Ladder.LadderOperand;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Runs the whole import as one flow on the UI thread. Cancellation and the filtered exception
    /// types end as a status report, not as an exception.
    /// </summary>
    private async void ImportCsv()
    {
        // A structured-text program is refused outright, so its source is never replaced by ladder
        // rows.
        if (IsStProgram)
        {
            StatusMessage = "ST源码请在ST编辑器打开，不能使用梯形图CSV覆盖ST。";
            return;
        }
        // Re-entry guard: a second request during an import returns at once, as does a request
        // when no CSV importer is available.
        if (csvImport is null || IsImporting)
        {
            return;
        }

        // The flag is set and IsImporting is raised before the first await, so commands re-queried
        // during the yield below already see the busy state.
        importing = true;
        // The source is disposed when the method ends. cancelImport exposes only its Cancel
        // method, and finally clears it before disposal.
        using var cancellation = new CancellationTokenSource();
        cancelImport = cancellation.Cancel;
        var cancellationToken = cancellation.Token;
        // Each run takes the next generation number and stores it before any awaits.
        var generation = importGeneration + 1;
        importGeneration = generation;
        ImportPercent = 0;
        ImportStage = "选择 CSV 文件";
        OnPropertyChanged(nameof(IsImporting));
        CommandManager.InvalidateRequerySuggested();
        CsvImportScrollResetRequested?.Invoke(this, EventArgs.Empty);
        // Yielding at Render priority lets the busy state and the reset scroll position paint
        // before file selection and reading start.
        await Dispatcher.Yield(DispatcherPriority.Render);
        // elapsed starts only after the CSV has been read, so the reported import time leaves out
        // file selection. phaseClock covers every phase from here on.
        var elapsed = new Stopwatch();
        var phaseClock = Stopwatch.StartNew();
        var previousPhase = "选择文件和读取CSV";
        var committed = false;
        // Each call logs the time spent in the phase that just ended under that phase's name, then
        // names the next phase and restarts the clock.
        void Checkpoint(string phase)
        {
            AppendImportPerformanceLine($"{phaseClock.ElapsedMilliseconds} ms | {previousPhase}");
            previousPhase = phase;
            phaseClock.Restart();
        }
        try
        {
            // Progress created on the UI thread posts each report back to that thread, so the
            // bound percent and stage are updated there.
            var progress = new Progress<LadderImportProgress>(value =>
            {
                ImportPercent = value.Percent;
                ImportStage = value.Stage;
            });
            // The importer is given the current column count and the confirmation callback. A null
            // result means nothing was imported, and the method returns with the program untouched
            // while finally still restores the UI.
            var imported = await csvImport.ImportConfirmedAsync(
                ColumnCount,
                () => ConfirmImportReplacementAsync(ColumnCount),
                progress,
                cancellationToken).ConfigureAwait(true);
            if (imported is null)
            {
                return;
            }
            Checkpoint("建立编辑会话");
            ProgramProcessing = true;
            if (!elapsed.IsRunning) elapsed.Start();
            // The imported rows replace the current program's content; it keeps its ID and name,
            // as a program read from the PLC does.
            var current = editor.Program;
            // Building the session and its validation messages runs on the thread pool.
            // ConfigureAwait(true) brings the rest of the method back to the UI thread.
            var preparedEditor = await Task.Run(() =>
            {
                // The with-expression copies the imported program but keeps the current document
                // ID and name.
                var preparedEditor = new LadderGridEditorSession(imported.Program with { DocumentId = current.DocumentId, Name = current.Name });
                preparedEditor.RefreshValidationMessages(imported.ValidationDiagnostics);
                return preparedEditor;
            }, cancellationToken).ConfigureAwait(true);
            Checkpoint("准备行视图");
            var prepared = await PrepareImportViewAsync(preparedEditor.Program, cancellationToken).ConfigureAwait(true);
            Checkpoint("整理诊断");
            // This is the last cancellation check before the commit below. After it, a cancel
            // request no longer interrupts the swap.
            cancellationToken.ThrowIfCancellationRequested();
            // Output is rebuilt from a copy and trimmed later with TakeLast, which keeps the
            // newest entries. With a limit of 500, 495 existing entries and 10 new errors, the 5
            // oldest entries are dropped.
            var output = OutputEntries.ToList();
            var time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            foreach (var item in imported.Diagnostics)
                output.Add(new OutputEntryViewModel(time, "错误", "CSV", item.Message + (item.SourceText.Length == 0 ? string.Empty : " 原文：" + item.SourceText)));
            var preparedDiagnostics = PrepareDiagnostics(preparedEditor.Program, imported.ValidationDiagnostics);
            ImportPercent = 98;
            ImportStage = "装载可见梯级";
            Checkpoint("98%等待界面队列");
            // A Background yield lets the 98% stage render before the layout work.
            await Dispatcher.Yield(DispatcherPriority.Background);
            cancellationToken.ThrowIfCancellationRequested();
            Checkpoint("98%选择显示列数");
            // The wrap width is picked from the program's content and the text scale. The
            // completion message reports it as the contact tier.
            var chosenColumns = LadderWrappedLayout.ChooseColumns(preparedEditor.Program, LadderTextScale);
            Checkpoint("98%生成换行布局");
            var displayLayout = LadderWrappedLayout.Create(preparedEditor.Program, prepared.Rows, chosenColumns,
                prepared.Gutter, LadderTextScale);
            Checkpoint("98%替换编辑状态");
            // Commit point. From here the editor is replaced, and the committed flag makes a later
            // failure report that the program loaded but the display update failed.
            editor = preparedEditor;
            WrapColumns = chosenColumns;
            OnPropertyChanged(nameof(WrapColumns));
            ClearMachineCompilation();
            ClearRegionSelection();
            SetCsvView(false);
            csvOriginal = null;
            committed = true;
            columnWidths = prepared.ColumnWidths;
            GutterWidth = prepared.Gutter;
            GridRows = new ObservableCollection<LadderGridRowViewModel>(prepared.Rows);
            ResetSearchForNewProgram();
            // DisplayLayoutChanging fires before LadderDisplayRows is replaced and
            // DisplayLayoutChanged fires after it, so listeners can bracket the swap.
            DisplayLayoutChanging?.Invoke(this, EventArgs.Empty);
            Checkpoint("98%提交显示集合");
            displayContentWidth = displayLayout.Width;
            // A spacer item always follows the last layout row. NavigateCell skips it because it
            // filters by row type.
            LadderDisplayRows = new ObservableCollection<object>(displayLayout.Rows.Cast<object>().Append(LadderViewportSpacer));
            OnPropertyChanged(nameof(LadderDisplayRows));
            DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
            Checkpoint("98%更新诊断和属性");
            DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(preparedDiagnostics);
            OutputEntries = new ObservableCollection<OutputEntryViewModel>(output.TakeLast(MaximumOutputEntries));
            OnPropertyChanged(nameof(GridRows));
            OnPropertyChanged(nameof(DiagnosticEntries));
            OnPropertyChanged(nameof(OutputEntries));
            OnPropertyChanged(nameof(ColumnCount));
            OnPropertyChanged(nameof(ColumnHeaders)); OnPropertyChanged(nameof(GridWidth)); OnPropertyChanged(nameof(GutterWidth));
            // Relies on the imported program having at least one row. It matches the first cell of
            // row 0, which PrepareImportViewAsync marks as selected.
            selectedRowId = editor.Program.Rows[0].RowId;
            selectedColumn = 0;
            // The imported content exists only in memory, so the document is marked unsaved.
            IsDirty = true;
            DocumentTitle = ActiveProgramName + " [梯形图]";
            RefreshSelectionSummary();
            // Counts diagnostics by their severity strings, one count for errors and one for
            // warnings.
            DiagnosticSummary = $"{preparedDiagnostics.Count(item => item.Severity == "错误")} 个错误 · {preparedDiagnostics.Count(item => item.Severity == "警告")} 个警告";
            // The report is raised to warning severity whenever the importer returned any
            // diagnostics.
            ReportPlannedAction("CSV", $"导入完成：读取 {imported.Instructions.Count} 条指令，{imported.Diagnostics.Count} 项导入问题；耗时 {elapsed.Elapsed.TotalSeconds:F1} 秒；来源 {imported.PlcInfo}。" + $" 已按内容选择 {WrapColumns} 触点档。" + (imported.Diagnostics.Count == 0 ? string.Empty : " 红色行保留跳过内容，后续可解析梯级已继续显示。"), imported.Diagnostics.Count == 0 ? "信息" : "警告");
            ImportPercent = 100;
            ImportStage = "导入完成";
            Checkpoint("100%等待界面完成");
            await Dispatcher.Yield(DispatcherPriority.Background);
            Checkpoint("结束");
        }
        catch (OperationCanceledException)
        {
            ReportPlannedAction("CSV", "已取消导入，当前工程保持不变。", "信息");
        }
        catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // The message depends on whether the commit point was passed.
            ReportPlannedAction("CSV", (committed ? "程序已载入，但显示更新失败：" : "导入失败，当前工程保持不变：") + exception.Message, "错误");
        }
        finally
        {
            // Runs on every exit, including the early return for a null import, so the busy flag
            // and cancel hook are always reset.
            Checkpoint("恢复界面可操作状态");
            importing = false;
            cancelImport = null;
            OnPropertyChanged(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
            Checkpoint("已恢复");
        }
    }

    /// <summary>
    /// Works in two passes. The first widens the gutter for pointer labels, and the second builds
    /// one row view model per program row. Both passes yield every 32 rows to keep the UI
    /// responsive. The first pass maps progress to 88–92% and the second to 92–98%. With 320 rows
    /// at index 160, integer division gives 88+640/320=90 and 92+960/320=95.
    /// </summary>
    private async Task<(double[] ColumnWidths, double Gutter, List<LadderGridRowViewModel> Rows)> PrepareImportViewAsync(
        LadderGridProgram program, CancellationToken cancellationToken)
    {
        // Block step lookup runs on the thread pool, and the row loops continue on the UI thread.
        var blockSteps = await Task.Run(() => GetDisplayBlockSteps(program), cancellationToken).ConfigureAwait(true);
        // Every column starts at the standard cell width, and the same array is handed to every
        // row and returned to the caller.
        var widths = Enumerable.Repeat(LadderVisualMetrics.CellWidth, program.ColumnCount).ToArray();
        // The gutter is at least 40. Any pointer label raises it to at least 80, or to the label's
        // width at size 14 plus 12 if that is wider.
        var gutter = 40d;
        for (var index = 0; index < program.Rows.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var label in program.Rows[index].PointerLabels)
                gutter = Math.Max(gutter, Math.Max(80, LadderInstructionLayout.TextWidth(label.Name, 14) + 12));
            // Index 0 also reports and yields. Division by the row count only happens inside the
            // loop, where the count is non-zero.
            if (index % 32 == 0)
            {
                ImportPercent = 88 + index * 4 / program.Rows.Count;
                ImportStage = $"计算文字与列宽 · {index}/{program.Rows.Count} 梯级行";
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }

        var rows = new List<LadderGridRowViewModel>(program.Rows.Count);
        for (var index = 0; index < program.Rows.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new LadderGridRowViewModel(index, program.Rows[index], widths, gutter, blockSteps);
            // Every cell receives DeviceComments.Values for comment lookups.
            foreach (var cell in row.Cells) cell.DeviceCommentValues = DeviceComments.Values;
            if (index == 0) row.Cells[0].IsSelected = true;
            rows.Add(row);
            if (index % 32 == 0)
            {
                ImportPercent = 92 + index * 6 / program.Rows.Count;
                ImportStage = $"准备显示 · {index}/{program.Rows.Count} 梯级行";
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }

        return (widths, gutter, rows);
    }

    public void CancelCellEditor()
    {
        // Closes the active cell's input popup before the reference is dropped.
        if (activeCellEditor is not null) activeCellEditor.IsInputOpen = false;
        activeCellEditor = null;
        // Clearing the text goes through the MnemonicInput setter, which also clears feedback,
        // selected suggestion and suggestion lists. Mode sync returns early on empty text.
        MnemonicInput = string.Empty;
        mnemonicEditingElementId = null;
        EditorMode = "网格编辑";
        OnPropertyChanged(nameof(IsMnemonicEditorOpen));
    }

    /// <summary>
    /// Moves over wrapped visual rows, not program rows. Vertical moves clamp at the first and last
    /// visual row and pick the cell whose DisplayX is nearest the current cell. Horizontal moves go
    /// one cell per call whatever the delta's size and wrap across visual rows.
    /// </summary>
    public void NavigateCell(int rowDelta, int columnDelta)
    {
        var current = FindSelectedCellViewModel();
        if (current is null)
        {
            return;
        }

        // OfType drops the trailing spacer and anything else that is not a display row.
        var visualRows = LadderDisplayRows.OfType<LadderDisplayRowViewModel>().ToArray();
        var currentVisualRow = Array.FindIndex(visualRows, row => row.Cells.Contains(current));
        // Does nothing when the selected cell is not on any visual row.
        if (currentVisualRow < 0) return;
        if (rowDelta != 0)
        {
            var nextVisualRow = visualRows[Math.Clamp(currentVisualRow + rowDelta, 0, visualRows.Length - 1)];
            // MinBy returns the first of equally near cells.
            SelectCell(nextVisualRow.Cells.MinBy(cell => Math.Abs(cell.DisplayX - current.DisplayX))!);
            return;
        }
        var cells = visualRows[currentVisualRow].Cells;
        var index = cells.ToList().IndexOf(current) + Math.Sign(columnDelta);
        // Moving past the end of a row goes to the next row's first cell. Moving before the start
        // goes to the previous row's last cell. At either end of the whole display, nothing
        // changes.
        if (index >= 0 && index < cells.Count) SelectCell(cells[index]);
        else if (columnDelta > 0 && currentVisualRow + 1 < visualRows.Length) SelectCell(visualRows[currentVisualRow + 1].Cells[0]);
        else if (columnDelta < 0 && currentVisualRow > 0)
        {
            var previousCells = visualRows[currentVisualRow - 1].Cells;
            SelectCell(previousCells[^1]);
        }
    }

    /// <summary>
    /// Debug.WriteLine is compiled only into debug builds, so these timing lines cost nothing in
    /// release.
    /// </summary>
    private static void AppendImportPerformanceLine(string line) => Debug.WriteLine("CSV 导入 · " + line);

    /// <summary>
    /// Confirms that an import may replace the current program; unsaved edits are never dropped
    /// without the user's consent (no dialog service means no).
    /// </summary>
    private Task<bool> ConfirmImportReplacementAsync(int columns)
        => Task.FromResult(!IsDirty || engineeringDialogs?.Confirm("导入 CSV", $"导入将按 {columns} 列替换当前程序，未保存的修改会丢失。是否继续？") == true);

    public void EditSelectedCell() => OpenCellEditor(FindSelectedCellViewModel());

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public string DocumentTitle { get => documentTitle; private set => SetProperty(ref documentTitle, value); }
    public string NetworkSummary { get => networkSummary; private set => SetProperty(ref networkSummary, value); }
    public string SelectionSummary { get => selectionSummary; private set => SetProperty(ref selectionSummary, value); }
    public string DiagnosticSummary { get => diagnosticSummary; private set => SetProperty(ref diagnosticSummary, value); }
    public string EditorMode { get => editorMode; private set => SetProperty(ref editorMode, value); }
    /// <summary>
    /// WindowTitle is raised only when the dirty flag actually changes.
    /// </summary>
    public bool IsDirty { get => isDirty; private set { if (SetProperty(ref isDirty, value)) OnPropertyChanged(nameof(WindowTitle)); } }
    public double ZoomScale { get => zoomScale; private set => SetProperty(ref zoomScale, value); }
    public string ZoomText { get => zoomText; private set => SetProperty(ref zoomText, value); }
    public bool AutoZoom => autoZoom;
    public int ManualZoomPercent => manualZoomPercent;
    public int ZoomRevision => zoomRevision;

    /// <summary>
    /// The manual percent is clamped to 10–400. The scale is recomputed from the last viewport
    /// size, and the revision counter is bumped on every call so listeners react even when the
    /// scale is unchanged.
    /// </summary>
    public void ApplyZoomSettings(bool automatic, int percent)
    {
        autoZoom = automatic;
        manualZoomPercent = Math.Clamp(percent, 10, 400);
        OnPropertyChanged(nameof(AutoZoom)); OnPropertyChanged(nameof(ManualZoomPercent));
        UpdateZoomViewport(zoomViewportWidth, zoomScrollBarWidth);
        zoomRevision++;
        OnPropertyChanged(nameof(ZoomRevision));
        StatusMessage = "梯形图缩放：" + ZoomText;
        CommandManager.InvalidateRequerySuggested();
    }
    public void UpdateZoomViewport(double width, double scrollBarWidth)
    {
        // Non-finite or negative sizes are ignored, and the previously stored viewport stays in
        // use.
        if (!double.IsFinite(width) || !double.IsFinite(scrollBarWidth) || width < 0 || scrollBarWidth < 0) return;
        zoomViewportWidth = width;
        zoomScrollBarWidth = scrollBarWidth;
        // Auto mode with zero width computes no scale and only shows the plain auto label.
        if (autoZoom && width <= 0) { ZoomText = "自动"; return; }
        // Auto fits the grid plus scrollbar and a margin into the width, clamped to 0.5–2. With
        // width 1002, GridWidth 900 and scrollbar 17, the scale is 1000/925 ≈ 1.081, shown as
        // 108.1%.
        var scale = autoZoom ? Math.Clamp((width - 2.0) / (GridWidth + scrollBarWidth + 8.0), 0.5, 2.0) : manualZoomPercent / 100.0;
        ZoomScale = scale;
        var percent = (scale * 100).ToString("0.#", CultureInfo.CurrentCulture);
        ZoomText = autoZoom ? "自动（" + percent + "%）" : percent + "%";
    }
    public string SelectedObjectTitle { get => selectedObjectTitle; private set => SetProperty(ref selectedObjectTitle, value); }
    public string SelectedKind { get => selectedKind; private set => SetProperty(ref selectedKind, value); }
    public string SelectedAddress { get => selectedAddress; private set => SetProperty(ref selectedAddress, value); }
    public string SelectedParameter { get => selectedParameter; private set => SetProperty(ref selectedParameter, value); }
    public string SelectedComment { get => selectedComment; private set => SetProperty(ref selectedComment, value); }
    public string MnemonicInput
    {
        get => mnemonicInput;
        set
        {
            // Side effects run only on a real change, ending with the mode being re-derived from
            // the new text.
            if (!SetProperty(ref mnemonicInput, value)) return;
            if (selectedMnemonicSuggestion is not null) { selectedMnemonicSuggestion = null; OnPropertyChanged(nameof(SelectedMnemonicSuggestion)); }
            MnemonicFeedback = string.Empty;
            OnPropertyChanged(nameof(MnemonicUsage));
            OnPropertyChanged(nameof(MnemonicSuggestions));
            OnPropertyChanged(nameof(HasMnemonicSuggestions));
            OnPropertyChanged(nameof(LabelSuggestions));
            OnPropertyChanged(nameof(HasLabelSuggestions));
            SynchronizeMnemonicInputMode(value);
        }
    }

    public static IReadOnlyList<MnemonicInputMode> MnemonicInputModes => MnemonicInputMode.All;
    public MnemonicInputMode SelectedMnemonicInputMode
    {
        get => selectedMnemonicInputMode;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // A mode with an empty prefix, or reselecting the current mode, leaves the text alone.
            if (!SetProperty(ref selectedMnemonicInputMode, value) || value.Prefix.Length == 0) return;
            var trimmed = MnemonicInput.Trim();
            var separator = trimmed.IndexOfAny(MnemonicSeparators);
            var first = separator < 0 ? trimmed : trimmed[..separator];
            // If the first word is a known instruction, it is replaced and only what follows it is
            // kept. Otherwise the whole text is treated as the operand.
            var instructionIsSpecified = InstructionLibrary.Items.Any(item => item.Name.Equals(first, StringComparison.OrdinalIgnoreCase));
            var operand = instructionIsSpecified ? separator < 0 ? string.Empty : trimmed[(separator + 1)..].TrimStart() : trimmed;
            // Example: with prefix OUT and input X0, X0 is not an instruction, so the text becomes
            // "OUT X0". With no operand, the text is the prefix plus a trailing space.
            MnemonicInput = value.Prefix + (operand.Length == 0 ? " " : " " + operand);
        }
    }

    public bool ContinueMnemonicInput { get => continueMnemonicInput; set => SetProperty(ref continueMnemonicInput, value); }

    public IReadOnlyList<InstructionLibraryEntry> MnemonicSuggestions
    {
        get
        {
            var input = MnemonicInput.TrimStart();
            var separator = input.IndexOfAny(MnemonicSeparators);
            var prefix = (separator < 0 ? input : input[..separator]).Trim();
            // Suggestions are suppressed for empty text, a first character that is not an ASCII
            // letter, or a word longer than one character that parses as a bit device, which is an
            // operand rather than a name.
            if (prefix.Length == 0 || !char.IsAsciiLetter(prefix[0]) || prefix.Length > 1 && LadderOperand.IsBitDevice(prefix)) return [];
            // Ordering puts an exact match first, then shorter names, then ordinal name order, and
            // caps the list at 12.
            return [.. InstructionLibrary.Items.Where(item => item.CanInput && item.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Name.Equals(prefix, StringComparison.OrdinalIgnoreCase)).ThenBy(item => item.Name.Length).ThenBy(item => item.Name, StringComparer.Ordinal)
                .Take(12)];
        }
    }
    /// <summary>
    /// Label suggestions take precedence, so only one list is shown at a time.
    /// </summary>
    public bool HasMnemonicSuggestions => !HasLabelSuggestions && MnemonicSuggestions.Count > 0;
    public InstructionLibraryEntry? SelectedMnemonicSuggestion
    {
        get => selectedMnemonicSuggestion;
        set
        {
            if (!SetProperty(ref selectedMnemonicSuggestion, value)) return;
            OnPropertyChanged(nameof(MnemonicUsage));
        }
    }

    public void AcceptMnemonicSuggestion(InstructionLibraryEntry suggestion)
    {
        ArgumentNullException.ThrowIfNull(suggestion);
        var input = MnemonicInput.TrimStart();
        var separator = input.IndexOfAny(MnemonicSeparators);
        // Any operand already typed after the separator is carried over to the accepted name.
        var operand = separator < 0 ? string.Empty : input[(separator + 1)..].TrimStart();
        // The mode is reset first. The MnemonicInput setter below then re-derives it from the
        // accepted name.
        SetMnemonicInputMode(MnemonicInputMode.All[0]);
        // With no operand, a trailing space is added only when the entry's input text ends with
        // one.
        MnemonicInput = suggestion.Name + (operand.Length > 0 ? " " + operand : suggestion.InputText.EndsWith(' ') ? " " : string.Empty);
    }

    private void SynchronizeMnemonicInputMode(string text)
    {
        var input = text.TrimStart();
        var separator = input.IndexOfAny(MnemonicSeparators);
        var first = separator < 0 ? input : input[..separator];
        if (first.Length == 0) return;
        // Aliases share a mode: AND maps to LD, ANI to LDI, ANDP to LDP, ANDF to LDF. Any other
        // known instruction maps to the empty prefix. An unknown word keeps the current mode.
        var prefix = first.ToUpperInvariant() switch
        {
            "LD" or "AND" => "LD",
            "ANI" or "LDI" => "LDI",
            "LDP" or "ANDP" => "LDP",
            "LDF" or "ANDF" => "LDF",
            "OUT" => "OUT",
            "SET" => "SET",
            "RST" => "RST",
            _ => InstructionLibrary.Items.Any(item => item.Name.Equals(first, StringComparison.OrdinalIgnoreCase)) ? string.Empty : selectedMnemonicInputMode.Prefix
        };
        // When no mode has the derived prefix, the current mode stays.
        var mode = MnemonicInputMode.All.FirstOrDefault(item => item.Prefix == prefix);
        if (mode is not null) SetMnemonicInputMode(mode);
    }

    private void SetMnemonicInputMode(MnemonicInputMode mode)
    {
        // Reselecting the same mode raises no notification.
        if (selectedMnemonicInputMode == mode) return;
        selectedMnemonicInputMode = mode;
        OnPropertyChanged(nameof(SelectedMnemonicInputMode));
    }

    private string MnemonicTextForCommit()
    {
        var trimmed = MnemonicInput.Trim();
        // The text is returned as typed when the mode has no prefix or the text is empty.
        if (selectedMnemonicInputMode.Prefix.Length == 0 || trimmed.Length == 0) return trimmed;
        var separator = trimmed.IndexOfAny(MnemonicSeparators);
        var first = separator < 0 ? trimmed : trimmed[..separator];
        // The mode prefix is added only when the first word is not a known instruction. With mode
        // LD, "X0" commits as "LD X0", while "OUT Y0" stays as typed.
        return InstructionLibrary.Items.Any(item => item.Name.Equals(first, StringComparison.OrdinalIgnoreCase))
            ? trimmed
            : selectedMnemonicInputMode.Prefix + " " + trimmed;
    }
    public string MnemonicUsage
    {
        get
        {
            // A highlighted suggestion's hint wins. Otherwise the hint comes from the first word
            // of the text that would be committed, and falls back to general input guidance.
            if (SelectedMnemonicSuggestion is not null) return SelectedMnemonicSuggestion.Hint;
            var input = MnemonicTextForCommit().TrimStart();
            var separator = input.IndexOfAny(MnemonicSeparators);
            var name = separator < 0 ? input : input[..separator];
            return InstructionLibrary.Items.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Hint ?? "输入助记符和操作数，例如 LD X0；用 ; 添加注释。";
        }
    }
    public string MnemonicFeedback { get => mnemonicFeedback; private set => SetProperty(ref mnemonicFeedback, value); }
    public string MnemonicEditorCaption { get => mnemonicEditorCaption; private set => SetProperty(ref mnemonicEditorCaption, value); }

    public ICommand NewProjectCommand { get; private set; } = null!;
    public ICommand OpenProjectCommand { get; private set; } = null!;
    public ICommand SaveProjectCommand { get; private set; } = null!;
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand AddNetworkCommand { get; }
    public ICommand AddRowCommand { get; }
    public ICommand DeleteRowCommand { get; }
    public ICommand CreateBranchDownCommand { get; }
    public ICommand AddParallelBranchCommand { get; }
    public ICommand AddHorizontalWireCommand { get; }
    public ICommand RemoveHorizontalWireCommand { get; }
    public ICommand RemoveVerticalConnectionCommand { get; }
    public ICommand DeleteSelectionCommand { get; }
    public ICommand InsertInstructionCommand { get; }
    public ICommand CommitMnemonicCommand { get; }
    public ICommand OpenMnemonicEditorCommand { get; }
    public ICommand PrepareInstructionCommand { get; }
    public ICommand SelectGridCellCommand { get; }
    public ICommand SelectDiagnosticCommand { get; }
    public ICommand BuildCommand { get; }
    public ICommand ClearOutputCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand ConnectCommand { get; }
}
