/*
 * Window that runs a program download. It can start the download automatically once it is first
 * rendered. While the view model is busy, a close request becomes a cancel request and the window
 * stays open. The view model is disposed when the window closes.
 */
using System.ComponentModel;
using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class ProgramDownloadDialog : Window
{
    public ProgramDownloadDialog(ProgramDownloadViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        var started = false;
        ContentRendered += (_, _) =>
        {
            // The started flag makes any later ContentRendered event start nothing.
            if (!started && viewModel.AutoStart && viewModel.DownloadCommand.CanExecute(null))
            {
                started = true;
                viewModel.DownloadCommand.Execute(null);
            }
        };
        Closing += OnClosing;
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (DataContext is not ProgramDownloadViewModel { IsBusy: true } viewModel)
            return;

        if (viewModel.CancelCommand.CanExecute(null))
            viewModel.CancelCommand.Execute(null);
        // The window stays open. It can only close once the view model is no longer busy and a
        // close is requested again.
        e.Cancel = true;
    }
}
