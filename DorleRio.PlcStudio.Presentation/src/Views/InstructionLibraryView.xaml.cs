using System.Windows.Controls;
using System.Windows.Input;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// A double-click on a ladder instruction prepares its input text in the cell editor; on an ST
/// library item it inserts the item's template.
/// </summary>
public partial class InstructionLibraryView : UserControl
{
    public InstructionLibraryView()
    {
        InitializeComponent();
    }

    private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel workspace || sender is not TreeView tree)
            return;
        (ICommand? Command, object? Parameter) action = tree.SelectedItem switch
        {
            InstructionLibraryEntry { CanInput: true } entry => (workspace.PrepareInstructionCommand, entry.InputText),
            StLibraryItem { CanInsert: true } item => (workspace.InsertStTemplateCommand, item),
            _ => (null, null)
        };
        if (action.Command?.CanExecute(action.Parameter) == true)
        {
            action.Command.Execute(action.Parameter);
            e.Handled = true;
        }
    }
}
