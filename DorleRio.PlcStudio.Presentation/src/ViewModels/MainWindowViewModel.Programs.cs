/*
 * Manages the project's programs: each is an editor session keyed by document GUID, with one list
 * for display order, one for execution order, and a cache of per-program grid UI state. Opening a
 * program swaps the active session, then either restores its cached grid state or rebuilds it.
 * Create, rename, delete and automation edits check their input, update the sessions, clear any
 * machine compilation and mark the project dirty. Compiling the execution list compiles each
 * program off the UI thread, links the results in execution order and generates machine code. It
 * then confirms nothing changed during the awaits before it commits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>Owns editable, undoable declarations and derives compiler/simulation structures from them.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Puts back a grid state captured earlier. Widths and selection are written to backing fields,
    /// which raise no notifications, so the loop below notifies the grid-related names, derived
    /// ones included, in one pass.
    /// </summary>
    private void RestoreProgramUi(ProgramUiState state)
    {
        GridRows = state.GridRows;
        LadderDisplayRows = state.DisplayRows;
        columnWidths = state.ColumnWidths;
        GutterWidth = state.GutterWidth;
        displayContentWidth = state.DisplayContentWidth;
        selectedRowId = state.SelectedRowId;
        selectedColumn = state.SelectedColumn;
        selectedElementId = state.SelectedElementId;
        selectedElementKind = state.SelectedElementKind;
        foreach (string property in new[] { nameof(GridRows), nameof(LadderDisplayRows), nameof(ColumnCount), nameof(ColumnHeaders), nameof(GutterWidth), nameof(GridWidth) })
        {
            OnPropertyChanged(property);
        }

        // The selection summary and the layout event come last, so listeners read the fully
        // restored widths and selection.
        RefreshSelectionSummary();
        DisplayLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Requests a UI tab/display for a program. The shell owns tab selection; the
    /// view model remains authoritative for whether the program changed.</summary>
    public void RequestProgramDocument(Guid documentId)
    {
        // With no subscriber, the program is opened here so the request still takes effect. With a
        // subscriber, opening is left to the handler.
        if (ProgramDocumentRequested is null)
        {
            OpenProgram(documentId);
            return;
        }

        ProgramDocumentRequested(this, documentId);
    }

    /// <summary>
    /// Returns true when the program is already active or already in the editor. Returns false when
    /// program management is blocked, the pending instruction cannot be committed, or the GUID has
    /// no session.
    /// </summary>
    public bool OpenProgram(Guid documentId)
    {
        if (documentId == ActiveProgramId)
        {
            return true;
        }

        if (!CanManagePrograms || !CommitPendingInstruction())
        {
            return false;
        }

        // Runs before the lookup, so the outgoing program is recorded even when the target GUID is
        // unknown.
        RememberActiveProgram();
        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session))
        {
            return false;
        }

        if (ReferenceEquals(editor, session))
        {
            return true;
        }

        // Caches the outgoing program's grid state while editor still refers to it; after the swap
        // that state would be lost.
        CacheActiveProgramUi();
        clipboardDiagnostics?.Cancel();
        editor = session;
        UpdateMonitorLabels();
        ResetSearchForNewProgram();
        csvOriginal = null;
        SetCsvView(false);
        ClearMachineCompilation();
        // Selection moves to the first row of the new program, so the program must have at least
        // one row; an empty row list would throw here.
        selectedRowId = editor.Program.Rows[0].RowId;
        selectedColumn = 0;
        selectedElementId = null;
        selectedElementKind = null;

        // ST programs have no ladder grid, so they get empty collections and no cached state is
        // used.
        if (IsStProgram)
        {
            GridRows = new ObservableCollection<LadderGridRowViewModel>();
            LadderDisplayRows = new ObservableCollection<object>();
        }
        else if (programUiStates.TryGetValue(documentId, out ProgramUiState? state))
        {
            RestoreProgramUi(state);
        }
        else
        {
            // A first visit has no cached state: the grid is rebuilt from the program and cached
            // at once, so the next visit takes the restore branch.
            GridRows = new ObservableCollection<LadderGridRowViewModel>();
            LadderDisplayRows = new ObservableCollection<object>();
            CsvImportScrollResetRequested?.Invoke(this, EventArgs.Empty);
            RefreshWorkspace();
            RefreshDiagnostics();
            CacheActiveProgramUi();
        }

        DocumentTitle = $"{ActiveProgramName}{(IsStProgram ? " [ST]" : " [梯形图]")}";
        NotifyStProgram();
        OnPropertyChanged(nameof(ActiveProgramId));
        OnPropertyChanged(nameof(ActiveProgramName));
        OnPropertyChanged(nameof(ActiveProgramEntry));
        // Makes WPF re-evaluate CanExecute, because several commands depend on which program is
        // active.
        CommandManager.InvalidateRequerySuggested();
        return true;
    }

    /// <summary>
    /// Checks run in this order: name format, language, the 256-program limit, then a
    /// case-insensitive duplicate name, so "Main" and "main" conflict. The new program is not added
    /// to the execution order.
    /// </summary>
    public Guid CreateProgram(string name, string language = "ladder", bool activate = true)
    {
        if (!CanManagePrograms || !CommitPendingInstruction())
        {
            throw new InvalidOperationException("请先完成当前编辑或操作。");
        }

        name = ValidateProgramName(name);
        if (language is not ("ladder" or "st"))
        {
            throw new ArgumentException("程序语言必须是ladder或st。", nameof(language));
        }
        RememberActiveProgram();
        if (programOrder.Count >= 256)
        {
            throw new InvalidOperationException("最多支持 256 个程序。");
        }

        if (programSessions.Values.Any(p => p.Program.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("程序名称已存在。", nameof(name));
        }

        // The column count is copied from the active program so every ladder shares the same
        // width. ST programs start with a commented placeholder source.
        LadderGridProgram program = LadderGridProgram.CreateEmpty(editor.Program.ColumnCount) with { Name = name, Language = language, SourceText = language == "st" ? "(* 在局部或全局标签表中声明变量，然后在此编写ST程序。 *)\n" : "" };
        programSessions.Add(program.DocumentId, new LadderGridEditorSession(program));
        programOrder.Add(program.DocumentId);
        RefreshProgramTree();
        ProgramCatalogChanged?.Invoke(this, EventArgs.Empty);
        if (activate)
        {
            // Activation goes through the request path so a subscribed shell can open its own tab.
            RequestProgramDocument(program.DocumentId);
        }
        RestoreLabels();
        IsDirty = true;
        ClearMachineCompilation();
        StatusMessage = $"已新建 {name}，请在执行顺序设置中选择是否参与执行。";
        return program.DocumentId;
    }

    private LadderGridProgram AutomationProgram(string? documentId)
    {
        // A null or blank id means the active program. Any other text must parse as a GUID, so
        // "abc" throws here, not at the lookup.
        Guid identity = string.IsNullOrWhiteSpace(documentId) ? ActiveProgramId
            : Guid.TryParse(documentId, out Guid parsed) ? parsed
            : throw new ArgumentException("documentId 必须是有效的程序 GUID。");
        RememberActiveProgram();
        return programSessions.TryGetValue(identity, out LadderGridEditorSession? session)
            ? session.Program
            : throw new ArgumentException("指定的 documentId 不存在于当前工程。");
    }

    /// <summary>
    /// Throws for an unknown id. When the target is the active program, the grid and diagnostics
    /// are rebuilt from the applied candidate.
    /// </summary>
    private void ApplyAutomationLadder(Guid documentId, LadderGridProgram candidate)
    {
        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session))
        {
            throw new ArgumentException("指定程序不存在。", nameof(documentId));
        }

        session.ApplyAutomationCandidate(candidate);
        if (documentId == ActiveProgramId)
        {
            editor = session;
            RefreshWorkspace();
            RefreshDiagnostics();
            OnPropertyChanged(nameof(GridRows));
        }

        RememberActiveProgram();
        // A fresh 32-hex-digit GUID is stored as the revision marker after every
        // automation-visible change.
        automationRevision = Guid.NewGuid().ToString("N");
        ClearMachineCompilation();
        IsDirty = true;
    }

    private void ReplaceAutomationStSource(Guid documentId, string source)
    {
        // The limit counts UTF-16 characters, so the cap is 1,048,576 chars rather than encoded
        // bytes.
        if (source.Length > 1024 * 1024)
        {
            throw new ArgumentException("ST源码不能超过1MB。", nameof(source));
        }

        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session) || session.Program.Language != "st")
        {
            throw new ArgumentException("指定程序不存在或不是ST程序。", nameof(documentId));
        }

        // Identical source returns early, so it pushes no undo entry and does not mark the project
        // dirty.
        if (session.Program.SourceText == source)
        {
            return;
        }

        // Undo stacks are created lazily, one per document.
        if (!stUndo.TryGetValue(documentId, out Stack<string>? undo))
        {
            stUndo[documentId] = undo = new Stack<string>();
        }

        // When the stack is full it is emptied rather than trimmed, so after 100 entries the next
        // push leaves exactly one.
        if (undo.Count >= 100)
        {
            undo.Clear();
        }

        undo.Push(session.Program.SourceText);
        // A new edit invalidates any redo history for this document.
        if (stRedo.TryGetValue(documentId, out Stack<string>? redo))
        {
            redo.Clear();
        }

        // The record is copied with the new source and numbering flagged as stale, then stored in
        // a fresh session that replaces the dictionary entry.
        LadderGridEditorSession updated = new(session.Program with { SourceText = source, IsNumberingCurrent = false });
        programSessions[documentId] = updated;
        if (documentId == ActiveProgramId)
        {
            editor = updated;
            DocumentTitle = ActiveProgramName + " [ST] *";
            OnPropertyChanged(nameof(StSource));
        }

        automationRevision = Guid.NewGuid().ToString("N");
        ClearMachineCompilation();
        IsDirty = true;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Trims first, so "  Main_1 " becomes "Main_1". char.IsLetterOrDigit accepts Unicode letters
    /// such as Chinese characters. "1abc" and "a-b" are rejected. The length test comes first, so
    /// name[0] is only read when the name is non-empty.
    /// </summary>
    private static string ValidateProgramName(string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 64 || name.Any(c => !char.IsLetterOrDigit(c) && c is not '_') || char.IsDigit(name[0]))
        {
            throw new ArgumentException("程序名须为 1–64 个字母、汉字、数字或下划线，且不能以数字开头。", nameof(name));
        }

        return name;
    }

    /// <summary>
    /// Returns quietly for an unknown program or when no dialog service exists. A null result from
    /// the dialog means the user cancelled.
    /// </summary>
    public void PromptRenameProgram(Guid documentId)
    {
        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session)
            || engineeringDialogs is null)
        {
            return;
        }

        string? name = engineeringDialogs.EditText("程序名更改", session.Program.Name, multiline: false);
        if (name is null)
        {
            return;
        }

        try
        {
            RenameProgram(documentId, name);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            engineeringDialogs.ShowError("程序名更改", exception.Message);
        }
    }

    public void RenameProgram(Guid documentId, string name)
    {
        if (!CanManagePrograms || !CommitPendingInstruction())
        {
            throw new InvalidOperationException("请先完成当前编辑或操作。");
        }

        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session))
        {
            throw new ArgumentException("程序不存在。", nameof(documentId));
        }

        name = ValidateProgramName(name);
        // The program itself is left out of the duplicate check, so a case-only rename such as
        // "main" to "Main" passes.
        if (programSessions.Where(p => p.Key != documentId)
            .Any(p => p.Value.Program.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("程序名称已存在。", nameof(name));
        }

        // Ordinal comparison: an exact match is a no-op, but a change only in letter case still
        // renames.
        if (session.Program.Name == name)
        {
            return;
        }

        session.Rename(name);
        automationRevision = Guid.NewGuid().ToString("N");
        ClearMachineCompilation();
        IsDirty = true;
        RefreshProgramTree();
        if (documentId == ActiveProgramId)
        {
            // The title suffix follows the current view: ST, CSV instruction table, or ladder.
            DocumentTitle = name + (IsStProgram ? " [ST] *" : IsCsvView ? " [CSV 指令表]" : " [梯形图] *");
        }

        ProgramCatalogChanged?.Invoke(this, EventArgs.Empty);
        StatusMessage = $"程序已更名为 {name}。";
    }

    public void ImportProgramCsv(Guid documentId)
    {
        // The request may be handled by a shell, so the active program is checked again before
        // acting.
        RequestProgramDocument(documentId);
        if (IsStProgram)
        {
            StatusMessage = "ST源码请在ST编辑器中打开文本文件；指令CSV不能无损还原ST源码。";
            return;
        }
        if (ActiveProgramId == documentId)
        {
            ImportCsv();
        }
    }

    public void ExportProgramCsv(Guid documentId)
    {
        RequestProgramDocument(documentId);
        if (IsStProgram)
        {
            // The ST export task is started and not awaited.
            _ = ExportStCsvAsync();
            return;
        }
        if (ActiveProgramId == documentId)
        {
            SaveCsv();
        }
    }

    /// <summary>
    /// Returns quietly for an unknown program or without a dialog service. Nothing is deleted
    /// unless the user confirms.
    /// </summary>
    public void PromptDeleteProgram(Guid documentId)
    {
        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session)
            || engineeringDialogs is null)
        {
            return;
        }

        if (!engineeringDialogs.Confirm("删除程序", $"确定删除程序“{session.Program.Name}”？此操作会同时将它从执行列表移除。"))
        {
            return;
        }

        try
        {
            DeleteProgram(documentId);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            engineeringDialogs.ShowError("删除程序", exception.Message);
        }
    }

    public void DeleteProgram(Guid documentId)
    {
        if (!CanManagePrograms || !CommitPendingInstruction())
        {
            throw new InvalidOperationException("请先完成当前编辑或操作。");
        }

        if (!programSessions.TryGetValue(documentId, out LadderGridEditorSession? session))
        {
            throw new ArgumentException("程序不存在。", nameof(documentId));
        }

        // A project must always keep at least one program.
        if (programOrder.Count == 1)
        {
            throw new InvalidOperationException("工程必须至少保留一个程序。");
        }

        bool deletedWasActive = ActiveProgramId == documentId;
        // The replacement is the first other program in display order. It is opened before any
        // removal, so a failure to open leaves the project unchanged.
        Guid fallback = deletedWasActive ? programOrder.First(id => id != documentId) : ActiveProgramId;
        if (deletedWasActive && !OpenProgram(fallback))
        {
            throw new InvalidOperationException("无法打开删除后的接续程序。");
        }

        programSessions.Remove(documentId);
        programOrder.Remove(documentId);
        // The program is removed from every structure that holds it, including the execution list,
        // the UI cache and labels scoped to it.
        executionOrder.Remove(documentId);
        programUiStates.Remove(documentId);
        projectData = projectData with { Symbols = projectData.Symbols with { Labels = projectData.Symbols.Labels.Where(l => l.ProgramId != documentId).ToArray() } };
        // Diagnostic entries may point at the deleted GUID, so the whole map is dropped.
        diagnosticPrograms.Clear();
        automationRevision = Guid.NewGuid().ToString("N");
        ClearMachineCompilation();
        IsDirty = true;
        RefreshProgramTree();
        ProgramCatalogChanged?.Invoke(this, EventArgs.Empty);
        if (deletedWasActive)
        {
            // The replacement is already active here, so this only lets a subscribed shell show
            // it.
            RequestProgramDocument(fallback);
        }
        StatusMessage = $"已删除程序 {session.Program.Name}，需要重新编译并下载后生效。";
    }

    public void SetExecutionOrder(IEnumerable<Guid> documentIds)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        if (!CanManagePrograms || !CommitPendingInstruction())
        {
            throw new InvalidOperationException("请先完成当前编辑或操作。");
        }

        Guid[] ids = documentIds.ToArray();
        // The list may be a subset of the programs, but no id may repeat and each must exist. An
        // empty sequence passes both checks.
        if (ids.Distinct().Count() != ids.Length || ids.Any(id => !programSessions.ContainsKey(id)))
        {
            throw new ArgumentException("执行列表含重复或不存在的程序。", nameof(documentIds));
        }

        if (executionOrder.SequenceEqual(ids))
        {
            return;
        }

        executionOrder.Clear();
        executionOrder.AddRange(ids);
        automationRevision = Guid.NewGuid().ToString("N");
        ClearMachineCompilation();
        // Monitoring stops because the running image no longer matches the new order.
        LadderMonitor.Stop("监控已停止 · 执行列表已更改");
        IsDirty = true;
        RefreshProgramTree();
        StatusMessage = "执行顺序已更新，需要重新编译并下载后生效。";
    }

    public async Task<CompilationResult> CompileExecutionProgramsAsync(CancellationToken token = default)
    {
        if (!CommitPendingInstruction())
        {
            throw new InvalidOperationException("请先完成当前指令输入。");
        }

        // Projects that use labels or contain ST programs take the label-aware compile path
        // instead.
        if (HasLabels || HasStPrograms)
        {
            return await CompileLabelProgramsAsync(token).ConfigureAwait(true);
        }

        ClearMachineCompilation();
        RememberActiveProgram();
        Guid[] ids = executionOrder.ToArray();
        // Snapshots are taken on the UI thread. The selected row is clamped to 0 when no row index
        // is found.
        LadderGridProgram[] snapshots = ids.Select(id => programSessions[id].Program).ToArray();
        LadderGridProgram active = editor.Program;
        int selected = Math.Max(0, IndexOfSelectedRow());
        // Programs compile in sequence on the thread pool. ConfigureAwait(true) brings each
        // continuation back to the UI context so view-model state can be touched.
        LadderGridCompilationResult[] compiled = await Task.Run(() => snapshots
            .Select(p =>
            {
                token.ThrowIfCancellationRequested();
                return LadderGridCompiler.Compile(p, token);
            })
            .ToArray(), token).ConfigureAwait(true);
        diagnosticPrograms.Clear();
        // On any failure, every snapshot's diagnostics are shown with the program name prefixed,
        // warnings included. The thrown message joins only the error-severity entries with "；".
        if (compiled.Any(c => !c.Succeeded))
        {
            List<DiagnosticEntryViewModel> entries = new();
            for (int index = 0; index < snapshots.Length; index++)
            {
                foreach (DiagnosticEntryViewModel diagnostic in PrepareDiagnostics(snapshots[index], compiled[index].Diagnostics))
                {
                    DiagnosticEntryViewModel entry = diagnostic with
                    {
                        Location = snapshots[index].Name + " · " + diagnostic.Location
                    };
                    entries.Add(entry);
                    // Records which program each entry came from.
                    diagnosticPrograms[entry] = snapshots[index].DocumentId;
                }
            }

            DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(entries);
            OnPropertyChanged(nameof(DiagnosticEntries));
            throw new ProgramCompilationException(string.Join("；",
                entries.Where(d => d.Severity == "错误").Select(d => $"{d.Location}：{d.Message}")));
        }

        // Linking follows the execution order, and machine code is generated from the single
        // linked instruction list.
        ProgramLinkResult link = await Task.Run(() => ProgramLinker.Link(
            snapshots.Select((p, i) => new ProgramLinkInput(p.DocumentId, p.Name,
                compiled[i].Csv.Instructions)).ToArray(), token), token).ConfigureAwait(true);
        CompilationResult machine = await Task.Run(
            () => Fx3uMachineCodeCompiler.Compile(link.Csv.Instructions, token), token)
            .ConfigureAwait(true);
        if (!machine.Succeeded)
        {
            throw new FormatException(string.Join("；",
                machine.Diagnostics.Select(d => d.Message)));
        }

        token.ThrowIfCancellationRequested();
        // Staleness check after the awaits. Any change to the active program record, the execution
        // order, or a snapshot's session program fails the reference comparison, and the whole
        // result is discarded.
        if (!ReferenceEquals(active, editor.Program)
            || !executionOrder.SequenceEqual(ids)
            || snapshots.Any(p => !programSessions.TryGetValue(p.DocumentId, out LadderGridEditorSession? session)
                || !ReferenceEquals(session.Program, p)))
        {
            throw new InvalidOperationException("编译期间程序或执行顺序发生变化，请重新编译。");
        }

        // Index is -1 when the active program is not in the execution list; its editor is then
        // left uncommitted.
        int current = Array.FindIndex(snapshots, p => p.DocumentId == active.DocumentId);
        if (current >= 0)
        {
            await CommitSuccessfulCompilationAsync(active, compiled[current], machine, selected, token)
                .ConfigureAwait(true);
        }

        for (int index = 0; index < snapshots.Length; index++)
        {
            if (index != current)
            {
                // Other programs take their compiled form, and their cached grid state is dropped
                // so the next open rebuilds it.
                programSessions[snapshots[index].DocumentId].ApplyCompilation(compiled[index].Program);
                programUiStates.Remove(snapshots[index].DocumentId);
            }
        }

        machineCompilation = machine;
        LinkedCsvText = MitsubishiSevenColumnCsvExporter
            .WriteGxWorks2Rows(link.Csv.Instructions, "执行程序");
        LinkedSources = link.Sources;
        OnPropertyChanged(nameof(CompiledProgramImage));
        OnPropertyChanged(nameof(CompiledProgramHash));
        OnPropertyChanged(nameof(CompiledProgramTarget));
        int warnings = compiled.Sum(c => c.Diagnostics.Count(d =>
            d.Severity == LadderDiagnosticSeverity.Warning));
        DiagnosticSummary = $"工程编译成功 · {ids.Length} 个执行程序 · {warnings} 个警告";
        // The END step comes from the last linked instruction, and the byte count from the program
        // image, asserted non-null because compilation succeeded.
        StatusMessage = $"已按 {string.Join(" → ", snapshots.Select(p => p.Name))} 合并："
            + $"{link.Csv.Instructions.Count} 条指令，END 步 "
            + $"{link.Csv.Instructions[^1].Step}，{machine.ProgramImage!.Value.Length} 字节。";
        IsDirty = true;
        AddOutput("编译", StatusMessage, "成功");
        CacheActiveProgramUi();
        return machine;
    }

    /// <summary>
    /// Reuses the import progress state, and cancelImport points at this token's Cancel, so the
    /// import cancel command also stops compilation.
    /// </summary>
    private async Task CompileExecutionWorkspaceAsync()
    {
        using CancellationTokenSource cancellation = new();
        importing = true;
        cancelImport = cancellation.Cancel;
        ProgramProcessing = true;
        ImportStage = "编译执行程序 · 检查、合并并生成机器码";
        ImportPercent = 10;
        OnPropertyChanged(nameof(IsImporting));
        CommandManager.InvalidateRequerySuggested();
        ClearMachineCompilation();
        try
        {
            CompilationResult machineResult = await CompileExecutionProgramsAsync(cancellation.Token).ConfigureAwait(true);
            // A non-success result returns with the progress left at 10.
            if (!machineResult.Succeeded)
            {
                return;
            }

            ImportPercent = 100;
            return;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "工程编译已取消。";
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or ArgumentException or OverflowException)
        {
            // A ProgramCompilationException has already filled the per-program diagnostics, so
            // only other failures are replaced by a single LINK1001 entry.
            if (exception is not ProgramCompilationException)
            {
                DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>
                {
                    new("错误", "LINK1001", "执行程序", exception.Message)
                };
            }

            OnPropertyChanged(nameof(DiagnosticEntries));
            DiagnosticSummary = "工程编译失败";
            StatusMessage = exception.Message;
            AddOutput("编译", exception.Message, "错误");
        }
        finally
        {
            // The flags are reset on every outcome. cancelImport is cleared before the using
            // declaration disposes the token source.
            importing = false;
            cancelImport = null;
            ProgramProcessing = false;
            OnPropertyChanged(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
            NavigateStDiagnostic();
        }
    }
}
