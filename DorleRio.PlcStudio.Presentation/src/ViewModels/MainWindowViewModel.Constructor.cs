/*
 * Builds the main window's view model from its injected services, then makes its collections, the
 * 32-column ladder editor, its child view models and its commands, in that order. The child view
 * models are linked by delegates and events: the connection status, device comments and
 * batch-monitor writes all pass through handlers set up here. Most edit commands are disabled
 * while an import runs or the CSV view is shown. The Initialize* parts run only after every
 * command and collection exists, and the blank project is loaded last. A small row type holds one
 * CSV instruction and its editable text.
 */
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The composition constructor: every service the App registers. Collections and commands are
    /// set first, then the Initialize* parts, then the blank project every session starts from.
    /// </summary>
    public MainWindowViewModel(ILadderCsvImportService csvImport, IEngineeringInteraction dialogs, IProjectRepository repository,
        IAppUpdateService updates, IRecentProjectStore recent, ILastProjectStore last, IVirtualPlcSession session,
        IVirtualCpuPanelService panel, IPlcConnectionService plcConnection, IPlcProgramTransferService programTransfer,
        IPlcDiscoveryService plcDiscovery, IProgramTransferDialogService programTransferDialogs, ConnectionViewModel connection,
        FreeWatchWorkspaceViewModel freeWatch)
    {
        this.csvImport = csvImport;
        this.plcConnection = plcConnection;
        this.programTransfer = programTransfer;
        this.plcDiscovery = plcDiscovery;
        this.programTransferDialogs = programTransferDialogs;
        projectRepository = repository;
        recentProjectStore = recent;
        lastProjectStore = last;
        AppUpdateService = updates;
        Connection = connection;
        FreeWatch = freeWatch;
        UpdateStatus = string.Empty;
        StLocations = [];
        // Column widths and the empty editor grid both use 32 columns, so the two counts must be
        // changed together.
        columnWidths = Enumerable.Repeat(LadderVisualMetrics.CellWidth, 32).ToArray();
        // The editor must exist before the Undo and Redo commands are built, because their
        // can-execute checks read editor.CanUndo and editor.CanRedo.
        editor = new LadderGridEditorSession(LadderGridProgram.CreateEmpty(32));
        projectData = new ProjectSnapshot();
        GridRows = [];
        LadderDisplayRows = [];
        OutputEntries = [];
        DiagnosticEntries = [];
        CsvInstructions = [];
        LadderViewportSpacer = new LadderViewportSpacerViewModel();
        // The palette takes every kind declared up to Return, except BinaryArithmetic, so it
        // depends on the enum's declaration order.
        InstructionItems = new(Enum.GetValues<LadderElementKind>()
            .Where(kind => kind <= LadderElementKind.Return && kind != LadderElementKind.BinaryArithmetic)
            .Select(kind => new LadderInstructionItemViewModel(kind)));
        DeviceComments = new DeviceCommentsViewModel();
        // The monitor gets a lambda rather than a list, so each call reads LadderDisplayRows as it
        // is then and sees rows that replaced the earlier ones.
        LadderMonitor = new LadderMonitorViewModel(plcConnection, () => LadderDisplayRows.OfType<LadderDisplayRowViewModel>().SelectMany(row => row.Cells));
        // RegisterModify depends on both LadderMonitor and DeviceComments, so it must be created
        // after them.
        RegisterModify = new RegisterModifyViewModel(plcConnection, LadderMonitor, DeviceComments);
        connection.PropertyChanged += (_, e) =>
        {
            // Re-raises a Status change as a ConnectionStatus change so bindings to the forwarded
            // property refresh.
            if (e.PropertyName == nameof(ConnectionViewModel.Status)) OnPropertyChanged(nameof(ConnectionStatus));
        };
        // The batch monitor shows the project's device comments and follows their edits.
        FreeWatch.BatchMonitor.CommentLookup = address => DeviceCommentCsv.Lookup(DeviceComments.Values, address);
        DeviceComments.Changed += (_, _) => FreeWatch.BatchMonitor.RefreshComments();
        // Writing from the batch monitor connects with the current settings first.
        FreeWatch.BatchMonitor.EnsureConnectionAsync = connection.EnsureConnectedAsync;
        // A free-watch row may name a label; it is read and written at its allocated device.
        foreach (FreeWatchViewModel watch in FreeWatch.Watches) watch.OperandResolver = ResolveWatchOperand;

        // The command is disabled while an import runs, while an update is busy, or when no update
        // service was given.
        CheckForUpdatesCommand = new AsyncCommand(() => CheckForUpdatesAsync(true), UpdateError, () => !IsImporting && !IsUpdateBusy && AppUpdateService is not null);
        CancelUpdateCommand = new RelayCommand(_ => CancelUpdate(), _ => IsUpdateProgressVisible && UpdateCanCancel);
        AboutCommand = new RelayCommand(_ => ShowAbout());
        // Calls the stored cancel delegate and then shows the cancelling stage; the command can
        // run only while an import with such a delegate is below 100 percent.
        CancelImportCommand = new RelayCommand(_ => { cancelImport?.Invoke(); ImportStage = "正在取消导入…"; }, _ => IsImporting && cancelImport is not null && ImportPercent < 100);
        UndoCommand = new RelayCommand(_ =>
        {
            // ST programs use their own undo stack; UndoSt(false) undoes a step and UndoSt(true),
            // used by Redo, repeats one.
            if (IsStProgram) UndoSt(false); else Undo();
        }, _ => (IsStProgram ? CanUndoSt : editor.CanUndo) && !IsCsvView && !IsImporting);
        RedoCommand = new RelayCommand(_ =>
        {
            if (IsStProgram) UndoSt(true); else Redo();
        }, _ => (IsStProgram ? CanRedoSt : editor.CanRedo) && !IsCsvView && !IsImporting);
        AddRowCommand = new RelayCommand(_ => AddRow(), _ => !IsCsvView && !IsImporting);
        // Both names hold the same command instance, so they share one can-execute state.
        AddNetworkCommand = AddRowCommand;
        DeleteRowCommand = new RelayCommand(_ => DeleteRow(), _ => !IsCsvView && !IsImporting);
        CreateBranchDownCommand = new RelayCommand(_ => ExecuteEdit(CreateBranchDown), _ => !IsCsvView && !IsImporting);
        AddParallelBranchCommand = CreateBranchDownCommand;
        AddVerticalWireCommand = new RelayCommand(_ => ExecuteEdit(AddVerticalWire), _ => !IsCsvView && !IsImporting);
        LoadStartStopCommand = new RelayCommand(_ => CreateNewWorkspace(true), _ => !IsImporting);
        AddHorizontalWireCommand = new RelayCommand(_ => AddHorizontalWire(), _ => !IsCsvView && !IsImporting);
        RemoveHorizontalWireCommand = new RelayCommand(_ => RemoveHorizontalWire(), _ => !IsCsvView && !IsImporting);
        RemoveVerticalConnectionCommand = new RelayCommand(_ => RemoveVerticalConnection(), _ => !IsCsvView && !IsImporting);
        DeleteSelectionCommand = new RelayCommand(_ => DeleteSelection(), _ => !IsCsvView && !IsImporting);
        InsertInstructionCommand = new RelayCommand(parameter => ExecuteEdit(() => InsertInstruction(parameter)), _ => !IsCsvView && !IsImporting);
        // Has no can-execute check, so committing a mnemonic stays enabled even during an import
        // or in the CSV view.
        CommitMnemonicCommand = new RelayCommand(_ => ExecuteEdit(CommitMnemonic));
        OpenMnemonicEditorCommand = new RelayCommand(p => OpenCellEditor(p ?? FindSelectedCellViewModel()), _ => !IsCsvView && !IsImporting);
        PrepareInstructionCommand = new RelayCommand(p =>
        {
            // A symbol switch on the selected cell takes priority; otherwise the cell editor opens
            // and, only if it did open, is prefilled with the parameter text.
            if (TrySwitchSelectedSymbol(p as string)) return;
            OpenCellEditor(FindSelectedCellViewModel());
            if (IsMnemonicEditorOpen) { MnemonicInput = p as string ?? string.Empty; RequestMnemonicFocus(false); }
        });
        SelectGridCellCommand = new RelayCommand(SelectCell);
        SelectDiagnosticCommand = new RelayCommand(SelectDiagnostic);
        BuildCommand = new RelayCommand(_ => CompileWorkspace(), _ => !IsImporting && !IsCsvView);
        ClearOutputCommand = new RelayCommand(_ => ClearOutput());
        // Zoom in and out stop at zoomScale 1.6 and 0.6; for example, at 1.6 ZoomIn is disabled
        // while ZoomOut is still enabled.
        ZoomInCommand = new RelayCommand(_ => ChangeZoom(10), _ => zoomScale < 1.6);
        ZoomOutCommand = new RelayCommand(_ => ChangeZoom(-10), _ => zoomScale > 0.6);
        ResetZoomCommand = new RelayCommand(_ => SetZoom(100));
        ConnectCommand = new RelayCommand(_ => connection.OpenSettings());
        // Disconnect, Run and Stop reuse the connection view model's own command objects, so their
        // state comes from that view model.
        DisconnectCommand = connection.DisconnectCommand;
        RunCommand = connection.RunCommand;
        StopCommand = connection.StopCommand;
        ReadProgramCommand = new AsyncCommand(OpenProgramRead, ProjectError, () => !IsImporting);
        DownloadProgramCommand = new AsyncCommand(OpenProgramDownload, ProjectError, () => !IsImporting);

        // The Initialize* parts run after the collections and commands they may use are set.
        InitializeAnnotations(dialogs);
        InitializeSimulation(session, panel);
        InitializeProjectCommands(repository, recent);
        InitializeLastProjectMemory(last);
        InitializeSearch();
        InitializeRegisterModifyCommand();
        InitializeAdvancedEditing();

        PropertyChanged += (_, e) =>
        {
            // When an import ends, ProgramProcessing is cleared; when an import starts or the CSV
            // view opens, the ladder monitor is stopped.
            if (e.PropertyName == nameof(IsImporting) && !IsImporting) ProgramProcessing = false;
            if ((e.PropertyName == nameof(IsImporting) && IsImporting) || (e.PropertyName == nameof(IsCsvView) && IsCsvView)) LadderMonitor.Stop("监控已停止 · 工作区切换");
        };
        // The handler above is attached first, so the property changes raised while resetting pass
        // through it.
        ResetToBlankProject();
    }
}

/// <summary>
/// One row of an imported CSV program: sequence, step and statement are fixed, and only the
/// instruction text can be edited.
/// </summary>
public sealed class CsvInstructionRowViewModel(
    int sequence,
    int step,
    string statement,
    string instruction) : ObservableObject
{
    private string instructionText = instruction;

    public int Sequence { get; } = sequence;
    public int Step { get; } = step;
    public string Statement { get; } = statement;
    /// <summary>
    /// Keeps the imported text unchanged, so an edit can be compared with it.
    /// </summary>
    public string OriginalInstruction { get; } = instruction;
    /// <summary>
    /// SetProperty raises change notification, so edits show in bound views.
    /// </summary>
    public string Instruction { get => instructionText; set => SetProperty(ref instructionText, value); }
}
