/*
 * Code-behind for the output pane view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class OutputPaneView : UserControl
{
    public OutputPaneView()
    {
        InitializeComponent();
    }
}
