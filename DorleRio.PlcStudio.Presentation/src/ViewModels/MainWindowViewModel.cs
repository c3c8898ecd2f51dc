/*
 * Edits the three kinds of ladder annotation and provides the helpers that the automation (MCP)
 * side relies on. The annotation kinds are row statements, instruction notes and global device
 * comments. The commands built in InitializeAnnotations lead to SetAnnotationMode, EditAnnotation
 * or EditStatement, and those change the editor session's program or the DeviceComments
 * collection. Every change then goes through AnnotationChanged, which marks the project dirty,
 * refreshes the rows it must and re-runs any open search. The automation helpers work out a
 * content revision, match and replace text, read PLC registers and check project paths. The
 * command properties stay null until InitializeAnnotations has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public const int AutoZoomMinimumPercent = 50;
    public const int AutoZoomMaximumPercent = 200;
    public const double AutoZoomRightMargin = 8.0;
    private const int MaximumOutputEntries = 128000;

    private IEngineeringInteraction? engineeringDialogs;
    private string annotationMode = string.Empty;
    private bool automationEnabled;
    private bool automationBlankInstance;
    private Action? cancelAutomation;
    /// <summary>
    /// Starting text of the automation endpoint status, shown until something assigns
    /// AutomationEndpointStatus.
    /// </summary>
    private string automationEndpointStatus = "MCP 自动关闭；启动进程并发现第一个 Mutex 后自动开启";
    private string automationObservedContent = string.Empty;
    private string automationRevision = string.Empty;
    private ICommand? automationInfoCommand;
    private static readonly JsonSerializerOptions AutomationConfigJson = new() { WriteIndented = true };
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case are kept as separate entries; the
    /// queue beside it is kept separately from the dictionary.
    /// </summary>
    private readonly Dictionary<string, (string TargetKey, AutomationReply Reply)> automationReceipts = new(StringComparer.Ordinal);
    private readonly Queue<string> automationReceiptOrder = new();
    private string? wireMode;
    private LadderGridFragment? copiedRegion;
    private (double, double, double, double)? selectionRegion;
    private readonly HashSet<LadderGridCellViewModel> regionCells = new();
    private readonly HashSet<LadderDisplayRowViewModel> regionDisplayRows = new();
    private bool csvView;
    private string? csvText;
    private LadderGridProgram? csvOriginal;
    private CancellationTokenSource? clipboardDiagnostics;
    private int ladderFontPercent;
    private long labelRevision;
    private ICommand? globalLabelsCommand;
    private ICommand? localLabelsCommand;
    private readonly Dictionary<Guid, LadderGridEditorSession> programSessions = new();
    private readonly List<Guid> programOrder = new();
    private readonly List<Guid> executionOrder = new();
    private readonly Dictionary<Guid, ProgramUiState> programUiStates = new();
    private bool resettingProgramCatalog;
    private ICommand? exportExecutionCsvCommand;
    private ICommand? renameProgramCommand;
    private ICommand? importProgramCsvCommand;
    private ICommand? exportProgramCsvCommand;
    private ICommand? deleteProgramCommand;
    private ICommand? createProgramCommand;
    private readonly Dictionary<DiagnosticEntryViewModel, Guid> diagnosticPrograms = new();
    private IProjectRepository projectRepository;
    private IRecentProjectStore recentProjectStore;
    private ILastProjectStore lastProjectStore;
    private ProjectSnapshot? projectData;
    private string? projectPath;
    private string? projectFingerprint;
    private string? savedContentKey;
    private bool projectBusy;
    private bool restoringProject;
    private Func<WorkspaceData>? captureWorkspace;
    private Func<WorkspaceData, string?>? restoreWorkspace;
    private Action? commitWorkspaceEdits;
    private bool isSearchOpen;
    private bool isReplaceMode;
    private bool searchMatchCase;
    private bool searchWholeField;
    private string searchText = string.Empty;
    private string replaceText = string.Empty;
    private string searchStatus = string.Empty;
    private LadderSearchScope selectedSearchScope = LadderSearchScope.All[0];
    private LadderSearchResultViewModel? selectedSearchResult;
    private LadderGridProgram? searchProgramSnapshot;
    private string? searchCommentSnapshot;
    private bool searchPreviewReady;
    private bool searchResultsCurrent;
    private int searchGeneration;
    private readonly HashSet<LadderGridCellViewModel> searchHighlightedCells = new();
    private bool searchHistoryRestoring;
    private readonly List<SearchReplaceTransaction> searchUndoTransactions = new();
    private readonly List<SearchReplaceTransaction> searchRedoTransactions = new();
    private IVirtualPlcSession? virtualSession;
    private IVirtualCpuPanelService? virtualPanel;
    /// <summary>
    /// One undo stack and one redo stack of source text per program, keyed by the program's Guid.
    /// </summary>
    private readonly Dictionary<Guid, Stack<string>> stUndo = new();
    private readonly Dictionary<Guid, Stack<string>> stRedo = new();
    private bool stHistoryRestoring;
    private ICommand? insertStTemplateCommand;
    private readonly Dictionary<DiagnosticEntryViewModel, StDiagnostic> stDiagnosticLocations = new();
    private StDiagnostic? pendingStDiagnostic;
    private static readonly string? CurrentProductVersion = typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3);
    private Action? cancelUpdateDownload;
    private bool updateCancellationRequested;
    private bool isUpdateBusy;
    private bool isUpdateProgressVisible;
    private bool updateCanCancel;
    private int updateProgressPercent;
    private string updateProgressTitle = string.Empty;
    private string updateProgressDetail = string.Empty;
    private string updateProgressSize = string.Empty;
    private double[] columnWidths;
    private LadderGridEditorSession editor;
    private readonly ILadderCsvImportService csvImport;
    private readonly IPlcConnectionService? plcConnection;
    private readonly IPlcProgramTransferService? programTransfer;
    private readonly IPlcDiscoveryService? plcDiscovery;
    private readonly IProgramTransferDialogService programTransferDialogs;
    private bool importing;
    private Action? cancelImport;
    private int importGeneration;
    private int importPercent;
    private string importStage = string.Empty;
    private string diagnosticSummary = "尚未编译";
    private string documentTitle = string.Empty;
    private string editorMode = "编辑";
    private bool isDirty;
    private Guid? mnemonicEditingElementId;
    private bool continueMnemonicInput;
    private string mnemonicEditorCaption = MnemonicLadderEditor.SelectionCaption;
    private string mnemonicFeedback = MnemonicLadderEditor.Guidance;
    private string mnemonicInput = string.Empty;
    private InstructionLibraryEntry? selectedMnemonicSuggestion;
    private MnemonicInputMode selectedMnemonicInputMode = MnemonicInputMode.ReplaceElement;
    private string networkSummary = "当前程序 1 行 · 运行态 Cold";
    private string selectedAddress = "I0.00";
    private int selectedColumn;
    private string selectedComment = "光电检测";
    private Guid? selectedElementId;
    private LadderElementKind? selectedElementKind;
    private string selectedKind = "常开触点";
    private string selectedObjectTitle = "常开触点 · NO";
    private string selectedParameter = "真值 · I_Sensor (Local.Sensor)";
    private Guid selectedRowId;
    private LadderGridCellViewModel? activeCellEditor;
    private string selectionSummary = "未选择 · 左上角 D1,L0,C0";
    private string statusMessage = "打开试读工程；可从工具栏导入 .CSV";
    private double zoomScale = 1.0;
    private string zoomText = "100%";
    private bool autoZoom = true;
    private int manualZoomPercent = 100;
    private double zoomViewportWidth;
    private double zoomScrollBarWidth;
    private int zoomRevision;
    private CompilationResult? machineCompilation;
    private bool programProcessing;
    private static readonly char[] MnemonicSeparators = [' ', '\t'];
    private string instructionSearch = string.Empty;
    private double displayContentWidth;

    public DeviceCommentsViewModel DeviceComments { get; }
    public string AnnotationMode => annotationMode;
    public bool IsStatementMode => annotationMode == "statement";
    public bool IsNoteMode => annotationMode == "note";
    public bool IsDeviceCommentMode => annotationMode == "device";
    public ICommand ShowDeviceCommentsCommand { get; private set; } = null!;
    public ICommand ImportDeviceCommentsCommand { get; private set; } = null!;
    public ICommand ExportDeviceCommentsCommand { get; private set; } = null!;
    public ICommand StatementModeCommand { get; private set; } = null!;
    public ICommand NoteModeCommand { get; private set; } = null!;
    public ICommand DeviceCommentModeCommand { get; private set; } = null!;
    public event EventHandler? DeviceCommentsRequested;

    /// <summary>
    /// Every command here is disabled while an import runs, and CSV import/export is also disabled
    /// without a dialog service. Both CSV commands run inside ProjectOperationAsync and report
    /// failures through AnnotationError.
    /// </summary>
    private void InitializeAnnotations(DorleRio.PlcStudio.Application.Contracts.IEngineeringInteraction dialogs)
    {
        engineeringDialogs = dialogs;
        ShowDeviceCommentsCommand = new RelayCommand(_ => DeviceCommentsRequested?.Invoke(this, EventArgs.Empty), _ => !IsImporting);
        StatementModeCommand = new RelayCommand(_ => SetAnnotationMode("statement"), _ => !IsImporting);
        NoteModeCommand = new RelayCommand(_ => SetAnnotationMode("note"), _ => !IsImporting);
        DeviceCommentModeCommand = new RelayCommand(_ => SetAnnotationMode("device"), _ => !IsImporting);
        ImportDeviceCommentsCommand = new AsyncCommand(
            () => ProjectOperationAsync(_ => ImportDeviceCommentsAsync()),
            AnnotationError,
            () => !IsImporting && engineeringDialogs is not null);
        ExportDeviceCommentsCommand = new AsyncCommand(
            () => ProjectOperationAsync(_ => ExportDeviceCommentsAsync()),
            AnnotationError,
            () => !IsImporting && engineeringDialogs is not null);
        DeviceComments.Changed += (_, _) =>
        {
            // Device comment changes raised while search history is being restored are not
            // reported as new user edits.
            if (!searchHistoryRestoring)
                AnnotationChanged("已更新全局软元件注释", true);
        };
    }

    /// <summary>
    /// Toggles the mode: passing the active mode returns to plain grid editing, and passing any
    /// other mode switches to it. For example, "note" then "note" gives grid editing, and "note"
    /// then "device" gives device mode.
    /// </summary>
    public void SetAnnotationMode(string mode)
    {
        annotationMode = annotationMode == mode ? string.Empty : mode;
        // Any open cell editor is cancelled before the mode changes, so a half-typed cell value is
        // not applied under the new mode.
        CancelCellEditor();
        if (annotationMode.Length > 0)
        {
            // Entering an annotation mode turns both wire tools off, so a double-click edits the
            // annotation instead of drawing or erasing wires.
            IsWireWrite = false;
            IsWireErase = false;
        }
        OnPropertyChanged(nameof(AnnotationMode));
        OnPropertyChanged(nameof(IsStatementMode));
        OnPropertyChanged(nameof(IsNoteMode));
        OnPropertyChanged(nameof(IsDeviceCommentMode));
        StatusMessage = annotationMode switch
        {
            "statement" => "声明编辑：双击目标行；Esc 退出",
            "note" => "注解编辑：双击指令；Esc 退出",
            "device" => "软元件注释编辑：双击指令，选择地址；Esc 退出",
            _ => "网格编辑"
        };
    }

    /// <summary>
    /// Statement mode edits the clicked row even when the cell is empty. The other paths need an
    /// element in the cell: device mode edits a global comment, and any other mode, including none,
    /// edits the instruction note. Monitoring is stopped before any dialog opens.
    /// </summary>
    public void EditAnnotation(LadderGridCellViewModel cell)
    {
        if (engineeringDialogs is null || IsImporting) return;
        try
        {
            if (IsStatementMode)
            {
                EditStatement(cell.RowId);
                return;
            }
            if (cell.ElementId is not Guid id) return;
            CancelCellEditor();
            LadderMonitor.Stop("监控已停止 · 编辑注释");
            if (IsDeviceCommentMode)
            {
                // Only operands that DeviceCommentCsv.NormalizeAddress accepts are offered, and
                // duplicates are dropped. If no cell holds the element, First throws
                // InvalidOperationException, which the catch below reports.
                string[] operands = editor.Program.Rows.SelectMany(r => r.Cells)
                    .Select(c => c.Element).First(e => e?.ElementId == id)!.AllOperands
                    .Where(o => { try { DeviceCommentCsv.NormalizeAddress(o); return true; } catch (FormatException) { return false; } })
                    .Distinct().ToArray();
                if (operands.Length == 0)
                    return;
                // A single address is used directly; when there are several, the dialog lists them
                // all and suggests the first one.
                string? address = operands.Length == 1 ? operands[0] : engineeringDialogs.EditText("选择软元件地址：" + string.Join("、", operands), operands[0], false);
                // A null answer from the dialog ends the edit with no change.
                if (address is null)
                    return;
                // The dialog text can be anything, so it is normalized again; an invalid address
                // throws FormatException, which the catch reports.
                address = DeviceCommentCsv.NormalizeAddress(address);
                string? value = engineeringDialogs.EditText("软元件注释 · " + address, DeviceCommentCsv.Lookup(DeviceComments.Values, address), true);
                if (value is not null)
                {
                    // Comments are global by address, so every displayed row that uses this
                    // address is refreshed.
                    DeviceComments.SetComment(address, value);
                    DeviceComments.RefreshRows();
                }
                return;
            }
            string? text = engineeringDialogs.EditText("指令注解", cell.Comment, true);
            if (text is not null && text != cell.Comment)
            {
                // The previous program is kept so that AnnotationChanged can refresh only the rows
                // that changed.
                LadderGridProgram previous = editor.Program;
                editor.SetInstructionNote(id, text);
                AnnotationChanged("已修改指令注解", false, previous);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException) { AnnotationError(exception); }
    }

    /// <summary>
    /// An unknown row id, a cancelled dialog or unchanged text all leave the program as it is.
    /// </summary>
    public void EditStatement(Guid rowId)
    {
        if (engineeringDialogs is null || IsImporting) return;
        var row = editor.Program.Rows.FirstOrDefault(r => r.RowId == rowId);
        if (row is null) return;
        CancelCellEditor();
        LadderMonitor.Stop("监控已停止 · 编辑声明");
        string? text = engineeringDialogs.EditText("行间声明 · 每行一条，清空删除", row.Statement, true);
        if (text is not null && text != row.Statement)
        {
            LadderGridProgram previous = editor.Program;
            editor.SetStatement(rowId, text);
            AnnotationChanged("已修改行间声明", false, previous);
        }
    }

    /// <summary>
    /// Steps in order: clear the search/replace redo list (except while restoring), mark dirty,
    /// refresh the display, re-check the project for changes, re-query the commands, re-run the
    /// open search. Device-only changes redraw the display rows without rebuilding anything.
    /// Otherwise a row-level refresh against the previous program is tried, with a full workspace
    /// refresh used when there is no previous program or the row refresh returns false.
    /// </summary>
    private void AnnotationChanged(string message, bool deviceOnly = false, LadderGridProgram? previousProgram = null)
    {
        if (!searchHistoryRestoring)
            searchRedoTransactions.Clear();
        IsDirty = true;
        StatusMessage = message;
        if (deviceOnly)
            RefreshLadderDisplayRows(false);
        else if (previousProgram is null || !RefreshChangedIndependentRows(previousProgram))
            RefreshWorkspace();
        CheckProjectChanges();
        CommandManager.InvalidateRequerySuggested();
        RefreshSearchIfOpen();
    }

    /// <summary>
    /// The message always goes to the status bar; a dialog is shown only when a dialog service is
    /// present.
    /// </summary>
    private void AnnotationError(Exception error)
    {
        StatusMessage = error.Message;
        engineeringDialogs?.ShowError("注释", error.Message);
    }

    /// <summary>
    /// Reading the CSV is limited to 60 seconds, and a null result means nothing was read. An entry
    /// is a conflict only when its address already has a comment, the new text differs and the new
    /// text is not blank. For example, existing X0 "A" with imported X0 "B" is a conflict, but
    /// imported X0 "" is not. The confirmation shows at most 12 conflicts, and declining leaves the
    /// comments unchanged.
    /// </summary>
    private async Task ImportDeviceCommentsAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        string? text = await engineeringDialogs!.ReadCommentCsvAsync(timeout.Token).ConfigureAwait(true);
        if (text is null) return;
        var imported = DeviceCommentCsv.Parse(text);
        var conflicts = imported.Where(entry => DeviceComments.Values.TryGetValue(entry.Address, out string? old) && old != entry.Text && !string.IsNullOrWhiteSpace(entry.Text)).ToArray();
        string detail = string.Join("\n", conflicts.Take(12).Select(entry => $"{entry.Address}: {DeviceComments.Values[entry.Address]} → {entry.Text}"));
        if (!engineeringDialogs.Confirm("导入全局软元件注释", $"读取 {imported.Count} 条注释，覆盖 {conflicts.Length} 个冲突地址；保留其他地址，空内容不删除。\n{detail}"))
            return;
        DeviceComments.Merge(imported);
    }

    private async Task ExportDeviceCommentsAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Exports a snapshot of all comments under the project name; the status changes only when
        // the writer reports success.
        if (await engineeringDialogs!.WriteCommentCsvAsync(DeviceCommentCsv.Export(ProjectName, DeviceComments.Snapshot()), timeout.Token).ConfigureAwait(true))
            StatusMessage = "已导出全部全局软元件注释";
    }

    /// <summary>
    /// SetProperty returns false when the value is unchanged, so assigning the same value neither
    /// changes the status nor cancels anything. Turning automation off invokes the cancellation
    /// callback, if one is set.
    /// </summary>
    public bool AutomationEnabled
    {
        get => automationEnabled;
        set
        {
            if (!SetProperty(ref automationEnabled, value)) return;
            StatusMessage = value ? "AI/MCP 已启用 · 允许梯形图编辑和检查" : "AI/MCP 已暂停";
            if (!value) cancelAutomation?.Invoke();
        }
    }

    public string AutomationEndpointStatus { get => automationEndpointStatus; set => SetProperty(ref automationEndpointStatus, value); }
    /// <summary>
    /// Built once on first access. Serializing the executable path as a JSON string gives a quoted,
    /// escaped value that is also valid as a TOML string. The text is shown in an editable dialog
    /// so it can be copied, and the dialog's result is ignored.
    /// </summary>
    public ICommand AutomationInfoCommand => automationInfoCommand ??= new RelayCommand(_ =>
    {
        string mcp = Path.Combine(AppContext.BaseDirectory, "Mcp", "DorleRio.PlcStudio.Mcp.exe");
        string server = JsonSerializer.Serialize(new { mcpServers = new Dictionary<string, object?> { ["dorlerio-plc"] = new { command = mcp, args = Array.Empty<string>() } } }, AutomationConfigJson);
        string toml = "[mcp_servers.dorlerio-plc]\ncommand = " + JsonSerializer.Serialize(mcp) + "\ntool_timeout_sec = 180\n";
        engineeringDialogs?.EditText("AI / MCP 接入配置（可复制）", "在 Codex 或支持本地 MCP 的客户端添加 STDIO 服务。无需模型 API Key。\nCodex TOML：\n" + toml + "\nTRAE / 通用 JSON：\n" + server + "\n\n先调用 list_instances 选择当前工程。支持多程序管理、指定程序读取、ST源码、标签和注释批量编辑、编译检查及撤销重做。\n豆包普通客户端需有自定义本地 MCP 功能才可使用；豆包模型可通过支持 MCP 的客户端接入。\n虚拟 CPU 模拟、输入设置和步进扫描与物理 PLC 隔离；连接物理 PLC、寄存器写入、下载和 RUN/STOP 须在本软件弹出的目标确认中同意后才执行，属于非原子的外部操作。", true);
    });
    /// <summary>
    /// Marks this instance as an initial blank one, which IsCleanEmptyAutomationWorkspace requires
    /// before the workspace may be treated as discardable.
    /// </summary>
    public void AllowAutomationProjectCreation() => automationBlankInstance = true;

    /// <summary>
    /// The content key is taken with the active program and the workspace cleared, so switching
    /// programs or changing the layout keeps the revision the same. Any other content change
    /// produces a new random revision. Equal content returns the stored revision.
    /// </summary>
    private string GetAutomationRevision()
    {
        string content = ContentKey(CaptureProject() with { ActiveProgramId = null, Workspace = new() });
        if (automationObservedContent != content) { automationObservedContent = content; automationRevision = Guid.NewGuid().ToString("N"); }
        return automationRevision;
    }

    /// <summary>
    /// Example: offset 0, limit 50, total 120 gives 50; offset 70, limit 50, total 120 gives null,
    /// because 120 is not below 120.
    /// </summary>
    private static int? NextOffset(int offset, int limit, int total) => offset + limit < total ? offset + limit : null;

    /// <summary>
    /// Uses the regex when one is given; otherwise does a case-insensitive substring test.
    /// </summary>
    private static bool Matches(string value, string query, System.Text.RegularExpressions.Regex? regex)
        => regex is not null ? regex.IsMatch(value) : value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With a regex, the matches are counted and then all replaced. Without one, the code scans
    /// left to right, ignoring case, and copies the text between matches. For example, "AbcABC"
    /// with search "abc" and replacement "X" gives "XX" and count 2. When nothing matches, the
    /// original string is returned.
    /// </summary>
    private static string ReplaceMatches(string value, string search, string replacement, System.Text.RegularExpressions.Regex? regex, out int count)
    {
        if (regex is not null)
        {
            count = regex.Matches(value).Count;
            return count == 0 ? value : regex.Replace(value, replacement);
        }
        count = 0;
        int start = 0;
        System.Text.StringBuilder result = new();
        while (true)
        {
            int found = value.IndexOf(search, start, StringComparison.OrdinalIgnoreCase);
            if (found < 0) { result.Append(value, start, value.Length - start); break; }
            result.Append(value, start, found - start).Append(replacement);
            start = found + search.Length; count++;
        }
        return count == 0 ? value : result.ToString();
    }

    /// <summary>
    /// A missing connection service yields a failed result with no values rather than an exception.
    /// A virtual target starts the simulation first when it is not already active.
    /// </summary>
    private async Task<PlcReadResult> ReadOnlineAsync(AutomationArguments args, CancellationToken token)
    {
        if (plcConnection is null) return new PlcReadResult(OperationResult.Failure("connection_unavailable", "PLC连接服务未配置。"), Array.Empty<PlcRegisterValue>());
        if (args.Target == "virtual" && !SimulationActive) await EnsureVirtualSimulationAsync(token).ConfigureAwait(true);
        PlcValueFormat type = ParseValueType(args.ValueType);
        // Counts outside 1–256 become 1: count 0 or 300 reads one register, and count 16 reads
        // sixteen.
        return await plcConnection.ReadAsync(new PlcRegisterRequest(args.Address, args.Count is < 1 or > 256 ? 1 : args.Count, type), token).ConfigureAwait(true);
    }

    private static PlcValueFormat ParseValueType(string value)
    {
        // Parsing ignores case. Enum.IsDefined rejects numeric text such as "99", which TryParse
        // accepts even when no member has that value.
        if (!Enum.TryParse(value, true, out PlcValueFormat type) || !Enum.IsDefined(type)) throw new ArgumentException("valueType 不是支持的数据类型。");
        return type;
    }

    /// <summary>
    /// Maps a label type after normalization; null or any unlisted type is read as a signed word.
    /// </summary>
    private static PlcValueFormat WatchFormat(string? type) => DorleRio.PlcStudio.Ladder.LabelResolver.NormalizeType(type) switch
    {
        "BOOL" => PlcValueFormat.Bit,
        "DINT" or "REAL" => PlcValueFormat.SignedDoubleWord,
        "DWORD" => PlcValueFormat.UnsignedDoubleWord,
        _ => PlcValueFormat.SignedWord
    };

    /// <summary>
    /// Treats the first character as the area prefix and the rest as a decimal number: "D100" with
    /// offset 2 gives "D102". Addresses shorter than two characters, or with a non-numeric tail,
    /// are returned unchanged.
    /// </summary>
    private static string AddWordOffset(string address, int offset)
    {
        if (address.Length < 2 || !int.TryParse(address[1..], out int number)) return address;
        return address[0] + (number + offset).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null for the global scope and the resolved program's document id for local. Scope
    /// matching is ordinal, so "Global" is rejected.
    /// </summary>
    private Guid? AutomationLabelScope(AutomationArguments args)
    {
        if (string.Equals(args.Scope, "global", StringComparison.Ordinal)) return null;
        if (!string.Equals(args.Scope, "local", StringComparison.Ordinal)) throw new ArgumentException("scope 必须为 global 或 local。");
        if (string.IsNullOrWhiteSpace(args.DocumentId)) throw new ArgumentException("局部标签必须指定 documentId。");
        return AutomationProgram(args.DocumentId).DocumentId;
    }

    private bool IsCleanEmptyAutomationWorkspace()
    {
        // 这是应用程序的默认空白工作区，不是数据回退；同时要求没有磁盘路径和有效撤销历史，
        // 避免把已修改的项目、示例或空程序误判为可丢弃的初始实例。
        if (!automationBlankInstance || projectPath is not null || editor.CanUndo || editor.Program.Rows.Count != 1) return false;
        // A single row counts as blank only while at least one of its cells is empty.
        return editor.Program.Rows[0].Cells.Any(cell => cell.Element is null);
    }

    /// <summary>
    /// Only checks; nothing is created here. The trimmed name must have 1–100 characters. The
    /// description must be non-null, may be empty and may not exceed 2000 characters. The path must
    /// be absolute and end in .xtkj in any case. Its directory must exist, and an existing file is
    /// refused rather than overwritten.
    /// </summary>
    private static void ValidateNewProjectArguments(AutomationArguments args)
    {
        if (string.IsNullOrWhiteSpace(args.ProjectName) || args.ProjectName.Trim().Length > 100) throw new ArgumentException("工程名称应为 1–100 个字符。");
        if (args.ProjectDescription is null || args.ProjectDescription.Length > 2000) throw new ArgumentException("工程说明不能超过 2000 个字符。");
        if (string.IsNullOrWhiteSpace(args.ProjectPath) || !Path.IsPathFullyQualified(args.ProjectPath) || !args.ProjectPath.EndsWith(".xtkj", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("projectPath 必须是绝对 .xtkj 文件路径。");
        string path = Path.GetFullPath(args.ProjectPath);
        string? directory = Path.GetDirectoryName(path);
        if (directory is null || !Directory.Exists(directory)) throw new DirectoryNotFoundException("工程目标目录不存在。");
        if (File.Exists(path)) throw new IOException("目标工程文件已存在，不允许通过 MCP 覆盖。");
    }

    /// <summary>
    /// Applies the same path rules as for a new project, but requires the file to exist, and
    /// returns the normalized full path.
    /// </summary>
    private static string ValidateExistingProjectPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !path.EndsWith(".xtkj", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("projectPath 必须是绝对 .xtkj 文件路径。");
        string full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new FileNotFoundException("工程文件不存在。", full);
        return full;
    }
}
