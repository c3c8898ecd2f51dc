/*
 * Opens the program read and download dialogs modally, owned by the application's main window.
 * ShowRead returns true only when the read dialog ended through Apply. ShowDownload returns
 * nothing because that dialog sets no result.
 */
using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public sealed class ProgramTransferDialogService : IProgramTransferDialogService
{
    public bool ShowRead(ProgramReadViewModel viewModel)
    {
        var dialog = new ProgramReadDialog(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        return dialog.ShowDialog() == true;
    }

    public void ShowDownload(ProgramDownloadViewModel viewModel)
    {
        var dialog = new ProgramDownloadDialog(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        dialog.ShowDialog();
    }
}
