using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>The connection settings window; the view model runs connect, scans and RUN/STOP.</summary>
public partial class ConnectionDialog : Window
{
    public ConnectionDialog(ConnectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
