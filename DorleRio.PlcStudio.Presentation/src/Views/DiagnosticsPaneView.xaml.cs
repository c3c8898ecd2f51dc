using System.Windows.Controls;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class DiagnosticsPaneView : UserControl
{
    public DiagnosticsPaneView()
    {
        InitializeComponent();
    }
}
