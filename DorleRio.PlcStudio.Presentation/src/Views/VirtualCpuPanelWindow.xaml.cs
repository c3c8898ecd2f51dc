using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>The virtual CPU panel. The view model samples only while the panel is shown and closes it when the simulation ends.</summary>
public partial class VirtualCpuPanelWindow : Window
{
    public VirtualCpuPanelWindow(VirtualCpuViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        EventHandler close = (_, _) => Close();
        viewModel.CloseRequested += close;
        Loaded += (_, _) => viewModel.SetVisible(true);
        Closed += (_, _) =>
        {
            viewModel.CloseRequested -= close;
            viewModel.SetVisible(false);
        };
    }
}
