using System.Windows.Controls;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class DeviceCommentsView : UserControl
{
    public DeviceCommentsView()
    {
        InitializeComponent();
    }

    /// <summary>Commits a cell being edited, so the comment reaches the table before the project is saved.</summary>
    public void CommitEdits()
    {
        Rows.CommitEdit(DataGridEditingUnit.Cell, true);
        Rows.CommitEdit(DataGridEditingUnit.Row, true);
    }
}
