/*
 * Defines the one call that opens the virtual CPU panel.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

public interface IVirtualCpuPanelService
{
    void Show(VirtualCpuViewModel viewModel);
}
