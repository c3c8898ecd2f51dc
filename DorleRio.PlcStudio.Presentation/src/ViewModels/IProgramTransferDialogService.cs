/*
 * Defines the read and download dialogs for program transfer; the read dialog returns a bool.
 */
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public interface IProgramTransferDialogService
{
    bool ShowRead(ProgramReadViewModel viewModel);
    void ShowDownload(ProgramDownloadViewModel viewModel);
}
