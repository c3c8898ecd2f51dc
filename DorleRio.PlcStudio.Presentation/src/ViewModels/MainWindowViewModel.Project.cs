/*
 * Manages the project lifecycle for the main window: creating, opening, saving and closing .xtkj
 * files through an injected repository, tracking unsaved changes, and keeping a recent-projects
 * list. The new, open, save, close and recent-project paths all run through ProjectOperationAsync.
 * It refuses to start while CanChangeProject is false, arms a three-minute cancellation, commits
 * pending workspace edits and then runs the action. Dirty state comes from comparing a SHA-256 key
 * of the live snapshot, with ModifiedUtc neutralised, against the key recorded at the last open or
 * save. The restoringProject flag keeps ApplyProject's writes into child view models from marking
 * the project dirty. Saving hands the repository the fingerprint last read from or written to that
 * path as the expected value.
 */
using System.Collections.ObjectModel;
using DorleRio.PlcStudio.Domain.Engineering;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Input;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// If there is no CSV import service, or an open mnemonic edit cannot be committed, nothing
    /// happens. All execution programs are compiled before the merged text is saved, and a failed
    /// compile aborts without saving.
    /// </summary>
    private async Task ExportExecutionCsvAsync()
    {
        if (csvImport is null || !CommitPendingInstruction()) return;
        // Raising IsImporting lets bound progress UI and command availability pick up the busy
        // state.
        importing = true; ProgramProcessing = true; ImportPercent = 10; ImportStage = "导出合并 CSV"; OnPropertyChanged(nameof(IsImporting));
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound property writes that
            // follow need.
            if (!(await CompileExecutionProgramsAsync(CancellationToken.None).ConfigureAwait(true)).Succeeded) return;
            if (await csvImport.SaveAsync(LinkedCsvText, CancellationToken.None).ConfigureAwait(true))
                StatusMessage = "已导出按执行顺序合并的七列 CSV。";
        }
        finally
        {
            // The finally block runs after success, a failed compile or an exception, so the busy
            // flags are always cleared and CanExecute is re-evaluated.
            importing = false; ProgramProcessing = false; OnPropertyChanged(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
            NavigateStDiagnostic();
        }
    }

    private void InitializeLastProjectMemory(ILastProjectStore store) => lastProjectStore = store;

    public string ProjectName => projectData.Name;
    public string ProjectDescription => projectData.Description;
    public string? ProjectPath => projectPath;

    public string WindowTitle
    {
        get
        {
            string name = projectPath is { Length: > 0 } ? Path.GetFileNameWithoutExtension(projectPath) : ProjectName;
            if (string.IsNullOrWhiteSpace(name)) name = ProjectName;
            // For example, "Line1 * — DorleRio PLC Studio — D:\work\Line1.xtkj", with no path part
            // when unsaved.
            return name + (IsDirty ? " *" : "") + " — DorleRio PLC Studio" + (projectPath is null ? "" : " — " + projectPath);
        }
    }

    /// <summary>
    /// Filled by LoadRecentProjectsAsync; it is cleared only after a successful read.
    /// </summary>
    public ObservableCollection<string> RecentProjects { get; } = [];
    /// <summary>
    /// These commands are null until InitializeProjectCommands assigns them, so that method must
    /// run before the view binds to them.
    /// </summary>
    public ICommand SaveProjectAsCommand { get; private set; } = null!;
    public ICommand CloseProjectCommand { get; private set; } = null!;
    public ICommand OpenRecentProjectCommand { get; private set; } = null!;
    public ICommand ProjectSettingsCommand { get; private set; } = null!;
    public ICommand ImportLadderCommand { get; private set; } = null!;
    public ICommand ImportCurrentProgramCommand { get; private set; } = null!;

    /// <summary>
    /// Each command is gated by CanChangeProject, and file commands also need a repository. The
    /// subscriptions turn edits to connection settings, watch tables and device-comment filters
    /// into a dirty mark.
    /// </summary>
    private void InitializeProjectCommands(IProjectRepository repository, IRecentProjectStore recent)
    {
        projectRepository = repository; recentProjectStore = recent;
        NewProjectCommand = new AsyncCommand(() => ProjectOperationAsync(NewProjectAsync), ProjectError, () => CanChangeProject);
        OpenProjectCommand = new AsyncCommand(() => ProjectOperationAsync(t => OpenProjectAsync(null, t)), ProjectError, () => CanChangeProject && projectRepository is not null);
        SaveProjectCommand = new AsyncCommand(() => ProjectOperationAsync(async t => await SaveProjectCoreAsync(false, null, t)), ProjectError, () => CanChangeProject && projectRepository is not null);
        SaveProjectAsCommand = new AsyncCommand(() => ProjectOperationAsync(async t => await SaveProjectCoreAsync(true, null, t)), ProjectError, () => CanChangeProject && projectRepository is not null);
        CloseProjectCommand = new AsyncCommand(() => ProjectOperationAsync(CloseProjectAsync), ProjectError, () => CanChangeProject);
        // Parameters that are not strings are ignored.
        OpenRecentProjectCommand = new RelayCommand(p => { if (p is string path) OpenRecent(path); }, _ => CanChangeProject);
        ProjectSettingsCommand = new RelayCommand(_ => EditProjectSettings(), _ => CanChangeProject);
        ImportLadderCommand = new RelayCommand(_ => ProgramImportSelectionRequested?.Invoke(this, EventArgs.Empty), _ => CanChangeProject && csvImport is not null);
        ImportCurrentProgramCommand = new RelayCommand(_ => ImportCsv(), _ => CanChangeProject && csvImport is not null);
        if (Connection is not null)
            Connection.PropertyChanged += (_, e) =>
            {
                // Only these connection properties count as project configuration; any other
                // property change leaves the dirty flag alone.
                if (e.PropertyName is nameof(ConnectionViewModel.ConnectionKind) or nameof(ConnectionViewModel.SerialPort)
                    or nameof(ConnectionViewModel.BaudRate) or nameof(ConnectionViewModel.Host) or nameof(ConnectionViewModel.Port)
                    or nameof(ConnectionViewModel.Timeout)) NotifyProjectConfigurationChanged();
            };
        if (FreeWatch is not null)
            foreach (FreeWatchViewModel watch in FreeWatch.Watches)
            {
                watch.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FreeWatchViewModel.IntervalMilliseconds)) NotifyProjectConfigurationChanged(); };
                watch.ConfigurationChanged += (_, _) => NotifyProjectConfigurationChanged();
            }
        DeviceComments.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(DeviceCommentsViewModel.OnlyCommented) or nameof(DeviceCommentsViewModel.Address)) NotifyProjectConfigurationChanged(); };
    }

    /// <summary>
    /// Blocks project changes while importing, writing registers, while the connection is busy, or
    /// while any free-watch row is writing a value. A null Connection or FreeWatch counts as not
    /// busy, because `?.` yields null and null != true.
    /// </summary>
    private bool CanChangeProject => !IsImporting && !RegisterModify.IsWriting && Connection?.IsBusy != true && FreeWatch?.Watches.Any(w => w.Rows.Any(r => r.IsValueWriting)) != true;

    /// <summary>
    /// Is async void because a RelayCommand invokes it. Project-type exceptions are therefore
    /// caught here and reported through ProjectError.
    /// </summary>
    private async void OpenRecent(string path)
    {
        try { await ProjectOperationAsync(t => OpenProjectAsync(path, t)).ConfigureAwait(true); }
        catch (Exception exception) when (IsProjectException(exception)) { ProjectError(exception); }
    }

    // The workspace layout is restored together with its project, so that
    // switching between projects does not carry another project's sashes.
    public void AttachProjectWorkspace(
        Func<WorkspaceData> capture, Func<WorkspaceData, string?> restore, Action commitEdits)
    {
        // Records the baseline right after the workspace callbacks exist, so the initial captured
        // state counts as clean. The recent list then loads without being awaited.
        captureWorkspace = capture; restoreWorkspace = restore; commitWorkspaceEdits = commitEdits;
        SetSavedBaseline();
        _ = LoadRecentProjectsAsync();
    }

    private async Task LoadRecentProjectsAsync()
    {
        if (recentProjectStore is null) return;
        try
        {
            // A read slower than 10 seconds is cancelled. The resulting OperationCanceledException
            // is caught below as a status message.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            string[] values = await recentProjectStore.ReadAsync(timeout.Token).ConfigureAwait(true);
            RecentProjects.Clear();
            foreach (string value in values) RecentProjects.Add(value);
        }
        catch (Exception exception) when (IsProjectException(exception)) { StatusMessage = "最近工程记录读取失败：" + exception.Message; }
    }

    public void NotifyProjectConfigurationChanged()
    {
        // Marks the project dirty without hashing; a later CheckProjectChanges can clear the flag
        // again if the content matches the baseline.
        if (!restoringProject) IsDirty = true;
    }

    public void CheckProjectChanges()
    {
        // Skipped while restoring or during a project operation, because a snapshot taken then
        // could be half-applied.
        if (restoringProject || projectBusy) return;
        try
        {
            // With no baseline, IsDirty is left as it is. If capture throws, the project is
            // treated as dirty, so the user is still asked before losing work.
            if (savedContentKey is not null) IsDirty = ContentKey(CaptureProject()) != savedContentKey;
        }
        catch (Exception exception) when (IsProjectException(exception)) { IsDirty = true; }
    }

    /// <summary>
    /// ModifiedUtc is replaced by CreatedUtc before hashing, so a new save timestamp alone never
    /// makes two snapshots differ. The key is the hex SHA-256 of the JSON bytes.
    /// </summary>
    private static string ContentKey(ProjectSnapshot data) => Convert.ToHexString(SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(data with { ModifiedUtc = data.CreatedUtc })));

    /// <summary>
    /// Starts from the last loaded or saved projectData and overlays live state from the editor,
    /// child view models and workspace. Where a child view model is null, the stored value is kept.
    /// Connection.Extra is always taken from the stored data, not from CaptureSettings.
    /// </summary>
    public ProjectSnapshot CaptureProject()
    {
        // Uses the attached view callback when present, otherwise the stored layout.
        WorkspaceData workspaceData = captureWorkspace?.Invoke() ?? projectData.Workspace;
        GridProgramData[] programs = CapturePrograms();
        var snapshot = projectData with
        {
            Program = programs[0],
            Programs = programs,
            ExecutionOrder = executionOrder.ToArray(),
            ActiveProgramId = editor.Program.DocumentId
        };
        snapshot = snapshot with { Symbols = projectData.Symbols with { DeviceComments = DeviceComments.Snapshot() } };
        snapshot = snapshot with
        {
            Connection = Connection is not null
            ? Connection.CaptureSettings() with { Extra = projectData.Connection.Extra }
            : projectData.Connection,
            VirtualPlc = VirtualCpu?.CaptureConfiguration() ?? projectData.VirtualPlc,
            Watches = FreeWatch?.Watches.Select(w => w.CaptureTable()).ToArray() ?? projectData.Watches,
            Workspace = workspaceData with
            {
                WrapColumns = WrapColumns,
                AutoZoom = AutoZoom,
                ManualZoomPercent = ManualZoomPercent,
                FontPercent = LadderFontPercent,
                SelectedRowId = selectedRowId,
                SelectedColumn = selectedColumn,
                OnlyCommented = DeviceComments.OnlyCommented,
                CommentAddress = DeviceComments.Address
            }
        };
        return snapshot;
    }

    private void SetSavedBaseline()
    {
        // Called after open and at attach time. A save instead sets the key from the saved
        // snapshot itself.
        savedContentKey = ContentKey(CaptureProject());
        IsDirty = false;
        OnPropertyChanged(nameof(WindowTitle));
    }

    private void ProjectError(Exception exception)
    {
        // Cancellation gets a fixed message saying unsaved content is kept; other exceptions show
        // their own message. The message goes both to the status bar and to a dialog when a dialog
        // service exists.
        string message = exception is OperationCanceledException
            ? "工程操作已取消，未保存的内容仍保留。" : exception.Message;
        StatusMessage = message;
        engineeringDialogs?.ShowError("工程", message);
    }

    /// <summary>
    /// These are the exception types the project code treats as expected failures. Anything else
    /// passes through these filters uncaught.
    /// </summary>
    private static bool IsProjectException(Exception exception) => exception is IOException or UnauthorizedAccessException
        or JsonException or ArgumentException or InvalidOperationException or FormatException or OperationCanceledException or OverflowException;

    private async Task ProjectOperationAsync(Func<CancellationToken, Task> action)
    {
        // Returns silently when blocked, so callers get a completed task with no error.
        if (!CanChangeProject) return;
        // projectBusy suppresses CheckProjectChanges for the whole operation.
        projectBusy = true;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        try
        {
            // Exposes Cancel of the three-minute source; ProjectError reports that cancellation as
            // "operation cancelled".
            cancelImport = cancellation.Cancel;
            ImportPercent = 0; ImportStage = "处理工程文件…"; OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested();
            // Commits edits still pending in the view, so CaptureProject inside the action sees
            // them.
            commitWorkspaceEdits?.Invoke();
            await action(cancellation.Token).ConfigureAwait(true);
        }
        finally { projectBusy = false; cancelImport = null; OnPropertyChanged(nameof(IsImporting)); CommandManager.InvalidateRequerySuggested(); }
    }

    private bool CommitPendingInstruction()
    {
        // Returns true when no editor is open. When the input is blank, the editor is closed and
        // the method returns true.
        if (!IsMnemonicEditorOpen) return true;
        if (string.IsNullOrWhiteSpace(MnemonicInput)) { CancelCellEditor(); return true; }
        CommitMnemonic();
        // If the editor is still open with text after CommitMnemonic, the commit was rejected. The
        // method returns false so callers abort and the user's text stays.
        if (IsMnemonicEditorOpen && !string.IsNullOrWhiteSpace(MnemonicInput)) return false;
        CancelCellEditor();
        return true;
    }

    private async Task<bool> ConfirmMainReplacementAsync(CancellationToken token)
    {
        // A clean program with a single row is replaced without asking. Without a dialog service
        // the answer is Cancel, giving false.
        if (editor.Program.Rows.Count == 1 && !IsDirty) return true;
        SaveDecision decision = engineeringDialogs?.AskSave(
            "将覆盖当前程序 " + ActiveProgramName + " 并清空其撤销历史，其他程序、工程配置和全局注释保留。选择不保存将继续覆盖。") ?? SaveDecision.Cancel;
        // Because && binds tighter than ||, Discard proceeds, while Save proceeds only if the save
        // succeeds.
        return decision == SaveDecision.Discard || decision == SaveDecision.Save && await SaveProjectCoreAsync(false, null, token);
    }

    private async Task<bool> ConfirmAbandonAsync(CancellationToken token)
    {
        if (!CommitPendingInstruction()) return false;
        // When a baseline exists, the hash is recomputed rather than trusting IsDirty, which may
        // be stale.
        bool unsaved = savedContentKey is null ? IsDirty : ContentKey(CaptureProject()) != savedContentKey;
        if (!unsaved) return true;
        SaveDecision decision = engineeringDialogs?.AskSave("当前工程有未保存的程序、注释或配置。")
            ?? SaveDecision.Cancel;
        // Save proceeds only on a successful save. Cancel stops, and any other decision proceeds.
        return decision == SaveDecision.Save
            ? await SaveProjectCoreAsync(false, null, token)
            : decision != SaveDecision.Cancel;
    }

    private async Task<bool> SaveProjectCoreAsync(bool saveAs, string? requestedPath, CancellationToken token)
    {
        if (projectRepository is null || !CommitPendingInstruction()) return false;
        // The destination is the requested path if given. Otherwise the dialog is shown for Save
        // As or an unsaved project, else the current path is used. A dismissed dialog gives null
        // and returns false.
        string? destination = requestedPath ?? ((saveAs || projectPath is null)
            ? engineeringDialogs?.SelectProjectPath(true, ProjectName + ".xtkj") : projectPath);
        if (destination is null) return false;
        // The case-insensitive extension check throws ArgumentException, which IsProjectException
        // classifies as a project error.
        if (!destination.EndsWith(".xtkj", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("工程文件必须使用 .xtkj 后缀。");
        destination = Path.GetFullPath(destination);
        // Only a save to the current project's own path (case-insensitive) reuses the known
        // fingerprint; any other destination starts with none.
        string? expected = string.Equals(destination, projectPath, StringComparison.OrdinalIgnoreCase) ? projectFingerprint : null;
        bool wasProcessing = ProgramProcessing;
        try
        {
            // Before writing over a different existing file, an explicitly requested path needs
            // confirmation. The existing file is then loaded so its fingerprint can serve as the
            // expected value. A file that fails to load aborts the save with that exception.
            if (expected is null && File.Exists(destination))
            {
                if (requestedPath is not null && engineeringDialogs?.Confirm("覆盖工程文件", "目标文件已存在，是否替换？") != true) return false;
                ProgramProcessing = true;
                expected = (await projectRepository.LoadAsync(destination, token)).Fingerprint;
            }

            ProgramProcessing = true;
            // The save timestamp is stamped only here; ContentKey ignores it.
            ProjectSnapshot snapshot = CaptureProject() with { ModifiedUtc = DateTimeOffset.UtcNow };
            string fingerprint = await projectRepository.SaveAsync(destination, snapshot, expected, token);
            projectData = snapshot; projectPath = destination; projectFingerprint = fingerprint;
            // The baseline comes from the saved snapshot, while IsDirty is compared against a
            // fresh capture rather than being set to false outright.
            savedContentKey = ContentKey(snapshot); IsDirty = ContentKey(CaptureProject()) != savedContentKey;
            OnPropertyChanged(nameof(ProjectPath)); OnPropertyChanged(nameof(WindowTitle));
            StatusMessage = "已保存工程：" + destination;
            await RememberProjectAsync(destination); return true;
        }
        finally { ProgramProcessing = wasProcessing; }
    }

    /// <summary>
    /// The caller's token and the operation's three-minute token are linked, so either one cancels.
    /// The bool result is discarded, and if CanChangeProject is false nothing happens.
    /// </summary>
    public Task SaveProjectFileAsync(string path, CancellationToken token)
        => ProjectOperationAsync(async operationToken =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, operationToken);
            await SaveProjectCoreAsync(true, path, linked.Token);
        });

    public Task OpenProjectFileAsync(string path, CancellationToken token)
        => ProjectOperationAsync(async operationToken =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, operationToken);
            await OpenProjectAsync(path, linked.Token);
        });

    /// <summary>
    /// Everything that can throw runs before DisconnectForProjectAsync and ApplyProject: path
    /// choice, abandon prompt, load, validation and row layout. A failure there leaves the current
    /// project untouched.
    /// </summary>
    private async Task OpenProjectAsync(string? requestedPath, CancellationToken token, bool confirmAbandon = true)
    {
        if (projectRepository is null) return;
        string? path = requestedPath ?? engineeringDialogs?.SelectProjectPath(false, "");
        if (path is null) return;
        if (confirmAbandon && !await ConfirmAbandonAsync(token)) return;
        ProgramProcessing = true;
        ProjectLoadResult loaded = await projectRepository.LoadAsync(path, token);
        LadderGridEditorSession prepared = PrepareProject(loaded.Snapshot);
        (double[] widths, double gutter, List<LadderGridRowViewModel> rows) = await PrepareImportViewAsync(prepared.Program, token);
        // Raw duplicate addresses cannot reach ToDictionary, because PrepareProject has already
        // rejected duplicates after normalisation.
        Dictionary<string, string> comments = loaded.Snapshot.Symbols.DeviceComments.ToDictionary(c => c.Address, c => c.Text, StringComparer.Ordinal);
        foreach (LadderGridRowViewModel row in rows) foreach (LadderGridCellViewModel cell in row.Cells) cell.DeviceCommentValues = comments;
        // FontPercent becomes a scale factor, e.g. 125 → 1.25.
        LadderWrappedLayout.Create(prepared.Program, rows, loaded.Snapshot.Workspace.WrapColumns, gutter, loaded.Snapshot.Workspace.FontPercent / 100d);
        // This is the last cancellation point; once the disconnect starts, the open runs to
        // completion.
        token.ThrowIfCancellationRequested();
        await DisconnectForProjectAsync(token);
        ApplyProject(loaded.Snapshot, prepared);
        // The fingerprint stored here is the expected value for the next save to this path.
        projectPath = Path.GetFullPath(path); projectFingerprint = loaded.Fingerprint;
        SetSavedBaseline(); OnPropertyChanged(nameof(ProjectPath));
        // When the load produced warnings, they replace the opened message, joined by newlines.
        StatusMessage = loaded.Warnings.Length == 0 ? "已打开工程：" + path : string.Join('\n', loaded.Warnings);
        await RememberProjectAsync(path);
    }

    private static LadderGridEditorSession PrepareProject(ProjectSnapshot data)
    {
        // Snapshots with an empty Programs array fall back to the single Program. The active
        // program is matched by ActiveProgramId, else the first program is used.
        LadderGridProgram[] programs = (data.Programs.Length == 0 ? [data.Program] : data.Programs).Select(LadderProjectMapping.Restore).ToArray();
        LadderGridProgram main = programs.FirstOrDefault(p => p.DocumentId == data.ActiveProgramId) ?? programs[0];
        // The normalised values are discarded here; only the effect of each call matters.
        foreach (DeviceComment comment in data.Symbols.DeviceComments) DeviceCommentCsv.NormalizeAddress(comment.Address);
        // Compares the number of distinct normalised addresses with the number of comments, so two
        // entries that normalise to the same address also count as duplicates.
        if (data.Symbols.DeviceComments.Select(e => DeviceCommentCsv.NormalizeAddress(e.Address)).Distinct(StringComparer.Ordinal).Count() != data.Symbols.DeviceComments.Length)
            throw new FormatException("工程注释中存在重复地址。");
        // All of this validation touches no view-model state, so a bad file is rejected before
        // anything is applied.
        foreach (WatchTableData watch in data.Watches) FreeWatchViewModel.ValidateTable(watch);
        DeviceCommentCsv.NormalizeAddress(data.Workspace.CommentAddress);
        return new LadderGridEditorSession(main);
    }

    private void ApplyProject(ProjectSnapshot data, LadderGridEditorSession prepared)
    {
        // Set for the whole restore so that property changes raised by restoring settings do not
        // mark the project dirty. The finally block clears it even when the restore throws.
        restoringProject = true;
        try
        {
        projectData = data; editor = prepared;
        InitializePrograms(data); ResetSearchForNewProgram(); SetCsvView(false); csvOriginal = null; ClearMachineCompilation(); ClearRegionSelection(); CancelCellEditor();
        DeviceComments.Load(data.Symbols.DeviceComments); DeviceComments.Address = data.Workspace.CommentAddress; DeviceComments.OnlyCommented = data.Workspace.OnlyCommented;
        Connection?.RestoreSettings(data.Connection);
        VirtualCpu?.RestoreConfiguration(data.VirtualPlc);
        if (FreeWatch is not null) foreach (FreeWatchViewModel watch in FreeWatch.Watches)
                watch.RestoreTable(data.Watches.FirstOrDefault(w => w.Number == watch.Number) ?? new(watch.Number, 100, []));
        WrapColumns = data.Workspace.WrapColumns;
        ladderFontPercent = data.Workspace.FontPercent;
        autoZoom = data.Workspace.AutoZoom; manualZoomPercent = data.Workspace.ManualZoomPercent;
        // An unknown or missing row id falls back to the first row, which requires the program to
        // have at least one row.
        selectedRowId = editor.Program.Rows.Any(r => r.RowId == data.Workspace.SelectedRowId) ? data.Workspace.SelectedRowId!.Value : editor.Program.Rows[0].RowId;
        // The column is clamped into range, e.g. a saved 12 with ColumnCount 10 becomes 9.
        selectedColumn = Math.Clamp(data.Workspace.SelectedColumn, 0, editor.Program.ColumnCount - 1); selectedElementId = null; selectedElementKind = null; annotationMode = "";
        RefreshWorkspace(); RefreshDiagnostics();
        CacheActiveProgramUi();
        DocumentTitle = ActiveProgramName + (IsStProgram ? " [ST]" : " [梯形图]");
        NotifyStProgram();
        // The backing fields were written directly above, so their notifications are raised here
        // in one batch.
        foreach (string p in new[] { nameof(ProjectName), nameof(ProjectDescription), nameof(WrapColumns),
            nameof(LadderFontPercent), nameof(LadderTextScale), nameof(LadderAnnotationFontSize), nameof(LadderStepFontSize),
            nameof(AutoZoom), nameof(ManualZoomPercent), nameof(AnnotationMode), nameof(IsNoteMode), nameof(IsStatementMode), nameof(IsDeviceCommentMode) }) OnPropertyChanged(p);
        string? layoutError = restoreWorkspace?.Invoke(data.Workspace);
        // A layout restore error is reported but does not abort the open.
        if (layoutError is not null) engineeringDialogs?.ShowError("布局恢复", layoutError);
        UpdateZoomViewport(zoomViewportWidth, zoomScrollBarWidth);
        }
        finally { restoringProject = false; }
    }
}
