using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Automation;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns one page of the exported instruction list, with each row indexed by its absolute
    /// position. For example, offset 20 and limit 10 over 45 instructions yields indices 20 to 29
    /// and total 45.
    /// </summary>
    private static object InstructionPage(LadderGridProgram program, AutomationArguments args)
    {
        // The program is exported again on every call, so each page reflects the current program
        // and not a cached list.
        IReadOnlyList<MitsubishiCsvInstructionRow> instructions = MitsubishiSevenColumnCsvExporter.ExportSource(program).Instructions;
        var rows = instructions.Skip(args.Offset).Take(args.Limit).Select((item, index) => new { index = args.Offset + index, step = item.Step, text = item.DisplayText, statement = item.Statement }).ToArray();
        return new { total = instructions.Count, offset = args.Offset, nextOffset = NextOffset(args.Offset, args.Limit, instructions.Count),
            instructions = rows };
    }
    /// <summary>
    /// Saves a new project to args.ProjectPath, then adopts it in the current blank window. After
    /// the UI settles it saves a second time. Returns the full path.
    /// </summary>
    private async Task<string> CommitNewAutomationProjectAsync(LadderGridProgram snapshot, Guid projectId, AutomationArguments args, AutomationCheck check, CancellationToken token)
    {
        if (projectRepository is null) { throw new InvalidOperationException("工程存储服务未配置。"); }
        string fullPath = Path.GetFullPath(args.ProjectPath);
        ValidateNewProjectArguments(args); token.ThrowIfCancellationRequested();
        // The workspace must still be the same clean, empty automation instance as when the
        // request began. The same test runs again after the save, because the awaits let other UI
        // work run in between.
        if (!AutomationEnabled || !ReferenceEquals(snapshot, editor.Program) || projectData!.ProjectId != projectId || !IsCleanEmptyAutomationWorkspace())
        { throw new InvalidOperationException("创建前当前工程发生变化，未创建新工程。请重新选择空白实例。"); }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var data = new ProjectSnapshot { Name = args.ProjectName!.Trim(), Description = args.ProjectDescription.Trim(),
            CreatedUtc = now, ModifiedUtc = now,
            Program = LadderProjectMapping.Capture(check.Ladder.Program, null) };
        // The first save passes null as the previous fingerprint. The fingerprint it returns is
        // passed to the second save.
        string fingerprint = await projectRepository.SaveAsync(fullPath, data, null, token).ConfigureAwait(true);
        token.ThrowIfCancellationRequested();
        // At this point the file already exists on disk, so the message tells the caller to open
        // it from the returned path rather than retry.
        if (!AutomationEnabled || !ReferenceEquals(snapshot, editor.Program) || projectData!.ProjectId != projectId || !IsCleanEmptyAutomationWorkspace())
        { throw new InvalidOperationException("工程文件已保存，但当前窗口在应用前发生变化；请从返回路径打开工程。"); }
        // The window leaves the blank-instance state, so later automation calls no longer count it
        // as an empty workspace.
        ApplyProject(data, new LadderGridEditorSession(check.Ladder.Program)); automationBlankInstance = false;
        projectPath = fullPath; projectFingerprint = fingerprint; machineCompilation = check.Machine;
        CsvText = check.Ladder.Csv.Content; SetSavedBaseline(); DocumentTitle = ActiveProgramName + " [梯形图]";
        // Maps the severity strings "Error" and "Warning" to their labels. Any other value becomes
        // the info label.
        DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(check.Diagnostics.Select(d => new DiagnosticEntryViewModel(d.Severity == "Error" ? "错误" : d.Severity == "Warning" ? "警告" : "信息", d.Code, "AI/MCP", d.Message, d.RowId, d.ElementId, d.Column)));
        DiagnosticSummary = $"AI/MCP 编译成功 · {check.Diagnostics.Count(d => d.Severity == "Warning")} 个警告";
        StatusMessage = "AI/MCP 新工程已创建、编译并保存：" + fullPath;
        // These properties are derived from the fields set above, so they have to be raised by
        // hand.
        foreach (string property in new[] { nameof(ProjectPath), nameof(WindowTitle), nameof(CompiledProgramImage), nameof(CompiledProgramHash), nameof(CompiledProgramTarget), nameof(DiagnosticEntries) }) { OnPropertyChanged(property); }
        await RememberProjectAsync(fullPath).ConfigureAwait(true);
        // Yields at ContextIdle so queued UI work can run before the project is captured again.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
        token.ThrowIfCancellationRequested();
        // Captures the project after the UI has settled and saves it again, so the file matches
        // what the window now holds. The saved baseline is reset to match.
        var settled = CaptureProject() with { ModifiedUtc = DateTimeOffset.UtcNow };
        fingerprint = await projectRepository.SaveAsync(fullPath, settled, fingerprint, token).ConfigureAwait(true);
        projectData = settled; projectFingerprint = fingerprint; SetSavedBaseline();
        return fullPath;
    }
    /// <summary>
    /// Applies an automation-checked ladder program to the open document as one change. The
    /// document is marked dirty and is not saved.
    /// </summary>
    private async Task CommitAutomationAsync(LadderGridProgram snapshot, Guid projectId, AutomationCheck check, CancellationToken token)
    {
        LadderGridProgram normalized = check.Ladder.Program;
        // Validation runs before the layout is built, so a program that cannot be laid out fails
        // before any state is touched.
        LadderWrappedLayout.Validate(normalized, WrapColumns, LadderTextScale);
        var prepared = await PrepareImportViewAsync(normalized, token).ConfigureAwait(true);
        LadderWrappedLayout.Result layout = LadderWrappedLayout.Create(normalized, prepared.Item3, WrapColumns, prepared.Item2, LadderTextScale);
        // The viewport spacer is appended after the laid-out rows and is always the last display
        // row.
        ObservableCollection<object> rows = new(layout.Rows.Cast<object>().Append(LadderViewportSpacer));
        token.ThrowIfCancellationRequested();
        // Everything above only prepared data. This check and the next one run before the first
        // change to shared state, so a failed request leaves the editor unchanged.
        if (!AutomationEnabled || !ReferenceEquals(snapshot, editor.Program) || projectData!.ProjectId != projectId) { throw new InvalidOperationException("提交前工程或 AI/MCP 状态发生变化，未应用修改。请重新读取。"); }
        if (IsMnemonicEditorOpen || IsCsvView) { throw new InvalidOperationException("提交前出现未完成的手工输入，未应用修改。"); }
        // Clears transient UI context tied to the old program before it is replaced.
        clipboardDiagnostics?.Cancel(); ClearRegionSelection(); RegisterModify.ResetContext();
        // Selection moves to row 0, column 0. This relies on the normalized program having at
        // least one row with at least one cell.
        editor.ApplyCompilation(normalized); selectedRowId = editor.Program.Rows[0].RowId; selectedColumn = 0;
        selectedElementId = editor.Program.Rows[0].Cells[0].Element?.ElementId;
        selectedElementKind = editor.Program.Rows[0].Cells[0].Element?.Kind;
        columnWidths = prepared.Item1; GutterWidth = prepared.Item2;
        GridRows = new ObservableCollection<LadderGridRowViewModel>(prepared.Item3); displayContentWidth = layout.Width; LadderDisplayRows = rows;
        ClearMachineCompilation();
        // The machine image from the check is kept only when there is a single program, there are
        // no labels, and the execution order is exactly this document. In all other cases the
        // cache stays null, so a later download recompiles.
        machineCompilation = !HasLabels && programOrder.Count == 1 && executionOrder.SequenceEqual(new[] { editor.Program.DocumentId }) ? check.Machine : null;
        CsvText = check.Ladder.Csv.Content; IsDirty = true; DocumentTitle = ActiveProgramName + " [梯形图] *";
        DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(check.Diagnostics.Select(d => new DiagnosticEntryViewModel(d.Severity == "Error" ? "错误" : d.Severity == "Warning" ? "警告" : "信息", d.Code, "AI/MCP", d.Message, d.RowId, d.ElementId, d.Column)));
        DiagnosticSummary = $"AI/MCP 编译成功 · {check.Diagnostics.Count(d => d.Severity == "Warning")} 个警告";
        StatusMessage = "AI/MCP 整批修改已应用并编译，可一次撤销。"; ImportPercent = 100;
        foreach (string property in new[] { nameof(GridRows), nameof(LadderDisplayRows), nameof(ColumnCount), nameof(ColumnHeaders), nameof(GutterWidth), nameof(GridWidth), nameof(CompiledProgramImage), nameof(CompiledProgramHash), nameof(CompiledProgramTarget), nameof(DiagnosticEntries) }) { OnPropertyChanged(property); }
        RefreshSelectionSummary(); RefreshSearchIfOpen(); DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Returns a successful compilation for an operation such as download. A cached success is
    /// reused; otherwise the user is asked to confirm compiling. Returns null when the user
    /// declines, a pending edit cannot be committed, or compilation fails without throwing.
    /// </summary>
    private async Task<DorleRio.PlcStudio.Compiler.CompilationResult?> EnsureCurrentCompilationAsync(string operation, CancellationToken token)
    {
        if (!CommitPendingInstruction()) { return null; }
        // A null cache counts as not compiled.
        if (machineCompilation?.Succeeded ?? false) { return machineCompilation; }
        // Confirm returns a nullable result, and only an explicit true continues. A missing dialog
        // service also cancels.
        if (engineeringDialogs?.Confirm("需要编译", "执行程序尚未编译，或修改后尚未重新编译。是否编译后继续" + operation + "？") != true)
        { StatusMessage = operation + "已取消，未编译或下载。"; return null; }
        // Sets the busy flags so commands re-query and disable while compiling.
        importing = true; ProgramProcessing = true;
        ImportStage = "编译执行程序…"; ImportPercent = 5;
        OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested();
        try
        {
            var compiled = await CompileForDownloadAsync(token).ConfigureAwait(true);
            // A failed result becomes null here. Exceptions are not caught and reach the caller
            // after the finally block runs.
            return compiled.Succeeded ? compiled : null;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the busy state is always cleared.
            importing = false; cancelImport = null; ProgramProcessing = false;
            OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested();
            NavigateStDiagnostic();
        }
    }
    /// <summary>
    /// Compiles the execution program and returns the machine result. Ladder or machine-code errors
    /// are thrown as InvalidOperationException, with all their messages joined.
    /// </summary>
    private async Task<DorleRio.PlcStudio.Compiler.CompilationResult> CompileForDownloadAsync(CancellationToken cancellationToken)
    {
        if (machineCompilation?.Succeeded ?? false) { return machineCompilation; }
        // Labels, ST programs, several programs, or an execution order that is not a single entry
        // all go through the multi-program compiler instead.
        if (HasLabels || HasStPrograms || programOrder.Count > 1 || executionOrder.Count != 1)
        { return await CompileExecutionProgramsAsync(cancellationToken).ConfigureAwait(true); }
        LadderGridProgram snapshot = editor.Program;
        // Clamps a negative index, such as -1 when nothing is selected, to row 0.
        int selectedIndex = Math.Max(0, IndexOfSelectedRow());
        // The compiler runs on a thread-pool thread against the captured snapshot.
        // ConfigureAwait(true) brings the continuation back to the UI context before any
        // view-model state is touched.
        LadderGridCompilationResult ladder = await Task.Run(() => LadderGridCompiler.Compile(snapshot, cancellationToken), cancellationToken).ConfigureAwait(true);
        if (!ladder.Succeeded) { throw new InvalidOperationException(string.Join("；", ladder.Diagnostics.Select(item => item.Message))); }
        DorleRio.PlcStudio.Compiler.CompilationResult machine = await Task.Run(() => Fx3uMachineCodeCompiler.Compile(ladder.Csv.Instructions, cancellationToken), cancellationToken).ConfigureAwait(true);
        if (!machine.Succeeded) { throw new InvalidOperationException(string.Join("；", machine.Diagnostics.Select(item => item.Message))); }
        // If editor.Program is no longer the instance captured before compiling, the result
        // describes stale content and is discarded.
        if (!ReferenceEquals(snapshot, editor.Program)) { throw new InvalidOperationException("编译期间梯形图发生变化，请重新编译后下载。"); }
        ImportPercent = 90; ImportStage = "编译执行程序 · 生成标准布局并清理空行";
        int warnings = await CommitSuccessfulCompilationAsync(snapshot, ladder, machine, selectedIndex, cancellationToken).ConfigureAwait(true);
        DiagnosticSummary = $"编译成功 · 0 个错误 · {warnings} 个警告";
        IReadOnlyList<MitsubishiCsvInstructionRow> instructions = ladder.Csv.Instructions;
        // The last instruction's step is reported as the END step. The machine image length is
        // given in bytes.
        StatusMessage = $"编译成功并已自动整理梯形图：{instructions.Count} 条指令，END 步号 {instructions[instructions.Count - 1].Step}，机器码 {machine.ProgramImage!.Value.Length} 字节。";
        AddOutput("编译", StatusMessage, "成功");
        ImportPercent = 100;
        return machine;
    }
    /// <summary>
    /// Command handler for compiling the workspace. It reports every outcome through the status,
    /// diagnostics and output panes and never changes the ladder unless both compile stages
    /// succeed.
    /// </summary>
    private async void CompileWorkspace()
    {
        // Ignored while another import or compile is running, or while the CSV view is shown.
        if (IsImporting || IsCsvView) { return; }
        if (!CommitPendingInstruction()) { return; }
        if (HasLabels || HasStPrograms || programOrder.Count > 1 || executionOrder.Count != 1)
        { await CompileExecutionWorkspaceAsync().ConfigureAwait(true); return; }
        // The stale machine image is dropped first, so a cancelled or failed compile cannot leave
        // an outdated image available for download.
        ClearMachineCompilation();
        LadderGridProgram snapshot = editor.Program;
        int selectedIndex = Math.Max(0, IndexOfSelectedRow());
        using var cancellation = new CancellationTokenSource();
        // Exposes Cancel through cancelImport so the cancel command can stop this compile. The
        // finally block clears it before the using scope disposes the source.
        importing = true; cancelImport = cancellation.Cancel;
        ImportPercent = 10; ImportStage = "编译梯形图 · 检查结构与指令步长"; ProgramProcessing = true;
        OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested();
        try
        {
            LadderGridCompilationResult result = await Task.Run(() => LadderGridCompiler.Compile(snapshot, cancellation.Token), cancellation.Token).ConfigureAwait(true);
            // Checked after each await because the background task may finish after cancellation
            // was requested.
            cancellation.Token.ThrowIfCancellationRequested();
            if (result.Succeeded)
            {
                ImportPercent = 75; ImportStage = "编译梯形图 · 生成 FX3U 机器码";
                DorleRio.PlcStudio.Compiler.CompilationResult machine = await Task.Run(() => Fx3uMachineCodeCompiler.Compile(result.Csv.Instructions, cancellation.Token), cancellation.Token).ConfigureAwait(true);
                cancellation.Token.ThrowIfCancellationRequested();
                // On a machine-code failure the ladder result is not applied, so the editor keeps
                // the original program.
                if (!machine.Succeeded)
                {
                    DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(machine.Diagnostics.Select(item => new DiagnosticEntryViewModel(item.Severity switch
                    {
                        DorleRio.PlcStudio.Compiler.DiagnosticSeverity.Info => "信息",
                        DorleRio.PlcStudio.Compiler.DiagnosticSeverity.Warning => "警告",
                        _ => "错误"
                    }, item.Code, "机器码", item.Message, item.NetworkId, item.ElementId, null)));
                    DiagnosticSummary = $"编译失败 · {machine.Diagnostics.Count(item => item.Severity == DorleRio.PlcStudio.Compiler.DiagnosticSeverity.Error)} 个机器码错误";
                    StatusMessage = "梯形图指令已生成，但 FX3U 机器码生成失败；原梯形图保持不变。";
                    AddOutput("编译", string.Join("；", machine.Diagnostics.Select(item => item.Message)), "错误");
                    OnPropertyChanged(nameof(DiagnosticEntries));
                    return;
                }
                ImportPercent = 90; ImportStage = "编译梯形图 · 生成标准布局并清理空行";
                int warnings = await CommitSuccessfulCompilationAsync(snapshot, result, machine, selectedIndex, cancellation.Token).ConfigureAwait(true);
                DiagnosticSummary = $"编译成功 · 0 个错误 · {warnings} 个警告";
                IReadOnlyList<MitsubishiCsvInstructionRow> instructions = result.Csv.Instructions;
                StatusMessage = $"编译成功并已自动整理梯形图：{instructions.Count} 条指令，END 步号 {instructions[instructions.Count - 1].Step}，机器码 {machine.ProgramImage!.Value.Length} 字节。";
                AddOutput("编译", StatusMessage, "成功");
                ImportPercent = 100; ImportStage = "编译完成 · 更新显示";
                // Yields at Background priority so the updated grid can render before the busy
                // state is cleared.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                // Ladder diagnostics are mapped against the original snapshot, because no
                // normalized program is applied on failure.
                DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(PrepareDiagnostics(snapshot, result.Diagnostics));
                int errors = result.Diagnostics.Count(item => item.Severity == LadderDiagnosticSeverity.Error);
                int warnings = result.Diagnostics.Count(item => item.Severity == LadderDiagnosticSeverity.Warning);
                DiagnosticSummary = $"编译失败 · {errors} 个错误 · {warnings} 个警告";
                StatusMessage = "编译失败，请查看错误列表；原梯形图保持不变。";
                AddOutput("编译", DiagnosticSummary, "错误");
            }
            OnPropertyChanged(nameof(DiagnosticEntries));
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "编译已取消，原梯形图保持不变。";
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentException)
        {
            // Only format, invalid-operation and argument errors are reported here, which includes
            // the changed-during-compile error. Any other exception type propagates.
            ReportPlannedAction("编译", ex.Message, "错误");
        }
        finally
        {
            // The busy flags are cleared before the command state is refreshed, so CanExecute sees
            // the idle state.
            importing = false; cancelImport = null;
            OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested();
        }
    }
    /// <summary>
    /// Applies a successful compilation: it swaps in the normalized program, rebuilds the grid,
    /// restores a selection, caches the machine image and marks the document dirty. Returns the
    /// number of warning diagnostics.
    /// </summary>
    private async Task<int> CommitSuccessfulCompilationAsync(LadderGridProgram snapshot, LadderGridCompilationResult ladder, DorleRio.PlcStudio.Compiler.CompilationResult machine, int selectedIndex, CancellationToken cancellationToken)
    {
        LadderGridProgram normalized = ladder.Program;
        var prepared = await PrepareImportViewAsync(normalized, cancellationToken).ConfigureAwait(true);
        // Row view models and validation diagnostics for the normalized program are built before
        // the editor changes. Validation runs off the UI thread.
        List<DiagnosticEntryViewModel> diagnostics = await Task.Run(() => PrepareDiagnostics(normalized, LadderGridValidator.Validate(normalized, cancellationToken)), cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        // This is the last point at which an edit made during compilation aborts the commit.
        // Nothing has been changed yet.
        if (!ReferenceEquals(snapshot, editor.Program)) { throw new InvalidOperationException("编译期间梯形图发生变化，请重新编译。"); }
        editor.ApplyCompilation(normalized);
        columnWidths = prepared.Item1; GutterWidth = prepared.Item2;
        GridRows = new ObservableCollection<LadderGridRowViewModel>(prepared.Item3);
        RefreshLadderDisplayRows(true);
        // Keeps the previously selected row position, clamped to the last row. For example, index
        // 7 in a program normalized to 5 rows selects row 4.
        var row = editor.Program.Rows[Math.Min(selectedIndex, editor.Program.Rows.Count - 1)];
        selectedRowId = row.RowId; selectedColumn = 0;
        selectedElementId = row.Cells[0].Element?.ElementId;
        selectedElementKind = row.Cells[0].Element?.Kind;
        foreach (LadderGridRowViewModel gridRow in GridRows)
        {
            foreach (LadderGridCellViewModel cell in gridRow.Cells)
            {
                // Only column 0 of the chosen row is marked selected and active. Every other cell
                // is cleared.
                cell.IsSelected = cell.RowId == selectedRowId && cell.Column == 0;
                cell.IsActive = cell.IsSelected;
            }
        }
        CsvText = ladder.Csv.Content; machineCompilation = machine;
        foreach (string property in new[] { nameof(CompiledProgramImage), nameof(CompiledProgramHash), nameof(CompiledProgramTarget) }) { OnPropertyChanged(property); }
        IsDirty = true; DocumentTitle = ActiveProgramName + " [梯形图] *";
        foreach (string property in new[] { nameof(GridRows), nameof(ColumnCount), nameof(ColumnHeaders), nameof(GutterWidth), nameof(GridWidth) }) { OnPropertyChanged(property); }
        RefreshSelectionSummary();
        DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(diagnostics);
        OnPropertyChanged(nameof(DiagnosticEntries));
        RefreshSearchIfOpen();
        // Counts warnings from the post-normalization validation, not from the compiler's own
        // diagnostics. The callers put this count in their success summary.
        return DiagnosticEntries.Count(item => item.Severity == "警告");
    }
}
