using System.IO;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// 梯形图在线监控：按周期经 IPlcConnectionService 读取各单元的操作数，按 LadderMonitorRules
/// 给每个单元填入监控快照。只在 PLC 已连接时运行；断开即停止。
/// </summary>
public sealed class LadderMonitorViewModel : ObservableObject, IDisposable
{
    private readonly IPlcConnectionService connection;
    private readonly Func<IEnumerable<LadderGridCellViewModel>> cells;
    private readonly DispatcherTimer timer;
    private CancellationTokenSource? sampling;
    private bool running, disposed;
    private string status = "监控未启动";

    public LadderMonitorViewModel(IPlcConnectionService connection, Func<IEnumerable<LadderGridCellViewModel>> cells)
    {
        this.connection = connection;
        this.cells = cells;
        // Background priority lets input and rendering run before a sampling tick.
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
        // Ticks can overlap a slow pass, and the busy flag in SampleAsync drops them.
        timer.Tick += async (_, _) => await SampleAsync();
        connection.StateChanged += ConnectionChanged;
        // Stopping is allowed while running even after the PLC has disconnected. Starting needs a
        // connection.
        ToggleCommand = new RelayCommand(_ => { if (IsRunning) Stop("监控已停止"); else Start(); },
            _ => IsRunning || connection.Snapshot.State == PlcOnlineState.Connected);
    }

    public ICommand ToggleCommand { get; }
    /// <summary>Turns a label name in an operand into its device before reading.</summary>
    public Func<string, string>? OperandResolver { get; set; }
    public bool IsRunning { get => running; private set => SetProperty(ref running, value); }
    public string Status { get => status; private set => SetProperty(ref status, value); }

    public void Start()
    {
        if (disposed || IsRunning) return;
        if (connection.Snapshot.State != PlcOnlineState.Connected) { Status = "监控需要先连接 PLC"; return; }
        // Each start gets a fresh source, and Stop cancels it, so reads still in flight from a
        // pass end with cancellation.
        sampling = new CancellationTokenSource();
        IsRunning = true;
        Status = "监控中";
        timer.Start();
        // The first pass runs at once instead of waiting one timer interval.
        _ = SampleAsync();
    }

    /// <summary>Stops sampling and clears every cell's monitor state; does nothing when idle.</summary>
    public void Stop(string reason)
    {
        if (!IsRunning) return;
        timer.Stop();
        sampling?.Cancel();
        sampling = null;
        IsRunning = false;
        Status = reason;
        // Clearing Monitor on every cell removes stale values from the display after stopping.
        foreach (var cell in cells()) cell.Monitor = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        Stop("监控已停止");
        disposed = true;
        connection.StateChanged -= ConnectionChanged;
    }

    private void ConnectionChanged(object? sender, PlcConnectionSnapshot snapshot)
    {
        if (snapshot.State != PlcOnlineState.Connected)
            timer.Dispatcher.BeginInvoke(() => Stop("监控已停止 · PLC 未连接"));
    }

    private bool busy;

