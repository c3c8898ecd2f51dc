/*
 * Code-behind for the output tool view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class OutputToolView : UserControl
{
    public OutputToolView()
    {
        InitializeComponent();
    }
}
