/*
 * Shows a window of consecutive PLC device addresses, one row per address step, or per 16 bits for
 * bit devices, and polls them every 100 ms while monitoring runs. The prefix, start, data type,
 * radix and visible row count decide the rows, and changing them rebuilds or clears the rows and
 * bumps a revision counter. Reads, writes and the monitor loop capture that counter before
 * awaiting the connection and drop their results if it has moved. After each write or bit toggle
 * the rows are refreshed once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class BatchDeviceMonitorViewModel : ObservableObject, IDisposable
{
    private readonly IPlcConnectionService connection; private readonly Dispatcher dispatcher;
    private string selectedPrefix = "D"; private string startInput = "0";
    private PlcValueFormat selectedDataType = PlcValueFormat.SignedWord;
    /// <summary>
    /// starting is true only while StartMonitoring awaits EnsureConnectionAsync; it blocks a second
    /// start and makes the toggle command call StopMonitoring.
    /// </summary>
    private FreeWatchRadix selectedRadix; private bool isMonitoring; private bool starting;
    private CancellationTokenSource? monitoringCancellation; private int start; private bool disposed;
    /// <summary>
    /// revision is bumped by every range, format, radix, stop or write change; async work compares
    /// a captured copy after each await and discards its result on mismatch.
    /// </summary>
    private int revision; private bool showComments = true; private int visibleRowCount = 10;
    private Func<string, string>? commentLookup;
    /// <summary>
    /// writing allows one write or bit toggle at a time; a request made while one is pending
    /// returns without effect.
    /// </summary>
    private bool writing;
    private string status = "监控停止"; private string validationMessage = string.Empty;

    public ObservableCollection<BatchDeviceMonitorRowViewModel> Rows { get; } = [];
    /// <summary>
    /// Must be constructed on the UI thread, because the dispatcher captured here is the one
    /// connection events are marshalled back to; ten rows are built at once from D0.
    /// </summary>
    public BatchDeviceMonitorViewModel(IPlcConnectionService connection)
    { this.connection = connection; dispatcher = Dispatcher.CurrentDispatcher; LocateCommand = new RelayCommand(_ => Locate()); ToggleMonitoringCommand = new RelayCommand(_ => ToggleMonitoring(), _ => !disposed); connection.StateChanged += ConnectionStateChanged; RebuildRows(); }
    public Func<Task<bool>>? EnsureConnectionAsync { get; set; }
    public Func<string, string>? CommentLookup
    {
        get => commentLookup;
        set { commentLookup = value; ApplyComments(); }
    }
    public static IReadOnlyList<BatchDeviceTypeOption> DeviceTypes => BatchDeviceAddressing.DeviceTypes;
    public IReadOnlyList<FreeWatchDataTypeOption> AvailableDataTypes => BatchDeviceAddressing.DataTypesFor(BatchDeviceAddressing.Find(SelectedPrefix));
    public static IReadOnlyList<FreeWatchRadixOption> Radices => FreeWatchRowViewModel.Radices;
    public ICommand LocateCommand { get; }
    public ICommand ToggleMonitoringCommand { get; }
    /// <summary>
    /// The prefix is stored before the start is reset to 0 and Bit or SignedWord is picked, so
    /// IsBitDevice and MaximumStart already use the new device when Locate rebuilds the rows.
    /// </summary>
    public string SelectedPrefix { get => selectedPrefix; set { if (!SetProperty(ref selectedPrefix, value)) return; StartInput = "0"; SelectedDataType = BatchDeviceAddressing.Find(value).IsBit ? PlcValueFormat.Bit : PlcValueFormat.SignedWord; Locate(); OnPropertyChanged(nameof(IsBitDevice)); OnPropertyChanged(nameof(DataTypeSelectionEnabled)); OnPropertyChanged(nameof(AvailableDataTypes)); } }
    public bool IsBitDevice => BatchDeviceAddressing.Find(SelectedPrefix).IsBit;
    public bool DataTypeSelectionEnabled => !IsBitDevice;
    public string StartInput { get => startInput; set => SetProperty(ref startInput, value); }
    /// <summary>
    /// A new data type can change the address step per row and so the visible span; start is pulled
    /// back under the new MaximumStart before the rows are rebuilt.
    /// </summary>
    public PlcValueFormat SelectedDataType { get => selectedDataType; set { if (!SetProperty(ref selectedDataType, value)) return; start = Math.Min(start, MaximumStart); SyncStartInput(); revision++; RebuildRows(); OnPropertyChanged(nameof(StartIndex)); OnPropertyChanged(nameof(MaximumStart)); OnPropertyChanged(nameof(ScrollLargeChange)); } }
    /// <summary>
    /// Only the shown values are cleared; the bumped revision drops reads formatted with the old
    /// radix, and the next refresh fills the rows again.
    /// </summary>
    public FreeWatchRadix SelectedRadix { get => selectedRadix; set { if (SetProperty(ref selectedRadix, value)) { revision++; ClearRows(); } } }
    public bool ShowComments { get => showComments; set { if (SetProperty(ref showComments, value)) ApplyComments(); } }
    public bool IsMonitoring { get => isMonitoring; private set { if (SetProperty(ref isMonitoring, value)) OnPropertyChanged(nameof(MonitorButtonText)); } }
    public string MonitorButtonText => IsMonitoring ? "停止监控" : "开始监控";
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public string ValidationMessage { get => validationMessage; private set => SetProperty(ref validationMessage, value); }
    /// <summary>
    /// Bit devices count 16 bits per row, so 10 rows report 160 bits.
    /// </summary>
    public string RangeSummary => Rows.Count == 0 ? "无可见监控项" : $"{Rows[0].Address} — {EndAddress()} · {Rows.Count} 行 / {(IsBitDevice ? Rows.Count * 16 + " 个位" : Rows.Count + " 个寄存器")} · 数量随页面高度调整";
    public int StartIndex => start;
    /// <summary>
    /// Keeps the last visible address within the device maximum: with ten word rows one address
    /// apart the span is 9, so a maximum of 7999 allows a start up to 7990.
    /// </summary>
    public int MaximumStart => Math.Max(0, BatchDeviceAddressing.MaximumAddress(SelectedPrefix) - VisibleAddressSpan);
    public int ScrollLargeChange => Math.Max(1, visibleRowCount * RowAddressStep);
    private int RowAddressStep => IsBitDevice ? 16 : BatchDeviceAddressing.AddressStep(SelectedDataType);
    /// <summary>
    /// Distance from the first to the last address on screen: (rows − 1) × step plus the last row's
    /// own width, e.g. 10 bit rows give 9 × 16 + 15 = 159.
    /// </summary>
    private int VisibleAddressSpan => Math.Max(0, ((visibleRowCount - 1) * RowAddressStep) + (IsBitDevice ? 15 : RowAddressStep - 1));
    /// <summary>
    /// The count is clamped to 1–128, and start is re-clamped because more rows lower MaximumStart.
    /// </summary>
    public void SetVisibleRowCount(int count)
    {
        count = Math.Clamp(count, 1, 128);
        if (visibleRowCount == count) return;
        visibleRowCount = count;
        start = Math.Min(start, MaximumStart);
        SyncStartInput();
        revision++;
        RebuildRows();
        OnPropertyChanged(nameof(MaximumStart));
        OnPropertyChanged(nameof(ScrollLargeChange));
        OnPropertyChanged(nameof(StartIndex));
    }

    /// <summary>
    /// A FormatException from parsing, or a start past the device maximum, leaves the rows
    /// untouched, sets ValidationMessage and returns false. A valid start is pulled down so the
    /// whole window fits, moved past the M gap, and written back to the input box in canonical
    /// form.
    /// </summary>
    public bool Locate() { try { int next = BatchDeviceAddressing.ParseStart(SelectedPrefix, StartInput); if (next > BatchDeviceAddressing.MaximumAddress(SelectedPrefix)) throw new FormatException("起始软元件超出当前固件支持范围。"); start = Math.Min(next, MaximumStart); start = NormalizeReservedRange(start, true); SyncStartInput(); ValidationMessage = string.Empty; revision++; RebuildRows(); OnPropertyChanged(nameof(StartIndex)); Status = IsMonitoring ? "监控范围已更新" : $"已定位到 {BatchDeviceAddressing.Format(SelectedPrefix, start)}"; return true; } catch (FormatException reason) { ValidationMessage = reason.Message; return false; } }
    /// <summary>
    /// The direction comes from whether the request is at or after the current start, so the M gap
    /// is jumped in the direction of travel; nothing is rebuilt if the start stays the same.
    /// </summary>
    public void ScrollTo(int requestedStart)
    {
        int next = Math.Clamp(requestedStart, 0, MaximumStart);
        next = NormalizeReservedRange(next, requestedStart >= start);
        next = Math.Clamp(next, 0, MaximumStart);
        if (next == start) return;
        start = next; SyncStartInput(); ValidationMessage = string.Empty; revision++; RebuildRows();
        OnPropertyChanged(nameof(StartIndex));
    }
    /// <summary>
    /// checked makes a huge delta throw OverflowException instead of wrapping to a negative start.
    /// </summary>
    public void ScrollByRows(int rowDelta) => ScrollTo(checked(start + rowDelta * RowAddressStep));
    /// <summary>
    /// async void, so callers cannot await it; Locate runs first and a failed parse aborts. The
    /// connection state is checked again after connecting, since the callback's result alone does
    /// not prove the link is up.
    /// </summary>
    public async void StartMonitoring()
    { if (disposed || IsMonitoring || starting || !Locate()) return; if (connection.Snapshot.State != PlcOnlineState.Connected && EnsureConnectionAsync is not null) { starting = true; Status = "正在按当前配置连接 PLC…"; bool connected; try { connected = await EnsureConnectionAsync().ConfigureAwait(true); } finally { starting = false; } if (disposed || !connected) { Status = "监控未启动 · PLC 连接失败"; return; } }
      // The loop task is not awaited; it ends when StopMonitoring cancels its token or when it
      // stops itself on an error.
      if (connection.Snapshot.State != PlcOnlineState.Connected) { Status = "请先连接 PLC。"; return; } monitoringCancellation = new CancellationTokenSource(); IsMonitoring = true; Status = "监控中 · 100 ms"; _ = MonitorLoopAsync(monitoringCancellation.Token); }
    /// <summary>
    /// Bumping revision first makes any read already in flight discard its values; when nothing is
    /// running, the null-conditional calls do nothing and only the flag and status change.
    /// </summary>
    public void StopMonitoring(string message = "监控停止") { revision++; monitoringCancellation?.Cancel(); monitoringCancellation?.Dispose(); monitoringCancellation = null; IsMonitoring = false; Status = message; }

    /// <summary>
    /// Works on a copy of Rows, so a rebuild during the await cannot change the array being filled.
    /// Argument and format errors mark every row and the status; other exceptions reach the caller,
    /// such as MonitorLoopAsync.
    /// </summary>
    public async Task RefreshOnceAsync(CancellationToken cancellationToken)
    {
        int requestedRevision = revision;
        BatchDeviceMonitorRowViewModel[] rows = Rows.ToArray();
        if (rows.Length == 0) return;
        try
        {
            if (IsBitDevice) await ReadBitsAsync(rows, requestedRevision, cancellationToken).ConfigureAwait(true);
            else await ReadWordsAsync(rows, requestedRevision, cancellationToken).ConfigureAwait(true);
            if (requestedRevision == revision && IsMonitoring) Status = $"监控中 · {rows.Length}/{rows.Length} 行已更新";
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        { if (requestedRevision == revision) { foreach (BatchDeviceMonitorRowViewModel row in rows) row.ApplyError(ex.Message); Status = "监控范围无效 · " + ex.Message; } }
    }

    /// <summary>
    /// Flips one bit by reading it and writing back the changed value in two separate requests. The
    /// pre-incremented revision discards monitor reads in flight and marks this toggle as the
    /// newest operation.
    /// </summary>
    public async Task ToggleBitAsync(BatchDeviceMonitorRowViewModel row, BatchDeviceMonitorBitViewModel bit, CancellationToken cancellationToken = default)
    {
        // Rows.Contains rejects a row from an earlier rebuild, whose address may no longer be on
        // screen.
        if (writing || disposed || !Rows.Contains(row)) return;
        if (!await EnsureOnlineAsync(cancellationToken).ConfigureAwait(true)) return;
        writing = true; int requestedRevision = ++revision;
        try
        {
            string target; PlcValueFormat format; string value;
            // Bit devices address the bit directly as row start plus bit index, e.g. row 16, bit 3
            // targets 19. D words use the word.bit form from the row address and bit header. Other
            // word devices are read whole, as a double word from C200 up, XOR-ed with 1 << Index
            // and written back.
            if (IsBitDevice)
            { int rowStart = BatchDeviceAddressing.ParseStart(SelectedPrefix, row.Address); target = BatchDeviceAddressing.Format(SelectedPrefix, checked(rowStart + bit.Index)); format = PlcValueFormat.Bit; PlcReadResult current = await connection.ReadAsync(new PlcRegisterRequest(target, 1, format), cancellationToken).ConfigureAwait(true); if (requestedRevision != revision || !current.Result.IsSuccess || current.Values.Count != 1) { Status = current.Result.Message; return; } value = current.Values[0].Value == "1" ? "0" : "1"; }
            else if (SelectedPrefix == "D")
            { target = row.Address + "." + bit.Header; format = PlcValueFormat.Bit; PlcReadResult current = await connection.ReadAsync(new PlcRegisterRequest(target, 1, format), cancellationToken).ConfigureAwait(true); if (requestedRevision != revision || !current.Result.IsSuccess || current.Values.Count != 1) { Status = current.Result.Message; return; } value = current.Values[0].Value == "1" ? "0" : "1"; }
            else
            { target = row.Address; format = SelectedPrefix == "C" && BatchDeviceAddressing.ParseStart("C", row.Address) >= 200 ? PlcValueFormat.UnsignedDoubleWord : PlcValueFormat.UnsignedWord; PlcReadResult current = await connection.ReadAsync(new PlcRegisterRequest(target, 1, format), cancellationToken).ConfigureAwait(true); if (requestedRevision != revision || !current.Result.IsSuccess || current.Values.Count != 1) { Status = current.Result.Message; return; } uint word = uint.Parse(current.Values[0].Value, CultureInfo.InvariantCulture) ^ (1U << bit.Index); value = word.ToString(CultureInfo.InvariantCulture); }
            // The value is written in the same format it was read with.
            OperationResult write = await connection.WriteAsync(new PlcRegisterRequest(target, 1, format), [value], cancellationToken).ConfigureAwait(true);
            // A newer operation started meanwhile owns the status line, so this result is dropped.
            if (requestedRevision != revision) return;
            Status = write.IsSuccess ? target + " · 已修改" : target + " · " + write.Message;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or InvalidOperationException) { if (requestedRevision == revision) Status = "修改失败 · " + ex.Message; }
        finally { writing = false; if (requestedRevision == revision) await RefreshOnceAsync(cancellationToken).ConfigureAwait(true); }
    }

    public async Task WriteValueAsync(BatchDeviceMonitorRowViewModel row, string input, CancellationToken cancellationToken = default)
    {
        if (writing || disposed || !Rows.Contains(row)) return;
        // Edit mode ends before any await, so the editor closes even when the connection check
        // fails.
        row.EndValueEdit();
        if (!await EnsureOnlineAsync(cancellationToken).ConfigureAwait(true)) return;
        writing = true; int requestedRevision = ++revision;
        try
        {
            // Counters from C200 are written as double words: UnsignedWord selects the unsigned
            // variant and any other type the signed one; other addresses use SelectedDataType.
            PlcValueFormat format = SelectedPrefix == "C" && BatchDeviceAddressing.ParseStart("C", row.Address) >= 200 ? SelectedDataType == PlcValueFormat.UnsignedWord ? PlcValueFormat.UnsignedDoubleWord : PlcValueFormat.SignedDoubleWord : SelectedDataType;
            // The input is read in the selected radix; its format and overflow errors reach the
            // catch below as a status message.
            string value = FreeWatchViewModel.NormalizeWriteValue(input, format, SelectedRadix);
            OperationResult result = await connection.WriteAsync(new PlcRegisterRequest(row.Address, 1, format), [value], cancellationToken).ConfigureAwait(true);
            if (requestedRevision != revision) return;
            Status = result.IsSuccess ? row.Address + " · 已写入" : row.Address + " · " + result.Message;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or InvalidOperationException) { if (requestedRevision == revision) Status = "写入失败 · " + ex.Message; }
        finally { writing = false; if (requestedRevision == revision) await RefreshOnceAsync(cancellationToken).ConfigureAwait(true); }
    }

    private async Task<bool> EnsureOnlineAsync(CancellationToken cancellationToken)
    {
        if (connection.Snapshot.State != PlcOnlineState.Connected && EnsureConnectionAsync is not null)
        { Status = "正在按当前配置连接 PLC…"; if (!await EnsureConnectionAsync().ConfigureAwait(true)) { Status = "修改失败 · PLC 连接失败"; return false; } }
        // Checked again after the connect attempt, and also when no EnsureConnectionAsync callback
        // is set.
        if (connection.Snapshot.State == PlcOnlineState.Connected) return true;
        Status = "修改失败 · 请先连接 PLC。";
        return false;
    }

    /// <summary>
    /// All rows go in one request, except for C, where requests split at address 200: starting at
    /// 195 with ten rows one address apart, the first reads 5 in SelectedDataType and the second
    /// reads 5 as double words.
    /// </summary>
    private async Task ReadWordsAsync(BatchDeviceMonitorRowViewModel[] rows, int requestedRevision, CancellationToken token)
    {
        int offset = 0;
        while (offset < rows.Length)
        {
            int rowStart = start + offset; bool longCounter = SelectedPrefix == "C" && rowStart >= 200;
            int count = longCounter || SelectedPrefix != "C" ? rows.Length - offset : Math.Min(rows.Length - offset, 200 - rowStart);
            PlcValueFormat format = longCounter ? SelectedDataType == PlcValueFormat.UnsignedWord ? PlcValueFormat.UnsignedDoubleWord : PlcValueFormat.SignedDoubleWord : SelectedDataType;
            PlcReadResult result = await connection.ReadAsync(new PlcRegisterRequest(rows[offset].Address, count, format), token).ConfigureAwait(true);
            if (requestedRevision != revision) return;
            // A failed or short batch marks only its own rows and ends the refresh; rows filled by
            // earlier batches keep their new values.
            if (!result.Result.IsSuccess || result.Values.Count != count) { foreach (BatchDeviceMonitorRowViewModel row in rows.Skip(offset).Take(count)) row.ApplyError(result.Result.Message); return; }
            for (int i = 0; i < count; i++) rows[offset + i].ApplyWord(result.Values[i], format, SelectedRadix);
            offset += count;
        }
    }

    /// <summary>
    /// offset counts bits, and each request covers at most 256 bits (16 rows): twenty rows give 320
    /// bits, read as 256 for rows 0–15 and then 64 for rows 16–19.
    /// </summary>
    private async Task ReadBitsAsync(BatchDeviceMonitorRowViewModel[] rows, int requestedRevision, CancellationToken token)
    {
        int offset = 0;
        while (offset < rows.Length * 16)
        {
            int count = Math.Min(256, rows.Length * 16 - offset);
            string first = BatchDeviceAddressing.Format(SelectedPrefix, start + offset);
            PlcReadResult result = await connection.ReadAsync(new PlcRegisterRequest(first, count, PlcValueFormat.Bit), token).ConfigureAwait(true);
            if (requestedRevision != revision) return;
            // Unlike word reads, a failed batch here marks every row as failed.
            if (!result.Result.IsSuccess || result.Values.Count != count) { foreach (BatchDeviceMonitorRowViewModel row in rows) row.ApplyError(result.Result.Message); return; }
            // (offset + i) / 16 maps each 16-bit slice to its row.
            for (int i = 0; i < count; i += 16) rows[(offset + i) / 16].ApplyBits(result.Values.Skip(i).Take(Math.Min(16, count - i)).ToArray(), SelectedRadix);
            offset += count;
        }
    }

    /// <summary>
    /// Cancellation exits quietly only when this loop's own token was cancelled; I/O and
    /// invalid-operation errors stop monitoring and put the message in the status.
    /// </summary>
    private async Task MonitorLoopAsync(CancellationToken token)
    {
        try { while (!token.IsCancellationRequested) { await RefreshOnceAsync(token).ConfigureAwait(true); await Task.Delay(100, token).ConfigureAwait(true); } }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { StopMonitoring("监控停止 · " + ex.Message); }
    }

    /// <summary>
    /// A pending connect counts as running, so the command then stops rather than starting twice.
    /// </summary>
    private void ToggleMonitoring() { if (IsMonitoring || starting) StopMonitoring(); else StartMonitoring(); }
    /// <summary>
    /// Fresh row objects are created, so values, edits and error marks are gone until the next
    /// refresh; checked makes an out-of-range address throw rather than wrap.
    /// </summary>
    private void RebuildRows()
    {
        Rows.Clear(); int step = RowAddressStep;
        for (int i = 0; i < visibleRowCount; i++) Rows.Add(new BatchDeviceMonitorRowViewModel(BatchDeviceAddressing.Format(SelectedPrefix, checked(start + (i * step)))));
        ApplyComments();
        OnPropertyChanged(nameof(RangeSummary));
        OnPropertyChanged(nameof(MaximumStart));
        OnPropertyChanged(nameof(ScrollLargeChange));
    }
    /// <summary>
    /// For bits the end is the last bit of the last row: start 0 with 10 rows ends at 159.
    /// </summary>
    private string EndAddress() => IsBitDevice ? BatchDeviceAddressing.Format(SelectedPrefix, start + ((Rows.Count - 1) * 16) + 15) : Rows[^1].Address;
    /// <summary>
    /// Rows get an empty comment when comments are hidden or no lookup is set.
    /// </summary>
    private void ApplyComments()
    {
        foreach (BatchDeviceMonitorRowViewModel row in Rows) row.Comment = ShowComments ? CommentLookup?.Invoke(row.Address) ?? string.Empty : string.Empty;
        OnPropertyChanged(nameof(RangeSummary));
    }
    public void RefreshComments() => ApplyComments();
    /// <summary>
    /// X and Y starts are shown in octal, e.g. start 8 shows as 10; setting StartInput does not
    /// re-run Locate.
    /// </summary>
    private void SyncStartInput()
    {
        StartInput = SelectedPrefix is "X" or "Y"
            ? Convert.ToString(start, 8)
            : start.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies only to M and keeps the window out of addresses 7680–7999. A window wholly below
    /// 7680, or one starting at 8000 or above, is kept. Otherwise forward moves jump to 8000 and
    /// backward moves jump to the start whose window ends at 7679, both capped at MaximumStart.
    /// With a span of 159, start 7600 becomes 8000 forward or 7520 backward.
    /// </summary>
    private int NormalizeReservedRange(int value, bool movingForward)
    {
        if (SelectedPrefix != "M")
        {
            return value;
        }

        int backwardLimit = Math.Max(0, 7679 - VisibleAddressSpan);
        if (value < 7680 && value + VisibleAddressSpan < 7680)
        {
            return value;
        }

        if (value >= 8000)
        {
            return value;
        }

        return movingForward
            ? Math.Min(8000, MaximumStart)
            : Math.Min(backwardLimit, MaximumStart);
    }
    /// <summary>
    /// Row objects stay in place, so addresses and comments survive and only the values are
    /// blanked.
    /// </summary>
    private void ClearRows() { foreach (BatchDeviceMonitorRowViewModel row in Rows) row.ClearValue(); OnPropertyChanged(nameof(RangeSummary)); }
    /// <summary>
    /// The event may arrive on another thread, so stopping is marshalled to the captured
    /// dispatcher; only non-connected states stop monitoring.
    /// </summary>
    private void ConnectionStateChanged(object? sender, PlcConnectionSnapshot snapshot) { if (snapshot.State != PlcOnlineState.Connected && !disposed) { if (dispatcher.CheckAccess()) StopMonitoring("监控停止 · PLC 已断开"); else dispatcher.BeginInvoke(() => StopMonitoring("监控停止 · PLC 已断开")); } }
    /// <summary>
    /// Setting disposed first disables the toggle command and makes a pending start return after
    /// its connect; repeated calls return early.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; StopMonitoring(); connection.StateChanged -= ConnectionStateChanged; }
}
