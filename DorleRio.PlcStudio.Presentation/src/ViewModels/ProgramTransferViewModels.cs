/*
 * Drives the dialogs that read a PLC's MAIN program and download a compiled program over a
 * connection service. A shared base tracks one cancellable operation at a time and a busy flag
 * that gates the commands and closing. It also re-posts connection-state events onto the
 * dispatcher thread that built it. Reading fetches the image, decodes it, recompiles the decoded
 * instructions and demands a byte-for-byte match with the canonical image before importing ladder
 * CSV. Downloading fetches a compilation, switches the PLC to STOP if needed, downloads it, and
 * restores RUN only when the PLC was running at the start.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

public abstract class ProgramOperationViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Captured on the constructing thread, so connection events raised on other threads can be
    /// re-posted here before they touch bound properties.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private bool disposed;
    private bool busy;
    private int progressPercent;
    private string status;

    protected ProgramOperationViewModel(IPlcConnectionService connection, string initialStatus)
    {
        Connection = connection;
        status = initialStatus;
        // Cancel is enabled only while busy, and it signals whichever token source the running
        // operation created.
        CancelCommand = new RelayCommand(_ => Operation?.Cancel(), _ => IsBusy);
        connection.StateChanged += OnConnectionStateChanged;
    }

    protected IPlcConnectionService Connection { get; }
    protected CancellationTokenSource? Operation { get; set; }
    public string ConnectionState => Connection.Snapshot.State == PlcOnlineState.Connected
        ? $"已连接 · {Connection.Snapshot.RunState}" : "未连接";
    public bool IsBusy
    {
        get => busy;
        // Each busy transition re-raises CanClose and the dependent command states through
        // RefreshState.
        protected set { if (SetProperty(ref busy, value)) RefreshState(); }
    }
    public bool CanClose => !IsBusy;
    public int ProgressPercent { get => progressPercent; protected set => SetProperty(ref progressPercent, value); }
    public string Status
    {
        get => status;
        protected set => SetProperty(ref status, value);
    }
    public ICommand CancelCommand { get; }
    protected virtual void RefreshState()
    {
        OnPropertyChanged(nameof(CanClose));
        CommandManager.InvalidateRequerySuggested();
    }
    private void OnConnectionStateChanged(object? sender, PlcConnectionSnapshot snapshot)
    {
        // A callback posted before Dispose can still run afterwards; the flag is checked again
        // when the re-posted call arrives on the dispatcher thread.
        if (disposed) return;
        if (!dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => OnConnectionStateChanged(sender, snapshot));
            return;
        }

        OnPropertyChanged(nameof(ConnectionState));
        RefreshState();
    }

    /// <summary>
    /// Unsubscribing first stops further state callbacks. Cancelling and then disposing the token
    /// source ends any running transfer, and clearing it makes a later Cancel do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Connection.StateChanged -= OnConnectionStateChanged;
        Operation?.Cancel();
        Operation?.Dispose();
        Operation = null;
        GC.SuppressFinalize(this);
    }
}

public sealed class ProgramReadViewModel : ProgramOperationViewModel
{
    private readonly IPlcProgramTransferService transfer;
    private readonly int ladderColumns;
    private string readSummary = "尚未读取";

    public ProgramReadViewModel(IPlcConnectionService connection, IPlcProgramTransferService transfer, int ladderColumns)
        : base(connection, "点击“读取程序”读取 PLC 的 MAIN。")
    {
        this.transfer = transfer;
        this.ladderColumns = ladderColumns;
        // ReadAsync catches only cancellation; any other exception leaves it after IsBusy is
        // cleared, and ReportError is the handler given to the command alongside it.
        ReadCommand = new AsyncCommand(ReadAsync, ReportError, () => CanRead);
    }

    public string ReadSummary { get => readSummary; private set => SetProperty(ref readSummary, value); }
    public bool CanRead => !IsBusy && Connection.Snapshot.State == PlcOnlineState.Connected;
    public bool CanApply => !IsBusy && ImportedProgram is not null;
    public LadderCsvImportResult? ImportedProgram { get; private set; }
    public AsyncCommand ReadCommand { get; }

    private async Task ReadAsync()
    {
        // The previous token source is disposed before a new one replaces it, so each run observes
        // only its own token.
        Operation?.Dispose();
        Operation = new CancellationTokenSource();
        var token = Operation.Token;
        IsBusy = true;
        // Clearing the imported program up front and raising CanApply stops a stale result from
        // being applied while this read runs or after it fails.
        ImportedProgram = null;
        ProgressPercent = 0;
        Status = "正在读取 PLC MAIN…";
        OnPropertyChanged(nameof(CanApply));
        try
        {
            var progress = new DispatcherProgress<PlcProgramTransferProgress>(update =>
            {
                // Updates with no total leave the percentage unchanged; otherwise integer
                // arithmetic turns 1536 of 4096 bytes into 153600 / 4096 = 37.
                if (update.TotalBytes > 0)
                    ProgressPercent = Math.Clamp(update.CompletedBytes * 100 / update.TotalBytes, 0, 100);
                Status = update.Message;
            });
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow run on the UI thread.
            var read = await transfer.ReadProgramAsync(progress, token).ConfigureAwait(true);
            if (!read.Result.IsSuccess) throw new InvalidOperationException(read.Result.Message);
            Status = "正在解析并恢复梯形图…";
            // Decoding, recompiling and importing run on the thread pool with the same token; a
            // cancelled token surfaces as OperationCanceledException and lands in the catch below.
            var decoded = await Task.Run(() => Fx3uMachineCodeDecoder.Decode(read.ProgramImage.Span, "MAIN", token), token).ConfigureAwait(true);
            if (!decoded.Succeeded)
                throw new FormatException(string.Join(Environment.NewLine, decoded.Diagnostics.Select(item => item.Message)));
            var encoded = await Task.Run(() => Fx3uMachineCodeCompiler.Compile(decoded.Instructions, token), token).ConfigureAwait(true);
            // This is a round-trip check: the decoded instructions must compile back to exactly
            // the canonical image the decoder produced. A failed compile short-circuits the
            // condition before ProgramImage is dereferenced.
            if (!encoded.Succeeded || !decoded.CanonicalProgramImage.HasValue
                || !encoded.ProgramImage!.Value.Span.SequenceEqual(decoded.CanonicalProgramImage.Value.Span))
                throw new FormatException("读取程序重新编码后与 PLC 原始机器字流不一致。");
            var imported = await Task.Run(() => LadderCsvImporter.ImportText(
                decoded.CsvContent, ladderColumns, false, true, null, token), token).ConfigureAwait(true);
            ImportedProgram = imported;
            ReadSummary = $"MAIN · END 步 {decoded.EndStep} · {decoded.Instructions.Count} 条指令 · {decoded.ActiveByteCount} 字节";
            ProgressPercent = 100;
            Status = "读取完成，可以载入梯形图。";
            OnPropertyChanged(nameof(CanApply));
        }
        catch (OperationCanceledException)
        {
            Status = "读取已取消。";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Failure also clears any imported program, so CanApply falls back to false.
    /// </summary>
    private void ReportError(Exception exception)
    {
        Status = "读取失败：" + exception.Message;
        ReadSummary = "未产生可载入程序";
        ImportedProgram = null;
        OnPropertyChanged(nameof(CanApply));
    }

    /// <summary>
    /// CanRead and CanApply both depend on IsBusy and the connection state, so they are re-raised
    /// on every busy or connection change.
    /// </summary>
    protected override void RefreshState()
    {
        base.RefreshState();
        OnPropertyChanged(nameof(CanRead));
        OnPropertyChanged(nameof(CanApply));
    }
}

public sealed class ProgramDownloadViewModel : ProgramOperationViewModel
{
    private readonly IPlcProgramTransferService transfer;
    private readonly Func<CancellationToken, Task<CompilationResult>> compile;
    private int compiledBytes;
    private string downloadSummary = "尚未下载";

    public ProgramDownloadViewModel(
        IPlcConnectionService connection,
        IPlcProgramTransferService transfer,
        Func<CancellationToken, Task<CompilationResult>> compile)
        : base(connection, "使用已确认的最新编译结果，切换 STOP、下载并回读校验。")
    {
        this.transfer = transfer;
        this.compile = compile;
        DownloadCommand = new AsyncCommand(DownloadAsync, ReportError, () => CanDownload);
    }

    public bool AutoStart { get; init; }
    public string Target => Connection.Snapshot.Target;
    public bool CanDownload => !IsBusy && Connection.Snapshot.State == PlcOnlineState.Connected;
    public string DownloadSummary { get => downloadSummary; private set => SetProperty(ref downloadSummary, value); }
    public int CompiledBytes { get => compiledBytes; private set => SetProperty(ref compiledBytes, value); }
    public AsyncCommand DownloadCommand { get; }

    /// <summary>
    /// The steps are: fetch the confirmed compilation, switch to STOP if needed, download with
    /// progress, then optionally restore RUN. Cancellation at any await leaves the PLC in whatever
    /// state it had reached, which is why the cancel message asks for a read-back.
    /// </summary>
    private async Task DownloadAsync()
    {
        Operation?.Dispose();
        Operation = new CancellationTokenSource();
        var token = Operation.Token;
        IsBusy = true;
        ProgressPercent = 0;
        // The run state is sampled before anything changes it, so RUN is restored afterwards only
        // if the PLC was running when the download began.
        var resumeRun = Connection.Snapshot.RunState == PlcRunState.Run;
        try
        {
            Status = "正在获取已确认的编译结果…";
            var compilation = await compile(token).ConfigureAwait(true);
            // Each metadata field is required because it goes into the download request below; the
            // property pattern also binds the image for use after the check.
            if (!compilation.Succeeded || compilation.ProgramImage is not { } image
                || compilation.InputHash is null || compilation.TargetDescriptor is null
                || compilation.InstructionSet is null || compilation.CompilerVersion is null)
                throw new InvalidOperationException("执行程序编译失败，请查看错误列表。");
            CompiledBytes = image.Length;
            // Any state other than STOP, not only RUN, triggers a switch to STOP before writing.
            if (Connection.Snapshot.RunState != PlcRunState.Stop)
            {
                Status = "正在自动切换 PLC 到 STOP…";
                var stop = await Connection.SetRunStateAsync(false, token).ConfigureAwait(true);
                if (!stop.IsSuccess) throw new InvalidOperationException(stop.Message);
            }

            var progress = new DispatcherProgress<PlcProgramTransferProgress>(update =>
            {
                if (update.TotalBytes > 0)
                    ProgressPercent = Math.Clamp(update.CompletedBytes * 100 / update.TotalBytes, 0, 100);
                Status = update.Message;
            });
            var request = new PlcProgramDownloadRequest(
                image, compilation.TargetDescriptor, compilation.InstructionSet,
                compilation.CompilerVersion, compilation.InputHash);
            var result = await transfer.DownloadProgramAsync(request, progress, token).ConfigureAwait(true);
            if (!result.Result.IsSuccess) throw new InvalidOperationException(result.Result.Message);
            // The END address shows at least four upper-case hex digits; for example, 4096 becomes
            // 0x1000.
            DownloadSummary = $"写入 {result.WrittenBytes} 字节 · 校验 {result.VerifiedBytes} 字节 · END 0x{result.EndAddress:X4}";
            ProgressPercent = 100;
            if (resumeRun)
            {
                Status = "下载完成，正在恢复 RUN…";
                var run = await Connection.SetRunStateAsync(true, token).ConfigureAwait(true);
                // A failed RUN restore is reported in the status text rather than thrown, because
                // the download step has already succeeded by this point.
                Status = run.IsSuccess ? "执行程序下载完成并已恢复 RUN。" : "执行程序下载完成，但恢复 RUN 失败：" + run.Message;
            }
            else Status = "执行程序下载完成，PLC 保持 STOP。";
        }
        catch (OperationCanceledException) { Status = "下载已取消，请读取 PLC 确认实际内容。"; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Unlike the read dialog, there is no imported state to clear here; only the texts change.
    /// </summary>
    private void ReportError(Exception exception)
    {
        Status = "下载失败：" + exception.Message;
        DownloadSummary = "下载未完成";
    }

    /// <summary>
    /// CanDownload depends on IsBusy and the connection state, so it is refreshed along with them.
    /// </summary>
    protected override void RefreshState()
    {
        base.RefreshState();
        OnPropertyChanged(nameof(CanDownload));
    }
}
