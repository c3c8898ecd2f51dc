/*
 * Drives a PLC connection panel: it keeps the serial and TCP settings as editable text, parses
 * them into connection settings, and runs connect, disconnect, run/stop and discovery scans
 * through the injected services. All communication passes through PerformAsync or
 * PerformDiscoveryAsync. These two share the busy flag and one cancellation source, so only one
 * operation runs at a time and Cancel reaches whichever is active. Service state events are posted
 * to the dispatcher captured at construction before Status, IsOnline and command availability are
 * refreshed. EnsureConnectedAsync lets automation callers share a single pending automatic
 * connection attempt.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class ConnectionViewModel : ObservableObject, IDisposable
{
    private readonly IPlcConnectionService service;
    private readonly IPlcDiscoveryService discovery;
    private readonly IConnectionDialogService dialogs;
    /// <summary>
    /// Taken from the constructing thread; OnStateChanged posts every UpdateState call to this
    /// dispatcher.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Non-null only while PerformAsync or PerformDiscoveryAsync is running. CancelCommand,
    /// DisconnectAsync and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool busy;
    /// <summary>
    /// Index into ConnectionKinds: 0 means serial, 1 means TCP.
    /// </summary>
    private int connectionKind;
    private int selectedTab;
    /// <summary>
    /// Local interface address picked by a network scan. It is cleared when Host changes or
    /// settings are restored, so it is only sent for the host it was found with.
    /// </summary>
    private string? preferredLocalAddress;
    private string status = "离线 · 未连接";
    private string serialPort = "COM1";
    private string baudRate = "9600";
    private string host = "192.168.1.88";
    private string port = "5556";
    private string timeout = "2000";
    private bool disposed;
    /// <summary>
    /// Shared by EnsureConnectedAsync callers while unfinished, so overlapping automation requests
    /// trigger a single connect.
    /// </summary>
    private Task<bool>? automaticConnection;

    public ConnectionViewModel(IPlcConnectionService service, IPlcDiscoveryService discovery,
        IConnectionDialogService dialogs)
    {
        this.service = service;
        this.discovery = discovery;
        this.dialogs = dialogs;
        // Each async command writes exceptions into Status through ReportError. The enable
        // predicates are re-evaluated whenever RefreshCommands invalidates requery.
        ConnectCommand = new AsyncCommand(ConnectAsync, ReportError, () => CanEditSettings);
        // Stays enabled in the Connecting, Disconnecting and Fault states, not only when
        // Connected.
        DisconnectCommand = new AsyncCommand(DisconnectAsync, ReportError, () => service.Snapshot.State != PlcOnlineState.Disconnected);
        RunCommand = new AsyncCommand(() => SetRunAsync(true), ReportError, () => !IsBusy);
        StopCommand = new AsyncCommand(() => SetRunAsync(false), ReportError, () => !IsBusy);
        ScanSerialCommand = new AsyncCommand(ScanSerialAsync, ReportError, () => CanEditSettings && IsSerial);
        ScanNetworkCommand = new AsyncCommand(ScanNetworkAsync, ReportError, () => CanEditSettings && IsTcp);
        CancelCommand = new RelayCommand(_ => operation?.Cancel(), _ => IsBusy);
        ClearHistoryCommand = new RelayCommand(_ => ConnectionHistory.Clear());
        service.StateChanged += OnStateChanged;
        RefreshPorts();
        // Applies the current snapshot once so Status and flags are valid before any StateChanged
        // event arrives.
        UpdateState(service.Snapshot);
    }

    public static IReadOnlyList<string> ConnectionKinds { get; } = ["串口连接", "网口连接（TCP）"];
    public static IReadOnlyList<string> BaudRates { get; } = ["9600", "19200", "38400", "57600", "115200"];
    public ObservableCollection<string> SerialPorts { get; } = [];
    public ObservableCollection<ConnectedDeviceRecord> ConnectionHistory { get; } = [];
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public bool IsBusy
    {
        get => busy;
        // Toggling busy also re-raises CanEditSettings and re-queries every command.
        private set { SetProperty(ref busy, value); RefreshCommands(); }
    }
    public bool IsOnline => service.Snapshot.State == PlcOnlineState.Connected;
    /// <summary>
    /// Fault and Disconnecting still allow editing; only Connected, Connecting or an active
    /// operation lock the settings.
    /// </summary>
    public bool CanEditSettings => !IsBusy && !IsOnline
        && service.Snapshot.State != PlcOnlineState.Connecting;
    public string ActiveTarget => service.Snapshot.Target;
    public int SelectedTab { get => selectedTab; set => SetProperty(ref selectedTab, value); }
    public int ConnectionKind
    {
        get => connectionKind;
        set { SetProperty(ref connectionKind, value); OnPropertyChanged(nameof(IsSerial)); OnPropertyChanged(nameof(IsTcp)); }
    }
    public bool IsSerial => ConnectionKind == 0;
    public bool IsTcp => ConnectionKind == 1;
    public string SerialPort { get => serialPort; set => SetProperty(ref serialPort, value); }
    public string BaudRate { get => baudRate; set => SetProperty(ref baudRate, value); }
    /// <summary>
    /// The scanned local address is dropped only when SetProperty reports an actual change of host.
    /// </summary>
    public string Host { get => host; set { if (SetProperty(ref host, value)) preferredLocalAddress = null; } }
    public string Port { get => port; set => SetProperty(ref port, value); }
    public string Timeout { get => timeout; set => SetProperty(ref timeout, value); }
    public AsyncCommand ConnectCommand { get; }
    public AsyncCommand DisconnectCommand { get; }
    public AsyncCommand RunCommand { get; }
    public AsyncCommand StopCommand { get; }
    public AsyncCommand ScanSerialCommand { get; }
    public AsyncCommand ScanNetworkCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ClearHistoryCommand { get; }

    public void OpenSettings()
    {
        SelectedTab = 0;
        dialogs.Show(this);
    }

    /// <summary>Asks the user to confirm a physical target before an automation action reaches it.</summary>
    public bool ConfirmTarget(string target, string operation) => dialogs.Confirm(target, operation);

    public PlcConnectionSettings CaptureSettings()
    {
        // All three numeric fields are parsed whatever the link kind, so text such as "abc" in
        // Port throws FormatException even for a serial link. The preferred local address is not
        // captured.
        return new PlcConnectionSettings { Kind = IsSerial ? PlcLinkKind.Serial : PlcLinkKind.Tcp, SerialPort = SerialPort.Trim(), BaudRate = int.Parse(BaudRate, CultureInfo.InvariantCulture), Host = Host.Trim(), Port = int.Parse(Port, CultureInfo.InvariantCulture), TimeoutMilliseconds = int.Parse(Timeout, CultureInfo.InvariantCulture) };
    }

    public void RestoreSettings(PlcConnectionSettings settings)
    {
        // Any kind other than Serial maps to the TCP index 1.
        ConnectionKind = settings.Kind != PlcLinkKind.Serial ? 1 : 0;
        SerialPort = settings.SerialPort;
        BaudRate = settings.BaudRate.ToString(CultureInfo.InvariantCulture);
        Host = settings.Host;
        Port = settings.Port.ToString(CultureInfo.InvariantCulture);
        Timeout = settings.TimeoutMilliseconds.ToString(CultureInfo.InvariantCulture);
        // Reset explicitly because the Host setter clears it only when the host text actually
        // changes.
        preferredLocalAddress = null;
    }

    private void RefreshPorts()
    {
        try
        {
            // The list is cleared before enumeration, so a failure leaves it empty or partly
            // filled.
            SerialPorts.Clear();
            foreach (var name in service.GetSerialPorts()) SerialPorts.Add(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportError(ex);
        }
    }

    private async Task ConnectAsync()
    {
        // Only the fields of the selected kind are parsed; the other kind gets a fixed default
        // (9600 baud or port 5556). This means bad TCP port text does not block a serial connect.
        // Timeout is always parsed.
        var settings = new PlcConnectionSettings { Kind = IsSerial ? PlcLinkKind.Serial : PlcLinkKind.Tcp, SerialPort = SerialPort.Trim(), BaudRate = IsSerial ? int.Parse(BaudRate, CultureInfo.InvariantCulture) : 9600, Host = Host.Trim(), Port = IsTcp ? int.Parse(Port, CultureInfo.InvariantCulture) : 5556, PreferredLocalAddress = IsTcp ? preferredLocalAddress : null, TimeoutMilliseconds = int.Parse(Timeout, CultureInfo.InvariantCulture) };
        OperationResult result = await PerformAsync(token => service.ConnectAsync(settings, token)).ConfigureAwait(true);
        // A Busy failure from PerformAsync also lands here, so no history entry is added.
        if (result.IsSuccess)
        {
            // Newest first; the run state label is read from the snapshot right after the connect
            // succeeds.
            ConnectionHistory.Insert(0, new ConnectedDeviceRecord(DateTimeOffset.Now, settings.Kind == PlcLinkKind.Serial ? "串口" : "网口", settings.Target, service.Snapshot.RunState switch { PlcRunState.Run => "RUN", PlcRunState.Stop => "STOP", _ => "状态未知" }));
            // Caps history at 100 entries by dropping the oldest, which sits at the end.
            if (ConnectionHistory.Count > 100) ConnectionHistory.RemoveAt(ConnectionHistory.Count - 1);
        }
    }

    public Task<bool> EnsureConnectedAsync()
    {
        if (disposed) return Task.FromResult(false);
        if (IsOnline) return Task.FromResult(true);
        Task<bool>? existing = automaticConnection;
        // An unfinished attempt is returned to every caller; a completed one is replaced by a new
        // attempt.
        if (existing is not null && !existing.IsCompleted) return automaticConnection!;
        automaticConnection = TryCurrentConnectionAsync();
        return automaticConnection;
    }

    private async Task<bool> TryCurrentConnectionAsync()
    {
        try
        {
            // If another operation holds the busy flag, no connect is tried and the outcome
            // depends only on the current online state.
            if (!IsBusy) await ConnectAsync().ConfigureAwait(true);
            // Disposal during the await ends the attempt quietly, without a dialog.
            if (disposed) return false;
            if (IsOnline) return true;
            dialogs.ShowInformation("PLC 连接失败", "无法按当前连接配置连接 PLC。\n" + Status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or FormatException or OverflowException or OperationCanceledException)
        {
            ReportError(ex);
            dialogs.ShowInformation("PLC 连接失败", "请检查当前连接配置。\n" + ex.Message);
        }
        return false;
    }

    private async Task DisconnectAsync()
    {
        // The running operation is cancelled first; the disconnect itself gets
        // CancellationToken.None, so the Cancel command cannot abort it.
        operation?.Cancel();
        await service.DisconnectAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private async Task ScanSerialAsync()
    {
        // Parsed before the scan starts, so bad baud text fails before any port is probed.
        var baud = int.Parse(BaudRate, CultureInfo.InvariantCulture);
        var discovered = await PerformDiscoveryAsync(token => discovery.ScanSerialAsync(baud, token)).ConfigureAwait(true);
        // Both a failed scan and an empty result just show the scan message.
        if (!discovered.Result.IsSuccess || discovered.Devices.Count == 0) { dialogs.ShowInformation("扫描串口", discovered.Result.Message); return; }
        var selected = dialogs.SelectDiscoveredDevice("选择 PLC 串口", $"共扫描到 {discovered.Devices.Count} 个可握手的 PLC 串口，已按串口号排序。", discovered.Devices);
        if (selected is null) return;
        // The port list is reloaded before SerialPort is set to the chosen device address.
        RefreshPorts();
        SerialPort = selected.Address;
        Status = $"已扫描到 PLC · {selected.Address} · 波特率 {baud}";
    }

    private async Task ScanNetworkAsync()
    {
        // The scan always probes 5556. Status shows this constant, while Port takes the device's
        // reported ServicePort.
        const int port = 5556;
        var discovered = await PerformDiscoveryAsync(token => discovery.ScanAutomationTerminalsAsync(port, token)).ConfigureAwait(true);
        if (!discovered.Result.IsSuccess || discovered.Devices.Count == 0) { dialogs.ShowInformation("扫描网络", discovered.Result.Message); return; }
        var selected = dialogs.SelectDiscoveredDevice("选择 PLC", $"共扫描到 {discovered.Devices.Count} 个可握手的 PLC。", discovered.Devices);
        if (selected is null) return;
        Host = selected.Address;
        Port = selected.ServicePort.ToString(CultureInfo.InvariantCulture);
        // Assigned after Host, because setting Host to a new value clears it.
        preferredLocalAddress = selected.LocalAddress;
        Status = $"已扫描到 PLC · {selected.Address}:{port} · 本机网口 {selected.LocalAddress}";
    }

    private async Task SetRunAsync(bool run)
    {
        // Run/stop first connects automatically with the current settings, then needs the user to
        // confirm the target.
        if (!await EnsureConnectedAsync().ConfigureAwait(true)) return;
        if (!dialogs.Confirm(ActiveTarget, run ? "切换 PLC 为 RUN，程序将开始执行。" : "切换 PLC 为 STOP，程序将停止执行。")) return;
        await PerformAsync(token => service.SetRunStateAsync(run, token)).ConfigureAwait(true);
    }

    private async Task<OperationResult> PerformAsync(Func<CancellationToken, Task<OperationResult>> action)
    {
        // A second call while busy returns a Busy failure without touching the current
        // cancellation source.
        if (IsBusy) return OperationResult.Failure("Busy", "已有通讯操作正在执行。");
        IsBusy = true;
        operation = new CancellationTokenSource();
        try
        {
            OperationResult result = await action(operation.Token).ConfigureAwait(true);
            // Failures are shown as "code · message", successes as the message alone.
            Status = result.IsSuccess ? result.Message : result.Code + " · " + result.Message;
            return result;
        }
        finally
        {
            // Runs even when the action throws; the exception then propagates to the command's
            // error handler.
            operation.Dispose();
            operation = null;
            IsBusy = false;
        }
    }

    private async Task<PlcDiscoveryResult> PerformDiscoveryAsync(Func<CancellationToken, Task<PlcDiscoveryResult>> action)
    {
        if (IsBusy) return new PlcDiscoveryResult(OperationResult.Failure("Busy", "已有通讯操作正在执行。"), Array.Empty<PlcDiscoveredDevice>());
        IsBusy = true;
        operation = new CancellationTokenSource();
        Status = "正在扫描…";
        try
        {
            PlcDiscoveryResult result = await action(operation.Token).ConfigureAwait(true);
            Status = result.Result.Message;
            return result;
        }
        catch (OperationCanceledException)
        {
            Status = "扫描已取消。";
            return new PlcDiscoveryResult(OperationResult.Failure("Cancelled", Status), Array.Empty<PlcDiscoveredDevice>());
        }
        finally
        {
            operation.Dispose();
            operation = null;
            IsBusy = false;
        }
    }

    private void ReportError(Exception ex)
    {
        Status = ex.Message;
    }

    private void OnStateChanged(object? sender, PlcConnectionSnapshot snapshot)
    {
        // The event may be raised off the UI thread; BeginInvoke queues the update without
        // blocking the raiser.
        dispatcher.BeginInvoke(() => UpdateState(snapshot));
    }

    private void UpdateState(PlcConnectionSnapshot snapshot)
    {
        var online = snapshot.State switch { PlcOnlineState.Connected => "在线", PlcOnlineState.Connecting => "连接中", PlcOnlineState.Disconnecting => "断开中", PlcOnlineState.Fault => "连接故障", _ => "离线" };
        var run = snapshot.RunState switch { PlcRunState.Run => "RUN", PlcRunState.Stop => "STOP", _ => "状态未知" };
        Status = $"{online} · {snapshot.Target} · {run}";
        // Detail is appended only for the Fault state.
        if (snapshot.State == PlcOnlineState.Fault) Status += " · " + snapshot.Detail;
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(ActiveTarget));
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanEditSettings));
        // Makes WPF re-evaluate CanExecute for all commands, including the RelayCommands.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Cancels the running operation and unsubscribes from the service, so no further state updates
    /// are posted. Later EnsureConnectedAsync calls return false.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        operation?.Cancel();
        service.StateChanged -= OnStateChanged;
    }
}
