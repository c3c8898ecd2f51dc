using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// One free-watch table (监视 1–4): rows of device, data type and radix, read every
/// IntervalMilliseconds while monitoring, and written one value at a time.
/// </summary>
public sealed class FreeWatchViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// ValidateTable refuses a saved table with more rows than this.
    /// </summary>
    public const int MaximumRows = 256;
    private readonly IPlcConnectionService connection;
    /// <summary>
    /// Connection events are marshalled onto this dispatcher, so the table must be constructed on
    /// the UI thread.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private CancellationTokenSource? monitoring;
    /// <summary>
    /// The default is the smallest interval the setter allows.
    /// </summary>
    private int intervalMilliseconds = 100;
    /// <summary>
    /// While restoring is set, RestoreTable's own row changes raise no ConfigurationChanged.
    /// </summary>
    private bool isMonitoring, disposed, restoring;
    private string status = "监控停止";

    public FreeWatchViewModel(int number, IPlcConnectionService connection)
    {
        Number = number;
        this.connection = connection;
        connection.StateChanged += ConnectionStateChanged;
        // Once disposed, the command can no longer execute.
        ToggleMonitoringCommand = new RelayCommand(_ => { if (IsMonitoring) StopMonitoring(); else StartMonitoring(); }, _ => !disposed);
        // Rows added by the table view get the same change tracking as restored ones.
        Rows.CollectionChanged += (_, e) =>
        {
            // Clear raises a reset with no NewItems, hence the empty fallback.
            foreach (FreeWatchRowViewModel row in e.NewItems ?? Array.Empty<FreeWatchRowViewModel>()) row.PropertyChanged += RowChanged;
            if (!restoring) ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public int Number { get; }
    public string Title => $"监视 {Number}";
    public ObservableCollection<FreeWatchRowViewModel> Rows { get; } = [];
    public ICommand ToggleMonitoringCommand { get; }
    /// <summary>Turns a label (or label[index]) in a row into its device before reading or writing.</summary>
    public Func<string, string>? OperandResolver { get; set; }
    /// <summary>Raised when rows are added or removed or a row's device, type, radix or comment changes; the project saves these.</summary>
    public event EventHandler? ConfigurationChanged;
    /// <summary>
    /// Out-of-range values are clamped rather than refused, e.g. 50 becomes 100 and 90000 becomes
    /// 60000.
    /// </summary>
    public int IntervalMilliseconds { get => intervalMilliseconds; set => SetProperty(ref intervalMilliseconds, Math.Clamp(value, 100, 60000)); }
    public bool IsMonitoring { get => isMonitoring; private set => SetProperty(ref isMonitoring, value); }
    public string Status { get => status; private set => SetProperty(ref status, value); }

    /// <summary>
    /// Blank rows are dropped and addresses trimmed, so a saved table can have fewer rows than the
    /// grid shows. The radix is stored as its number.
    /// </summary>
    public WatchTableData CaptureTable() => new(Number, IntervalMilliseconds, Rows.Where(r => !string.IsNullOrWhiteSpace(r.DeviceOrLabel))
        .Select(r => new WatchRowData(r.DeviceOrLabel.Trim(), r.DataType, r.Radix is { } radix ? FreeWatchRowViewModel.RadixNumber(radix) : null, r.Comment)).ToArray());

    public void RestoreTable(WatchTableData table)
    {
        // Validation comes first, so a refused table leaves the current rows and any monitoring
        // untouched.
        ValidateTable(table);
        StopMonitoring();
        restoring = true;
        try
        {
            Rows.Clear();
            IntervalMilliseconds = table.IntervalMilliseconds;
            foreach (var data in table.Rows)
            {
                var row = new FreeWatchRowViewModel();
                // The address goes first because its setter picks a default type and radix. A
                // saved null type or radix then clears that default again.
                row.DeviceOrLabel = data.DeviceOrLabel;
                row.DataType = data.DataType;
                row.Radix = data.Radix is { } radix ? RadixOf(radix) : null;
                row.Comment = data.Comment;
                Rows.Add(row);
            }
        }
        finally { restoring = false; }
    }

    /// <summary>A saved table is refused (FormatException) when its number, interval, row count or radix is out of range.</summary>
    public static void ValidateTable(WatchTableData table)
    {
        if (table.Number is < 1 or > 4) throw new FormatException("监视表编号应为 1–4。");
        if (table.IntervalMilliseconds is < 100 or > 60000) throw new FormatException("监视周期应为 100–60000 ms。");
        if (table.Rows.Length > MaximumRows) throw new FormatException($"监视表最多 {MaximumRows} 行。");
        if (table.Rows.Any(r => r.Radix is { } radix && radix is not (10 or 16 or 2 or 8))) throw new FormatException("监视表进制应为 10、16、2 或 8。");
    }

    /// <summary>User input in the radix shown becomes the decimal text a write takes.</summary>
    public static string NormalizeWriteValue(string input, PlcValueFormat format, FreeWatchRadix radix)
        => PlcValueText.Normalize(input.Trim(), format, FreeWatchRowViewModel.RadixNumber(radix));

    /// <summary>Writes one row's value; returns null on success, else the reason (also shown on the row).</summary>
    public async Task<string?> WriteValueAsync(FreeWatchRowViewModel row, string input, CancellationToken token = default)
    {
        // When offline, the row is left as it is and only the reason is returned.
        if (connection.Snapshot.State != PlcOnlineState.Connected) return "请先连接 PLC。";
        var format = row.DataType ?? PlcValueFormat.SignedWord;
        // This is called before the try so the finally always pairs it with EndValueWrite. Reads
        // skip the row meanwhile.
        row.BeginValueWrite();
        try
        {
            // Normalising inside the try lets bad input be reported on the row instead of
            // escaping.
            var value = NormalizeWriteValue(input, format, row.Radix.GetValueOrDefault());
            var result = await connection.WriteAsync(new PlcRegisterRequest(Device(row), 1, format), [value], token).ConfigureAwait(true);
            // On success the row keeps its old text until the next read shows the written value.
            if (result.IsSuccess) return null;
            row.ApplyError(result.Message);
            return result.Message;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException)
        {
            row.ApplyError(exception.Message);
            return exception.Message;
        }
        finally { row.EndValueWrite(); }
    }

    public void StartMonitoring()
    {
        // Repeated calls start only one loop.
        if (disposed || IsMonitoring) return;
        if (connection.Snapshot.State != PlcOnlineState.Connected) { Status = "监控停止 · 请先连接 PLC。"; return; }
        monitoring = new CancellationTokenSource();
        IsMonitoring = true;
        Status = "监控中";
        // The loop is not awaited. Stopping it goes through the token and StopMonitoring.
        _ = MonitorLoopAsync(monitoring.Token);
    }

    public void StopMonitoring()
    {
        monitoring?.Cancel();
        monitoring = null;
        if (!IsMonitoring) return;
        IsMonitoring = false;
        Status = "监控停止";
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopMonitoring();
        connection.StateChanged -= ConnectionStateChanged;
    }

    private async Task MonitorLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A snapshot is taken so that rows added or removed during the awaits below do not
                // break the enumeration.
                foreach (var row in Rows.Where(r => !string.IsNullOrWhiteSpace(r.DeviceOrLabel) && !r.IsValuePaused).ToArray())
                {
                    // A label the resolver refuses (an array index out of range) fails its own row only.
                    string device;
                    try { device = Device(row); }
                    catch (FormatException exception) { row.ApplyError(exception.Message); continue; }
                    var result = await connection.ReadAsync(new PlcRegisterRequest(device, 1, row.DataType ?? PlcValueFormat.SignedWord), token).ConfigureAwait(true);
                    // An edit or write may have started during the read; its result is then
                    // dropped so it does not overwrite the cell.
                    if (row.IsValuePaused) continue;
                    if (result.Result.IsSuccess && result.Values.Count == 1) row.Apply(result.Values[0]);
                    else row.ApplyError(result.Result.Message);
                }
                // The interval is read on every pass, so a change takes effect from the next
                // cycle. A full cycle is all the reads plus this delay.
                await Task.Delay(IntervalMilliseconds, token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or FormatException) { StopMonitoring(); Status = "监控停止 · " + exception.Message; }
    }

    /// <summary>
    /// A resolver's result is used untrimmed. Without a resolver, or when it returns null, the
    /// trimmed address is used.
    /// </summary>
    private string Device(FreeWatchRowViewModel row) => OperandResolver?.Invoke(row.DeviceOrLabel) ?? row.DeviceOrLabel.Trim();

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only saved settings raise ConfigurationChanged; value and error updates from reads do
        // not.
        if (!restoring && e.PropertyName is nameof(FreeWatchRowViewModel.DeviceOrLabel) or nameof(FreeWatchRowViewModel.DataType)
            or nameof(FreeWatchRowViewModel.Radix) or nameof(FreeWatchRowViewModel.Comment))
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ConnectionStateChanged(object? sender, PlcConnectionSnapshot snapshot)
    {
        if (snapshot.State == PlcOnlineState.Connected || disposed) return;
        // BeginInvoke keeps the raising thread from waiting on the UI thread.
        if (dispatcher.CheckAccess()) StopMonitoring(); else dispatcher.BeginInvoke(StopMonitoring);
    }

    /// <summary>
    /// Unknown numbers map to Base10. ValidateTable refuses them before a restore.
    /// </summary>
    private static FreeWatchRadix RadixOf(int radix) => radix switch { 16 => FreeWatchRadix.Base16, 2 => FreeWatchRadix.Base2, 8 => FreeWatchRadix.Base8, _ => FreeWatchRadix.Base10 };
}
