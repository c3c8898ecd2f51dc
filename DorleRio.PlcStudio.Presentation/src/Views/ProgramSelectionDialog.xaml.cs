using System.Linq;
using System.Windows;
using System.Windows.Input;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>Lists the programs; SelectedProgramId is set when the dialog closes through confirm.</summary>
public partial class ProgramSelectionDialog : Window
{
    public ProgramSelectionDialog(MainWindowViewModel workspace)
    {
        InitializeComponent();
        ProgramList.ItemsSource = workspace.Programs;
        // FirstOrDefault gives null when no program has the active id, so the list then opens with
        // nothing selected.
        ProgramList.SelectedItem = workspace.Programs.FirstOrDefault(p => p.DocumentId == workspace.ActiveProgramId);
    }

    public Guid? SelectedProgramId { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, confirm keeps the dialog open and SelectedProgramId stays null.
        if (ProgramList.SelectedItem is not ProgramTreeEntry program)
            return;
        SelectedProgramId = program.DocumentId;
        DialogResult = true;
    }

    /// <summary>
    /// Double-click goes through the same selection check as the confirm button.
    /// </summary>
    private void ProgramList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm_Click(sender, e);
}
