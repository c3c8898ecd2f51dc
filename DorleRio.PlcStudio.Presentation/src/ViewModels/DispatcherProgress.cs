/*
 * Wraps a report action so every Report call runs it on the dispatcher captured at construction,
 * directly when already on that thread and otherwise through a blocking Invoke.
 */
using System.Windows.Threading;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// 同步消息回调，固定在 UI 线程执行。
/// </summary>
internal sealed class DispatcherProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Captured when the object is constructed, so the instance must be created on the UI thread.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private Action<T>? callback = report;

    public void Report(T value)
    {
        if (dispatcher.CheckAccess())
            callback!.Invoke(value);
        else
            dispatcher.Invoke(() => callback!(value));
    }
}
