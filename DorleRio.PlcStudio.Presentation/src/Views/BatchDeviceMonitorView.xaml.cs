using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// The batch monitor page. The grid shows as many rows as fit and the scroll bar and wheel move the
/// start; bits toggle with a click and a committed value edit is written.
/// </summary>
public partial class BatchDeviceMonitorView : UserControl
{
    public BatchDeviceMonitorView()
    {
        InitializeComponent();
    }

    private BatchDeviceMonitorViewModel? Monitor => DataContext as BatchDeviceMonitorViewModel;

    private void Table_SizeChanged(object sender, SizeChangedEventArgs e) =>
        Monitor?.SetVisibleRowCount(Math.Max(1, (int)((Table.ActualHeight - Table.ColumnHeaderHeight - 4) / Table.RowHeight)));

    private void Table_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        Monitor?.ScrollByRows(e.Delta > 0 ? -3 : 3);
        e.Handled = true;
    }

    private void RangeScroll_Scroll(object sender, ScrollEventArgs e) => Monitor?.ScrollTo((int)Math.Round(e.NewValue));

    private async void Bit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BatchDeviceMonitorBitViewModel bit } button
            && ItemsControl.ContainerFromElement(Table, button) is DataGridRow { Item: BatchDeviceMonitorRowViewModel row } && Monitor is { } monitor)
            await Report(monitor.ToggleBitAsync(row, bit)).ConfigureAwait(true);
    }

    private void Table_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Column == ValueColumn && e.Row.Item is BatchDeviceMonitorRowViewModel row)
            row.BeginValueEdit();
    }

    private async void Table_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Column != ValueColumn || e.Row.Item is not BatchDeviceMonitorRowViewModel row)
            return;
        row.EndValueEdit();
        if (e.EditAction == DataGridEditAction.Commit && e.EditingElement is TextBox input && Monitor is { } monitor)
            await Report(monitor.WriteValueAsync(row, input.Text)).ConfigureAwait(true);
    }

    private async Task Report(Task write)
    {
        WriteFeedback.Text = string.Empty;
        try
        {
            await write.ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or IOException or TimeoutException)
        {
            WriteFeedback.Text = ex.Message;
        }
    }
}
