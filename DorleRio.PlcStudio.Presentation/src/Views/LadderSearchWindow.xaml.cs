/*
 * Modeless search window bound directly to the workspace view model, which owns all search state;
 * the window only forwards input to the workspace's commands. It listens for IsSearchOpen turning
 * false and closes itself. When it closes, it unsubscribes and runs CloseSearchCommand if search
 * is still open, so closing either side closes the other. Escape closes the search, Enter in the
 * query box runs the search, and a double-click selects a result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace DorleRio.PlcStudio.Presentation.Views;

using DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>非模态搜索整个当前 Universal 计划；打开时不遮挡梯形图，视图模型仍是搜索边界的唯一所有者。</summary>
public partial class LadderSearchWindow : Window
{
    private readonly MainWindowViewModel workspace;

    public LadderSearchWindow(MainWindowViewModel workspace)
    {
        InitializeComponent();
        this.workspace = workspace;
        DataContext = workspace;
        workspace.PropertyChanged += WorkspaceChanged;
        Loaded += (_, _) => FocusQuery();
        Closed += (_, _) =>
        {
            // Unsubscribing first means any IsSearchOpen change raised by the close command below
            // no longer reaches WorkspaceChanged.
            workspace.PropertyChanged -= WorkspaceChanged;
            // 窗口关闭时若搜索仍处于打开状态，则一并关闭搜索会话。
            if (workspace.IsSearchOpen) workspace.CloseSearchCommand.Execute(null);
        };
    }

    /// <summary>重开搜索窗口时重新请求输入焦点。</summary>
    public void FocusQuery()
    {
        SearchInput.Focus();
        // Sets both logical and keyboard focus, then selects the old query so new typing replaces
        // it.
        Keyboard.Focus(SearchInput);
        SearchInput.SelectAll();
    }

    private void WorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsSearchOpen) && !workspace.IsSearchOpen)
            Close();
    }

    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Finds the row that holds the clicked element; clicks on headers or empty space find no
        // result row and are ignored.
        if (e.OriginalSource is not DependencyObject source
            || ItemsControl.ContainerFromElement(Results, source) is not DataGridRow { Item: LadderSearchResultViewModel result })
            return;
        // Double-click hands the result to the workspace for selection.
        workspace.SelectSearchResultCommand.Execute(result);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            workspace.CloseSearchCommand.Execute(null);
            e.Handled = true;
        }
        // Enter in the search box reruns the current query.
        else if (e.Key == Key.Enter && Keyboard.FocusedElement == SearchInput)
        {
            // Enter is marked handled even when the search cannot run, so it goes no further.
            if (workspace.ExecuteSearchCommand.CanExecute(null))
                workspace.ExecuteSearchCommand.Execute(null);
            e.Handled = true;
        }
    }
}
