/*
 * Holds one FX programming link at a time and runs every register, run-state and program exchange
 * through it under a single gate, publishing each connection change as a snapshot event. Connect
 * opens a serial port or TCP client, probes with an enquiry and reads the run flag; failures of a
 * later exchange are sorted into lost link, rejected request or cancellation. The simulation path
 * starts a host process, reaches it over a named pipe serialized by a second gate, validates the
 * image, then connects the same link to the endpoint the host reports. Ending a simulation
 * disconnects that link first, then persists, exits and waits on the process.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Communication;

namespace DorleRio.PlcStudio.Device;

/// <summary>
/// The studio's one link to a PLC and to the virtual CPU. As IPlcConnectionService and
/// IPlcProgramTransferService it speaks the FX programming protocol over serial or TCP; as
/// IVirtualPlcSession it starts DorleRio.VirtualPlc.Host (path from DORLERIO_VIRTUALPLC_HOST, else
/// next to this program), controls it over its pipe and connects the same link to the host's
/// programming endpoint, so the virtual CPU is read, written and downloaded like a real PLC.
/// </summary>
public sealed class VirtualPlcSession : IVirtualPlcSession, IPlcConnectionService, IPlcProgramTransferService, IDisposable
{
    /// <summary>
    /// Environment variable read first for the host executable path; an unset or empty value falls
    /// back to the file beside this application.
    /// </summary>
    public const string HostVariable = "DORLERIO_VIRTUALPLC_HOST";
    /// <summary>Program logic starts after the 92-byte parameter header (program address 0x8000).</summary>
    private const int LogicAddress = 0x805C;
    /// <summary>
    /// Program word searched for from LogicAddress to find where the logic ends.
    /// </summary>
    private const ushort EndInstruction = 0x000F;
    /// <summary>
    /// Bytes per program read or write request; for example a 300-byte image goes as 128, 128 and
    /// 44 bytes.
    /// </summary>
    private const int Block = 128;
    /// <summary>
    /// Serializes every use of link, including connect and disconnect, so one exchange never
    /// interleaves with another on the wire.
    /// </summary>
    private readonly SemaphoreSlim linkGate = new(1, 1);
    /// <summary>
    /// A separate gate for the pipe, so a control request can run while a link exchange holds
    /// linkGate, and one request and its reply are never mixed with another's.
    /// </summary>
    private readonly SemaphoreSlim pipeGate = new(1, 1);
    private FxProgrammingLink? link;
    /// <summary>
    /// True only while the link was opened by StartSimulationAsync against the host; CloseLink
    /// clears it, and it decides whether ProgramInputHash is kept and whether ending a simulation
    /// disconnects.
    /// </summary>
    private bool linkIsVirtual;
    private Process? host;
    private NamedPipeClientStream? pipe;
    private string? endpointAddress;
    private int endpointPort;
    /// <summary>
    /// Set once the host answered hello with an endpoint; ControlAsync refuses every request until
    /// then.
    /// </summary>
    private bool active;
    private bool disposed;

    public PlcConnectionSnapshot Snapshot { get; private set; } = new(PlcOnlineState.Disconnected, PlcRunState.Unknown, "未连接", "");
    public event EventHandler<PlcConnectionSnapshot>? StateChanged;
    public event EventHandler? SimulationChanged;
    public bool IsActive => active;
    public string? ProgramInputHash { get; private set; }

    public IReadOnlyList<string> GetSerialPorts() => [.. SerialPort.GetPortNames().Order(StringComparer.OrdinalIgnoreCase)];

    public async Task<OperationResult> ConnectAsync(PlcConnectionSettings settings, CancellationToken token)
    {
        await linkGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Any earlier link is dropped first, so connecting again replaces the connection
            // instead of adding one.
            CloseLink();
            SetState(new(PlcOnlineState.Connecting, PlcRunState.Unknown, settings.Target, ""));
            try
            {
                link = await OpenAsync(settings, token).ConfigureAwait(false);
                // The enquiry proves the device answers before the state is reported as Connected.
                await link.EnquireAsync(token).ConfigureAwait(false);
                PlcRunState run = await ReadRunStateAsync(link, token).ConfigureAwait(false);
                SetState(new(PlcOnlineState.Connected, run, settings.Target, ""));
                return new OperationResult(true, "Connected", "已连接 · " + settings.Target);
            }
            catch (Exception ex) when (ex is IOException or SocketException or UnauthorizedAccessException or InvalidOperationException
                or ArgumentException or FormatException or OperationCanceledException)
            {
                // Discards a half-opened link so later exchanges get NotConnected instead of using
                // a failed stream.
                CloseLink();
                SetState(new(PlcOnlineState.Disconnected, PlcRunState.Unknown, settings.Target, ex.Message));
                // Cancellation becomes a failed result here rather than being rethrown, unlike in
                // WithLinkAsync.
                return OperationResult.Failure(ex is OperationCanceledException ? "Cancelled" : "ConnectFailed", "连接失败：" + ex.Message);
            }
        }
        finally { linkGate.Release(); }
    }

    private static async Task<FxProgrammingLink> OpenAsync(PlcConnectionSettings settings, CancellationToken token)
    {
        if (settings.Kind == PlcLinkKind.Serial)
        {
            // The FX programming port runs 7 data bits, even parity, one stop bit.
            var port = new SerialPort(settings.SerialPort, settings.BaudRate, Parity.Even, 7, StopBits.One);
            // A port that fails to open is disposed here, since no link was created to own it.
            try { port.Open(); }
            catch { port.Dispose(); throw; }
            return new FxProgrammingLink(port.BaseStream, settings.TimeoutMilliseconds, port);
        }
        // Binding to the preferred local address with port 0 fixes the outgoing interface and lets
        // the system pick the port; a malformed address throws FormatException, which ConnectAsync
        // turns into ConnectFailed.
        var client = settings.PreferredLocalAddress is { Length: > 0 } local ? new TcpClient(new IPEndPoint(IPAddress.Parse(local), 0)) : new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This timeout covers only the TCP connect; later exchanges use the TimeoutMilliseconds
        // handed to the link.
        timeout.CancelAfter(settings.TimeoutMilliseconds);
        try
        {
            await client.ConnectAsync(settings.Host, settings.Port, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            client.Dispose();
            // A cancel caused by the timeout alone, not by the caller's token, is rethrown as an
            // IOException so it reports as a connection failure rather than Cancelled.
            if (ex is OperationCanceledException && !token.IsCancellationRequested) throw new IOException("连接超时。");
            throw;
        }
        // Nagle's algorithm is switched off so each short request frame is sent at once.
        client.NoDelay = true;
        return new FxProgrammingLink(client.GetStream(), settings.TimeoutMilliseconds, client);
    }

    public async Task DisconnectAsync(CancellationToken token)
    {
        await linkGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // With no link and already Disconnected there is nothing to close and no repeated
            // Disconnected event.
            if (link is null && Snapshot.State == PlcOnlineState.Disconnected) return;
            CloseLink();
            // Target is kept so the UI still shows what was connected last.
            SetState(new(PlcOnlineState.Disconnected, PlcRunState.Unknown, Snapshot.Target, ""));
        }
        finally { linkGate.Release(); }
    }

    public Task<OperationResult> SetRunStateAsync(bool run, CancellationToken token) => WithLinkAsync(async l =>
    {
        await l.SetRunAsync(run, token).ConfigureAwait(false);
        // The run flag is read back instead of trusting the command, so a PLC that stays in STOP
        // yields RunStateUnchanged.
        PlcRunState state = await ReadRunStateAsync(l, token).ConfigureAwait(false);
        SetState(Snapshot with { RunState = state });
        return state == (run ? PlcRunState.Run : PlcRunState.Stop)
            ? new OperationResult(true, run ? "Run" : "Stop", run ? "PLC 已切换为 RUN。" : "PLC 已切换为 STOP。")
            : OperationResult.Failure("RunStateUnchanged", run ? "PLC 未能进入 RUN，请检查程序和故障。" : "PLC 未能进入 STOP。");
    }, r => r, token);

    /// <summary>
    /// A failure result carries an empty value list.
    /// </summary>
    public Task<PlcReadResult> ReadAsync(PlcRegisterRequest request, CancellationToken token) => WithLinkAsync(
        async l => new PlcReadResult(new OperationResult(true, "Read", "读取完成。"), await FxDeviceMap.ReadAsync(l, request, token).ConfigureAwait(false)),
        r => new PlcReadResult(r, Array.Empty<PlcRegisterValue>()), token);

    public Task<OperationResult> WriteAsync(PlcRegisterRequest request, IReadOnlyList<string> values, CancellationToken token) => WithLinkAsync(async l =>
    {
        await FxDeviceMap.WriteAsync(l, request, values, token).ConfigureAwait(false);
        return new OperationResult(true, "Written", $"已写入 {request.Address}。");
    }, r => r, token);

    /// <summary>Reads the program logic from its start up to and including END.</summary>
    public Task<PlcProgramReadResult> ReadProgramAsync(IProgress<PlcProgramTransferProgress>? progress, CancellationToken token) => WithLinkAsync(async l =>
    {
        progress?.Report(new("正在查找程序 END…", 0, 0));
        // The search starts at the logic start; with no END found, InvalidOperationException makes
        // WithLinkAsync return Rejected and keep the link.
        int end = await l.FindProgramWordAsync(LogicAddress, EndInstruction, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("PLC 中没有以 END 结束的程序。");
        // end is the address of the END word, so its two bytes are included: END at 0x8060 gives
        // 0x8060 + 2 - 0x805C = 6 bytes.
        int total = end + 2 - LogicAddress;
        var image = new byte[total];
        for (int done = 0; done < total; done += Block)
        {
            // Only the last block can be shorter than Block.
            int count = Math.Min(Block, total - done);
            (await l.ReadProgramAsync(LogicAddress + done, count, token).ConfigureAwait(false)).CopyTo(image, done);
            progress?.Report(new($"正在读取程序 {done + count}/{total} 字节", done + count, total));
        }
        return new PlcProgramReadResult(new OperationResult(true, "Read", $"已读取程序 {total} 字节。"), image);
    }, r => new PlcProgramReadResult(r, ReadOnlyMemory<byte>.Empty), token);

    /// <summary>Unlocks, writes the logic block by block, commits, then reads it back to verify.</summary>
    public Task<PlcProgramDownloadResult> DownloadProgramAsync(PlcProgramDownloadRequest request, IProgress<PlcProgramTransferProgress>? progress, CancellationToken token) => WithLinkAsync(async l =>
    {
        byte[] image = request.ProgramImage.ToArray();
        // The image must hold whole 16-bit words, at least one.
        if (image.Length < 2 || image.Length % 2 != 0) throw new FormatException("程序镜像长度无效。");
        // Progress counts writing and read-back together, so total is twice the image: a 300-byte
        // image reports up to 300 while writing and 301 to 600 while verifying.
        int total = image.Length * 2;
        // Program control is opened before the first block and closed after the last one, before
        // any read-back.
        await l.ProgramControlAsync(true, token).ConfigureAwait(false);
        for (int done = 0; done < image.Length; done += Block)
        {
            byte[] part = image[done..Math.Min(image.Length, done + Block)];
            await l.WriteProgramAsync(LogicAddress + done, part, token).ConfigureAwait(false);
            progress?.Report(new($"正在写入程序 {done + part.Length}/{image.Length} 字节", done + part.Length, total));
        }
        await l.ProgramControlAsync(false, token).ConfigureAwait(false);
        for (int done = 0; done < image.Length; done += Block)
        {
            int count = Math.Min(Block, image.Length - done);
            // Each block is read back at the same address and compared byte for byte with what was
            // sent; the first mismatch stops the download as Rejected.
            if (!(await l.ReadProgramAsync(LogicAddress + done, count, token).ConfigureAwait(false)).AsSpan().SequenceEqual(image.AsSpan(done, count)))
                throw new InvalidOperationException($"回读校验失败：程序地址 0x{LogicAddress + done:X4} 起的内容与下载不一致。");
            progress?.Report(new($"正在回读校验 {done + count}/{image.Length} 字节", image.Length + done + count, total));
        }
        // The run state is read again since it may differ after a download.
        SetState(Snapshot with { RunState = await ReadRunStateAsync(l, token).ConfigureAwait(false) });
        // The input hash is recorded only when the link is on the virtual CPU.
        if (linkIsVirtual) ProgramInputHash = request.InputHash;
        // The last value is the address of the image's final word: a 300-byte image gives 0x805C +
        // 300 - 2 = 0x8186.
        return new PlcProgramDownloadResult(new OperationResult(true, "Downloaded", $"程序下载完成，{image.Length} 字节已校验。"), image.Length, image.Length, LogicAddress + image.Length - 2);
    }, r => new PlcProgramDownloadResult(r, 0, 0, 0), token);

    /// <summary>
    /// Runs one exchange on the open link. A refused request fails alone; a broken link (I/O error
    /// or timeout) is closed and the connection shows Fault.
    /// </summary>
    private async Task<T> WithLinkAsync<T>(Func<FxProgrammingLink, Task<T>> action, Func<OperationResult, T> failed, CancellationToken token)
    {
        await linkGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Without a link the failure result is returned without touching the connection state.
            if (link is null) return failed(OperationResult.Failure("NotConnected", "PLC 未连接。"));
            return await action(link).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            CloseLink();
            SetState(new(PlcOnlineState.Fault, PlcRunState.Unknown, Snapshot.Target, ex.Message));
            return failed(OperationResult.Failure("LinkLost", "通讯中断：" + ex.Message));
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException or OverflowException)
        {
            // Link and state are kept; the exception's message becomes the result text.
            return failed(OperationResult.Failure("Rejected", ex.Message));
        }
        catch (OperationCanceledException)
        {
            // A reply may still be on its way, so a cancelled exchange leaves the link unusable.
            CloseLink();
            // A cancelled exchange reports Disconnected rather than Fault, and the exception still
            // reaches the caller.
            SetState(new(PlcOnlineState.Disconnected, PlcRunState.Unknown, Snapshot.Target, "通讯操作已取消"));
            throw;
        }
        finally { linkGate.Release(); }
    }

    /// <summary>M8000 (bit 0 of byte 0x01E0) is on while the PLC runs.</summary>
    private static async Task<PlcRunState> ReadRunStateAsync(FxProgrammingLink link, CancellationToken token)
        => ((await link.ReadBytesAsync(0x01E0, 1, token).ConfigureAwait(false))[0] & 1) != 0 ? PlcRunState.Run : PlcRunState.Stop;

    private void CloseLink()
    {
        link?.Dispose();
        link = null;
        // Clearing linkIsVirtual here means any close, including a fault, forgets that the link
        // pointed at the host.
        linkIsVirtual = false;
    }

    private void SetState(PlcConnectionSnapshot snapshot)
    {
        Snapshot = snapshot;
        // Handlers run synchronously on the calling thread, often while linkGate is still held.
        StateChanged?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Starts the host when none runs, checks the image with validate and connects the link to the
    /// host's programming endpoint; the caller then restores, stops and downloads.
    /// </summary>
    public async Task<OperationResult> StartSimulationAsync(byte[] programImage, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // started records whether this call launches the host, so a failure tears the host down
        // only then; an already running host is reused.
        bool started = !active;
        try
        {
            if (started) await StartHostAsync(token).ConfigureAwait(false);
            VirtualPlcReply validate = await ControlAsync(new VirtualPlcRequest("validate") { Program = programImage }, token).ConfigureAwait(false);
            if (!validate.Success)
            {
                if (started) await EndSimulationAsync(CancellationToken.None).ConfigureAwait(false);
                return OperationResult.Failure("InvalidProgram", validate.Message);
            }
            // The link is reconnected when it is not on the host or not Connected, such as after a
            // fault.
            if (!linkIsVirtual || Snapshot.State != PlcOnlineState.Connected)
            {
                OperationResult connected = await ConnectAsync(new PlcConnectionSettings { Kind = PlcLinkKind.Tcp, Host = endpointAddress!, Port = endpointPort, TimeoutMilliseconds = 5000 }, token).ConfigureAwait(false);
                // Turning the failed result into an IOException lets the catch below handle it
                // with the other start failures.
                if (!connected.IsSuccess) throw new IOException(connected.Message);
                // Set after ConnectAsync, because ConnectAsync calls CloseLink, which clears the
                // flag.
                linkIsVirtual = true;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException or JsonException)
        {
            if (started) await EndSimulationAsync(CancellationToken.None).ConfigureAwait(false);
            return OperationResult.Failure("SimulationFailed", "虚拟 CPU 启动失败：" + ex.Message);
        }
        // Raised only after a successful start; failures raise it through EndSimulationAsync when
        // the host was started here.
        SimulationChanged?.Invoke(this, EventArgs.Empty);
        return new OperationResult(true, "SimulationStarted", $"虚拟 CPU 已就绪 · {endpointAddress}:{endpointPort}");
    }

    private async Task StartHostAsync(CancellationToken token)
    {
        // A fresh id per start names the pipe, so each host process gets its own pipe.
        string guid = Guid.NewGuid().ToString("N");
        string path = Environment.GetEnvironmentVariable(HostVariable) is { Length: > 0 } configured ? configured
            : Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DorleRio.VirtualPlc.Host.exe" : "DorleRio.VirtualPlc.Host");
        // When no native executable exists but a .dll of the same name does, that assembly is run
        // through dotnet, taken from DOTNET_HOST_PATH when set.
        if (!File.Exists(path) && File.Exists(Path.ChangeExtension(path, ".dll"))) path = Path.ChangeExtension(path, ".dll");
        var start = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { ArgumentList = { path } } : new ProcessStartInfo(path);
        start.ArgumentList.Add(guid);
        // The host receives the pipe id and this process's id as arguments.
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        host = Process.Start(start) ?? throw new InvalidOperationException("无法启动虚拟 CPU 进程。");
        // Exited fires only with EnableRaisingEvents set; OnHostExited then ends the simulation
        // when the host stops on its own.
        host.EnableRaisingEvents = true;
        host.Exited += OnHostExited;
        // CurrentUserOnly limits the connection to a pipe owned by the same user.
        pipe = new NamedPipeClientStream(".", "DorleRio.VirtualPlc." + guid, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The host has 15 seconds to create its pipe; a caller's cancel still surfaces as
            // OperationCanceledException.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try { await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new IOException("虚拟 CPU 进程未在 15 秒内就绪。"); }
        }
        // hello goes through SendAsync directly because active is still false and ControlAsync
        // would refuse it.
        VirtualPlcReply hello = await SendAsync(new VirtualPlcRequest("hello"), token).ConfigureAwait(false);
        if (!hello.Success || hello.ProgrammingAddress is null) throw new InvalidOperationException(hello.Message);
        (endpointAddress, endpointPort, active) = (hello.ProgrammingAddress, hello.ProgrammingPort, true);
    }

    public Task<VirtualPlcReply> ControlAsync(VirtualPlcRequest request, CancellationToken token)
        => active ? SendAsync(request, token) : Task.FromResult(new VirtualPlcReply(false, "虚拟 CPU 未启动。"));

    private async Task<VirtualPlcReply> SendAsync(VirtualPlcRequest request, CancellationToken token)
    {
        await pipeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A missing pipe raises an IOException, which the catch below turns into a failed
            // reply.
            NamedPipeClientStream stream = pipe ?? throw new IOException("虚拟 CPU 未连接。");
            await VirtualPlcWire.WriteAsync(stream, request, token).ConfigureAwait(false);
            return await VirtualPlcWire.ReadAsync<VirtualPlcReply>(stream, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or ObjectDisposedException)
        {
            // Pipe failures become a failed reply rather than an exception, so callers check
            // Success; the pipe itself is left as it is.
            return new VirtualPlcReply(false, "虚拟 CPU 通讯中断：" + ex.Message);
        }
        finally { pipeGate.Release(); }
    }

    /// <summary>Disconnects the link from the host, saves the CPU's state, asks it to exit and waits for it.</summary>
    public async Task EndSimulationAsync(CancellationToken token)
    {
        // host is captured before the fields are reset, so the process can still be awaited
        // afterwards.
        Process? process = host;
        if (process is null && !active) return;
        // The link is disconnected first so no exchange runs against a host that is about to exit.
        if (linkIsVirtual) await DisconnectAsync(token).ConfigureAwait(false);
        if (active)
        {
            // The replies to persist and exit are not checked; a pipe failure only yields a failed
            // reply and shutdown goes on.
            await ControlAsync(new VirtualPlcRequest("persist"), token).ConfigureAwait(false);
            await ControlAsync(new VirtualPlcRequest("exit"), token).ConfigureAwait(false);
        }
        active = false;
        host = null;
        pipe?.Dispose();
        pipe = null;
        ProgramInputHash = null;
        if (process is not null)
        {
            // Unsubscribing before the wait keeps the coming exit from starting a second
            // EndSimulationAsync.
            process.Exited -= OnHostExited;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { process.Kill(true); }
            process.Dispose();
        }
        SimulationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnHostExited(object? sender, EventArgs e)
    {
        // Only the current host counts, so a process that exits after its session was already
        // ended is ignored; the call is not awaited.
        if (ReferenceEquals(sender, host)) _ = EndSimulationAsync(CancellationToken.None);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Disposal runs at shutdown, often on the UI thread: handlers that marshal back to it
        // synchronously would wait on it forever, so no more events are raised.
        SimulationChanged = null;
        StateChanged = null;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Blocks on the async end with a 5-second limit; a cancel kills any host still referenced.
        try { EndSimulationAsync(timeout.Token).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { host?.Kill(true); }
        // EndSimulationAsync disconnects only a virtual link, so a link to a real PLC is closed
        // here.
        CloseLink();
    }
}
