/*
 * Applies a batch of search-and-replace results to a ladder program and its device comments, moves
 * between and highlights search results, undoes and redoes whole replacement batches, and drives
 * the virtual PLC simulation and the insertion of ST templates. BuildReplacementCandidate makes
 * the candidate in three passes: instruction cells through an editor session, then row fields on a
 * copied row array, then device comments in a dictionary. Batch undo and redo only act while the
 * editor's program is the same object a recorded transaction produced or started from, and the
 * device comments equal its snapshot. SimulateAsync either ends a running simulation or compiles,
 * starts the virtual CPU, forces STOP and downloads the image while reporting progress.
 */
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Any target that cannot be applied throws InvalidOperationException, so the method never
    /// returns a partly replaced candidate.
    /// </summary>
    private static (LadderGridProgram Program, DeviceComment[] Comments) BuildReplacementCandidate(
        LadderGridProgram source,
        DeviceComment[] sourceComments,
        IReadOnlyList<LadderSearchResultViewModel> targets)
    {
        var editorSession = new LadderGridEditorSession(source);
        // Element-level edits are grouped by row and column, so every target in a group hits the
        // same instruction. The element is rebuilt once per instruction, so several hits on one
        // instruction end up as a single reparse.
        foreach (var group in targets.Where(target => target.Field is LadderSearchField.Mnemonic or LadderSearchField.Operand or
                     LadderSearchField.InstructionNote).GroupBy(target => (target.RowId!.Value, target.Column)))
        {
            var first = group.First();
            var row = editorSession.Program.Rows.First(item => item.RowId == first.RowId);
            var column = first.Column!.Value;
            var element = row.Cells[column].Element ?? throw new InvalidOperationException("待替换指令已经不存在。");
            // Only the text before the first ';' is used, since that part holds the instruction
            // comment, and the first space-separated token is the mnemonic. For example "LD X0 ;
            // start" gives the mnemonic "LD". Operands come from AllOperands rather than from this
            // text.
            var parts = (LadderMnemonicFormatter.Format(element).Split(';')[0].Trim()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var mnemonic = parts[0];
            var operands = element.AllOperands.ToList();
            var comment = element.Comment;
            foreach (var target in group)
            {
                // Targets in the same group are applied in order, so a later target for the same
                // field overwrites an earlier one. Operand targets replace the slot given by
                // DetailIndex.
                var replacement = target.ReplacementPreview;
                if (target.Field == LadderSearchField.Mnemonic) mnemonic = replacement;
                else if (target.Field == LadderSearchField.Operand) operands[target.DetailIndex] = replacement;
                else if (target.Field == LadderSearchField.InstructionNote) comment = replacement;
            }
            // Rebuilds mnemonic text for the parser. For example mnemonic "LD", operands ["X1"]
            // and comment "start" give "LD X1 ; start"; an empty comment drops the " ; " suffix.
            var text = string.Join(' ', new[] { mnemonic }.Concat(operands)) + (comment.Length == 0 ? "" : " ; " + comment);
            // When the program has label bindings, it parses with them so that label operands
            // resolve.
            var parsed = source.LabelBindings is { Count: > 0 } labels
                ? LadderMnemonicParser.ParseWithLabels(text, labels)
                : LadderMnemonicParser.Parse(text);
            if (!parsed.Succeeded || parsed.Kind is null) throw new InvalidOperationException(parsed.Error);
            // Swapping a condition for a terminal output or the reverse would change the rung's
            // structure, so it is refused here.
            if (LadderInstructionSemantics.IsTerminal(element.Kind) != LadderInstructionSemantics.IsTerminal(parsed.Kind.Value))
                throw new InvalidOperationException("搜索替换不能把条件指令与输出指令相互转换，请直接编辑该梯级结构。");
            // This element only measures the replacement's width. It keeps the original ElementId
            // so that the edit replaces the existing instruction in place.
            var replacementElement = new LadderElement(element.ElementId, parsed.Kind.Value, parsed.Operand, parsed.Parameter, parsed.Comment)
            {
                BitWidth = parsed.BitWidth,
                ComparisonOperator = parsed.ComparisonOperator,
                Mnemonic = parsed.Mnemonic,
                AdditionalOperands = parsed.AdditionalOperands
            };
            // Terminal outputs always take one column. Other instructions take the larger of their
            // ColumnSpan and their drawn width in cells, so if the layout is three cell widths
            // wide and the span is 2, the width is 3.
            var replacementWidth = LadderInstructionSemantics.IsTerminal(parsed.Kind.Value) ? 1 :
                Math.Max(replacementElement.ColumnSpan, (int)Math.Round(LadderInstructionLayout.ElementWidth(replacementElement, 1) / LadderVisualMetrics.CellWidth));
            var originalWidth = element.ColumnSpan;
            if (!LadderInstructionSemantics.IsTerminal(parsed.Kind.Value) && replacementWidth > originalWidth)
            {
                // Checks only the extra columns beyond the original span. With column 2, an
                // original width of 1 and a new width of 3, columns 3 and 4 must be empty and
                // uncovered, and none of them may be the row's last cell.
                for (var spanned = column + originalWidth; spanned < column + replacementWidth; spanned++)
                    if (spanned >= row.Cells.Count - 1 || row.Cells[spanned].Element is not null || row.Cells[spanned].CoveredByColumn is not null)
                        throw new InvalidOperationException("替换后的指令更宽，右侧空间被占用；请先调整梯级布局。");
            }
            editorSession.SetInstruction(row.RowId, column, parsed.Kind.Value, parsed.Operand, parsed.Parameter,
                parsed.Comment, element.ElementId, parsed.BitWidth, parsed.ComparisonOperator, parsed.Mnemonic, parsed.AdditionalOperands,
                replacementWidth);
        }

        // The row pass starts from the program after the instruction edits, so both kinds of edits
        // end up in the result.
        var program = editorSession.Program;
        var rows = program.Rows.ToArray();
        foreach (var group in targets.Where(target => target.Field is LadderSearchField.Statement or LadderSearchField.RowComment or
                     LadderSearchField.PointerName or LadderSearchField.PointerComment).GroupBy(target => target.RowId!.Value))
        {
            var rowIndex = Array.FindIndex(rows, row => row.RowId == group.Key);
            if (rowIndex < 0) throw new InvalidOperationException("待替换梯级已经不存在。");
            var row = rows[rowIndex];
            foreach (var target in group)
            {
                // Rows are records updated with 'with', so several targets on one row build on
                // each other before the row goes back into the array.
                if (target.Field == LadderSearchField.Statement) row = row with { Statement = target.ReplacementPreview };
                else if (target.Field == LadderSearchField.RowComment) row = row with { Comment = target.ReplacementPreview };
                else if (target.Field is LadderSearchField.PointerName or LadderSearchField.PointerComment)
                {
                    var labels = row.PointerLabels.ToArray();
                    var label = labels[target.DetailIndex];
                    // Pointer names are trimmed and upper-cased invariantly, while pointer
                    // comments are stored exactly as typed.
                    labels[target.DetailIndex] = target.Field == LadderSearchField.PointerName
                        ? label with { Name = target.ReplacementPreview.Trim().ToUpperInvariant() }
                        : label with { Comment = target.ReplacementPreview };
                    row = row with { PointerLabels = Array.AsReadOnly(labels) };
                }
            }
            rows[rowIndex] = row;
        }
        // All row edits are pushed into the session in one program replacement.
        editorSession.ReplaceProgram(program with { Rows = Array.AsReadOnly(rows) });

        // Addresses are compared ordinally, so they are case-sensitive. ToDictionary throws if the
        // source holds the same address twice.
        var comments = sourceComments.ToDictionary(item => item.Address, item => item.Text, StringComparer.Ordinal);
        foreach (var target in targets.Where(target => target.Field == LadderSearchField.DeviceCommentText))
        {
            var address = target.DeviceAddress ?? throw new InvalidOperationException("全局注释地址缺失。");
            // A blank or whitespace-only replacement deletes the device comment instead of storing
            // empty text.
            if (string.IsNullOrWhiteSpace(target.ReplacementPreview)) comments.Remove(address);
            else comments[address] = target.ReplacementPreview;
        }
        return (editorSession.Program, comments.Select(pair => new DeviceComment(pair.Key, pair.Value)).ToArray());
    }

    private void NavigateSearchResult(LadderSearchResultViewModel? result)
    {
        // Navigation is ignored when the results are stale or when the editor's program is no
        // longer the exact object the search ran on.
        if (result is null || !searchResultsCurrent || !ReferenceEquals(searchProgramSnapshot, editor.Program)) return;
        SelectedSearchResult = result;
        if (result.RowId is Guid rowId)
        {
            selectedRowId = rowId;
            // Device positions fall back to column 0 when the result has no column.
            selectedColumn = result.Column ?? 0;
            selectedElementId = result.ElementId;
            selectedElementKind = null;
            RefreshWorkspace();
            RefreshSearchHighlights();
        }
        else if (result.DeviceAddress is not null)
        {
            // Results without a row point to a device comment, so the comment view is aimed at
            // that address and the view is asked to show it.
            DeviceComments.Address = result.DeviceAddress;
            DeviceCommentsRequested?.Invoke(this, EventArgs.Empty);
        }
        // Raised for both row and device-comment results so the view can scroll or focus.
        SearchNavigationRequested?.Invoke(this, new LadderSearchNavigationEventArgs(result.RowId, result.Column ?? 0, result.DeviceAddress));
        SearchStatus = $"已定位：{result.Location} · {result.Kind}";
    }

    private void MoveSearchResult(int delta)
    {
        if (SearchResults.Count == 0) return;
        var current = SelectedSearchResult is null ? -1 : SearchResults.IndexOf(SelectedSearchResult);
        // Wraps around for a delta of 1 or -1. With 5 results, moving +1 from index 4 gives 0.
        // With nothing selected (-1), moving -1 gives index 3, and moving +1 gives 0.
        current = (current + delta + SearchResults.Count) % SearchResults.Count;
        NavigateSearchResult(SearchResults[current]);
    }

    private void RefreshSearchHighlights()
    {
        // Earlier highlights are always cleared first, so a closed search or stale results leave
        // no cell marked.
        foreach (var cell in searchHighlightedCells) cell.IsSearchMatch = false;
        searchHighlightedCells.Clear();
        if (!IsSearchOpen || !searchResultsCurrent) return;
        // Matches are keyed by (RowId, Column). Device-comment results have no row, so they never
        // light up a cell.
        var matches = IsSearchOpen
            ? SearchResults.Where(result => result.RowId is not null && result.Column is not null)
                .Select(result => (result.RowId!.Value, result.Column!.Value))
                .ToHashSet()
            : [];
        foreach (var row in GridRows)
            foreach (var cell in row.Cells)
                if (matches.Contains((cell.RowId, cell.Column)))
                {
                    cell.IsSearchMatch = true;
                    searchHighlightedCells.Add(cell);
                }
    }

    /// <summary>
    /// Returns false and leaves both histories unchanged unless the program and comments are
    /// exactly the state the latest batch produced.
    /// </summary>
    private bool TryUndoSearchReplacement()
    {
        var transaction = searchUndoTransactions.LastOrDefault();
        if (transaction is null
            || !ReferenceEquals(editor.Program, transaction.AfterProgram)
            || !CommentsEqual(DeviceComments.Snapshot(), transaction.AfterComments)) return false;
        // The flag is raised around the editor undo and cleared in finally even if the undo
        // throws.
        searchHistoryRestoring = true;
        try
        {
            // If the editor refuses to undo, the comments are not restored and the transaction
            // stays on the undo list.
            if (!editor.Undo()) return false;
            DeviceComments.RestoreSnapshot(transaction.BeforeComments);
        }
        finally { searchHistoryRestoring = false; }
        // The transaction moves to the redo list only after both the program and the comments have
        // been rolled back.
        searchUndoTransactions.RemoveAt(searchUndoTransactions.Count - 1);
        searchRedoTransactions.Add(transaction);
        searchHistoryRestoring = true;
        try { MarkChanged("已撤销整批查找替换"); }
        finally { searchHistoryRestoring = false; }
        return true;
    }

    /// <summary>
    /// Mirrors TryUndoSearchReplacement but requires the transaction's before-state, then restores
    /// the after-comments.
    /// </summary>
    private bool TryRedoSearchReplacement()
    {
        var transaction = searchRedoTransactions.LastOrDefault();
        if (transaction is null
            || !ReferenceEquals(editor.Program, transaction.BeforeProgram)
            || !CommentsEqual(DeviceComments.Snapshot(), transaction.BeforeComments)) return false;
        searchHistoryRestoring = true;
        try
        {
            if (!editor.Redo()) return false;
            DeviceComments.RestoreSnapshot(transaction.AfterComments);
        }
        finally { searchHistoryRestoring = false; }
        searchRedoTransactions.RemoveAt(searchRedoTransactions.Count - 1);
        searchUndoTransactions.Add(transaction);
        searchHistoryRestoring = true;
        try { MarkChanged("已重做整批查找替换"); }
        finally { searchHistoryRestoring = false; }
        return true;
    }

    private static bool CommentsEqual(IReadOnlyList<DeviceComment> left, IReadOnlyList<DeviceComment> right) =>
        CommentKey(left) == CommentKey(right);

    /// <summary>
    /// Gives a comparison that ignores order. For example D1=b and D0=a become "D0\ta\nD1\tb"
    /// whatever order they arrive in.
    /// </summary>
    private static string CommentKey(IEnumerable<DeviceComment> comments) =>
        string.Join('\n', comments.OrderBy(item => item.Address, StringComparer.Ordinal).Select(item => item.Address + "\t" + item.Text));

    /// <summary>
    /// Shows the error text both in the search panel status and in the main status bar.
    /// </summary>
    private void SearchError(Exception error)
    {
        SearchStatus = error.Message;
        StatusMessage = error.Message;
    }

    public VirtualCpuViewModel? VirtualCpu { get; private set; }
    public AsyncCommand SimulateCommand { get; private set; } = null!;
    public AsyncCommand RedownloadSimulationCommand { get; private set; } = null!;
    public bool SimulationActive => virtualSession?.IsActive ?? false;

    /// <summary>
    /// When no simulation is active, SimulateAsync(false) starts one; an active session is left as
    /// is.
    /// </summary>
    public async Task EnsureVirtualSimulationAsync(CancellationToken token = default)
    {
        if (virtualSession?.IsActive == true) return;
        await SimulateAsync(false).ConfigureAwait(true);
    }

    /// <summary>
    /// Without a virtual CPU view model, this returns a completed task and does nothing.
    /// </summary>
    public Task StopVirtualSimulationAsync() => VirtualCpu?.EndSimulationAsync() ?? Task.CompletedTask;
    /// <summary>
    /// A missing session gives a failed reply instead of an exception.
    /// </summary>
    public Task<VirtualPlcReply> VirtualControlAsync(VirtualPlcRequest request, CancellationToken token) =>
        virtualSession is null ? Task.FromResult(new VirtualPlcReply(false, "虚拟PLC服务未配置。")) : virtualSession.ControlAsync(request, token);

    /// <summary>
    /// Both commands are created even without a session; SimulateCommand then cannot run, because
    /// its can-execute needs a session.
    /// </summary>
    private void InitializeSimulation(IVirtualPlcSession? session, IVirtualCpuPanelService panel)
    {
        virtualSession = session;
        virtualPanel = panel;
        if (session is not null)
        {
            // The hash and project name are read through delegates each time they are needed, and
            // a null hash becomes an empty string.
            VirtualCpu = new VirtualCpuViewModel(session, () => CompiledProgramHash ?? string.Empty, () => ProjectName);
            VirtualCpu.ConfigurationChanged += (_, _) => NotifyProjectConfigurationChanged();
            // The dispatcher is captured from the calling thread, so session events raised on
            // other threads are marshalled back to it.
            var dispatcher = Dispatcher.CurrentDispatcher;
            session.SimulationChanged += (_, _) => dispatcher.Invoke(() =>
            {
                if (!IsImporting)
                {
                    ProgramProcessing = false;
                }
                VirtualCpu.TriggerChanged();
                SimulateCommand.RaiseCanExecuteChanged();
                RedownloadSimulationCommand.RaiseCanExecuteChanged();
            });
        }
        SimulateCommand = new AsyncCommand(() => SimulateAsync(false), ProjectError, () => virtualSession is not null && importing != true);
        RedownloadSimulationCommand = new AsyncCommand(() => SimulateAsync(true), ProjectError, () => virtualSession?.IsActive == true && importing != true);
    }

    /// <summary>
    /// Without a forced download, an active simulation is a toggle that ends monitoring and the
    /// simulation. Otherwise the image is compiled, the virtual CPU started, set to STOP, and the
    /// program downloaded.
    /// </summary>
    private async Task SimulateAsync(bool forceDownload)
    {
        if (virtualSession is null || virtualPanel is null || VirtualCpu is null || programTransfer is null || plcConnection is null) return;
        if (virtualSession.IsActive && !forceDownload)
        {
            LadderMonitor.Stop("监控已停止 · 结束模拟");
            if (FreeWatch is not null) foreach (var item in FreeWatch.Watches) item.StopMonitoring();
            await VirtualCpu.EndSimulationAsync().ConfigureAwait(true);
            StatusMessage = "模拟运行已结束。";
            return;
        }
        // A two-minute timeout covers compilation, startup and download; cancelImport exposes its
        // Cancel to the UI.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var compilation = await EnsureCurrentCompilationAsync("模拟运行", cancellation.Token).ConfigureAwait(true);
        if (compilation is null) return;
        importing = true;
        cancelImport = cancellation.Cancel;
        ProgramProcessing = true;
        OnPropertyChanged(nameof(IsImporting));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            ImportPercent = 5;
            ImportStage = "模拟运行 · 编译执行程序";
            var image = compilation.ProgramImage ?? throw new InvalidOperationException("未生成可下载程序。");
            // Read before starting, so restoring project state and the initial configuration
            // happen only on a fresh start, not on a redownload.
            var newlyStarted = !virtualSession.IsActive;
            ImportStage = "模拟运行 · 检查指令并启动虚拟 CPU";
            ImportPercent = 20;
            LadderMonitor.Stop("监控已停止 · 切换至虚拟 CPU");
            if (FreeWatch is not null) foreach (var item in FreeWatch.Watches) item.StopMonitoring();
            var start = await virtualSession.StartSimulationAsync(image.ToArray(), cancellation.Token).ConfigureAwait(true);
            if (!start.IsSuccess) throw new InvalidOperationException(start.Message);
            if (newlyStarted)
            {
                // Restores the saved virtual PLC state for this project ID.
                var restore = await virtualSession.ControlAsync(new VirtualPlcRequest("restore") { ProjectId = projectData!.ProjectId }, cancellation.Token).ConfigureAwait(true);
                if (!restore.Success) throw new InvalidOperationException(restore.Message);
                await VirtualCpu.ApplyInitialConfigurationAsync(cancellation.Token).ConfigureAwait(true);
            }
            // 强制 STOP，虚拟CPU置停，需手动点击RUN。
            var stop = await plcConnection.SetRunStateAsync(false, cancellation.Token).ConfigureAwait(true);
            if (!stop.IsSuccess) throw new InvalidOperationException(stop.Message);
            var progress = new DispatcherProgress<PlcProgramTransferProgress>(update =>
            {
                ImportStage = $"模拟运行 · {update.Message}";
                // Maps the transfer into the 25 to 95 percent range. For example 512 of 1024 bytes
                // gives 25 + 35 = 60.
                if (update.TotalBytes > 0) ImportPercent = 25 + Math.Clamp(update.CompletedBytes * 70 / update.TotalBytes, 0, 70);
            });
            var download = await programTransfer.DownloadProgramAsync(new PlcProgramDownloadRequest(image, compilation.TargetDescriptor, compilation.InstructionSet,
                compilation.CompilerVersion, compilation.InputHash), progress, cancellation.Token).ConfigureAwait(true);
            if (!download.Result.IsSuccess) throw new InvalidOperationException(download.Result.Message);
            StatusMessage = "模拟下载成功 · 虚拟 CPU 保持 STOP，可在面板点击 RUN。";
            AddOutput("模拟", StatusMessage, "成功");
            ImportPercent = 100;
            VirtualCpu.PageIndex = 0;
        }
        finally { importing = false; cancelImport = null; ProgramProcessing = false; OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested(); }
        virtualPanel.Show(VirtualCpu);
    }

    public bool IsStProgram => editor.Program.Language == "st";
    public bool HasStPrograms => programSessions.Values.Any(s => s.Program.Language == "st");
    public event EventHandler<string>? StTemplateRequested;
    /// <summary>
    /// Created once, on first access. A callable instruction wins, then an insertable library item,
    /// then a raw template string; any other parameter is ignored. It is enabled only for ST
    /// programs while nothing is importing.
    /// </summary>
    public ICommand InsertStTemplateCommand => insertStTemplateCommand ??= new RelayCommand(parameter =>
    {
        if (parameter is StInstructionDefinition instruction && instruction.Callable)
        {
            StTemplateRequested?.Invoke(this, instruction.Template);
            return;
        }
        if (parameter is StLibraryItem library && library.CanInsert)
        {
            StTemplateRequested?.Invoke(this, library.Template);
            return;
        }
        if (parameter is string syntaxTemplate) StTemplateRequested?.Invoke(this, syntaxTemplate);
    }, _ => IsStProgram && IsImporting != true);
    /// <summary>
    /// Recomputed on each read by a case-insensitive substring match over name, category and
    /// signature joined with spaces.
    /// </summary>
    public IReadOnlyList<StInstructionDefinition> StInstructionItems =>
        StInstructionCatalog.All.Where(i => (i.Name + " " + i.Category + " " + i.Signature).Contains(InstructionSearch, StringComparison.OrdinalIgnoreCase)).ToArray();
    public IReadOnlyList<StLibraryGroup> StLibraryGroups => StLibraryItems.Filter(InstructionSearch);
    /// <summary>
    /// Static, so every instance shares one completion list.
    /// </summary>
    public static IReadOnlyList<StCompletion> StSyntaxItems { get; } = StCompletionCatalog.Items;
    public string ActiveProgramLanguage => editor.Program.Language;
    public event EventHandler<StDiagnostic>? StErrorRequested;
}
