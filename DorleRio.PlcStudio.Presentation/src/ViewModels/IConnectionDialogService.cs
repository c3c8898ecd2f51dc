/*
 * Defines the dialogs a connection view model relies on: showing the connection window, yes/no
 * confirmation of an operation on a target, choosing one discovered device (returning it or null),
 * and plain messages.
 */
using System.Collections.Generic;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public interface IConnectionDialogService
{
    void Show(ConnectionViewModel viewModel);
    bool Confirm(string target, string operation);
    PlcDiscoveredDevice? SelectDiscoveredDevice(string title, string summary, IReadOnlyList<PlcDiscoveredDevice> devices);
    void ShowInformation(string title, string message);
}
