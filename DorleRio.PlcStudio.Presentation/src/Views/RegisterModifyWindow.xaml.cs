using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// The modeless register window. Reads run only while it is shown; selecting a row makes that
/// operand current and an edited comment is committed with the row; Esc loads the latest comment
/// after a conflict.
/// </summary>
public partial class RegisterModifyWindow : Window
{
    private readonly RegisterModifyViewModel viewModel;

    public RegisterModifyWindow(RegisterModifyViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        viewModel.SetVisible(true);
        OperandGrid.RowEditEnding += (_, e) =>
        {
            if (e.EditAction == DataGridEditAction.Commit && e.Row.Item is RegisterOperandViewModel row)
                Dispatcher.BeginInvoke(() => viewModel.CommitComment(row));
        };
        // Esc outside a cell edit drops comment drafts; a row whose draft met a conflict loads the latest comment.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            foreach (var row in viewModel.Operands)
                row.CancelComment();
            e.Handled = true;
        };
        Closed += (_, _) => viewModel.SetVisible(false);
    }

    /// <summary>Focuses the current operand's row, or the first one.</summary>
    public void FocusOperand()
    {
        var row = viewModel.CurrentOperand ?? (viewModel.Operands.Count > 0 ? viewModel.Operands[0] : null);
        if (row != null)
        {
            OperandGrid.SelectedItem = row;
            OperandGrid.ScrollIntoView(row);
        }
        OperandGrid.Focus();
        Keyboard.Focus(OperandGrid);
    }

    private void OperandGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OperandGrid.SelectedItem is RegisterOperandViewModel row && row != viewModel.CurrentOperand && viewModel.SelectOperandCommand.CanExecute(row))
            viewModel.SelectOperandCommand.Execute(row);
    }
}