    /// <summary>One sampling pass over the shown cells; a tick arriving while a pass runs is dropped.</summary>
    private async Task SampleAsync()
    {
        // The source is captured here, so a Stop during the pass cancels this pass's token even
        // after the field is nulled.
        if (busy || !IsRunning || sampling is not { } source) return;
        busy = true;
        try
        {
            var token = source.Token;
            var targets = cells().Where(cell => !cell.IsEmpty)
                .Select(cell => (Cell: cell, Operands: LadderMonitorRules.Describe(cell, OperandResolver))).ToArray();
            var data = new Dictionary<string, PlcRegisterValue?>(StringComparer.Ordinal);
            // Index registers come first, so an indexed operand can be turned into its effective address.
            foreach (var register in targets.SelectMany(t => t.Operands).Select(o => LadderMonitorRules.IndexRegister(o.Token)).OfType<string>().Distinct())
                await ReadAsync(data, MonitorAddress.TryParse(register, out var address) ? address : null, PlcValueFormat.SignedWord, token);
            // Failed reads and empty hex are left out. An indexed operand whose register failed
            // therefore reports the register as not read.
            var bytes = data.Where(p => p.Value is { Hex.Length: > 0 }).ToDictionary(p => p.Key, p => Convert.FromHexString(p.Value!.Hex), StringComparer.Ordinal);
            foreach (var (cell, operands) in targets)
            {
                var values = new List<LadderMonitorValue>();
                foreach (var operand in operands)
                    values.Add(await ValueAsync(operand, data, bytes, token));
                // This check stops a pass that was cancelled mid-way from writing snapshots after
                // Stop cleared them.
                token.ThrowIfCancellationRequested();
                cell.Monitor = new LadderMonitorSnapshot(LadderMonitorRules.Condition(cell, values), values,
                    string.Join('\n', values.Select(v => v.Detail)), DateTimeOffset.Now);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException) { Stop("监控已停止 · " + exception.Message); }
        finally { busy = false; }
    }

    private async Task<LadderMonitorValue> ValueAsync(LadderMonitorOperand operand, Dictionary<string, PlcRegisterValue?> data,
        IReadOnlyDictionary<string, byte[]> bytes, CancellationToken token)
    {
        var upper = operand.Token.Trim().ToUpperInvariant();
        // Constants are checked before the format, so they show their value even when the operand
        // has no read format.
        if (LadderMonitorRules.IsConstant(upper)) return Constant(operand, upper);
        if (operand.Format is not { } format) return new(operand.Index, "—", operand.Token + " · 不监控", MonitorQuality.Unsupported, null);
        string effective;
        try { effective = LadderMonitorRules.EffectiveToken(upper, bytes); }
        catch (InvalidOperationException exception) { return new(operand.Index, "?", operand.Token + " · " + exception.Message, MonitorQuality.ReadError, null); }
        double? number;
        if (LadderMonitorRules.TryBitGroup(effective, format, out var group, out int bits))
        {
            long word = 0;
            for (int bit = 0; bit < bits; bit++)
            {
                var value = await ReadAsync(data, group!.Next(bit), PlcValueFormat.Bit, token);
                if (value is null) return Failed(operand);
                if (value.Value == "1") word |= 1L << bit;
            }
            // The bits are packed and then reinterpreted by width. For example, K4M0 with all 16
            // bits on is 0xFFFF, which reads as -1 for SignedWord.
            number = format is PlcValueFormat.SignedWord ? (short)word : format is PlcValueFormat.SignedDoubleWord ? (int)word : word;
        }
        else if (MonitorAddress.TryParse(effective, out var address) && address is not null)
        {
            // A D-register bit is read through its word.
            var read = await ReadAsync(data, address.BitIndex is null ? address : address with { BitIndex = null },
                address.BitIndex is null ? format : PlcValueFormat.UnsignedWord, token);
            if (read is null) return Failed(operand);
            number = double.Parse(read.Value, CultureInfo.InvariantCulture);
            if (address.BitIndex is { } bit) number = ((long)number.Value >> bit) & 1;
        }
        else return new(operand.Index, "—", operand.Token + " · 不监控", MonitorQuality.Unsupported, null);
        // Only float reads can produce NaN or infinity. Such a value is marked invalid rather than
        // shown.
        if (double.IsNaN(number.Value) || double.IsInfinity(number.Value)) return new(operand.Index, "NaN", operand.Token + " · 无效浮点数", MonitorQuality.InvalidFloat, null);
        string text = format == PlcValueFormat.Bit ? (number != 0 ? "ON" : "OFF") : number.Value.ToString(CultureInfo.InvariantCulture);
        return new(operand.Index, text, $"{operand.Token} = {text}", MonitorQuality.Good, number);
    }

    private static LadderMonitorValue Failed(LadderMonitorOperand operand) => new(operand.Index, "?", operand.Token + " · 读取失败", MonitorQuality.ReadError, null);

    private static LadderMonitorValue Constant(LadderMonitorOperand operand, string token)
    {
        // H constants are parsed as a 64-bit integer and then widened to double.
        double number = token[0] == 'H'
            ? long.Parse(token.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : double.Parse(token.AsSpan(1), NumberStyles.Float, CultureInfo.InvariantCulture);
        return new(operand.Index, token, token, MonitorQuality.Good, number);
    }

    /// <summary>Reads one element once per pass; the result, failed or not, is kept under its LadderMonitorRules.Key.</summary>
    private async Task<PlcRegisterValue?> ReadAsync(Dictionary<string, PlcRegisterValue?> data, MonitorAddress? address, PlcValueFormat format, CancellationToken token)
    {
        if (address is null) return null;
        // Natively 32-bit areas always read as Int32 except for bit reads, which keeps the cache
        // key consistent with LadderMonitorRules.Key.
        if (address.NativeDouble && format != PlcValueFormat.Bit) format = PlcValueFormat.SignedDoubleWord;
        var key = LadderMonitorRules.Key(address, format);
        // Failures are cached as null too, so a failing element is not requested again in the same
        // pass.
        if (data.TryGetValue(key, out var cached)) return cached;
        // The continuation resumes on the UI thread, where the cache dictionary and the cells are
        // used.
        var result = await connection.ReadAsync(new PlcRegisterRequest(address.Name, 1, format), token).ConfigureAwait(true);
        return data[key] = result.Result.IsSuccess && result.Values.Count == 1 ? result.Values[0] : null;
    }
}
