using DorleRio.PlcStudio.Presentation.ViewModels;
using DorleRio.PlcStudio.Presentation.Views;

namespace DorleRio.PlcStudio.Device;

/// <summary>Shows one virtual CPU panel beside the main window; a second request brings the open panel forward.</summary>
public sealed class VirtualCpuPanelService : IVirtualCpuPanelService
{
    private VirtualCpuPanelWindow? window;

    public void Show(VirtualCpuViewModel viewModel)
    {
        if (window is null || window.DataContext != viewModel)
        {
            window?.Close();
            window = new VirtualCpuPanelWindow(viewModel) { Owner = System.Windows.Application.Current?.MainWindow };
            window.Closed += (_, _) => window = null;
            window.Show();
        }
        if (window.WindowState == System.Windows.WindowState.Minimized)
            window.WindowState = System.Windows.WindowState.Normal;
        window.Activate();
    }
}
