using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// The project tree: a program opens in its own document, the main entry raises OpenMainDocument
/// and the tool entries raise OpenToolRequested with the dock id of the tool.
/// </summary>
public partial class ProjectExplorerView : UserControl
{
    public event EventHandler? OpenMainDocument;
    public event EventHandler<string>? OpenToolRequested;

    public ProjectExplorerView()
    {
        InitializeComponent();
    }

    private MainWindowViewModel? Workspace => DataContext as MainWindowViewModel;

    private void Open(object? item)
    {
        switch (item)
        {
            case ProgramTreeEntry program:
                Workspace?.RequestProgramDocument(program.DocumentId);
                break;
            // The "labels" and "main" cases must stay above the general string tag case, or those
            // entries would be raised as tool ids.
            case TreeViewItem { Tag: "labels" }:
                if (Workspace?.GlobalLabelsCommand.CanExecute(null) == true)
                    Workspace.GlobalLabelsCommand.Execute(null);
                break;
            case TreeViewItem { Tag: "main" }:
                OpenMainDocument?.Invoke(this, EventArgs.Empty);
                break;
            case TreeViewItem { Tag: string id }:
                OpenToolRequested?.Invoke(this, id);
                break;
        }
    }

    private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Other items are left unhandled, so the tree keeps its default double-click behaviour for
        // them.
        if (Tree.SelectedItem is not (ProgramTreeEntry or TreeViewItem { Tag: string }))
            return;
        Open(Tree.SelectedItem);
        e.Handled = true;
    }

    private void OpenSelected_Click(object sender, RoutedEventArgs e) => Open(Tree.SelectedItem);

    /// <summary>
    /// Context menu items carry the program entry as their DataContext; any other sender yields
    /// null and the handlers do nothing.
    /// </summary>
    private static ProgramTreeEntry? Program(object sender) => (sender as FrameworkElement)?.DataContext as ProgramTreeEntry;

    private void OpenProgram_Click(object sender, RoutedEventArgs e) => Open(Program(sender));

    private void RenameProgram_Click(object sender, RoutedEventArgs e)
    {
        if (Program(sender) is { } program)
            Workspace?.PromptRenameProgram(program.DocumentId);
    }

    private void DeleteProgram_Click(object sender, RoutedEventArgs e)
    {
        if (Program(sender) is { } program)
            Workspace?.PromptDeleteProgram(program.DocumentId);
    }

    private void LocalLabels_Click(object sender, RoutedEventArgs e)
    {
        if (Program(sender) is { } program && Workspace?.LocalLabelsCommand.CanExecute(program) == true)
            Workspace.LocalLabelsCommand.Execute(program);
    }

    private void ImportProgram_Click(object sender, RoutedEventArgs e)
    {
        if (Program(sender) is { } program)
            Workspace?.ImportProgramCsv(program.DocumentId);
    }

    private void ExportProgram_Click(object sender, RoutedEventArgs e)
    {
        if (Program(sender) is { } program)
            Workspace?.ExportProgramCsv(program.DocumentId);
    }

    /// <summary>
    /// A program already in the run order is not added twice.
    /// </summary>
    private void AddExecution_Click(object sender, RoutedEventArgs e) => ChangeExecutionOrder(sender, (ids, id) => { if (!ids.Contains(id)) ids.Add(id); });

    private void RemoveExecution_Click(object sender, RoutedEventArgs e) => ChangeExecutionOrder(sender, (ids, id) => ids.Remove(id));

    private void MoveExecutionUp_Click(object sender, RoutedEventArgs e) => MoveExecution(sender, -1);

    private void MoveExecutionDown_Click(object sender, RoutedEventArgs e) => MoveExecution(sender, 1);

    private void MoveExecution(object sender, int step) => ChangeExecutionOrder(sender, (ids, id) =>
    {
        int index = ids.IndexOf(id), target = index + step;
        // Moving the first entry up, the last entry down, or a program not in the order (index -1)
        // leaves the list unchanged.
        if (index >= 0 && target >= 0 && target < ids.Count)
            (ids[index], ids[target]) = (ids[target], ids[index]);
    });

    /// <summary>Edits a copy of the shown run order for the clicked program and hands it to SetExecutionOrder.</summary>
    private void ChangeExecutionOrder(object sender, Action<List<Guid>, Guid> change)
    {
        if (Program(sender) is not { } program || Workspace is not { } workspace)
            return;
        // The list is rebuilt from the shown order, so nothing changes unless SetExecutionOrder
        // accepts the edited copy.
        List<Guid> ids = workspace.ExecutionPrograms.Select(p => p.DocumentId).ToList();
        change(ids, program.DocumentId);
        // Only InvalidOperationException and ArgumentException become a warning box; other
        // exceptions propagate.
        try
        {
            workspace.SetExecutionOrder(ids);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            MessageBox.Show(ex.Message, "执行顺序", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
