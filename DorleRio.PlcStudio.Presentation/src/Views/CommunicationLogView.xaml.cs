using System.Windows.Controls;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class CommunicationLogView : UserControl
{
    public CommunicationLogView()
    {
        InitializeComponent();
    }
}
