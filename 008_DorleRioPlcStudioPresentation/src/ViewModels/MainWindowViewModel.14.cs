using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public MainWindowViewModel(ConnectionViewModel? connection, IVirtualPlcSession? session, IVirtualCpuPanelService? panel)
    {
        if (connection is not null)
        {
            connection.PropertyChanged += (_, e) =>
            {
                // The window's own connection status is raised again here whenever the
                // connection's status changes, so bindings to it update.
                if (e.PropertyName == nameof(ConnectionViewModel.Status)) OnPropertyChanged(nameof(ConnectionStatus));
            };
        }
        FreeWatch.PropertyChanged += (_, e) =>
        {
            // Changing the watch comment reloads the comments shown by the batch monitor, so both
            // panels show the same text.
            if (e.PropertyName == nameof(FreeWatchPanelViewModel.WatchComment)) FreeWatch.BatchMonitor.RefreshComments();
        };

        CheckForUpdatesCommand = new AsyncCommand(() => CheckForUpdatesAsync(true), () => !IsImporting && !IsUpdateBusy && AppUpdateService is not null);
        CancelUpdateCommand = new RelayCommand(_ => CancelUpdate());
        CancelUpdateActionCommand = new RelayCommand(_ => CancelUpdate(), _ => IsUpdateProgressVisible && UpdateCanCancel);
        ShowAboutCommand = new RelayCommand(_ => ShowAbout());
        // Cancel is offered only while an import runs, a cancel hook exists and progress is below
        // 100; at 100 the import is treated as finished. The stage text changes at once, before
        // the import reacts.
        CancelImportCommand = new RelayCommand(_ => { cancelImport?.Invoke(); ImportStage = "正在取消导入…"; }, _ => IsImporting && cancelImport is not null && ImportPercent < 100);
        UndoCommand = new RelayCommand(_ =>
        {
            // Structured-text programs keep their own undo history, separate from the ladder
            // editor's, so both the action and its enabled check pick the history by program kind.
            if (IsStProgram) UndoSt(false); else Undo();
        }, _ => (IsStProgram ? CanUndoSt : editor.CanUndo) && !IsCsvView && !IsImporting);
        RedoCommand = new RelayCommand(_ =>
        {
            if (IsStProgram) UndoSt(true); else Redo();
        }, _ => (IsStProgram ? CanRedoSt : editor.CanRedo) && !IsCsvView && !IsImporting);
        AddRowCommand = new RelayCommand(_ => AddRow(), _ => !IsCsvView && !IsImporting);
        DeleteRowCommand = new RelayCommand(_ => DeleteRow(), _ => !IsCsvView && !IsImporting);
        BranchCommand = new RelayCommand(_ => ExecuteEdit(CreateBranchDown), _ => !IsCsvView && !IsImporting);
        VerticalWireCommand = new RelayCommand(_ => ExecuteEdit(AddVerticalWire), _ => !IsCsvView && !IsImporting);
        NewWorkspaceCommand = new RelayCommand(_ => CreateNewWorkspace(true), _ => !IsImporting);
        AddWireCommand = new RelayCommand(_ => AddHorizontalWire(), _ => !IsCsvView && !IsImporting);
        RemoveWireCommand = new RelayCommand(_ => RemoveHorizontalWire(), _ => !IsCsvView && !IsImporting);
        RemoveVerticalWireCommand = new RelayCommand(_ => RemoveVerticalConnection(), _ => !IsCsvView && !IsImporting);
        DeleteSelectionCommand = new RelayCommand(_ => DeleteSelection(), _ => !IsCsvView && !IsImporting);
        InsertInstructionCommand = new RelayCommand(parameter => ExecuteEdit(() => InsertInstruction(parameter)), _ => !IsCsvView && !IsImporting);
        CommitInstructionCommand = new RelayCommand(_ => ExecuteEdit(CommitMnemonic));
        SelectSymbolCommand = new RelayCommand(p =>
        {
            // When the symbol switch succeeds, the cell editor is left closed. Otherwise the
            // editor opens and a non-string parameter fills the mnemonic box with an empty string.
            if (TrySwitchSelectedSymbol(p as string)) return;
            OpenCellEditor(FindSelectedCellViewModel());
            if (IsMnemonicEditorOpen) { MnemonicInput = p as string ?? string.Empty; RequestMnemonicFocus(false); }
        });
        CompileCommand = new RelayCommand(_ => CompileWorkspace(), _ => !IsImporting && !IsCsvView);
        ClearOutputCommand = new RelayCommand(_ => ClearOutput());
        // Zoom changes in steps of 10 percent. Zoom in is offered only below a scale of 1.6 and
        // zoom out only above 0.6.
        ZoomInCommand = new RelayCommand(_ => ChangeZoom(10), _ => zoomScale < 1.6);
        ZoomOutCommand = new RelayCommand(_ => ChangeZoom(-10), _ => zoomScale > 0.6);
        ZoomResetCommand = new RelayCommand(_ => SetZoom(100));
        StartSimulationCommand = new AsyncCommand(() => SimulateAsync(false), () => session is not null && panel is not null && !IsImporting);
        EndSimulationCommand = new AsyncCommand(() => SimulateAsync(true), () => session is not null && panel is not null && !IsImporting);
        ConfigureConnectionCommand = new RelayCommand(_ => connection?.OpenSettings(), _ => connection is not null);
        DownloadProgramCommand = new AsyncCommand(DownloadProgramAsync, () => !IsImporting && plcConnection is not null && programTransfer is not null && programTransferDialogs is not null);
        UploadProgramCommand = new AsyncCommand(UploadProgramAsync, () => !IsImporting && plcConnection is not null && programTransfer is not null && programTransferDialogs is not null);

        PropertyChanged += (_, e) =>
        {
            // The processing flag is cleared only when importing turns off, so it stays set for
            // the whole import however it ends.
            if (e.PropertyName == nameof(IsImporting) && !IsImporting) ProgramProcessing = false;
            // Any switch into importing or into the spreadsheet view stops ladder monitoring, so
            // monitoring never keeps running against a workspace that is being replaced or hidden.
            if ((e.PropertyName == nameof(IsImporting) && IsImporting) || (e.PropertyName == nameof(IsCsvView) && IsCsvView)) LadderMonitor.Stop("监控已停止 · 工作区切换");
        };
    }
}

/// <summary>
/// One instruction line from an imported spreadsheet listing. Only the instruction text can be
/// edited. The text it was loaded with is kept apart, so an edit never changes the original value.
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
    public string OriginalInstruction { get; } = instruction;
    public string Instruction { get => instructionText; set => SetProperty(ref instructionText, value); }
}
