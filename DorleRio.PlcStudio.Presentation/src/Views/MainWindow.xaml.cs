/*
 * Code-behind for the main window. It opens child windows and dialogs when the view model raises
 * request events, asks for asynchronous confirmation before closing, and filters keyboard input
 * for the workspace. The constructor subscribes to the view model's request events and sets up the
 * dock workspace. The Closed handler unsubscribes them and disposes the register-modify and
 * monitor view models and the dock workspace. Search and register-modify each run as a single
 * modeless window; import selection, labels, zoom, font and wrap open as modal dialogs.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Once set, the next Closing event is let through without confirmation.
    /// </summary>
    private bool closeApproved;
    /// <summary>
    /// True while a close confirmation is in progress, so a repeated close request does not start a
    /// second one.
    /// </summary>
    private bool checkingClose;
    /// <summary>
    /// Set in Closed; it stops the deferred Close call and the window openers from acting on a
    /// closed window.
    /// </summary>
    private bool windowClosed;
    private RegisterModifyWindow? registerModifyWindow;
    private LadderSearchWindow? searchWindow;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RegisterModifyRequested += OpenRegisterModifyWindow;
        // The dock workspace receives this window, the dock windows menu and the same key filter
        // the window uses.
        DockWorkspace.Initialize(viewModel, this, DockWindowsMenu, Window_PreviewKeyDown);
        viewModel.SearchPanelRequested += OpenSearchWindow;
        viewModel.ProgramImportSelectionRequested += OpenProgramImportSelection;
        viewModel.UpdateExitRequested += ExitForUpdate;
        viewModel.LabelsRequested += OpenLabelTable;
        Closing += async (_, e) =>
        {
            if (closeApproved)
                return;

            // The close is cancelled at once because the async handler returns to WPF at its first
            // await. The real close is reissued later if it is approved.
            e.Cancel = true;
            if (checkingClose)
                return;

            checkingClose = true;
            try
            {
                // Lets queued dispatcher work run before the prompt. If the window closed in the
                // meantime, nothing is asked.
                await Dispatcher.Yield(DispatcherPriority.Background);
                if (windowClosed)
                    return;

                if (await viewModel.RequestCloseAsync().ConfigureAwait(true))
                {
                    closeApproved = true;
                    // Close is queued on the dispatcher. With closeApproved set, the Closing
                    // handler lets this second close through.
                    _ = Dispatcher.BeginInvoke(() =>
                    {
                        if (!windowClosed)
                            Close();
                    });
                }
            }
            finally
            {
                // Cleared even when the request is declined or throws, so a later close attempt
                // can ask again.
                checkingClose = false;
            }
        };
        Closed += (_, _) =>
        {
            // Set before unsubscribing and disposing, so pending deferred callbacks see that the
            // window is gone.
            windowClosed = true;
            viewModel.SearchPanelRequested -= OpenSearchWindow;
            viewModel.ProgramImportSelectionRequested -= OpenProgramImportSelection;
            viewModel.RegisterModifyRequested -= OpenRegisterModifyWindow;
            viewModel.UpdateExitRequested -= ExitForUpdate;
            viewModel.LabelsRequested -= OpenLabelTable;
            viewModel.RegisterModify.Dispose();
            viewModel.LadderMonitor.Dispose();
            DockWorkspace.Dispose();
        };
    }

    private void ExitForUpdate(object? sender, EventArgs e)
    {
        // Marks the close as approved so that shutdown is not cancelled by the close confirmation
        // in the Closing handler.
        closeApproved = true;
        System.Windows.Application.Current.Shutdown();
    }

    private void OpenProgramImportSelection(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || viewModel.IsImporting)
            return;

        var dialog = new ProgramSelectionDialog(viewModel)
        {
            Owner = this,
        };
        // The import runs only when the dialog was confirmed and a program id was selected.
        if (dialog.ShowDialog() == true && dialog.SelectedProgramId is { } programId)
            viewModel.ImportProgramCsv(programId);
    }

    /// <summary>A null program id opens the global label table, otherwise that program's local one.</summary>
    private void OpenLabelTable(object? sender, Guid? programId)
    {
        if (DataContext is MainWindowViewModel viewModel && !windowClosed)
            new LabelTableDialog(viewModel, programId) { Owner = this }.ShowDialog();
    }

    private void OpenSearchWindow(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || windowClosed)
            return;

        if (searchWindow is null)
        {
            searchWindow = new LadderSearchWindow(viewModel)
            {
                Owner = this,
            };
            // Clearing the field on close makes the next request create a fresh window.
            searchWindow.Closed += (_, _) => searchWindow = null;
            searchWindow.Show();
        }

        // Both a new window and an existing one are restored, activated and given focus on the
        // query box.
        if (searchWindow.WindowState == WindowState.Minimized)
            searchWindow.WindowState = WindowState.Normal;
        searchWindow.Activate();
        searchWindow.FocusQuery();
    }

    private void OpenRegisterModifyWindow(object? sender, EventArgs args)
    {
        if (DataContext is not MainWindowViewModel viewModel || windowClosed)
            return;

        if (registerModifyWindow is null)
        {
            registerModifyWindow = new RegisterModifyWindow(viewModel.RegisterModify)
            {
                Owner = this,
            };
            // Same single-instance pattern as the search window: a closed window is dropped and
            // recreated on the next request.
            registerModifyWindow.Closed += (_, _) => registerModifyWindow = null;
            registerModifyWindow.Show();
        }

        if (registerModifyWindow.WindowState == WindowState.Minimized)
            registerModifyWindow.WindowState = WindowState.Normal;
        registerModifyWindow.Activate();
        registerModifyWindow.FocusOperand();
    }

    private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
            return;

        // For an ST program that is not importing, this filter does nothing and keys pass through
        // untouched.
        if (viewModel.IsStProgram && !viewModel.IsImporting)
            return;

        if (e.Key == Key.Escape && viewModel.IsSearchOpen && viewModel.CloseSearchCommand.CanExecute(null))
        {
            viewModel.CloseSearchCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && viewModel.AnnotationMode.Length > 0)
        {
            // Escape passes the active annotation mode back to SetAnnotationMode and consumes the
            // key.
            viewModel.SetAnnotationMode(viewModel.AnnotationMode);
            e.Handled = true;
            return;
        }

        if (!viewModel.IsImporting)
        {
            // Clipboard shortcuts are checked before the focus checks below, so they work even
            // inside text boxes and ladder rows.
            if (LadderClipboardInput.TryExecute(
                viewModel,
                Keyboard.FocusedElement as DependencyObject,
                e.Key,
                Keyboard.Modifiers))
            {
                e.Handled = true;
                return;
            }

            var focused = Keyboard.FocusedElement;
            // Text inputs and ladder row elements handle their own keys.
            if (focused is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox)
                return;
            if (Keyboard.FocusedElement is FrameworkElement { DataContext: LadderGridRowViewModel or LadderDisplayRowViewModel })
                return;
            // In CSV view, Delete, F7, Ctrl+Y and Ctrl+Z are marked handled, so nothing later acts
            // on them.
            if (viewModel.IsCsvView)
            {
                var blocksEditShortcut =
                    e.Key is Key.Delete or Key.F7 ||
                    (Keyboard.Modifiers == ModifierKeys.Control && e.Key is (Key.Y or Key.Z));
                if (blocksEditShortcut)
                    e.Handled = true;
            }
            return;
        }

        // During an import, Escape requests cancellation and every key is consumed.
        if (e.Key == Key.Escape && viewModel.CancelImportCommand.CanExecute(null))
            viewModel.CancelImportCommand.Execute(null);

        e.Handled = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Zoom_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel workspace)
            LadderZoomDialog.ShowFor(this, workspace);
    }

    private void ShowDocument_Click(object sender, RoutedEventArgs e)
    {
        DockWorkspace.ShowMainDocument();
    }

    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        DockWorkspace.ResetLayout();
    }

    private void FontSize_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel workspace)
            new LadderFontDialog(workspace) { Owner = this }.ShowDialog();
    }

    private void Wrap_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel workspace && !workspace.IsImporting)
            new LadderWrapDialog(workspace) { Owner = this }.ShowDialog();
    }
}
