/*
 * Shows the operands of the selected ladder element as rows, polls the current operand's value
 * every 100 ms while visible, and sends single writes or bit on/off/toggle commands. Rows are
 * cached per element, operand index and token, so drafts and comment edits survive reselection
 * until ResetContext. Two counters guard async results: selectionVersion changes on selection,
 * visibility, monitor-running and write start, and epoch changes on connection change, reset and
 * dispose. A read or write whose captured counters no longer match drops its result. Handlers
 * hooked in the constructor are removed in Dispose.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// Inspects and writes every already-supported ladder operand.  The monitor owns
/// sampling; this class owns selected-operand drafting, bounded reads and
/// strong-intent single writes.
/// </summary>
public sealed class RegisterModifyViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Dispatcher of the constructing thread; the timer ticks on it and connection callbacks are
    /// posted to it.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly IPlcConnectionService? connection;
    private readonly LadderMonitorViewModel monitor;
    private readonly DeviceCommentsViewModel comments;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// CommitComment ignores any row not held here, so rows dropped by ResetContext can no longer
    /// write comments.
    /// </summary>
    private readonly Dictionary<(Guid Element, int Operand, string Token), RegisterOperandViewModel> drafts = new();
    private PlcConnectionSnapshot? lastConnection;
    private RegisterOperandViewModel? current;
    private LadderGridCellViewModel? selectedCell;
    private Guid? displayedElement;
    private bool visible, follow = true, reading, writing, disposed;
    /// <summary>
    /// epoch is incremented in ConnectionChanged before it posts to the dispatcher, hence the
    /// Interlocked and Volatile access.
    /// </summary>
    private int epoch, selectionVersion;
    private string mnemonic = "", feedback = "";
    /// <summary>
    /// Timeout source of the write in progress; cancelling it from monitor stop, connection change,
    /// reset or dispose aborts the pending read or write.
    /// </summary>
    private CancellationTokenSource? activeWrite;
    /// <summary>
    /// Last started read, handed back to callers who ask while it is still running.
    /// </summary>
    private Task refreshTask = Task.CompletedTask;

    public ObservableCollection<RegisterOperandViewModel> Operands { get; } = new();
    public Func<string, string>? OperandResolver { get; set; }

    public RegisterModifyViewModel(IPlcConnectionService connection, LadderMonitorViewModel monitor, DeviceCommentsViewModel comments)
    {
        this.connection = connection;
        // Baseline so the first StateChanged can be compared against the state at construction.
        lastConnection = connection?.Snapshot;
        if (connection is not null) connection.StateChanged += ConnectionChanged;
        this.monitor = monitor;
        this.comments = comments;
        monitor.PropertyChanged += MonitorChanged;
        comments.Changed += CommentsChanged;
        // The timer runs only between SetVisible(true) and SetVisible(false).
        timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += Tick;
        SelectOperandCommand = new RelayCommand(p => { if (p is RegisterOperandViewModel row) CurrentOperand = row; });
        // Write needs a non-empty draft, while On, Off and Toggle need a bit operand; all share
        // the CanWrite gate.
        WriteCommand = new AsyncCommand(() => WriteValueAsync(null), ReportError, () => CanWrite && CurrentOperand?.Draft.Length > 0);
        OnCommand = new AsyncCommand(() => WriteValueAsync(bitValue: true), ReportError, () => CanWrite && CurrentOperand?.IsBit == true);
        OffCommand = new AsyncCommand(() => WriteValueAsync(bitValue: false), ReportError, () => CanWrite && CurrentOperand?.IsBit == true);
        ToggleCommand = new AsyncCommand(() => WriteValueAsync(null, toggle: true), ReportError, () => CanWrite && CurrentOperand?.IsBit == true);
    }

    public ICommand SelectOperandCommand { get; }
    public AsyncCommand WriteCommand { get; }
    public AsyncCommand OnCommand { get; }
    public AsyncCommand OffCommand { get; }
    public AsyncCommand ToggleCommand { get; }

    /// <summary>
    /// Turning follow back on immediately shows the cell last passed to ShowSelection, even if it
    /// was ignored at the time.
    /// </summary>
    public bool FollowSelection { get => follow; set { if (SetProperty(ref follow, value) && value) ShowSelection(selectedCell, force: true); } }
    public bool IsWriting => writing;
    public bool HasOperand => CurrentOperand is not null;
    public bool IsEmpty => !HasOperand;
    public string Mnemonic { get => mnemonic; private set => SetProperty(ref mnemonic, value); }
    public string Feedback { get => feedback; private set => SetProperty(ref feedback, value); }

    public string ConnectionStatus
    {
        get
        {
            var snapshot = connection?.Snapshot;
            if (snapshot is null) return "未连接";
            var state = snapshot.State == PlcOnlineState.Connected ? "已连接" : snapshot.State == PlcOnlineState.Connecting ? "连接中" : "未连接";
            return state + " · " + snapshot.Target;
        }
    }

    public string ValueLabel => monitor.IsRunning && connection?.Snapshot.State == PlcOnlineState.Connected ? "当前值" : "上次采样";

    /// <summary>
    /// Fresh is required, so after any InvalidateSample a read for that row must succeed before
    /// writing is enabled again.
    /// </summary>
    public bool CanWrite => !disposed && visible && !writing && monitor.IsRunning
        && connection?.Snapshot.State == PlcOnlineState.Connected
        && CurrentOperand is { Supported: true, Fresh: true };

    public RegisterOperandViewModel? CurrentOperand
    {
        get => current;
        set
        {
            if (ReferenceEquals(current, value)) return;
            // Leaving a row commits its pending comment edit first.
            if (current is not null) { CommitComment(current); current.IsSelected = false; }
            current = value;
            selectionVersion++;  // a late read for the previous operand must not overwrite the new row
            // The new row loses Fresh until its own read arrives, so a value sampled earlier
            // cannot enable a write.
            if (current is not null) { current.IsSelected = true; current.InvalidateSample(); }
            Feedback = "";
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasOperand));
            OnPropertyChanged(nameof(IsEmpty));
            RefreshCommands();
        }
    }

    /// <summary>
    /// The row list is rebuilt only when the element id changes or the cell is null; for the same
    /// element, operandIndex can still move the selection. Example: the same cell with operandIndex
    /// 2 selects the row whose OperandIndex is 2, or keeps the current row if none matches.
    /// </summary>
    public void ShowSelection(LadderGridCellViewModel? cell, bool force = false, int? operandIndex = null)
    {
        selectedCell = cell;
        // When not following, the cell is only remembered for a later FollowSelection.
        if (!force && !FollowSelection) return;
        if (displayedElement != cell?.ElementId || cell is null)
        {
            CurrentOperand = null;
            Operands.Clear();
            displayedElement = cell?.ElementId;
            Mnemonic = cell?.BlockTokens is { Count: > 0 } tokens ? tokens[0] : cell?.Mnemonic ?? "";
            if (cell is { } element)
            {
                // Operands with a negative index get no row.
                foreach (var operand in LadderMonitorRules.Describe(element, OperandResolver).Where(o => o.Index >= 0))
                {
                    var key = (element.ElementId.GetValueOrDefault(), operand.Index, operand.Token);
                    // Reusing a cached row keeps its draft and comment state across reselection.
                    if (!drafts.TryGetValue(key, out var row))
                    {
                        row = new RegisterOperandViewModel(operand, DeviceCommentCsv.Lookup(comments.Values, operand.Token))
                        { Changed = RefreshCommands, Report = text => Feedback = text };
                        drafts.Add(key, row);
                    }
                    Operands.Add(row);
                }
            }
            // Default is the first supported row, else the first row, else nothing.
            CurrentOperand = Operands.FirstOrDefault(r => r.Supported) ?? Operands.FirstOrDefault();
        }
        if (operandIndex is { } requested)
            CurrentOperand = Operands.FirstOrDefault(r => r.OperandIndex == requested) ?? CurrentOperand;
    }

    public void SetVisible(bool value)
    {
        visible = value;
        // Both opening and closing invalidate reads in flight.
        selectionVersion++; // a read starting during a close must not resume after reopen
        // Closing commits the current row's comment edit.
        if (value) timer.Start(); else { timer.Stop(); if (current is not null) CommitComment(current); }
        RefreshCommands();
    }

    public void ResetContext()
    {
        activeWrite?.Cancel();
        Interlocked.Increment(ref epoch);
        selectionVersion++;
        // The backing field is set directly, so no comment is committed and the old row's
        // IsSelected is not cleared.
        current = null;
        displayedElement = null;
        selectedCell = null;
        drafts.Clear();
        Operands.Clear();
        Mnemonic = "";
        OnPropertyChanged(nameof(CurrentOperand));
        OnPropertyChanged(nameof(HasOperand));
        OnPropertyChanged(nameof(IsEmpty));
        RefreshCommands();
    }

    public void CommitComment(RegisterOperandViewModel row)
    {
        // Nothing happens for rows that cannot be commented, are no longer cached, or are
        // unchanged.
        if (!row.CanComment || !drafts.ContainsValue(row) || row.CommentText == row.CommentBaseline) return;
        var latest = DeviceCommentCsv.Lookup(comments.Values, row.Address);
        // The store changed since this draft began, so the draft is kept and marked as a conflict
        // instead of overwriting.
        if (latest != row.CommentBaseline)
        {
            Feedback = "注释已在其他位置修改，草稿已保留；按 Esc 载入最新注释。";
            row.MarkCommentConflict(latest);
            return;
        }
        if (row.CommentText.Length > 4096)
        {
            Feedback = "注释不能超过4096字符。";
            return;
        }
        var text = row.CommentText;
        // The baseline is updated before the store is written, so if the store's Changed event
        // resynchronizes rows, this row already matches.
        row.AcceptComment(text);
        comments.SetComment(row.Address, text);
        comments.RefreshRows();
        Feedback = "注释已更新 · 工程待保存";
    }

    private void CommentsChanged(object? sender, EventArgs args)
    {
        // Every cached row is resynchronized, not only the rows on display.
        foreach (var row in drafts.Values)
            row.SynchronizeComment(DeviceCommentCsv.Lookup(comments.Values, row.Address));
    }

    private void MonitorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(LadderMonitorViewModel.IsRunning)) return;
        // Only stopping cancels a write; every change of IsRunning invalidates reads and samples.
        if (!monitor.IsRunning) activeWrite?.Cancel();
        selectionVersion++; // invalidate reads started before a monitor stop or new scope
        foreach (var row in drafts.Values) row.InvalidateSample();
        Feedback = monitor.IsRunning ? "" : "监控已停止";
        OnPropertyChanged(nameof(ValueLabel));
        RefreshCommands();
    }

    private void ConnectionChanged(object? sender, PlcConnectionSnapshot snapshot)
    {
        // The epoch is bumped on the calling thread, so results in flight see the mismatch before
        // the posted UI update runs.
        var previous = Interlocked.Exchange(ref lastConnection, snapshot);
        var changed = previous?.Target != snapshot.Target || previous?.State != snapshot.State;
        if (changed) Interlocked.Increment(ref epoch);
        dispatcher.BeginInvoke(() =>
        {
            // Dispose may run before the posted callback does.
            if (disposed) return;
            if (changed)
            {
                activeWrite?.Cancel();
                // All cached drafts are cleared, so a value typed for one connection is never sent
                // to another.
                foreach (var row in drafts.Values) { row.Draft = ""; row.InvalidateSample(); }
                Feedback = "连接已变化 · 待写值已清除";
            }
            OnPropertyChanged(nameof(ConnectionStatus));
            OnPropertyChanged(nameof(ValueLabel));
            RefreshCommands();
        });
    }

    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanWrite));
        // Lets RelayCommand instances re-evaluate through RequerySuggested.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ReportError(Exception error) => Feedback = error.Message;

    private void Tick(object? sender, EventArgs args)
    {
        // Not awaited; ReadCurrentAsync catches its own errors.
        _ = RefreshOnceAsync();
        RefreshCommands();
    }

    /// <summary>校验与测试可按安全门禁触发一次与定时器相同的有界读取。</summary>
    public Task RefreshOnceAsync()
    {
        // At most one read runs at a time; concurrent callers share its task.
        if (reading) return refreshTask;
        refreshTask = ReadCurrentAsync();
        return refreshTask;
    }

    private async Task ReadCurrentAsync()
    {
        if (disposed || !visible || writing || !monitor.IsRunning
            || connection is null || connection.Snapshot.State != PlcOnlineState.Connected
            || CurrentOperand is not { Supported: true } row) return;
        reading = true;
        // Captured state is compared after the await to discard stale results.
        var version = selectionVersion;
        var session = Volatile.Read(ref epoch);
        // If the row's format changes during the read, the result is discarded.
        var format = row.Format;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var result = await connection.ReadAsync(new PlcRegisterRequest(row.Address, 1, format), timeout.Token);
            if (disposed || version != selectionVersion || session != Volatile.Read(ref epoch) || row.Format != format) return;
            // Only a single returned value is applied; anything else clears the sample and shows
            // the message.
            if (result.Result.IsSuccess && result.Values.Count == 1) row.Apply(result.Values[0]);
            else { row.InvalidateSample(); Feedback = result.Result.Message; }
        }
        catch (Exception error)
        {
            // Errors are reported only while the read is still current.
            if (!disposed && version == selectionVersion && session == Volatile.Read(ref epoch))
            { row.InvalidateSample(); ReportError(error); }
        }
        finally { reading = false; RefreshCommands(); }
    }

    /// <summary>
    /// Free-form writes intentionally remain blocked unless both a typed monitor
    /// and a real protocol connection are present.
    /// </summary>
    public async Task WriteValueAsync(bool? bitValue, bool toggle = false)
    {
        // The gate is rechecked here because the command may run after its state changed.
        if (!CanWrite || connection is null || CurrentOperand is not { } row) return;
        var session = Volatile.Read(ref epoch);
        // Rechecked after every await; selectionVersion is not part of it because this method
        // changes it itself.
        bool Valid() => !disposed && monitor.IsRunning && session == Volatile.Read(ref epoch)
            && connection.Snapshot.State == PlcOnlineState.Connected;
        var format = row.Format;
        var input = row.Draft;
        // Bumping selectionVersion discards reads started before the write.
        writing = true; selectionVersion++; OnPropertyChanged(nameof(IsWriting)); RefreshCommands();
        // Tells an exception before sending ("not written") from one after it (outcome unknown).
        var sent = false;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            activeWrite = timeout;
            string value;
            if (row.IsBit)
            {
                if (toggle)
                {
                    // Toggle reads the bit (of T or C the contact, not the current value) and writes
                    // its inverse. A read value of "0" becomes a write of 1, and "1" a write of 0.
                    var read = await connection.ReadAsync(new PlcRegisterRequest(row.Address, 1, PlcValueFormat.Bit), timeout.Token);
                    if (!Valid()) return;
                    if (!read.Result.IsSuccess || read.Values.Count != 1) { Feedback = read.Result.Message; return; }
                    // Any normalized value other than "0" counts as set, so it becomes a write of
                    // 0.
                    bitValue = PlcValueText.Normalize(read.Values[0].Value, PlcValueFormat.Bit, 10) == "0";
                }
                // A Write command on a bit row arrives here with no value and sends nothing.
                if (bitValue is null) return;
                value = bitValue.Value ? "1" : "0";
            }
            else value = PlcValueText.Normalize(input, format, row.Radix);
            if (!Valid()) return;
            sent = true;
            var result = await connection.WriteAsync(new PlcRegisterRequest(row.Address, 1, format), new[] { value }, timeout.Token);
            if (!Valid()) return;
            if (!result.IsSuccess) { Feedback = row.Address + " · " + result.Message; return; }
            // A draft edited during the write is kept.
            if (row.Draft == input) row.Draft = "";
            Feedback = row.Address + " · 已写入并回读一致";
            // The next read confirms the value, and CanWrite waits for it.
            row.InvalidateSample();
        }
        catch (Exception error)
        {
            if (Valid())
                Feedback = row.Address + " · " + (sent ? "写入结果待核实：" : "未写入：") + error.Message;
        }
        finally { activeWrite = null; writing = false; OnPropertyChanged(nameof(IsWriting)); RefreshCommands(); }
    }

    public void Dispose()
    {
        if (disposed) return;
        // Repeated calls do nothing; the epoch bump drops every result still pending.
        disposed = true;
        activeWrite?.Cancel();
        Interlocked.Increment(ref epoch);
        timer.Stop();
        timer.Tick -= Tick;
        monitor.PropertyChanged -= MonitorChanged;
        comments.Changed -= CommentsChanged;
        if (connection is not null) connection.StateChanged -= ConnectionChanged;
    }
}
