/*
 * Drives the main window's project lifecycle (new, close, restore on startup, remembering the last
 * and recent projects), project settings edits, the register-modify entry points, and the ladder
 * search panel. Project switches confirm first, then stop monitoring, simulation and the PLC link,
 * then apply a fresh snapshot and clear the file path and fingerprint. Search keeps results behind
 * a shared generation counter: any change to the query, options or program bumps it and marks
 * results stale. A search captures the program and device comments, builds results on a pool
 * thread, and publishes them only if nothing changed meanwhile.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The name is asked before the abandon confirmation, so a blank or cancelled name prompt ends
    /// the command without asking anything or touching the current project.
    /// </summary>
    private async Task NewProjectAsync(CancellationToken token)
    {
        // When engineeringDialogs is null the name comes back null and the method returns at once.
        string? name = engineeringDialogs?.EditText("新建工程名称（目标 FX3U）", "未命名工程", false);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        if (!await ConfirmAbandonAsync(token).ConfigureAwait(true))
        {
            return;
        }

        ProgramProcessing = true;
        // Live links are shut down before the program is replaced, so monitors and sessions never
        // run against the new program.
        await DisconnectForProjectAsync(token).ConfigureAwait(true);
        ProjectSnapshot project = new()
        {
            Name = name.Trim(),
            Program = LadderProjectMapping.Capture(LadderGridProgram.CreateEmpty(32), null),
        };
        ApplyProject(project, PrepareProject(project));
        // Clearing the path and fingerprint detaches the new project from any file on disk.
        projectPath = null;
        projectFingerprint = null;
        SetSavedBaseline();
        // IsDirty is set after SetSavedBaseline, so this assignment decides the flag and the named
        // project shows as unsaved.
        IsDirty = true;
        savedContentKey = null;
        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(WindowTitle));
    }

    /// <summary>
    /// Same sequence as NewProjectAsync but with an unnamed project; unlike it, this leaves IsDirty
    /// alone and raises no WindowTitle change.
    /// </summary>
    private async Task CloseProjectAsync(CancellationToken token)
    {
        if (!await ConfirmAbandonAsync(token).ConfigureAwait(true))
        {
            return;
        }

        ProgramProcessing = true;
        await DisconnectForProjectAsync(token).ConfigureAwait(true);
        ProjectSnapshot project = new()
        {
            Program = LadderProjectMapping.Capture(LadderGridProgram.CreateEmpty(32), null),
        };
        ApplyProject(project, PrepareProject(project));
        projectPath = null;
        projectFingerprint = null;
        SetSavedBaseline();
        OnPropertyChanged(nameof(ProjectPath));
    }

    /// <summary>
    /// Returns false without prompting while the project can't change. A project exception during
    /// confirmation is reported and leaves close false.
    /// </summary>
    public async Task<bool> RequestCloseAsync()
    {
        if (!CanChangeProject)
        {
            return false;
        }

        bool close = false;
        try
        {
            await ProjectOperationAsync(async token =>
                close = await ConfirmAbandonAsync(token).ConfigureAwait(true)).ConfigureAwait(true);
        }
        catch (Exception error) when (IsProjectException(error))
        {
            ProjectError(error);
        }

        if (close)
        {
            // Runs only after closing is confirmed; projectPath is null for a project never saved,
            // and that null is passed on as the remembered path.
            await RememberLastProjectAsync(projectPath).ConfigureAwait(true);
        }

        return close;
    }

    /// <summary>
    /// Needs both stores; with either missing it leaves the current project untouched. Each failure
    /// path (unreadable record, missing file, failed open) resets to a blank project, clears the
    /// record and shows an error.
    /// </summary>
    public async Task RestoreLastProjectAsync()
    {
        if (lastProjectStore is null || projectRepository is null)
        {
            return;
        }

        string? remembered;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            remembered = await lastProjectStore.ReadAsync(timeout.Token).ConfigureAwait(true);
        }
        catch (Exception error) when (IsProjectException(error))
        {
            ResetToBlankProject();
            await RememberLastProjectAsync(null).ConfigureAwait(true);
            engineeringDialogs?.ShowError("工程恢复", "无法读取上次工程记录，已新建空工程。\n" + error.Message);
            return;
        }

        // A null record means there is nothing to restore, so the current project stays as it is.
        if (remembered is null)
        {
            return;
        }

        // File.Exists also returns false for invalid or inaccessible paths, so those take the same
        // blank-project route.
        if (!File.Exists(remembered))
        {
            ResetToBlankProject();
            await RememberLastProjectAsync(null).ConfigureAwait(true);
            engineeringDialogs?.ShowError("工程文件未找到", "上次关闭时的工程文件已不存在，已新建空工程。\n" + remembered);
            return;
        }

        try
        {
            await ProjectOperationAsync(token => OpenProjectAsync(remembered, token, false)).ConfigureAwait(true);
        }
        catch (Exception error) when (IsProjectException(error))
        {
            ResetToBlankProject();
            await RememberLastProjectAsync(null).ConfigureAwait(true);
            engineeringDialogs?.ShowError("工程恢复", "上次工程无法打开，已新建空工程。\n" + error.Message);
        }
    }

    /// <summary>
    /// Replaces the program with a blank unnamed one without confirmation or disconnecting, and
    /// reports it in the status line.
    /// </summary>
    private void ResetToBlankProject()
    {
        ProjectSnapshot project = new()
        {
            Program = LadderProjectMapping.Capture(LadderGridProgram.CreateEmpty(32), null),
        };
        ApplyProject(project, PrepareProject(project));
        projectPath = null;
        projectFingerprint = null;
        SetSavedBaseline();
        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(WindowTitle));
        StatusMessage = "已新建空工程";
    }

    /// <summary>
    /// Errors are caught here and turned into a status message plus dialog, so callers never see
    /// them; the store call is cancelled after 10 seconds.
    /// </summary>
    private async Task RememberLastProjectAsync(string? path)
    {
        if (lastProjectStore is null)
        {
            return;
        }

        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            await lastProjectStore.RememberAsync(path, timeout.Token).ConfigureAwait(true);
        }
        catch (Exception error) when (IsProjectException(error))
        {
            StatusMessage = "上次工程记录未保存：" + error.Message;
            engineeringDialogs?.ShowError("工程记忆", StatusMessage);
        }
    }

    /// <summary>
    /// Cancellation is checked once up front. The ladder monitor and every free-watch stop first,
    /// then an active simulation ends, then the PLC connection is closed.
    /// </summary>
    private async Task DisconnectForProjectAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        LadderMonitor.Stop("监控已停止 · 切换工程");
        if (FreeWatch is not null)
        {
            foreach (FreeWatchViewModel watch in FreeWatch.Watches)
            {
                watch.StopMonitoring();
            }
        }

        // A null virtualSession counts as inactive.
        if (virtualSession?.IsActive ?? false)
        {
            await virtualSession.EndSimulationAsync(token).ConfigureAwait(true);
        }

        if (plcConnection is not null)
        {
            await plcConnection.DisconnectAsync(token).ConfigureAwait(true);
        }
    }

    private void EditProjectSettings()
    {
        if (engineeringDialogs is null)
        {
            return;
        }

        // A blank name cancels the whole edit; a non-blank name is trimmed before it is stored.
        string? name = engineeringDialogs.EditText("工程名称（目标 FX3U）", ProjectName, false);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        string? description = engineeringDialogs.EditText("工程说明", ProjectDescription, true);
        // Only null cancels here; an empty description is accepted, so the description can be
        // cleared.
        if (description is null)
        {
            return;
        }

        // The record is rebuilt with a with-expression, replacing projectData instead of mutating
        // it.
        projectData = projectData with { Name = name.Trim(), Description = description };
        IsDirty = true;
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(ProjectDescription));
        OnPropertyChanged(nameof(WindowTitle));
    }

    /// <summary>
    /// Records a path in the recent list and reloads that list. A failure is appended to the
    /// current status text instead of replacing it.
    /// </summary>
    private async Task RememberProjectAsync(string path)
    {
        if (recentProjectStore is null)
        {
            return;
        }

        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            await recentProjectStore.RememberAsync(path, timeout.Token).ConfigureAwait(true);
            await LoadRecentProjectsAsync().ConfigureAwait(true);
        }
        catch (Exception error) when (IsProjectException(error))
        {
            StatusMessage = StatusMessage + "；最近工程记录未更新：" + error.Message;
        }
    }

    public RegisterModifyViewModel RegisterModify { get; private set; } = null!;
    public ICommand OpenRegisterModifyCommand { get; private set; } = null!;
    public event EventHandler? RegisterModifyRequested;

    private void InitializeRegisterModifyCommand()
    {
        OpenRegisterModifyCommand = new RelayCommand(_ => OpenRegisterModifyFromMenu(), _ => !IsImporting);
    }

    /// <summary>
    /// The menu path opens with whatever cell is selected (possibly null) and no operand index,
    /// without the monitor checks that OpenRegisterModify applies.
    /// </summary>
    private void OpenRegisterModifyFromMenu()
    {
        CancelCellEditor();
        RegisterModify.ShowSelection(FindSelectedCellViewModel(), true, null);
        RegisterModifyRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refuses, returning false, unless the ladder monitor is running and no import or CSV view is
    /// active; the caller can use the result to decide its own handling.
    /// </summary>
    public bool OpenRegisterModify(LadderGridCellViewModel cell, int? operandIndex = null)
    {
        if (!LadderMonitor.IsRunning || IsImporting || IsCsvView)
        {
            return false;
        }

        CancelCellEditor();
        RegisterModify.ShowSelection(cell, true, operandIndex);
        RegisterModifyRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public static IReadOnlyList<LadderSearchScope> SearchScopes => LadderSearchScope.All;
    public ObservableCollection<LadderSearchResultViewModel> SearchResults { get; private set; } = [];
    public bool IsSearchOpen
    {
        get => isSearchOpen;
        private set => SetProperty(ref isSearchOpen, value);
    }

    public bool IsReplaceMode
    {
        get => isReplaceMode;
        private set => SetProperty(ref isReplaceMode, value);
    }

    public string SearchText
    {
        get => searchText;
        // Typing never starts a search; it only marks results stale through RefreshSearchNow, and
        // the user runs ExecuteSearchCommand to search.
        set
        {
            if (SetProperty(ref searchText, value))
            {
                RefreshSearchIfOpen();
            }
        }
    }

    public string ReplaceText
    {
        get => replaceText;
        // Each change recomputes the replacement preview against the current results.
        set
        {
            if (SetProperty(ref replaceText, value))
            {
                PreviewReplacement();
            }
        }
    }

    public bool SearchMatchCase
    {
        get => searchMatchCase;
        set
        {
            if (SetProperty(ref searchMatchCase, value))
            {
                RefreshSearchNow();
            }
        }
    }

    public bool SearchWholeField
    {
        get => searchWholeField;
        set
        {
            if (SetProperty(ref searchWholeField, value))
            {
                RefreshSearchNow();
            }
        }
    }

    public LadderSearchScope SelectedSearchScope
    {
        get => selectedSearchScope;
        set
        {
            if (SetProperty(ref selectedSearchScope, value))
            {
                RefreshSearchNow();
            }
        }
    }

    public LadderSearchResultViewModel? SelectedSearchResult
    {
        get => selectedSearchResult;
        set
        {
            // ReplaceCurrentCommand depends on the selected result, so commands are re-queried on
            // every change.
            if (SetProperty(ref selectedSearchResult, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string SearchStatus
    {
        get => searchStatus;
        private set => SetProperty(ref searchStatus, value);
    }

    /// <summary>
    /// False while results are stale even if SearchResults still holds old items, which disables
    /// navigation and replacement until a fresh search completes.
    /// </summary>
    public bool HasSearchResults => searchResultsCurrent && SearchResults.Count > 0;
    public ICommand FindCommand { get; private set; } = null!;
    public ICommand ReplaceCommand { get; private set; } = null!;
    public ICommand ExecuteSearchCommand { get; private set; } = null!;
    public ICommand CloseSearchCommand { get; private set; } = null!;
    public ICommand FindNextCommand { get; private set; } = null!;
    public ICommand FindPreviousCommand { get; private set; } = null!;
    public ICommand SelectSearchResultCommand { get; private set; } = null!;
    public ICommand PreviewReplacementCommand { get; private set; } = null!;
    public ICommand ReplaceCurrentCommand { get; private set; } = null!;
    public ICommand ReplaceSelectedCommand { get; private set; } = null!;
    public ICommand ReplaceAllCommand { get; private set; } = null!;

    /// <summary>VM 不引用 UI；搜索浮动面板请求焦点时由窗口订阅（已打开也会再次聚焦）。</summary>
    public event EventHandler? SearchPanelRequested;

    public event EventHandler<LadderSearchNavigationEventArgs>? SearchNavigationRequested;
    /// <summary>
    /// Find and Replace both open the same panel in replace mode. The three replace commands all
    /// need a ready preview and replace mode; current needs a replaceable selected result, selected
    /// needs a replaceable item ticked for replacement, and all needs any replaceable item.
    /// </summary>
    private void InitializeSearch()
    {
        FindCommand = new RelayCommand(_ => OpenSearch(), _ => !IsImporting && !IsCsvView);
        ReplaceCommand = new RelayCommand(_ => OpenSearch(), _ => !IsImporting && !IsCsvView);
        ExecuteSearchCommand = new AsyncCommand(RefreshSearchAsync,
            SearchError, () => !IsImporting && !IsCsvView && !string.IsNullOrWhiteSpace(SearchText));
        CloseSearchCommand = new RelayCommand(_ => CloseSearch());
        FindNextCommand = new RelayCommand(_ => MoveSearchResult(1), _ => HasSearchResults && !IsImporting);
        FindPreviousCommand = new RelayCommand(_ => MoveSearchResult(-1), _ => HasSearchResults && !IsImporting);
        SelectSearchResultCommand = new RelayCommand(result => NavigateSearchResult(
            result as LadderSearchResultViewModel), result => HasSearchResults && !IsImporting
            && result is LadderSearchResultViewModel);
        PreviewReplacementCommand = new RelayCommand(_ => PreviewReplacement(),
            _ => HasSearchResults && !IsImporting && IsReplaceMode);
        ReplaceCurrentCommand = new AsyncCommand(() => ReplaceSearchResultsAsync("current"),
            SearchError, () => searchPreviewReady && (SelectedSearchResult?.CanReplace ?? false)
                && !IsImporting && IsReplaceMode);
        ReplaceSelectedCommand = new AsyncCommand(() => ReplaceSearchResultsAsync("selected"), SearchError,
            () => searchPreviewReady
                && SearchResults.Any(item => item.CanReplace && item.SelectedForReplace)
                && !IsImporting && IsReplaceMode);
        ReplaceAllCommand = new AsyncCommand(() => ReplaceSearchResultsAsync("all"), SearchError,
            () => searchPreviewReady && SearchResults.Any(item => item.CanReplace)
                && !IsImporting && IsReplaceMode);
    }

    /// <summary>
    /// Raises SearchPanelRequested even when the panel is already open, so the window can refocus
    /// it.
    /// </summary>
    private void OpenSearch()
    {
        IsSearchOpen = true;
        IsReplaceMode = true;
        // The selected element's operand seeds the query only when the box is blank; assigning it
        // also marks results stale.
        if (string.IsNullOrWhiteSpace(SearchText) && FindSelectedElement() is { } selected)
        {
            SearchText = selected.Operand;
        }

        SearchPanelRequested?.Invoke(this, EventArgs.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Bumping the generation makes any running background search discard its results. Highlights
    /// are cleared, but SearchResults is left in place.
    /// </summary>
    private void CloseSearch()
    {
        IsSearchOpen = false;
        Interlocked.Increment(ref searchGeneration);
        foreach (LadderGridCellViewModel cell in searchHighlightedCells)
        {
            cell.IsSearchMatch = false;
        }

        searchHighlightedCells.Clear();
    }

    /// <summary>
    /// Calls RefreshSearchNow without checking IsSearchOpen.
    /// </summary>
    private void RefreshSearchIfOpen() => RefreshSearchNow();

    private void ResetSearchForNewProgram()
    {
        // Search undo and redo history is dropped along with the stored program snapshot and
        // comment key.
        searchUndoTransactions.Clear();
        searchRedoTransactions.Clear();
        searchProgramSnapshot = null;
        searchCommentSnapshot = string.Empty;
        RefreshSearchIfOpen();
    }

    /// <summary>
    /// Does no searching: bumps the generation, marks preview and results stale, and tells the user
    /// to search again.
    /// </summary>
    private void RefreshSearchNow()
    {
        Interlocked.Increment(ref searchGeneration);
        searchPreviewReady = false;
        searchResultsCurrent = false;
        SearchStatus = "条件或程序已变化，按 Enter 或点击“查找”搜索。";
        OnPropertyChanged(nameof(HasSearchResults));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RefreshSearchAsync()
    {
        // Example: this call takes generation 5; if the user types before it finishes, the counter
        // becomes 6, the predicate given to BuildSearchResults turns true, and the check after the
        // await discards whatever came back.
        int generation = Interlocked.Increment(ref searchGeneration);
        searchPreviewReady = false;
        searchResultsCurrent = false;
        string query = SearchText.Trim();
        // A whitespace-only query leaves results stale and SearchStatus unchanged.
        if (query.Length == 0)
        {
            return;
        }

        // The program, comments and options are copied on the UI thread, so the pool thread works
        // on fixed inputs and never reads view-model properties.
        LadderGridProgram snapshot = editor.Program;
        DeviceComment[] comments = DeviceComments.Snapshot();
        string scope = SelectedSearchScope.Key;
        bool matchCase = SearchMatchCase;
        bool whole = SearchWholeField;
        SearchStatus = "正在后台查找，可继续输入或关闭窗口…";
        OnPropertyChanged(nameof(HasSearchResults));
        try
        {
            List<LadderSearchResultViewModel> results = await Task.Run(
                () => BuildSearchResults(snapshot, comments, query, scope, matchCase, whole,
                    () => generation != Volatile.Read(ref searchGeneration)))
                .ConfigureAwait(true);
            // Results are dropped if a newer search or refresh started, the panel closed,
            // editor.Program was replaced, or the device comments' key differs from the captured
            // one.
            if (generation != searchGeneration || !IsSearchOpen
                || !ReferenceEquals(snapshot, editor.Program)
                || CommentKey(comments) != CommentKey(DeviceComments.Snapshot()))
            {
                return;
            }

            // Records the program and comment key the published results were computed against.
            searchProgramSnapshot = snapshot;
            searchCommentSnapshot = CommentKey(comments);
            // A new collection is assigned and announced by name, because the property setter is
            // private and raises nothing itself.
            SearchResults = new ObservableCollection<LadderSearchResultViewModel>(results);
            searchResultsCurrent = true;
            OnPropertyChanged(nameof(SearchResults));
            // The first hit is preselected, or none when there are no results.
            SelectedSearchResult = SearchResults.Count > 0 ? SearchResults[0] : null;
            SearchStatus = SearchResults.Count == 0 ? $"未找到“{query}”。" : $"找到 {SearchResults.Count} 项。";
            OnPropertyChanged(nameof(HasSearchResults));
            // Highlights are refreshed before the preview, and both run only after
            // searchResultsCurrent is true.
            RefreshSearchHighlights();
            PreviewReplacement();
            CommandManager.InvalidateRequerySuggested();
        }
        catch (OperationCanceledException)
        {
        }
    }
}
