/*
 * Modal window for reading a program. The caller gets true only through Apply while the view model
 * reports CanApply; Close gives false. A close request while busy becomes a cancel request and is
 * refused. The view model is disposed when the window closes.
 */
using System.ComponentModel;
using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class ProgramReadDialog : Window
{
    public ProgramReadDialog(ProgramReadViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Closing += OnClosing;
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProgramReadViewModel viewModel && viewModel.CanApply)
            DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window, so this also goes through OnClosing and is
        // refused while busy.
        DialogResult = false;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (DataContext is not ProgramReadViewModel { IsBusy: true } viewModel)
            return;

        if (viewModel.CancelCommand.CanExecute(null))
            viewModel.CancelCommand.Execute(null);
        e.Cancel = true;
    }
}
