using System.Windows.Controls;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class PropertyInspectorView : UserControl
{
    /// <summary>
    /// No logic here beyond loading the XAML.
    /// </summary>
    public PropertyInspectorView()
    {
        InitializeComponent();
    }
}
