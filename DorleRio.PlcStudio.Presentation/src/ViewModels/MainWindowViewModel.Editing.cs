/*
 * Turns editing commands into changes on the shared `editor` session and on the selection fields
 * `selectedRowId`, `selectedColumn`, `selectedElementId` and `selectedElementKind`. The commands
 * cover new workspace, PLC read and download, undo/redo, rows, wires, instruction insertion,
 * mnemonic entry, cell selection and diagnostic navigation. Most edits capture `editor.Program`
 * before changing it and hand that snapshot to MarkChanged. MarkChanged drops compiled machine
 * code, marks the document dirty and redraws only the changed rows when it can, otherwise the
 * whole workspace. Edits built on a LadderGridEditorSession go through CommitDisplayEdit before
 * the selection is updated and MarkChanged runs.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public event EventHandler? DisplayLayoutChanging;
    public event EventHandler? DisplayLayoutChanged;
    public event EventHandler? CsvImportScrollResetRequested;

    /// <summary>
    /// These command properties are get-only auto-properties, so they can only be assigned from a
    /// constructor of this partial class.
    /// </summary>
    public ICommand DisconnectCommand
    {
        get;
    }
    public ICommand ReadProgramCommand
    {
        get;
    }
    public ICommand DownloadProgramCommand
    {
        get;
    }
    public ICommand RunCommand
    {
        get;
    }
    public ICommand StopCommand
    {
        get;
    }

    /// <summary>
    /// Does nothing for an ST program. It replaces the editor with an empty grid, or a start/stop
    /// sample when loadSample is true, both sized to ColumnCount. The current DocumentId and Name
    /// are carried over, so the document keeps its identity while its content is reset.
    /// </summary>
    private void CreateNewWorkspace(bool loadSample = false)
    {
        if (IsStProgram)
        {
            return;
        }
        SetCsvView(false);
        csvOriginal = null;
        editor = new((loadSample ? LadderGridProgram.CreateStartStop(ColumnCount) : LadderGridProgram.CreateEmpty(ColumnCount)) with { DocumentId = editor.Program.DocumentId, Name = editor.Program.Name });
        ResetSearchForNewProgram();
        WrapColumns = 11;
        OnPropertyChanged(nameof(WrapColumns));
        ClearMachineCompilation();
        // The selection is reset to column 0 of the first row with no element, so no element id
        // from the discarded program survives.
        selectedRowId = editor.Program.Rows[0].RowId;
        selectedColumn = 0;
        selectedElementId = null;
        selectedElementKind = null;
        // The new grid counts as the clean baseline, so the dirty flag is cleared here, unlike
        // after a PLC read.
        IsDirty = false;
        DocumentTitle = ActiveProgramName + " [梯形图]";
        RefreshWorkspace();
        RefreshDiagnostics();
        StatusMessage = "已创建新的网格工程";
    }

    /// <summary>
    /// Refused for ST programs, because machine code read back from the PLC cannot be turned into
    /// ST source. The flow stops monitoring, checks that the transfer services exist, makes sure
    /// the connection is up and shows the read dialog. It then asks to confirm replacing the main
    /// program before any editor state is touched.
    /// </summary>
    private async Task OpenProgramRead()
    {
        if (IsStProgram)
        { StatusMessage = "PLC读回的机器码不能还原ST源码，请选择梯形图程序接收。"; return; }
        LadderMonitor.Stop("监控已停止 · 读取程序");
        if (plcConnection is null || programTransfer is null || programTransferDialogs is null)
        {
            ReportPlannedAction("PLC", "程序传输服务未配置。", "错误");
            return;
        }
        if (Connection is not null && !await Connection.EnsureConnectedAsync().ConfigureAwait(true))
        {
            return;
        }
        var viewModel = new ProgramReadViewModel(plcConnection, programTransfer, ColumnCount);
        if (!programTransferDialogs.ShowRead(viewModel) || viewModel.ImportedProgram is null)
        {
            return;
        }
        // Only exceptions accepted by IsProjectException are caught and reported; any other
        // exception propagates out of this async method. The two-minute token covers only the
        // replacement confirmation.
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            if (!await ConfirmMainReplacementAsync(timeout.Token).ConfigureAwait(true))
            {
                return;
            }
        }
        catch (Exception exception) when (IsProjectException(exception))
        {
            ProjectError(exception);
            return;
        }
        SetCsvView(false);
        csvOriginal = null;
        // The read program is installed under the current DocumentId and Name, so it replaces the
        // content of the open document rather than creating a new one.
        editor = PrepareEditor(viewModel.ImportedProgram.Program with { DocumentId = editor.Program.DocumentId, Name = editor.Program.Name });
        ResetSearchForNewProgram();
        // 将 PLC 读回的逻辑按其指令宽度重排为“换行”显示。
        WrapColumns = LadderWrappedLayout.ChooseColumns(editor.Program, LadderTextScale);
        OnPropertyChanged(nameof(WrapColumns));
        ClearMachineCompilation();
        selectedRowId = editor.Program.Rows[0].RowId;
        selectedColumn = 0;
        selectedElementId = null;
        selectedElementKind = null;
        // The read result differs from what is saved on disk, so the document is marked dirty.
        IsDirty = true;
        DocumentTitle = ActiveProgramName + " [PLC读取]";
        RefreshWorkspace();
        RefreshDiagnostics();
        ReportPlannedAction("PLC", $"已载入 PLC 读取结果：{viewModel.ReadSummary}。", "信息");
    }

    /// <summary>
    /// Returns silently while importing or when any transfer service is missing. Compilation
    /// happens before monitoring is stopped, so a failed or cancelled compile leaves the monitor
    /// running and the dialog unopened.
    /// </summary>
    private async Task OpenProgramDownload()
    {
        if (IsImporting || plcConnection is null || programTransfer is null || programTransferDialogs is null)
        {
            return;
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var compilation = await EnsureCurrentCompilationAsync("下载", timeout.Token).ConfigureAwait(true);
        if (compilation is null)
        {
            return;
        }
        LadderMonitor.Stop("监控已停止 · 下载程序");
        if (Connection is not null && !await Connection.EnsureConnectedAsync().ConfigureAwait(true))
        {
            return;
        }
        // The download view model receives the already-finished compilation; its delegate only
        // honours cancellation and never recompiles. `using` disposes the view model once the
        // dialog returns.
        using var viewModel = new ProgramDownloadViewModel(plcConnection, programTransfer, token =>
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(compilation);
        })
        {
            AutoStart = true
        };
        programTransferDialogs.ShowDownload(viewModel);
    }

    /// <summary>
    /// A pending search-replace transaction is undone first and consumes the keystroke. Otherwise
    /// the program before undo is compared with the result. If only annotations differ (SameLogic),
    /// it is reported as an annotation change, so the grid edit path in MarkChanged is not run.
    /// </summary>
    private void Undo()
    {
        if (TryUndoSearchReplacement())
        {
            return;
        }
        var previous = editor.Program;
        if (editor.Undo())
        {
            if (LadderGridEditorSession.SameLogic(previous, editor.Program))
            {
                AnnotationChanged("已撤销注释编辑", false, previous);
                return;
            }
            MarkChanged("已撤销上一步网格编辑", previousProgram: previous);
        }
    }

    /// <summary>
    /// Mirrors Undo: search replacements are redone first, and an annotation-only redo goes through
    /// AnnotationChanged instead of MarkChanged.
    /// </summary>
    private void Redo()
    {
        if (TryRedoSearchReplacement())
        {
            return;
        }
        var previous = editor.Program;
        if (editor.Redo())
        {
            if (LadderGridEditorSession.SameLogic(previous, editor.Program))
            {
                AnnotationChanged("已重做注释编辑", false, previous);
                return;
            }
            MarkChanged("已重做网格编辑", previousProgram: previous);
        }
    }

    /// <summary>
    /// Inserts a blank rung above the selected row and moves the selection to column 0 of that new
    /// row.
    /// </summary>
    private void AddRow()
    {
        if (IsStProgram)
        {
            return;
        }

        var previous = editor.Program;
        var row = editor.AddRowBefore(selectedRowId);
        selectedRowId = row.RowId;
        selectedColumn = 0;
        selectedElementId = null;
        MarkChanged("已在选中行上方插入空白梯级行", previousProgram: previous);
    }

    /// <summary>
    /// The index is read before removal and clamped into the shrunken row list afterwards. For
    /// example, deleting index 4 of 5 rows leaves 4 rows, and Clamp(4, 0, 3) selects index 3, the
    /// new last row. A false result from RemoveRow is reported as the fixed END row.
    /// </summary>
    private void DeleteRow()
    {
        if (IsStProgram)
        {
            return;
        }

        var previous = editor.Program;
        var selectedIndex = IndexOfSelectedRow();
        if (!editor.RemoveRow(selectedRowId))
        {
            ReportPlannedAction("编辑", "END 是固定结束行，不能删除。", "提醒");
            return;
        }

        selectedRowId = editor.Program.Rows[Math.Clamp(selectedIndex, 0, editor.Program.Rows.Count - 1)].RowId;
        selectedColumn = 0;
        selectedElementId = null;
        MarkChanged("已删除当前梯级行", previousProgram: previous);
    }

    /// <summary>
    /// The selection moves to the row returned by CreateBranchDown. No previous snapshot is passed,
    /// so MarkChanged redraws the whole workspace.
    /// </summary>
    private void CreateBranchDown()
    {
        var row = editor.CreateBranchDown(selectedRowId, selectedColumn);
        selectedRowId = row.RowId;
        selectedElementId = null;
        MarkChanged($"已在第 {selectedColumn} 列元件两端创建局部分支；请填写下方条件");
    }

    /// <summary>
    /// The source row index is captured before the edit. After success, the display cell one row
    /// lower in the same column is selected if one is shown.
    /// </summary>
    private void AddVerticalWire()
    {
        var sourceRow = IndexOfSelectedRow();
        var column = selectedColumn;
        if (!editor.AddVerticalDown(selectedRowId, column))
        {
            return;
        }

        MarkChanged("已添加左边界竖线");
        var destination = FindDisplayCell(sourceRow + 1, column);
        if (destination is not null)
        {
            SelectCell(destination);
        }
    }

    /// <summary>
    /// The next column is computed before the edit from the selected cell's displayed span,
    /// defaulting to 1. A cell at column 3 spanning 2 gives column 5.
    /// </summary>
    private void AddHorizontalWire()
    {
        var previous = editor.Program;
        var sourceRow = IndexOfSelectedRow();
        var nextColumn = selectedColumn + (FindSelectedCellViewModel()?.Span ?? 1);
        if (!editor.AddHorizontalWire(selectedRowId, selectedColumn))
        {
            return;
        }

        selectedElementId = null;
        selectedElementKind = null;
        MarkChanged("已改为横线", previousProgram: previous);
        // 横线成功后选中紧跟的空格单元格，便于立即输入下一个元件
        var destination = FindDisplayCell(sourceRow, nextColumn);
        if (destination is not null)
        {
            SelectCell(destination);
        }
        else
        {
            NavigateCell(0, 1);
        }
    }


    /// <summary>用新的基础指令替换当前已有元件，并保留元件编号与注解。</summary>
    private bool TrySwitchSelectedSymbol(string input)
    {
        // Only a bare mnemonic is accepted. Input that is empty after trimming, or that contains a
        // space (an operand), returns false, and so does a call with no selected element.
        var raw = input?.Trim().ToUpperInvariant() ?? "";
        var previous = FindSelectedElement();
        if (previous is null || raw.Length == 0 || raw.Contains(' '))
        {
            return false;
        }

        // 只改助记符和操作数，沿用原元件编号。
        var normalized = raw switch
        {
            "AND" or "ANI" or "LD" or "LDI" or "LDP" or "LDF" or "ANDP" or "ANDF" or "OUT" or "SET" or "RST" => raw + " " + previous.Operand,
            "MEP" or "MEF" or "INV" => raw,
            _ => ""
        };
        // A comparison mnemonic typed over a contact or coil reuses every operand of the old
        // element, joined with spaces.
        if (normalized.Length == 0 && previous.Kind is LadderElementKind.NormallyOpenContact or LadderElementKind.Coil
            && LadderOperand.TryComparisonMnemonic(raw, out _, out _, out _))
        {
            normalized = raw + " " + string.Join(' ', previous.AllOperands);
        }
        if (normalized.Length == 0)
        {
            return false;
        }
        // The old comment is copied onto the parsed instruction, and the old ElementId is passed
        // to CommitMnemonic, so numbering and annotation stay attached. For example, typing "ani"
        // over "LD X0" commits "ANI X0".
        var parsed = ParseEditorInstruction(normalized) with { Comment = previous.Comment };
        if (!parsed.Succeeded)
        {
            return false;
        }

        // The edit runs through ExecuteEdit, so an InvalidOperationException or ArgumentException
        // from the session becomes user feedback rather than propagating.
        ExecuteEdit(() =>
        {
            var previousProgram = editor.Program;
            var session = new LadderGridEditorSession(editor.Program);
            var (_, cell) = session.CommitMnemonic(
                selectedRowId, selectedColumn, parsed, previous.ElementId);
            CommitDisplayEdit(session);
            selectedColumn = cell.Column;
            selectedElementId = cell.Element?.ElementId;
            selectedElementKind = cell.Element?.Kind;
            MarkChanged("已切换元件符号", previousProgram: previousProgram);
        });
        return true;
    }

    private void RemoveHorizontalWire()
    {
        var previous = editor.Program;
        // A false result means the cell holds an element, which must be deleted before its wire.
        if (editor.RemoveHorizontalWire(selectedRowId, selectedColumn))
        {
            MarkChanged("已删除水平连接线", previousProgram: previous);
        }
        else
        {
            ReportPlannedAction("编辑", "包含元件的单元格不能只删除导线，请先删除元件。", "提醒");
        }
    }

    private void RemoveVerticalConnection()
    {
        // No previous snapshot is passed, so a successful removal refreshes the whole workspace.
        if (editor.RemoveVerticalDown(selectedRowId, selectedColumn))
        {
            MarkChanged("已删除向下连接线");
        }
    }

    /// <summary>
    /// A rectangular region takes priority over the single-cell selection. Otherwise a selected
    /// element is cleared, and a cell with no element has its horizontal wire removed.
    /// </summary>
    private void DeleteSelection()
    {
        if (selectionRegion is not null)
        {
            // 多格矩形选区：清空区域内容。
            ExecuteEdit(DeleteSelectedRegion);
            return;
        }

        if (selectedElementId is not null)
        {
            var previous = editor.Program;
            // If ClearInstruction fails on a non-END element, nothing is reported.
            if (editor.ClearInstruction(selectedRowId, selectedColumn))
            {
                selectedElementId = null;
                selectedElementKind = null;
                MarkChanged("已删除当前单元格指令", previousProgram: previous);
            }
            else if (selectedElementKind == LadderElementKind.End)
            {
                ReportPlannedAction("编辑", "END 是固定结束指令，不能删除。", "提醒");
            }
        }
        else
        {
            RemoveHorizontalWire();
        }
    }

    private void InsertInstruction(object? parameter)
    {
        // The instruction kind may arrive as a palette item, an enum value, or an enum name
        // string. Anything else is ignored.
        LadderElementKind? kind = parameter switch
        {
            LadderInstructionItemViewModel item => item.Kind,
            LadderElementKind value => value,
            string text when Enum.TryParse<LadderElementKind>(text, out var parsed) => parsed,
            _ => null
        };
        if (kind is null)
        {
            return;
        }

        var (operand, parameter2) = LadderInstructionDefaults.For(kind.Value);
        // 已有元件时沿用其操作数。
        var existing = FindSelectedElement();
        // `kind is A or B` binds before `&&`, so the existing operand is reused only when the new
        // kind is a normally open contact or a coil. Other kinds keep their default operand.
        if (existing is not null && kind is LadderElementKind.NormallyOpenContact or LadderElementKind.Coil)
        {
            operand = existing.Operand;
        }

        var previous = editor.Program;
        var session = new LadderGridEditorSession(editor.Program);
        // 换类别不沿用旧元件的字宽和比较符，新指令使用默认值。
        var result = session.SetInstruction(
            selectedRowId, selectedColumn, kind.Value, operand, parameter2, existing?.Comment ?? string.Empty,
            existing?.ElementId);
        CommitDisplayEdit(session);
        selectedColumn = result.Column;
        selectedElementId = result.Element.ElementId;
        selectedElementKind = result.Element.Kind;
        MarkChanged($"已插入 {LadderInstructionPresentation.GetName(kind.Value)}", previousProgram: previous);
    }

    private void CommitMnemonic()
    {
        if (IsStProgram)
        {
            return;
        }
        // Refused for ST programs. A parse error is shown both in the mnemonic feedback and in the
        // status report.
        var text = MnemonicTextForCommit();
        var parsed = ParseEditorInstruction(text);
        if (!parsed.Succeeded || parsed.Kind is null)
        {
            MnemonicFeedback = parsed.Error;
            ReportPlannedAction("指令输入", parsed.Error, "错误");
            return;
        }

        var existingBeforeCommit = FindSelectedElement();
        // 内容未变时不作为网格编辑提交。
        if (mnemonicEditingElementId is not null
            && existingBeforeCommit is not null
            && existingBeforeCommit.Kind == parsed.Kind.Value
            && existingBeforeCommit.Operand == parsed.Operand
            && existingBeforeCommit.Parameter == parsed.Parameter
            && existingBeforeCommit.Mnemonic == parsed.Mnemonic
            && existingBeforeCommit.BitWidth == parsed.BitWidth
            && existingBeforeCommit.ComparisonOperator == parsed.ComparisonOperator
            && existingBeforeCommit.AdditionalOperands.SequenceEqual(parsed.AdditionalOperands))
        {
            if (existingBeforeCommit.Comment != parsed.Comment)
            {
                var priorWithoutNote = editor.Program;
                editor.SetInstructionNote(existingBeforeCommit.ElementId, parsed.Comment);
                AnnotationChanged("已更新指令注解", false, priorWithoutNote);
            }
            CancelCellEditor();
            return;
        }

        var previous = editor.Program;
        var session = new LadderGridEditorSession(editor.Program);
        // A span is computed only for a newly inserted, non-terminal instruction. It is the larger
        // of the element's own ColumnSpan and its drawn width at LadderTextScale divided by the
        // cell width. Math.Round rounds halves to even, so a width of exactly 2.5 cells gives 2
        // and 3.5 gives 4. Edits of existing elements, and terminal instructions, pass null.
        int? newCellSpan = mnemonicEditingElementId is null && !LadderInstructionSemantics.IsTerminal(parsed.Kind.Value)
            ? Math.Max(new LadderElement(
                Guid.NewGuid(), parsed.Kind.Value, parsed.Operand, parsed.Parameter, parsed.Comment)
            {
                BitWidth = parsed.BitWidth,
                ComparisonOperator = parsed.ComparisonOperator,
                Mnemonic = parsed.Mnemonic,
                AdditionalOperands = parsed.AdditionalOperands
            }.ColumnSpan, (int)Math.Round(LadderInstructionLayout.ElementWidth(new(
                Guid.NewGuid(), parsed.Kind.Value, parsed.Operand, parsed.Parameter, parsed.Comment)
            {
                BitWidth = parsed.BitWidth,
                ComparisonOperator = parsed.ComparisonOperator,
                Mnemonic = parsed.Mnemonic,
                AdditionalOperands = parsed.AdditionalOperands
            }, LadderTextScale) / LadderVisualMetrics.CellWidth))
            : null;
        var (newRowId, cell) = session.CommitMnemonic(
            selectedRowId, selectedColumn, parsed, mnemonicEditingElementId, newCellSpan);
        CommitDisplayEdit(session);
        selectedRowId = newRowId;
        selectedColumn = cell.Column;
        selectedElementId = cell.Element.ElementId;
        selectedElementKind = cell.Element.Kind;
        // The editing id is cleared before MarkChanged, so the editor is no longer bound to the
        // element it just replaced.
        mnemonicEditingElementId = null;
        MnemonicInput = string.Empty;
        MnemonicFeedback = "已接受：" + text;
        MarkChanged("已输入 " + text, previousProgram: previous);
        // The selection advances past the committed cell. When ContinueMnemonicInput is set, the
        // editor reopens there for the next instruction.
        MoveSelectionAfterMnemonic(newRowId, cell, ContinueMnemonicInput);
    }

    /// <summary>
    /// For a terminal instruction, the target is the first displayed cell whose RowIndex exceeds
    /// the row's position in the program. For any other instruction, it is the leftmost cell in the
    /// same row at or past the element's end. For example, column 2 with span 3 searches columns 5
    /// and up. Nothing moves when the row or element is gone or no target is shown.
    /// </summary>
    private void MoveSelectionAfterMnemonic(Guid rowId, LadderGridCell cell, bool reopen)
    {
        var rowIndex = editor.Program.Rows.ToList().FindIndex(row => row.RowId == rowId);
        if (rowIndex < 0 || cell.Element is null)
        {
            return;
        }
        var displayed = LadderDisplayRows.OfType<LadderDisplayRowViewModel>().SelectMany(row => row.Cells).ToArray();
        LadderGridCellViewModel? target = LadderInstructionSemantics.IsTerminal(cell.Element.Kind)
            ? displayed.FirstOrDefault(item => item.RowIndex > rowIndex)
            : displayed.Where(item => item.RowId == rowId && item.Column >= cell.Column + cell.Element.ColumnSpan).MinBy(item => item.Column);
        if (target is null)
        {
            return;
        }

        SelectCell(target);
        if (reopen)
        {
            OpenCellEditor(target);
        }
    }

    private void OpenCellEditor(object? parameter)
    {
        // 进入助记符输入前先停止监控。
        if (LadderMonitor.IsRunning)
        {
            LadderMonitor.Stop("监控已停止 · 开始编辑指令");
        }
        if (parameter is not LadderGridCellViewModel cell)
        {
            return;
        }

        // END cells cannot be opened for editing; the user is pointed to the empty cell on its
        // left.
        if (cell.Kind == LadderElementKind.End)
        {
            ReportPlannedAction("编辑", "END 是固定结束指令，不能修改。请选择它左侧的空格输入。", "提醒");
            return;
        }

        var previouslySelected = FindSelectedCellViewModel();
        ClearRegionSelection();
        if (previouslySelected is not null && !ReferenceEquals(previouslySelected, cell))
        {
            previouslySelected.IsSelected = false;
            previouslySelected.IsActive = false;
            previouslySelected.IsInputOpen = false;
        }
        // Only one cell editor is open at a time, so an editor left open on another cell is closed
        // first.
        if (activeCellEditor is not null && !ReferenceEquals(activeCellEditor, cell))
        {
            activeCellEditor.IsInputOpen = false;
        }
        selectedRowId = cell.RowId;
        selectedColumn = cell.Column;
        selectedElementId = cell.ElementId;
        selectedElementKind = cell.Kind;
        // On an empty cell this is null, which CommitMnemonic treats as inserting a new element
        // rather than editing one.
        mnemonicEditingElementId = cell.ElementId;
        cell.IsSelected = true;
        cell.IsActive = true;
        cell.IsInputOpen = true;
        activeCellEditor = cell;
        OnPropertyChanged(nameof(IsMnemonicEditorOpen));
        var existing = FindSelectedElement();
        // The input is prefilled with the existing instruction's formatted mnemonic, and the input
        // mode resets to the first mode.
        MnemonicInput = existing is null ? string.Empty : LadderMnemonicFormatter.Format(existing);
        SetMnemonicInputMode(MnemonicInputMode.All[0]);
        MnemonicEditorCaption = existing is null ? "输入指令" : "修改指令";
        MnemonicFeedback = string.Empty;
        EditorMode = "助记符输入";
        UpdateSelectionProperties();
        StatusMessage = existing is null
            ? $"正在编辑第 {cell.RowIndex} 行、第 {cell.Column} 列"
            : $"正在修改 {LadderInstructionPresentation.GetName(existing.Kind)} {existing.Operand}";
        RequestMnemonicFocus(existing is not null);
    }

    /// <summary>
    /// Selects a cell like OpenCellEditor does, but closes any open editor and clears the mnemonic
    /// editing id. The display rows are refreshed when the chosen cell is not currently visible.
    /// </summary>
    private void SelectCell(object? parameter)
    {
        if (parameter is not LadderGridCellViewModel cell)
        {
            return;
        }

        var previouslySelected = FindSelectedCellViewModel();
        ClearRegionSelection();
        if (previouslySelected is not null && !ReferenceEquals(previouslySelected, cell))
        {
            previouslySelected.IsSelected = false;
            previouslySelected.IsActive = false;
            previouslySelected.IsInputOpen = false;
        }

        if (activeCellEditor is not null)
        {
            activeCellEditor.IsInputOpen = false;
        }
        activeCellEditor = null;
        selectedRowId = cell.RowId;
        selectedColumn = cell.Column;
        selectedElementId = cell.ElementId;
        selectedElementKind = cell.Kind;
        mnemonicEditingElementId = null;
        EditorMode = "网格编辑";
        cell.IsSelected = true;
        cell.IsActive = true;
        OnPropertyChanged(nameof(IsMnemonicEditorOpen));
        UpdateSelectionProperties();
        StatusMessage = $"已选择第 {cell.RowIndex} 行、第 {cell.Column} 列";
        if (!cell.IsDisplayVisible)
        {
            RefreshLadderDisplayRows(false);
        }
    }

    /// <summary>
    /// An ST diagnostic is stored as pending and navigated to in the ST editor. A ladder diagnostic
    /// with a NetworkId may first switch to the program it belongs to. If that switch fails, the
    /// selection is left alone.
    /// </summary>
    private void SelectDiagnostic(object? parameter)
    {
        if (parameter is DiagnosticEntryViewModel diagnostic
            && stDiagnosticLocations.TryGetValue(diagnostic, out var stDiagnostic))
        {
            pendingStDiagnostic = stDiagnostic;
            NavigateStDiagnostic();
            return;
        }
        if (parameter is DiagnosticEntryViewModel diagnosticForNavigation
            && diagnosticForNavigation.NetworkId is { } networkId)
        {
            if (diagnosticPrograms.TryGetValue(diagnosticForNavigation, out var programId) && programId != ActiveProgramId
                && !OpenProgram(programId))
            {
                return;
            }

            // The diagnostic's NetworkId is used directly as the row id, and a missing column
            // falls back to 0.
            selectedRowId = networkId;
            selectedColumn = diagnosticForNavigation.Column ?? 0;
            var cell = FindSelectedCellViewModel();
            selectedElementId = cell?.ElementId;
            selectedElementKind = cell?.Kind;
            RefreshWorkspace();
            StatusMessage = $"已定位 {diagnosticForNavigation.Code}";
        }
    }

    /// <summary>
    /// Search redo history is kept only while a search history restore is itself making the change.
    /// The status gets a "to be compiled" suffix while numbering is out of date.
    /// </summary>
    private void MarkChanged(string message, bool deferDiagnostics = true, LadderGridProgram? previousProgram = null)
    {
        if (!searchHistoryRestoring)
        {
            searchRedoTransactions.Clear();
        }
        clipboardDiagnostics?.Cancel();
        ClearMachineCompilation();
        IsDirty = true;
        DocumentTitle = ActiveProgramName + " [梯形图] *";
        StatusMessage = message + (editor.Program.IsNumberingCurrent ? "" : " · 待编译");
        // Redrawing only the changed rows needs the previous snapshot. When no snapshot is given,
        // or RefreshChangedIndependentRows returns false, the whole workspace is refreshed.
        if (previousProgram is null || !RefreshChangedIndependentRows(previousProgram))
        {
            RefreshWorkspace();
        }
        // By default diagnostics go through the deferred clipboard path, whose pending run was
        // cancelled above. Passing false recomputes them immediately.
        if (deferDiagnostics)
        {
            RefreshClipboardDiagnostics();
        }
        else
        {
            RefreshDiagnostics();
        }

        // Asks WPF to re-evaluate the CanExecute state of commands, since the edit may enable or
        // disable undo, redo, download and similar commands.
        CommandManager.InvalidateRequerySuggested();
        RefreshSearchIfOpen();
    }

    private void ClearMachineCompilation()
    {
        // The register-modify context and linked CSV sources are reset on every call. The
        // compiled-program properties are only notified when a compilation actually existed.
        RegisterModify.ResetContext();
        // 编辑后机器码过期：清空链接 CSV 与源清单。
        LinkedCsvText = "";
        LinkedSources = [];
        if (machineCompilation is null)
        {
            return;
        }

        machineCompilation = null;
        OnPropertyChanged(nameof(CompiledProgramImage));
        OnPropertyChanged(nameof(CompiledProgramHash));
        OnPropertyChanged(nameof(CompiledProgramTarget));
    }

    /// <summary>
    /// Does nothing for an ST program. InvalidOperationException and ArgumentException, including
    /// derived argument exceptions, become mnemonic feedback and a status report; every other
    /// exception propagates.
    /// </summary>
    private void ExecuteEdit(Action action)
    {
        if (IsStProgram)
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            MnemonicFeedback = exception.Message;
            ReportPlannedAction("编辑", exception.Message, "提示");
        }
    }
}
