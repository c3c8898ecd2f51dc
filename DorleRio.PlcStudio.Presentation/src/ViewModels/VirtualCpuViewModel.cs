/*
 * Drives a virtual CPU panel by polling an IVirtualPlcSession and exposing the results as bindable
 * properties, I/O points and channel rows. While the panel is visible, a DispatcherTimer ticks
 * every 100 ms. Each tick requests a snapshot, stores it, updates the channel rows and the 16
 * shown I/O points, and then raises change notifications for the derived properties. Commands send
 * run, stop, resetFault, input and configure requests through SendAsync, which throws on an
 * unsuccessful reply so that the error handler writes the message to Status. Channel
 * configurations are kept per (Serial, Number) key and edited through per-channel draft editors;
 * they can be captured, restored and then pushed to the session.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class VirtualCpuViewModel : ObservableObject, IDisposable
{
    public static IReadOnlyList<string> Pages { get; } = ["CPU 概览", "I/O 操作", "网口配置", "串口配置", "程序与诊断"];
    /// <summary>
    /// Twelve groups of 16 points, labelled in octal. For example, group 1 covers 16–31 and is
    /// shown as "20–37", and group 11 ends at 191, shown as "277". IoGroup is clamped to 0–11 to
    /// match.
    /// </summary>
    public IReadOnlyList<string> IoGroups { get; } = Enumerable.Range(0, 12).Select(i => Convert.ToString(i * 16, 8) + "–" + Convert.ToString(i * 16 + 15, 8)).ToArray();
    public static IReadOnlyList<string> IoKinds { get; } = ["X 输入", "Y 输出"];
    /// <summary>
    /// After each RefreshPoints this holds 16 points for the selected kind and group.
    /// </summary>
    public ObservableCollection<VirtualCpuIoPoint> Points { get; } = [];
    public ObservableCollection<VirtualCpuChannelRow> NetworkChannels { get; } = [];
    public ObservableCollection<VirtualCpuChannelRow> SerialChannels { get; } = [];

    private readonly IVirtualPlcSession session;
    private readonly Func<string> currentHash;
    private readonly Func<string> projectName;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Captured at construction, so the view model must be created on the UI thread that later
    /// receives marshalled session events.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Latest snapshot. Null means there is no connection or the state was cleared, which makes
    /// IsReady false and most display properties fall back to "—".
    /// </summary>
    private VirtualPlcState? state;
    private string status = "尚未启动虚拟 CPU";
    private int pageIndex;
    private int ioKind;
    private int ioGroup;
    /// <summary>
    /// Set while a snapshot request is in flight, so a tick that arrives during a slow reply
    /// returns at once instead of sending a second request.
    /// </summary>
    private bool polling;
    private bool visible;
    private bool disposed;
    private VirtualCpuChannelEditor? editor;
    /// <summary>
    /// Holds the current end-of-simulation task so that repeated End requests share one shutdown.
    /// </summary>
    private Task? ending;
    /// <summary>
    /// Last applied configuration per channel, with ExpectedRegisters cleared. It is the source for
    /// CaptureConfiguration and ApplyInitialConfigurationAsync.
    /// </summary>
    private readonly Dictionary<(bool Serial, int Number), VirtualPlcChannelConfiguration> configurations = [];
    /// <summary>
    /// Unapplied editors per channel. Leaving and reopening a channel keeps its edits until Revert,
    /// Apply or RestoreConfiguration discards them.
    /// </summary>
    private readonly Dictionary<(bool Serial, int Number), VirtualCpuChannelEditor> drafts = [];
    public VirtualCpuViewModel(IVirtualPlcSession session, Func<string> currentHash, Func<string> projectName)
    {
        this.session = session; this.currentHash = currentHash; this.projectName = projectName;
        timer = new(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += Tick;
        PreviousCommand = new RelayCommand(_ => PageIndex--, _ => PageIndex > 0);
        NextCommand = new RelayCommand(_ => PageIndex++, _ => PageIndex < Pages.Count - 1);
        // Run, stop and reset are only enabled with an active session and a snapshot present; a
        // failed reply ends up in Status through ReportError.
        RunCommand = new AsyncCommand(() => SendAsync(new("run")), ReportError, () => IsReady);
        StopCommand = new AsyncCommand(() => SendAsync(new("stop")), ReportError, () => IsReady);
        ResetFaultCommand = new AsyncCommand(() => SendAsync(new("resetFault")), ReportError, () => IsReady);
        EndCommand = new AsyncCommand(EndSimulationAsync, ReportError, () => session.IsActive);
        // Only input points react, since outputs are ignored. The toggle is fire-and-forget
        // because ToggleInputAsync catches its own errors; the new value appears with the next
        // snapshot.
        InputCommand = new RelayCommand(p =>
        {
            if (p is VirtualCpuIoPoint point && !point.Output && IsReady)
            {
                _ = ToggleInputAsync(point);
            }
        });
        EditChannelCommand = new RelayCommand(p =>
        {
            if (p is VirtualCpuChannelRow row)
            {
                OpenEditor(row);
            }
        });
        BackCommand = new RelayCommand(_ =>
        {
            Editor = null; NotifyPages();
        });
        ApplyCommand = new AsyncCommand(ApplyAsync, ReportError, () => Editor is not null && IsReady);
        RevertCommand = new RelayCommand(_ =>
        {
            if (Editor is null)
            {
                return;
            }
            // Revert drops the draft and rebuilds the editor from the channel's latest reported
            // row. If no row exists for that channel, for example after ClearState, the editor
            // stays unchanged.
            VirtualCpuChannelRow? latest = NetworkChannels.Concat(SerialChannels)
                .FirstOrDefault(r => r.Configuration.Serial == Editor.Serial && r.Configuration.Number == Editor.Number);
            if (latest is not null)
            {
                _ = drafts.Remove((Editor.Serial, Editor.Number)); OpenEditor(latest);
            }
        });
        session.SimulationChanged += SessionChanged;
        // Builds 16 off points for input group 0 so the grid has content before any snapshot
        // arrives.
        RefreshPoints();
    }
    /// <summary>
    /// Out-of-range values are clamped to 0–4, so Previous and Next cannot leave the page list. Any
    /// real page change closes an open channel editor.
    /// </summary>
    public int PageIndex { get => pageIndex; set { if (SetProperty(ref pageIndex, Math.Clamp(value, 0, Pages.Count - 1))) { Editor = null; NotifyPages(); } } }
    public int IoKind { get => ioKind; set { if (SetProperty(ref ioKind, value)) { RefreshPoints(); } } }
    public int IoGroup { get => ioGroup; set { if (SetProperty(ref ioGroup, Math.Clamp(value, 0, 11))) { RefreshPoints(); } } }
    public string PageCounter => $"{PageIndex + 1}/{Pages.Count}";
    public bool OverviewPage => PageIndex == 0;
    public bool IoPage => PageIndex == 1;
    /// <summary>
    /// The network and serial list pages hide while an editor is open; DetailPage takes their
    /// place.
    /// </summary>
    public bool NetworkPage => PageIndex == 2 && Editor is null;
    public bool SerialPage => PageIndex == 3 && Editor is null;
    public bool DiagnosticPage => PageIndex == 4;
    public bool DetailPage => Editor is not null;
    public VirtualCpuChannelEditor? Editor
    {
        get => editor; private set { SetProperty(ref editor, value); NotifyPages(); }
    }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public bool IsReady => session.IsActive && state is not null;
    public bool PowerOn => IsReady;
    public bool Running => IsReady && (state?.Running ?? false);
    public bool HasFault => !string.IsNullOrEmpty(state?.Fault);
    /// <summary>
    /// True once any channel has counted at least one received or sent item.
    /// </summary>
    public bool CommunicationActive => state?.Channels.Any(c => c.Received > 0 || c.Sent > 0) == true;
    public bool HasProgram => (state?.ProgramBytes ?? 0) > 0;
    public string CpuStatus => !IsReady ? "CPU · 未连接" : Running ? "CPU · RUN" : "CPU · STOP";
    public string Project => projectName();
    public string ExternalEndpoint => state?.FixedProgrammingEndpoint ?? "—";
    public string Clock => state?.Clock ?? "—";
    /// <summary>
    /// The scan texts stay "—" until the snapshot reports a nonzero ScanCount.
    /// </summary>
    public string Scan => state is { ScanCount: not 0 } ? $"间隔 {state.ScanMilliseconds} ms · 执行 {state.ExecutionMilliseconds:F2} ms" : "—";
    public string ScanRange => state is { ScanCount: not 0 } ? $"最小 {state.MinimumScanMilliseconds} ms / 最大 {state.MaximumScanMilliseconds} ms · {state.ScanCount} 次" : "—";
    /// <summary>
    /// The END step is derived as ProgramBytes / 2 - 1; for example, 200 bytes gives step 99.
    /// </summary>
    public string ProgramSummary => state?.ProgramBytes > 0 ? $"{state.ProgramBytes} 字节 · END 步 {state.ProgramBytes / 2 - 1}" : "尚无已下载程序";
    public string ProgramHash => state?.ProgramHash ?? "—";
    /// <summary>
    /// Reports a mismatch when the current compile hash differs from the hash the session recorded
    /// for the downloaded input, or when that recorded hash is empty.
    /// </summary>
    public string VersionStatus => !HasProgram ? "待下载" : currentHash() != session.ProgramInputHash || string.IsNullOrEmpty(session.ProgramInputHash) ? "工程已修改或由外部下载 · 请重新下载当前 MAIN" : "与当前编译版本一致";
    public string Fault => state is { } s ? string.IsNullOrEmpty(s.Fault) ? "无活动故障" : s.Fault : "状态不可用";
    /// <summary>
    /// Lists the events in the reverse of state.Events' order, one per line.
    /// </summary>
    public string EventLog => state is null ? "" : string.Join(Environment.NewLine, state.Events.Reverse());
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public AsyncCommand RunCommand { get; }
    public AsyncCommand StopCommand { get; }
    public AsyncCommand ResetFaultCommand { get; }
    public AsyncCommand EndCommand { get; }
    public ICommand InputCommand { get; }
    public ICommand EditChannelCommand { get; }
    public ICommand BackCommand { get; }
    public AsyncCommand ApplyCommand { get; }
    public ICommand RevertCommand { get; }
    public event EventHandler? ConfigurationChanged;
    public VirtualPlcConfiguration CaptureConfiguration()
    {
        // Saved copies drop the binding flag and expected registers, blank the COM and peer ports,
        // and reset the bind address to loopback, so the stored form carries no locally chosen
        // ports.
        return new() { Channels = [.. configurations.Values.Select(c => c with { ExpectedRegisters = null, Bound = false, ComPort = "", PeerPort = "", BindAddress = "127.0.0.1" })] };
    }
    public void RestoreConfiguration(VirtualPlcConfiguration configuration)
    {
        // Restore replaces all configurations, discards drafts and the editor, and clears the
        // snapshot. Nothing is sent to the session until ApplyInitialConfigurationAsync runs.
        configurations.Clear(); drafts.Clear(); Editor = null;
        foreach (VirtualPlcChannelConfiguration c in configuration.Channels)
        {
            configurations[(c.Serial, c.Number)] = c with { Bound = false, ExpectedRegisters = null };
        }
        ClearState();
    }
    public async Task ApplyInitialConfigurationAsync(CancellationToken token)
    {
        // Sends each stored configuration in dictionary order. The first failing reply throws, and
        // the remaining channels are not configured.
        foreach (VirtualPlcChannelConfiguration config in configurations.Values)
        {
            VirtualPlcReply reply = await session.ControlAsync(new("configure") { Channel = config with { Bound = false, ExpectedRegisters = null } }, token).ConfigureAwait(true);
            if (!reply.Success)
            {
                throw new InvalidOperationException(reply.Message);
            }
        }
    }
    public event EventHandler? CloseRequested;
    public Task EndSimulationAsync()
    {
        // While an end is still running, the same task is returned; once it has completed, a new
        // call starts another end.
        return ending is { IsCompleted: false } task ? task : (ending = EndCoreAsync());
    }
    private async Task EndCoreAsync()
    {
        // Polling stops before the session ends so no snapshot runs during shutdown. Afterwards
        // the state is cleared and CloseRequested lets the host close the panel.
        SetVisible(false); await session.EndSimulationAsync(CancellationToken.None).ConfigureAwait(true); ClearState(); Status = "模拟运行已结束。"; CloseRequested?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Becoming visible starts the timer and polls immediately rather than after the first 100 ms;
    /// hiding, or becoming visible after disposal, stops it.
    /// </summary>
    public void SetVisible(bool value) { visible = value; if (value && !disposed) { timer.Start(); Tick(this, EventArgs.Empty); } else { timer.Stop(); } }
    void SessionChanged(object? sender, EventArgs e)
    {
        if (disposed)
        {
            return;
        }
        // The event may come from any thread, so it re-posts itself to the captured dispatcher
        // before touching the observable collections.
        if (!dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(new Action(() => SessionChanged(sender, e)));
            return;
        }
        if (!session.IsActive)
        {
            ClearState();
        }
        NotifyState();
    }
    /// <summary>
    /// This is async void because it is a timer event handler; every exception is caught inside so
    /// none reaches the dispatcher.
    /// </summary>
    async void Tick(object? sender, EventArgs e)
    {
        if (polling || !visible || !session.IsActive || disposed)
        {
            return;
        }
        polling = true;
        try
        {
            VirtualPlcReply reply = await session.ControlAsync(new("snapshot"), CancellationToken.None).ConfigureAwait(true);
            if (!reply.Success || reply.State is null)
            {
                throw new InvalidOperationException(reply.Message);
            }
            // The state is stored before rows, points and notifications, so every bound property
            // reads the new snapshot.
            state = reply.State; UpdateChannels(NetworkChannels, state.Channels.Where(c => !c.Configuration.Serial)); UpdateChannels(SerialChannels, state.Channels.Where(c => c.Configuration.Serial)); RefreshPoints(); NotifyState();
        }
        catch (Exception exception)
        {
            // A failed snapshot clears the view and stops the timer; polling resumes only through
            // SetVisible(true).
            ClearState(); ReportError(exception); timer.Stop();
        }
        finally
        {
            polling = false;
        }
    }
    /// <summary>
    /// Rows are matched by channel number alone, so the caller must split serial and network
    /// channels first. New channels are appended, and rows for channels absent from a snapshot are
    /// kept.
    /// </summary>
    static void UpdateChannels(ObservableCollection<VirtualCpuChannelRow> rows, IEnumerable<VirtualPlcChannelState> channels)
    {
        foreach (VirtualPlcChannelState channel in channels)
        {
            VirtualCpuChannelRow? row = rows.FirstOrDefault(r => r.Configuration.Number == channel.Configuration.Number);
            if (row is null)
            {
                rows.Add(new(channel));
            }
            else
            {
                row.Update(channel);
            }
        }
    }
    /// <summary>
    /// Reuses the channel's draft if one exists, so edits survive Back; otherwise it creates an
    /// editor from the row's configuration.
    /// </summary>
    void OpenEditor(VirtualCpuChannelRow row)
    {
        (bool Serial, int Number) key = (row.Configuration.Serial, row.Configuration.Number);
        if (!drafts.TryGetValue(key, out VirtualCpuChannelEditor? draft))
        {
            drafts[key] = draft = new VirtualCpuChannelEditor(row.Configuration);
        }
        Editor = draft;
    }
    async Task ApplyAsync()
    {
        VirtualCpuChannelEditor editor = Editor ?? throw new InvalidOperationException("请选择通道。");
        VirtualPlcChannelConfiguration config = editor.Capture();
        await SendAsync(new("configure") { Channel = config }).ConfigureAwait(true);
        // Reads back the configuration the session holds after the configure request, falling back
        // to the sent one if the snapshot lacks that channel. If SendAsync throws, nothing below
        // runs and the draft keeps its edits.
        VirtualPlcChannelConfiguration active = (await session.ControlAsync(new("snapshot"), CancellationToken.None).ConfigureAwait(true)).State?.Channels.FirstOrDefault(c => c.Configuration.Serial == config.Serial && c.Configuration.Number == config.Number)?.Configuration ?? config;
        configurations[(config.Serial, config.Number)] = active with { ExpectedRegisters = null };
        // Replaces the draft with a fresh editor on the accepted configuration so that the view
        // shows what the session holds.
        drafts[(config.Serial, config.Number)] = new VirtualCpuChannelEditor(active);
        Editor = drafts[(config.Serial, config.Number)];
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }
    async Task ToggleInputAsync(VirtualCpuIoPoint point)
    {
        try
        {
            // Sends the negation of the displayed value for the absolute point index; for example,
            // group 2, point 3 is index 35.
            await SendAsync(new("input") { Input = point.Index, Value = !point.On }).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ReportError(exception);
        }
    }
    async Task SendAsync(VirtualPlcRequest request)
    {
        VirtualPlcReply reply = await session.ControlAsync(request, CancellationToken.None).ConfigureAwait(true);
        if (!reply.Success)
        {
            throw new InvalidOperationException(reply.Message);
        }
        Status = reply.Message;
    }
    void RefreshPoints()
    {
        // IoKind 0 reads inputs, and any other value reads outputs. Without a snapshot, the empty
        // array turns every point off.
        bool[] values = IoKind == 0 ? state?.Inputs ?? [] : state?.Outputs ?? [];
        // Point objects are rebuilt only when the kind or group changed; otherwise the existing
        // ones are updated in place. For example, group 3 holds indexes 48–63.
        if (Points.Count != 16 || Points[0].Index != IoGroup * 16 || Points[0].Output != (IoKind == 1))
        {
            Points.Clear();
            for (int i = 0; i < 16; i++)
            {
                Points.Add(new(IoGroup * 16 + i, IoKind == 1));
            }
        }
        foreach (VirtualCpuIoPoint point in Points)
        {
            // Indexes beyond the snapshot array show as off.
            point.On = point.Index < values.Length && values[point.Index];
        }
    }
    /// <summary>Raises the state properties again, e.g. after the compiled program changed.</summary>
    public void TriggerChanged() => NotifyState();
    void NotifyPages()
    {
        foreach (string property in new[] { nameof(OverviewPage), nameof(IoPage), nameof(NetworkPage), nameof(SerialPage), nameof(DiagnosticPage), nameof(DetailPage), nameof(PageCounter) })
        {
            OnPropertyChanged(property);
        }
        // Makes WPF re-query command availability, which depends on the page and the editor.
        CommandManager.InvalidateRequerySuggested();
    }
    void NotifyState()
    {
        foreach (string property in new[] { nameof(IsReady), nameof(PowerOn), nameof(Running), nameof(HasFault), nameof(HasProgram), nameof(CommunicationActive), nameof(CpuStatus), nameof(Project), nameof(ExternalEndpoint), nameof(Clock), nameof(Scan), nameof(ScanRange), nameof(ProgramSummary), nameof(ProgramHash), nameof(VersionStatus), nameof(Fault), nameof(EventLog) })
        {
            OnPropertyChanged(property);
        }
        CommandManager.InvalidateRequerySuggested();
    }
    void ClearState()
    {
        // Keeps configurations and drafts, clearing only snapshot-derived data.
        state = null; NetworkChannels.Clear(); SerialChannels.Clear(); RefreshPoints(); NotifyState();
    }
    void ReportError(Exception exception)
    {
        Status = exception.Message;
    }
    public void Dispose()
    {
        // Repeated calls do nothing. It detaches from the timer and the session but does not end
        // the simulation.
        if (disposed) { return; } disposed = true; timer.Stop(); timer.Tick -= Tick; session.SimulationChanged -= SessionChanged;
    }
}
