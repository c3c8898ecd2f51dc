/*
 * Runs the automation pipe server on a background task, handing each request to the dispatcher
 * thread for the workspace model and posting status messages there too. DisposeAsync stops the
 * server before disposing the cancellation source.
 */
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.App;

/// 将客户端命令排队到界面线程，由工作台模型执行。
internal sealed class AutomationBridge(
    MainWindowViewModel workspace,
    System.Windows.Threading.Dispatcher dispatcher) : IAsyncDisposable
{
    private readonly System.Threading.CancellationTokenSource shutdown = new();
    private System.Threading.Tasks.Task? listener;

    public void Start()
    {
        workspace.AutomationEndpointStatus = $"本地 MCP · 实例 {Environment.ProcessId}";
        // Unwrap turns the dispatcher's task-of-task into the execution task itself, so the pipe
        // awaits the request's completion, not just its scheduling.
        listener = System.Threading.Tasks.Task.Run(() => AutomationPipe.ServeAsync(
            Environment.ProcessId,
            (request, token) => dispatcher
                .InvokeAsync(() => workspace.ExecuteAutomationAsync(request, token), System.Windows.Threading.DispatcherPriority.Background, token)
                .Task.Unwrap(),
            message => dispatcher.BeginInvoke(() => workspace.AutomationEndpointStatus = message),
            shutdown.Token));
    }

    public async System.Threading.Tasks.Task StopAsync()
    {
        await shutdown.CancelAsync().ConfigureAwait(false);
        try
        {
            if (listener is not null)
            {
                // The server is awaited after cancellation so it has ended before returning; an
                // OperationCanceledException from that shutdown is expected and swallowed.
                await listener.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        shutdown.Dispose();
    }
}
