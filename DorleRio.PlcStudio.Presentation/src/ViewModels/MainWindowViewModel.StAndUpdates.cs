/*
 * Handles structured text (ST) editing, compile-error reporting and CSV export, runs the in-app
 * update check, download and installer launch, and exposes the ladder grid display properties.
 * Each ST edit replaces the editor session with a copy of the program, pushes the previous text
 * onto a per-program undo stack and drops any machine compilation. ST errors become bottom-panel
 * entries that map back to their source error, and the first one is kept pending so
 * NavigateStDiagnostic can open that program once. An update check runs under a 20-second timeout,
 * and a download under a linked 3-minute or user cancellation. After the download the window is
 * asked to close before the installer starts, and the flags shared with CancelUpdate decide which
 * message a cancellation shows.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using DorleRio.PlcStudio.Ladder;
using Fx3uMachineCodeCompiler = DorleRio.PlcStudio.Compiler.Fx3uMachineCodeCompiler;
using CompilationResult = DorleRio.PlcStudio.Compiler.CompilationResult;
using CompilerDiagnostic = DorleRio.PlcStudio.Compiler.CompilerDiagnostic;
using DiagnosticSeverity = DorleRio.PlcStudio.Compiler.DiagnosticSeverity;
using System.Collections.Generic;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using LadderGridCell = DorleRio.PlcStudio.Ladder.LadderGridCell;
using LadderGridEditorSession = DorleRio.PlcStudio.Ladder.LadderGridEditorSession;
using LadderGridProgram = DorleRio.PlcStudio.Ladder.LadderGridProgram;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>表格梯形图及其工业应用工程文档。</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Turns ST errors into bottom-panel entries, a summary, a status line and an output entry. It
    /// returns a failed CompilationResult whose diagnostics carry the same location text, with a
    /// null second argument and an empty string.
    /// </summary>
    private CompilationResult ReportStDiagnostics(IEnumerable<StDiagnostic> errors)
    {
        // ST源码错误同时写入底栏
        var stErrors = errors.ToArray();
        // Cleared first so entries from an earlier run no longer resolve to stale errors.
        stDiagnosticLocations.Clear();
        DiagnosticEntries = new ObservableCollection<DiagnosticEntryViewModel>(stErrors.Select(error =>
        {
            var entry = new DiagnosticEntryViewModel("错误", "ST1001",
                $"{error.ProgramName} · 行{error.Line} 列{error.Column}", error.Message);
            // Keyed by entry instance so a selected bottom-panel entry can be traced back to its
            // ST error.
            stDiagnosticLocations[entry] = error;
            return entry;
        }));
        // Only the first error is kept for navigation; with no errors this becomes null and
        // navigation does nothing.
        pendingStDiagnostic = stErrors.FirstOrDefault();
        DiagnosticSummary = $"编译失败 · {stErrors.Length}个ST错误";
        StatusMessage = string.Join("；", DiagnosticEntries.Select(d => d.Location + "：" + d.Message));
        // DiagnosticEntries is a plain auto-property, so replacing the collection needs this
        // explicit notification.
        OnPropertyChanged(nameof(DiagnosticEntries));
        AddOutput("编译", StatusMessage, "错误");
        return new CompilationResult(stErrors.Select(e => new CompilerDiagnostic("ST1001", DiagnosticSeverity.Error,
            $"{e.ProgramName} · 行{e.Line} 列{e.Column}：{e.Message}")).ToArray(), null, string.Empty);
    }

    /// <summary>定位到最近一次ST编译错误所在的程序。</summary>
    private void NavigateStDiagnostic()
    {
        // Cleared before raising the event, so each reported failure navigates at most once and a
        // repeat call returns early.
        var diagnostic = pendingStDiagnostic;
        if (diagnostic is null) return;
        pendingStDiagnostic = null;
        // ProgramId is nullable; the program document is switched only when the error names one,
        // but StErrorRequested is raised either way.
        if (diagnostic.ProgramId is Guid programId) RequestProgramDocument(programId);
        StErrorRequested?.Invoke(this, diagnostic);
    }

    public IReadOnlyList<StProgramLocation> StLocations { get; private set; }

    public static IReadOnlyList<string> StKeywords { get; } =
        new[] { "当", "如果", "循环", "执行", "跳出", "继续", "返回", "真", "假", "且", "或", "非" };

    public string StSource
    {
        get => editor.Program.SourceText;
        set
        {
            // The unchanged-value check keeps a rebinding of the same text from pushing a
            // duplicate undo entry.
            if (!IsStProgram || IsImporting || value == editor.Program.SourceText) return;
            // The limit counts UTF-16 characters, and oversized text is rejected by throwing, not
            // truncated.
            if (value.Length > 1_048_576)
            {
                // UTF-16约为1,048,576字符；超出1MB时拒绝源码修改。
                throw new InvalidOperationException("ST源码不能超过1MB。");
            }

            // Undo and redo set this flag so restoring text neither records history nor clears the
            // redo stack.
            if (!stHistoryRestoring)
            {
                if (!stUndo.TryGetValue(ActiveProgramId, out var stack)) stUndo[ActiveProgramId] = stack = new();
                // Once a program's stack holds 100 entries it is emptied entirely before the next
                // push, so history restarts rather than dropping only the oldest entry.
                if (stack.Count >= 100) stack.Clear();
                stack.Push(editor.Program.SourceText);
                // A fresh edit invalidates every redo step for this program.
                if (stRedo.TryGetValue(ActiveProgramId, out var redoStack)) redoStack.Clear();
            }
            // EditProperty会清空Ladder行，ST分支使用with避免破坏梯形图网络。
            editor = new LadderGridEditorSession(editor.Program with
            {
                SourceText = value,
                // 源码改变后强制下次写入时重新分配GX Works2网络编号。
                IsNumberingCurrent = false
            });
            RememberActiveProgram();
            // Any compiled image belonged to the old text, so CompiledProgramImage and its hash
            // become null until the next compile.
            ClearMachineCompilation();
            IsDirty = true;
            DocumentTitle = ActiveProgramName + " [ST] *";
            OnPropertyChanged(nameof(StSource));
            // Undo and redo availability depend on the stacks just changed, so command CanExecute
            // is re-queried.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>按前缀合并关键字、可调用指令和当前程序可见标签的补全项。</summary>
    public IReadOnlyList<StCompletion> CompleteSt(string prefix)
    {
        // Keywords, callable instructions and labels are merged, sorted case-insensitively and
        // capped at 40. Labels are limited to globals plus those of the active program. When a
        // global and a local label share a name such as "Start" in any casing, grouping keeps the
        // local one, and its detail shows "局部".
        return StKeywords.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => new StCompletion(k, "ST关键字"))
            .Concat(StInstructionCatalog.All.Where(i => i.Callable && i.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(i => new StCompletion(i.Name, i.Signature)))
            .Concat(LabelDefinitions.Where(l => l.ProgramId is null || l.ProgramId == ActiveProgramId)
                .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.FirstOrDefault(l => l.ProgramId == ActiveProgramId) ?? g.First())
                .Where(l => l.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(l => new StCompletion(l.Name, $"{l.DataType} · {(l.ProgramId is null ? "全局" : "局部")} · {l.Comment}")))
            .OrderBy(c => c.Text, StringComparer.OrdinalIgnoreCase).Take(40).ToArray();
    }

    /// <summary>
    /// Undo and redo stacks are keyed by program id, so each ST program keeps its own history.
    /// </summary>
    private bool CanUndoSt => stUndo.TryGetValue(ActiveProgramId, out var s) && s.Count > 0;
    private bool CanRedoSt => stRedo.TryGetValue(ActiveProgramId, out var s) && s.Count > 0;
    /// <summary>
    /// One routine serves both directions: redo pops from the redo stack and saves the current text
    /// on the undo stack, and undo does the reverse.
    /// </summary>
    private void UndoSt(bool redo)
    {
        var source = redo ? stRedo : stUndo;
        var target = redo ? stUndo : stRedo;
        if (!source.TryGetValue(ActiveProgramId, out var from) || from.Count == 0) return;
        if (!target.TryGetValue(ActiveProgramId, out var to)) target[ActiveProgramId] = to = new();
        to.Push(StSource);
        // The flag is reset in finally so a throwing setter, such as the size limit, cannot leave
        // history recording disabled.
        stHistoryRestoring = true;
        try { StSource = from.Pop(); }
        finally { stHistoryRestoring = false; }
    }

    /// <summary>
    /// Raises the language-dependent properties together so bindings switching between the ladder
    /// and ST views refresh as one.
    /// </summary>
    private void NotifyStProgram()
    {
        foreach (var name in new[] { nameof(IsStProgram), nameof(IsLadderView), nameof(StSource), nameof(ActiveProgramLanguage) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Compiles the active ST program, checks that its ladder-equivalent instructions also pass the
    /// Fx3U machine-code compiler, then asks the CSV service to save the content.
    /// </summary>
    private async Task ExportStCsvAsync()
    {
        if (csvImport is null) return;
        if (IsImporting) return;
        // The backing field is set directly, and IsImporting has no notifier of its own, so the
        // change is raised by hand here and in finally.
        importing = true;
        OnPropertyChanged(nameof(IsImporting));
        try
        {
            var source = editor.Program;
            // Continuation stays on the UI thread because the code after the await sets bound
            // properties.
            var result = await CompileStProgramAsync(source, CancellationToken.None).ConfigureAwait(true);
            if (result.Diagnostic is { } diagnostic)
            {
                // The diagnostic is stamped with this program's id so the navigation in finally
                // can open it.
                ReportStDiagnostics(new[] { diagnostic with { ProgramId = source.DocumentId } });
                return;
            }
            var stc = result.Compilation!;
            // ST等价梯形图必须先过同一Fx3U PLC编码器，才能导出PLC可读CSV。
            var machine = Fx3uMachineCodeCompiler.Compile(stc.Csv.Instructions);
            if (!machine.Succeeded)
            {
                // Machine-code errors are joined into one FormatException so the catch below shows
                // them in the status bar.
                throw new FormatException(string.Join("；", machine.Diagnostics.Select(d => d.Message)));
            }
            // When SaveAsync returns false the status message is left unchanged.
            if (await csvImport.SaveAsync(stc.Csv.Content)) StatusMessage = "ST已导出为与梯形图相同的GX Works2七列CSV。";
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentException or IOException)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // Runs on success, early return and caught failure, so editing is always unblocked.
            importing = false;
            OnPropertyChanged(nameof(IsImporting));
            // 用户主动导出暴露的同一次诊断入口。
            NavigateStDiagnostic();
        }
    }

    // 软件更新
    public IAppUpdateService? AppUpdateService { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand CancelUpdateCommand { get; }
    public ICommand AboutCommand { get; }
    public string UpdateStatus { get; private set; }
    public event EventHandler? UpdateExitRequested;

    /// <summary>
    /// Commands are re-queried only when the busy value actually changes.
    /// </summary>
    public bool IsUpdateBusy
    {
        get => isUpdateBusy;
        private set { if (!SetProperty(ref isUpdateBusy, value, nameof(IsUpdateBusy))) return; CommandManager.InvalidateRequerySuggested(); }
    }

    public bool IsUpdateProgressVisible
    {
        get => isUpdateProgressVisible;
        private set => SetProperty(ref isUpdateProgressVisible, value, nameof(IsUpdateProgressVisible));
    }

    public bool UpdateCanCancel
    {
        get => updateCanCancel;
        private set { if (!SetProperty(ref updateCanCancel, value, nameof(UpdateCanCancel))) return; CommandManager.InvalidateRequerySuggested(); }
    }

    public int UpdateProgressPercent
    {
        get => updateProgressPercent;
        private set => SetProperty(ref updateProgressPercent, value, nameof(UpdateProgressPercent));
    }

    public string UpdateProgressTitle
    {
        get => updateProgressTitle;
        private set => SetProperty(ref updateProgressTitle, value, nameof(UpdateProgressTitle));
    }

    public string UpdateProgressDetail
    {
        get => updateProgressDetail;
        private set => SetProperty(ref updateProgressDetail, value, nameof(UpdateProgressDetail));
    }

    public string UpdateProgressSize
    {
        get => updateProgressSize;
        private set => SetProperty(ref updateProgressSize, value, nameof(UpdateProgressSize));
    }

    /// <summary>
    /// The non-interactive check skips the up-to-date and timeout dialogs, but a found update still
    /// shows the install confirmation.
    /// </summary>
    public Task CheckForUpdatesOnStartupAsync()
        => CheckForUpdatesAsync(interactive: false);

    private async Task CheckForUpdatesAsync(bool interactive)
    {
        // Guards against overlapping checks while one is running.
        if (AppUpdateService is null || IsUpdateBusy) return;
        IsUpdateBusy = true;
        UpdateStatus = "正在检查更新…"; OnPropertyChanged(nameof(UpdateStatus));
        try
        {
            // This 20-second limit covers only the version check, not the download.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var update = await AppUpdateService.CheckAsync(CurrentProductVersion, timeout.Token);
            if (update is null)
            {
                UpdateStatus = "当前已是最新版本"; OnPropertyChanged(nameof(UpdateStatus));
                if (interactive) engineeringDialogs?.ShowInformation("检查更新", $"当前版本 {CurrentProductVersion} 已是最新版本。");
                return;
            }

            var notes = string.IsNullOrWhiteSpace(update.Notes) ? "暂无发行说明。" : update.Notes;
            // With no dialog service the answer is false and the update is skipped.
            var install = engineeringDialogs?.Confirm("发现新版本",
                $"发现 DorleRio PLC Studio 新版本 {update.Version}。\n当前版本：{CurrentProductVersion}\n\n{notes}\n\n是否下载并安装？") ?? false;
            if (!install)
            {
                UpdateStatus = "已跳过此次更新"; OnPropertyChanged(nameof(UpdateStatus));
                return;
            }

            BeginUpdateProgress(update);
            using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            using var userCancellation = new CancellationTokenSource();
            // The Cancel delegate is stored so CancelUpdate can reach this token source; finally
            // clears it.
            cancelUpdateDownload = userCancellation.Cancel;
            // The download stops on whichever fires first, the 3-minute limit or the user's
            // cancel.
            using var downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(downloadTimeout.Token, userCancellation.Token);
            // Progress<long> is created on the UI thread, so its callbacks post back there before
            // touching bound properties.
            var progress = new Progress<long>(bytes => ReportUpdateProgress(bytes, update.SizeBytes));
            var installer = await AppUpdateService.DownloadAsync(update, progress, downloadCancellation.Token);
            UpdateCanCancel = false;
            UpdateProgressPercent = 100;
            UpdateProgressTitle = "更新包校验完成";
            UpdateProgressDetail = "正在保存工程并准备启动安装程序…";
            UpdateStatus = "更新包校验成功，准备退出并启动安装程序…"; OnPropertyChanged(nameof(UpdateStatus));
            // The progress panel is hidden before closing, because the close may prompt the user
            // to save.
            IsUpdateProgressVisible = false;

            // 用户在SaveAsAsync内对新工程取消另存为时必须保持当前窗口不变。
            if (!await RequestCloseAsync().ConfigureAwait(true))
            {
                // A declined close abandons the install, and the downloaded installer is not
                // launched.
                UpdateStatus = "已取消更新，当前工程仍保持打开"; OnPropertyChanged(nameof(UpdateStatus));
                return;
            }
            AppUpdateService.LaunchInstaller(installer);
            UpdateExitRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // The cause is inferred from state: the user flag means a deliberate cancel, a visible
            // progress panel means the download timed out, and otherwise the version check timed
            // out.
            if (updateCancellationRequested)
            {
                UpdateStatus = "更新下载已取消"; OnPropertyChanged(nameof(UpdateStatus));
            }
            else if (IsUpdateProgressVisible)
            {
                UpdateError(new TimeoutException("下载更新包超时，请检查网络后重试。"));
            }
            else
            {
                UpdateStatus = "更新检查超时"; OnPropertyChanged(nameof(UpdateStatus));
                if (interactive) engineeringDialogs?.ShowError("检查更新", "连接更新服务器超时，请检查网络后重试。");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or FormatException or InvalidOperationException)
        {
            // Only the listed exception types are caught; any other propagates after finally runs.
            UpdateError(ex);
        }
        finally
        {
            // Resets every shared update flag so a later check starts clean whatever path ended
            // this one.
            cancelUpdateDownload = null;
            updateCancellationRequested = false;
            IsUpdateProgressVisible = false;
            UpdateCanCancel = false;
            IsUpdateBusy = false;
        }
    }

    private void BeginUpdateProgress(AppUpdateInfo update)
    {
        UpdateProgressTitle = "正在下载 DorleRio PLC Studio " + update.Version;
        UpdateProgressDetail = "正在连接更新服务器…";
        UpdateProgressPercent = 0;
        UpdateProgressSize = "0 B / " + FormatByteSize(update.SizeBytes);
        UpdateCanCancel = true;
        // Reset here too so a flag left from an earlier attempt cannot turn a timeout into a
        // reported cancel.
        updateCancellationRequested = false;
        IsUpdateProgressVisible = true;
        UpdateStatus = "正在下载更新…"; OnPropertyChanged(nameof(UpdateStatus));
        CommandManager.InvalidateRequerySuggested();
    }

    private void ReportUpdateProgress(long downloadedBytes, long totalBytes)
    {
        // A non-positive total yields 0 instead of dividing by zero, and the clamp caps overshoot.
        // For example, 1,572,864 of 3,145,728 bytes gives 50 and "1.5 MB / 3.0 MB".
        UpdateProgressPercent = totalBytes <= 0 ? 0 : (int)Math.Clamp(downloadedBytes * 100L / totalBytes, 0L, 100L);
        UpdateProgressSize = FormatByteSize(downloadedBytes) + " / " + FormatByteSize(totalBytes);
        // With a total of zero or less, any byte count already shows the verification text.
        UpdateProgressDetail = downloadedBytes >= totalBytes ? "下载完成，正在校验文件完整性…" : "正在通过安全连接下载轻量更新包…";
        UpdateStatus = $"正在下载更新… {UpdateProgressPercent}%"; OnPropertyChanged(nameof(UpdateStatus));
    }

    private void CancelUpdate()
    {
        // Disabling cancel right away makes a second click do nothing.
        if (!UpdateCanCancel) return;
        // Set before cancelling so the OperationCanceledException handler reports a user cancel,
        // not a timeout.
        updateCancellationRequested = true;
        UpdateCanCancel = false;
        UpdateProgressDetail = "正在取消下载…";
        cancelUpdateDownload?.Invoke();
    }

    /// <summary>
    /// Under 1024 bytes shows whole bytes, under 1 MiB shows KB, and larger values show MB, each
    /// with one decimal in the current culture. For example, 1536 gives "1.5 KB" and 1023 gives
    /// "1,023 B".
    /// </summary>
    private static string FormatByteSize(long bytes) => bytes < 1024 * 1024
        ? bytes < 1024 ? $"{bytes:N0} B" : $"{bytes / 1024.0:N1} KB"
        : $"{bytes / 1024.0 / 1024.0:N1} MB";

    /// <summary>
    /// Used by both the timeout and failure paths, so it always shows a dialog whatever the
    /// interactive flag.
    /// </summary>
    private void UpdateError(Exception ex)
    {
        UpdateStatus = "更新失败：" + ex.Message; OnPropertyChanged(nameof(UpdateStatus));
        engineeringDialogs?.ShowError("软件更新", ex.Message);
    }

    private void ShowAbout()
    {
        engineeringDialogs?.ShowInformation("关于 DorleRio PLC Studio",
            "DorleRio PLC Studio\n版本：" + CurrentProductVersion + "\n通道：beta（内测）\n\n晨光自动化 PLC 工程、编程与诊断平台。");
    }

    // 表格梯形图展示
    public LadderMonitorViewModel LadderMonitor { get; }
    public ObservableCollection<LadderGridRowViewModel> GridRows { get; private set; }
    // Rung和Process交错展示。
    public ObservableCollection<object> LadderDisplayRows { get; private set; }
    public LadderViewportSpacerViewModel LadderViewportSpacer { get; }
    public ObservableCollection<OutputEntryViewModel> OutputEntries { get; private set; }
    public ObservableCollection<DiagnosticEntryViewModel> DiagnosticEntries { get; private set; }

    public bool IsImporting => importing || projectBusy; // 导入/保存/加载期间禁编辑，防覆盖与竞态
    public bool ProgramProcessing { get => programProcessing; private set => SetProperty(ref programProcessing, value, nameof(ProgramProcessing)); }
    /// <summary>
    /// These three read the held machine compilation and are null while none exists.
    /// </summary>
    public ReadOnlyMemory<byte>? CompiledProgramImage => machineCompilation?.ProgramImage;
    public string? CompiledProgramHash => machineCompilation?.InputHash;
    public string? CompiledProgramTarget => machineCompilation?.TargetDescriptor;
    public int ImportPercent { get => importPercent; private set => SetProperty(ref importPercent, value, nameof(ImportPercent)); }
    public string ImportStage { get => importStage; private set => SetProperty(ref importStage, value, nameof(ImportStage)); }
    public ICommand CancelImportCommand { get; }
    public ObservableCollection<LadderInstructionItemViewModel> InstructionItems { get; }
    public string InstructionSearch
    {
        get => instructionSearch;
        set
        {
            // Dependent lists are refreshed only when the search text really changes.
            if (!SetProperty(ref instructionSearch, value, nameof(InstructionSearch))) return;
            // 搜索文本变化立即同步指令表和搜索摘要。
            OnPropertyChanged(nameof(InstructionGroups));
            OnPropertyChanged(nameof(StInstructionItems));
            OnPropertyChanged(nameof(StLibraryGroups));
            OnPropertyChanged(nameof(InstructionSearchSummary));
        }
    }

    public IReadOnlyList<InstructionLibraryGroup> InstructionGroups => InstructionLibrary.Filter(InstructionSearch);
    /// <summary>
    /// InstructionGroups recomputes the filter on each read, so this summary filters again.
    /// </summary>
    public string InstructionSearchSummary => $"{InstructionGroups.Sum(group => group.Items.Count)} 条指令 · 选择后填写操作数";

    /// <summary>
    /// Scans every cell of every row on each read.
    /// </summary>
    public bool IsMnemonicEditorOpen => GridRows.Any(row => row.Cells.Any(cell => cell.IsInputOpen));
    public int MnemonicFocusRevision { get; private set; }
    public bool SelectAllMnemonic { get; private set; }

    /// <summary>
    /// Only the revision raises a change, so SelectAllMnemonic is set first to be current when
    /// listeners react; the counter rises on every call, so repeated requests still notify.
    /// </summary>
    private void RequestMnemonicFocus(bool selectAll)
    {
        SelectAllMnemonic = selectAll;
        MnemonicFocusRevision++;
        OnPropertyChanged(nameof(MnemonicFocusRevision));
    }

    // 连接与监控
    public ConnectionViewModel Connection { get; }
    public FreeWatchWorkspaceViewModel FreeWatch { get; }
    /// <summary>
    /// Falls back to the offline text when no connection view model exists.
    /// </summary>
    public string ConnectionStatus => Connection?.Status ?? "离线 · 未连接";

    // ByPass连线和加载开始/停止按钮的展示级命令
    public int ColumnCount => editor.Program.ColumnCount;
    /// <summary>
    /// Builds WrapColumns + 1 headers of equal width. For example, WrapColumns 9 and a content
    /// width of 1000 give 10 headers 100 wide.
    /// </summary>
    public LadderColumnHeader[] ColumnHeaders => Enumerable.Range(0, WrapColumns + 1)
        .Select(column => new LadderColumnHeader(column, displayContentWidth / (WrapColumns + 1))).ToArray();
    public double GutterWidth { get; private set; }
    /// <summary>
    /// The gutter is added to the content width so the grid spans both.
    /// </summary>
    public double GridWidth => GutterWidth + displayContentWidth;
    public ICommand AddVerticalWireCommand { get; }
    public ICommand LoadStartStopCommand { get; }
}
