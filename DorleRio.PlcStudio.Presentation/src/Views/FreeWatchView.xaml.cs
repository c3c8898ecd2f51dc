using System.Windows.Controls;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// One free-watch table. Editing a current value pauses sampling of that row; a committed edit is
/// written to the PLC and a refused write is shown under the table.
/// </summary>
public partial class FreeWatchView : UserControl
{
    public FreeWatchView()
    {
        InitializeComponent();
    }

    private void Table_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Column == ValueColumn && e.Row.Item is FreeWatchRowViewModel row)
            row.BeginValueEdit();
    }

    private async void Table_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Column != ValueColumn || e.Row.Item is not FreeWatchRowViewModel row)
            return;
        row.EndValueEdit();
        if (e.EditAction != DataGridEditAction.Commit || DataContext is not FreeWatchViewModel watch || e.EditingElement is not TextBox input)
            return;
        WriteFeedback.Text = await watch.WriteValueAsync(row, input.Text).ConfigureAwait(true) ?? string.Empty;
    }
}
