/*
 * Creates four numbered free watch tables and a batch device monitor over one shared connection
 * service, and disposes them all together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class FreeWatchWorkspaceViewModel : IDisposable
{
    public FreeWatchWorkspaceViewModel(IPlcConnectionService connection)
    {
        Watches = Enumerable.Range(1, 4)
            .Select(number => new FreeWatchViewModel(number, connection))
            .ToArray();
        BatchMonitor = new BatchDeviceMonitorViewModel(connection);
    }

    public IReadOnlyList<FreeWatchViewModel> Watches { get; }

    public BatchDeviceMonitorViewModel BatchMonitor { get; }

    /// <summary>
    /// Numbers are 1-based, and anything outside 1 to 4 throws from the array index.
    /// </summary>
    public FreeWatchViewModel Get(int number) => Watches[number - 1];

    public void Dispose()
    {
        foreach (FreeWatchViewModel watch in Watches)
        {
            watch.Dispose();
        }
        BatchMonitor.Dispose();
    }
}
