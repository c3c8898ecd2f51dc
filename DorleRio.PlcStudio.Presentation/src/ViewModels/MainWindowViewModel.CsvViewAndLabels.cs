/*
 * Manages the CSV instruction-table view, region delete and paste, delayed diagnostics after
 * clipboard edits, drag wiring, ladder font scaling, watch-operand lookup through labels, and the
 * label table. ConvertCsvView exports the current program into CsvInstructions rows and switches
 * the view. Converting back goes through BuildEditedCsvText and LadderCsvImporter. SaveCsv uses
 * the same rebuild path before it writes GX Works2 rows. The importing flag, csvOriginal and
 * clipboardDiagnostics are shared across these async methods. Label edits are merged per scope,
 * resolved against every program in programOrder and bound back into each program session.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Adds to the normal selection the empty gap columns that lie between neighbouring selected
    /// cells of each display row. A gap column is added only when it has no element, is not covered
    /// by a spanning element, and is not shown in that display row.
    /// </summary>
    private LadderGridPlacement[] SelectedDeletionPlacements()
    {
        var selected = SelectedPlacements().ToList();
        foreach (var row in regionDisplayRows)
        {
            // The cells are sorted by column, so each pair of neighbours brackets one gap.
            var cells = row.Cells.Where(regionCells.Contains).OrderBy(cell => cell.Column).ToArray();
            var visibleColumns = row.Source.Cells.Where(cell => cell.IsDisplayVisible).Select(cell => cell.Column).ToHashSet();
            for (var index = 1; index < cells.Length; index++)
            {
                var previous = cells[index - 1];
                var current = cells[index];
                // Scans from the column just after the previous cell's span up to the current
                // cell. For example, a cell at column 2 with span 1 followed by a cell at column 5
                // checks columns 3 and 4.
                for (var column = previous.Column + previous.Span; column < current.Column; column++)
                {
                    // The gap is read from the previous cell's row in the program, not from the
                    // display row.
                    var cell = editor.Program.Rows[previous.RowIndex].Cells[column];
                    if (cell.Element is null && !cell.CoveredByColumn.HasValue && !visibleColumns.Contains(column))
                        selected.Add(new(previous.RowIndex, column, 0, 0, 1));
                }
            }
        }
        return [.. selected];
    }

    /// <summary>
    /// The paste is done in a separate editor session over the current program and then committed.
    /// The program from before the paste is passed to MarkChanged as the previous program.
    /// </summary>
    private void PasteSelectedRegion()
    {
        if (copiedRegion is null) return;
        var before = editor.Program;
        var target = new LadderGridEditorSession(editor.Program);
        target.PasteRegion(selectedRowId, selectedColumn, copiedRegion);
        CommitDisplayEdit(target);
        MarkChanged("已覆盖粘贴选区", previousProgram: before);
    }

    /// <summary>
    /// Debounces validation. Each call cancels the previous run, waits 120 ms, then validates a
    /// snapshot of the program on the thread pool.
    /// </summary>
    private async void RefreshClipboardDiagnostics()
    {
        clipboardDiagnostics?.Cancel();
        using var cancellation = new CancellationTokenSource();
        clipboardDiagnostics = cancellation;
        var snapshot = editor.Program;
        DiagnosticEntries = [];
        DiagnosticSummary = "待编译 · 正在检查编辑结果…";
        OnPropertyChanged(nameof(DiagnosticEntries));
        try
        {
            await Task.Delay(120, cancellation.Token).ConfigureAwait(true);
            var entries = await Task.Run(() => PrepareDiagnostics(snapshot,
                LadderGridValidator.Validate(snapshot, cancellation.Token)), cancellation.Token).ConfigureAwait(true);
            // Results are dropped if this run was cancelled or the program has changed since the
            // snapshot, so stale diagnostics never replace newer ones.
            if (cancellation.IsCancellationRequested || snapshot != editor.Program) return;
            DiagnosticEntries = [.. entries];
            DiagnosticSummary = $"待编译 · {entries.Count(d => d.Severity == "错误")} 个错误 · {entries.Count(d => d.Severity == "警告")} 个警告";
            OnPropertyChanged(nameof(DiagnosticEntries));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Validation errors are only reported while the program is still the one that was
            // validated.
            if (snapshot == editor.Program) ReportPlannedAction("编辑检查", exception.Message);
        }
        finally
        {
            // Clears the shared field only if no newer run has already replaced it.
            if (ReferenceEquals(clipboardDiagnostics, cancellation)) clipboardDiagnostics = null;
        }
    }
    /// <summary>
    /// Ignored while importing or in CSV view. A change is recorded only when the editor produced a
    /// different program instance, so strokes that change nothing do not mark the document as
    /// changed.
    /// </summary>
    public void ApplyDragWires(IReadOnlyCollection<LadderWireStroke> strokes)
    {
        if (IsImporting || IsCsvView) return;
        ExecuteEdit(() =>
        {
            var before = editor.Program;
            editor.ApplyWireStrokes(strokes, IsWireErase);
            if (!ReferenceEquals(before, editor.Program)) MarkChanged(IsWireErase ? "已删除拖动经过的线段" : "已写入拖动线段", previousProgram: before);
        });
    }

    /// <summary>
    /// The title is chosen in this order: ST programs first, then the CSV view, then the ladder
    /// view with a dirty marker. Requery makes commands re-check whether they can run after the
    /// view switch.
    /// </summary>
    void SetCsvView(bool value)
    {
        csvView = value;
        OnPropertyChanged(nameof(IsCsvView));
        OnPropertyChanged(nameof(IsLadderView));
        OnPropertyChanged(nameof(ConversionButtonText));
        DocumentTitle = IsStProgram
            ? ActiveProgramName + " [ST]"
            : value ? ActiveProgramName + " [CSV 指令表]" : IsDirty ? ActiveProgramName + " [梯形图] *" : ActiveProgramName + " [梯形图]";
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Refuses to build text if any row that was END has been edited to something else. Otherwise
    /// every row is re-parsed from its step, statement and instruction and written with the program
    /// name.
    /// </summary>
    string BuildEditedCsvText()
    {
        var endRow = CsvInstructions.FirstOrDefault(row => IsEndInstructionText(row.OriginalInstruction) && !IsEndInstructionText(row.Instruction));
        if (endRow is not null) throw new InvalidOperationException("END 是程序固定结束指令，不能修改或删除。");
        return MitsubishiSevenColumnCsvExporter.WriteRows(CsvInstructions.Select(row =>
            MitsubishiSevenColumnCsvExporter.ParseEditedRow(row.Step, row.Statement, row.Instruction)).ToArray(), editor.Program.Name);
    }
    /// <summary>
    /// Toggles between the ladder and the CSV table. ST programs and programs with labels are
    /// turned away with a status message.
    /// </summary>
    async void ConvertCsvView()
    {
        if (IsImporting) return;
        if (IsStProgram)
        {
            StatusMessage = "ST使用导出CSV查看编译后的指令。";
            return;
        }
        if (HasLabels)
        {
            StatusMessage = "标签程序请使用“导出梯形图CSV”查看解析后的软元件指令，标签源保存在工程中。";
            return;
        }
        CancelCellEditor();
        importing = true;
        ImportPercent = 10;
        ImportStage = IsCsvView ? "CSV 转回梯形图" : "生成 CSV 指令表";
        ProgramProcessing = true;
        OnPropertyChanged(nameof(IsImporting));
        try
        {
            if (!IsCsvView)
            {
                var snapshot = editor.Program;
                var exported = await Task.Run(() => MitsubishiSevenColumnCsvExporter.Export(snapshot)).ConfigureAwait(true);
                CsvText = exported.Content;
                // The exported program is kept so that converting back can reuse its column count.
                csvOriginal = snapshot;
                CsvInstructions.Clear();
                for (var index = 0; index < exported.Instructions.Count; index++)
                {
                    var instruction = exported.Instructions[index];
                    CsvInstructions.Add(new(index + 1, instruction.Step, instruction.Statement, instruction.DisplayText));
                    // Yields to the dispatcher at indexes 0, 256, 512 and so on, so a long list
                    // fills in without blocking the UI.
                    if (index % 256 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
                }
                SetCsvView(true);
                StatusMessage = "三菱七列 CSV 已生成；分支使用 MPS/MRD/MPP、ANB/ORB 表达，可修改后转回梯形图。";
            }
            else
            {
                // Computed before import. When nothing changed, the text is still parsed, but the
                // program is not replaced, so the original ladder layout survives.
                var changed = CsvInstructions.Any(row => row.Instruction != row.OriginalInstruction);
                var text = BuildEditedCsvText();
                var result = await Task.Run(() => LadderCsvImporter.ImportText(text, (csvOriginal ?? editor.Program).ColumnCount)).ConfigureAwait(true);
                ImportPercent = 95;
                CsvText = text;
                if (changed)
                {
                    // The imported program keeps the current document id and name.
                    editor.ReplaceProgram(result.Program with { DocumentId = editor.Program.DocumentId, Name = editor.Program.Name });
                    MarkChanged("CSV 修改已转换为梯形图");
                }
                SetCsvView(false);
                StatusMessage = changed ? "已按三菱七列指令重新生成梯形图。" : "已转回原梯形图；CSV 可重新导入并恢复相同的梯级逻辑。";
            }
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidOperationException or JsonException)
        {
            ReportPlannedAction("CSV 转换", exception.Message);
        }
        finally
        {
            importing = false;
            OnPropertyChanged(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    /// <summary>
    /// ST programs go to the ST export. Ladder programs need a prepared csvImport target and no
    /// import in progress.
    /// </summary>
    async void SaveCsv()
    {
        if (IsStProgram)
        {
            await ExportStCsvAsync().ConfigureAwait(true);
            return;
        }
        if (csvImport is null || IsImporting) return;
        importing = true;
        ImportPercent = 10;
        ImportStage = "保存三菱七列 CSV";
        OnPropertyChanged(nameof(IsImporting));
        try
        {
            // The content callback rebuilds the program from the edited rows when in CSV view,
            // otherwise it uses ResolveExportProgram. Status is shown only when the save reports
            // success.
            if (await csvImport.SavePreparedAsync(async () =>
            {
                ProgramProcessing = true;
                var exportProgram = IsCsvView
                    ? LadderCsvImporter.ImportText(BuildEditedCsvText(), editor.Program.ColumnCount).Program
                    : ResolveExportProgram(editor.Program);
                return await Task.Run(() => MitsubishiSevenColumnCsvExporter.WriteGxWorks2Rows(
                    MitsubishiSevenColumnCsvExporter.Export(exportProgram).Instructions, exportProgram.Name)).ConfigureAwait(true);
            }).ConfigureAwait(true))
                StatusMessage = "GX Works2 CSV已保存；触点文字保留在工程中，不写入仅供输出指令使用的注解栏。";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException or JsonException)
        {
            ReportPlannedAction("保存 CSV", exception.Message);
        }
        finally
        {
            importing = false;
            OnPropertyChanged(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public int LadderFontPercent => ladderFontPercent;
    /// <summary>
    /// For example, 125 percent gives a scale of 1.25, so the step font is 11 × 1.25 = 13.75.
    /// </summary>
    public double LadderTextScale => LadderFontPercent / 100d;
    public double LadderAnnotationFontSize => LadderInstructionLayout.CommentFontSize * LadderTextScale;
    public double LadderStepFontSize => 11 * LadderTextScale;
    /// <summary>
    /// Out-of-range values throw. Values that are unchanged or fail display validation leave the
    /// size untouched, and a validation failure is shown as status. The region selection is cleared
    /// because the display rows are rebuilt.
    /// </summary>
    public void SetLadderFontPercent(int percent)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(percent, AutoZoomMinimumPercent);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(percent, AutoZoomMaximumPercent);
        if (LadderFontPercent == percent) return;
        try
        {
            ValidateDisplaySettings(WrapColumns, percent / 100d);
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
            return;
        }
        ladderFontPercent = percent;
        ClearRegionSelection();
        RefreshLadderDisplayRows(false);
        OnPropertyChanged(nameof(LadderFontPercent));
        OnPropertyChanged(nameof(LadderTextScale));
        OnPropertyChanged(nameof(LadderAnnotationFontSize));
        OnPropertyChanged(nameof(LadderStepFontSize));
        StatusMessage = $"梯形图字号：{percent}%";
    }

    /// <summary>
    /// Maps a watch token to a device. A local label of the active program takes priority over a
    /// global one, and names are matched case-insensitively. Unknown names and constants come back
    /// as the trimmed token.
    /// </summary>
    string ResolveWatchOperand(string token)
    {
        var operand = token.Trim();
        var bracket = operand.IndexOf('[');
        // bracket > 0 requires at least one character of name before '['.
        var name = bracket > 0 && operand.EndsWith(']') ? operand[..bracket] : operand;
        var label = projectData.Symbols.Labels.FirstOrDefault(item => item.ProgramId == ActiveProgramId
            && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
            projectData.Symbols.Labels.FirstOrDefault(item => item.ProgramId is null
                && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (label is null || label.IsConstant) return operand;
        int index;
        // A non-integer index, or a data type that is not an array, resolves to the label's base
        // device.
        if (bracket <= 0 || !int.TryParse(operand[(bracket + 1)..^1], out index) ||
            !LabelArrayType.TryParse(label.DataType, out var array))
            return label.AllocatedDevice;
        if (index < array.Lower || index > array.Upper)
            throw new FormatException($"数组标签 {name} 的索引 {index} 超出 [{array.Lower}..{array.Upper}]。");
        // For example, lower bound 0, index 3 and element width 2 give an offset of 6, which
        // AddWatchWordOffset turns from D100 into D106.
        var offset = (index - array.Lower) * LabelResolver.Storage(array.ElementType).Width;
        return AddWatchWordOffset(label.AllocatedDevice, offset);
    }
    /// <summary>
    /// Handles only a one-character prefix followed by an integer. Any other address is returned
    /// unchanged, without an offset.
    /// </summary>
    static string AddWatchWordOffset(string address, int offset) =>
        address.Length >= 2 && int.TryParse(address.AsSpan(1), out var number)
            ? address[..1] + (number + offset).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : address;
    public event EventHandler<Guid?>? LabelsRequested;
    public IReadOnlyList<LabelDefinition> LabelDefinitions => projectData.Symbols.Labels;
    public LabelAllocationSettings LabelAllocation => projectData.Symbols.Allocation;
    public bool HasLabels => projectData.Symbols.Labels.Length > 0;
    /// <summary>
    /// Recomputed on every read. Returns nothing when there are no labels, when the input contains
    /// ';', or when the input is a single word that matches an instruction name.
    /// </summary>
    public IReadOnlyList<LabelSuggestion> LabelSuggestions
    {
        get
        {
            if (!HasLabels) return [];
            var input = MnemonicInput.TrimStart();
            if (input.Contains(';')) return [];
            var separator = input.LastIndexOfAny([' ', '\t', ',']);
            // The prefix is the text after the last space, tab or comma.
            var prefix = separator >= 0 ? input[(separator + 1)..] : input;
            if (separator < 0 && InstructionLibrary.Items.Any(item => item.Name.Equals(input, StringComparison.OrdinalIgnoreCase)))
                return [];
            // Labels visible to the active program are grouped by name, a local label wins over a
            // global one with the same name, and at most 12 are returned.
            return LabelDefinitions
                .Where(label => !label.ProgramId.HasValue || label.ProgramId == ActiveProgramId)
                .GroupBy(label => label.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.FirstOrDefault(label => label.ProgramId == ActiveProgramId) ?? group.First())
                .Where(label => label.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Take(12)
                .Select(label => new LabelSuggestion(label.Name, $"{label.DataType} · {(label.ProgramId.HasValue ? "局部" : "全局")} · {(label.IsConstant ? label.Constant : label.AllocatedDevice)} {label.Comment}"))
                .ToArray();
        }
    }
    public bool HasLabelSuggestions => LabelSuggestions.Count > 0;
    /// <summary>
    /// Replaces only the last token after a separator. For example, "LD ab" with suggestion "abc"
    /// becomes "LD abc".
    /// </summary>
    public void AcceptLabelSuggestion(LabelSuggestion suggestion)
    {
        var input = MnemonicInput.TrimStart();
        var separator = input.LastIndexOfAny([' ', '\t', ',']);
        MnemonicInput = separator < 0 ? suggestion.Name : input[..(separator + 1)] + suggestion.Name;
        RequestMnemonicFocus(false);
    }
    public ICommand GlobalLabelsCommand => globalLabelsCommand ??= new RelayCommand(_ => LabelsRequested?.Invoke(this, null), _ => CanManagePrograms);
    /// <summary>
    /// Opens the labels of the program chosen in the tree, or of the active program when the
    /// parameter is not a tree entry.
    /// </summary>
    public ICommand LocalLabelsCommand => localLabelsCommand ??= new RelayCommand(parameter => LabelsRequested?.Invoke(this, (parameter as ProgramTreeEntry)?.DocumentId ?? ActiveProgramId), _ => CanManagePrograms);
    /// <summary>
    /// Replaces every label of the given scope, where null means global, and keeps the labels of
    /// all other scopes. The merged set is then resolved against every program.
    /// </summary>
    public void SaveLabels(Guid? programId, IReadOnlyList<LabelDefinition> definitions, LabelAllocationSettings allocation)
    {
        if (!CanManagePrograms || !CommitPendingInstruction()) throw new InvalidOperationException("请先完成当前编辑或操作。");
        RememberActiveProgram();
        var labels = new List<LabelDefinition>();
        labels.AddRange(projectData.Symbols.Labels.Where(l => l.ProgramId != programId));
        labels.AddRange(definitions.Select(label => label with { ProgramId = programId }));
        var symbols = projectData.Symbols with { Labels = [.. labels], Allocation = allocation };
        var resolved = LabelResolver.Resolve([.. programOrder.Select(id => programSessions[id].Program)], symbols, default);
        // The resolved labels are stored in place of the submitted ones.
        projectData = projectData with { Symbols = symbols with { Labels = resolved.Labels } };
        BindLabelResolution(resolved);
        // Bumping both revisions, stopping the monitor and clearing compilation force a recompile
        // and download before monitoring can resume.
        labelRevision++;
        automationRevision = System.Guid.NewGuid().ToString("N");
        LadderMonitor.Stop("监控已停止 · 标签已修改，需要重新编译下载");
        ClearMachineCompilation();
        IsDirty = true;
        OnPropertyChanged(nameof(LabelDefinitions));
        OnPropertyChanged(nameof(LabelAllocation));
        RefreshDiagnostics();
        StatusMessage = "标签表已保存。标签名保留在梯形图中，编译时转换为软元件。";
    }
    private LabelResolution ResolveLabels(CancellationToken token = default)
    {
        RememberActiveProgram();
        return LabelResolver.Resolve([.. programOrder.Select(id => programSessions[id].Program)], projectData.Symbols, token);
    }
    /// <summary>
    /// Each program's resolution is bound to the session with the same id, then the monitor labels
    /// are refreshed.
    /// </summary>
    private void BindLabelResolution(LabelResolution result)
    {
        foreach (var program in result.Programs) programSessions[program.Key].BindLabels(program.Value);
        UpdateMonitorLabels();
    }
    /// <summary>
    /// With no labels, only the monitor is updated. A FormatException from resolution becomes
    /// status text instead of being thrown.
    /// </summary>
    private void RestoreLabels()
    {
        if (!HasLabels)
        {
            UpdateMonitorLabels();
            return;
        }
        try
        {
            BindLabelResolution(ResolveLabels());
        }
        catch (FormatException exception)
        {
            StatusMessage = "标签待修正：" + exception.Message;
        }
    }
}
