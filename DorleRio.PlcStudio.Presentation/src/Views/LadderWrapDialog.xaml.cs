/*
 * Dialog for choosing the wrap column count. The combo box lists LadderWrappedLayout.Choices with
 * the current WrapColumns preselected. Choose asks the workspace to pick a count for the content
 * and shows it; Confirm applies the selection and closes. An InvalidOperationException from either
 * step is shown in Feedback, and the dialog stays open.
 */
using System.Windows;
using ComboBox = System.Windows.Controls.ComboBox;

namespace DorleRio.PlcStudio.Presentation.Views;

using DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>设置梯图换行列数；提交由现有视图模型校验，对话框本身不保存额外状态。</summary>
public partial class LadderWrapDialog : Window
{
    private readonly MainWindowViewModel workspace;

    public LadderWrapDialog(MainWindowViewModel workspace)
    {
        InitializeComponent();
        this.workspace = workspace;
        // 可选列数由 LadderWrappedLayout 提供，ComboBox 不创建第二套规则。
        ColumnInput.ItemsSource = LadderWrappedLayout.Choices;
        // If WrapColumns is not among the choices, nothing ends up selected.
        ColumnInput.SelectedItem = workspace.WrapColumns;
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            workspace.ChooseWrapColumnsForContent();
            ColumnInput.SelectedItem = workspace.WrapColumns;
        }
        catch (InvalidOperationException ex) { Feedback.Text = ex.Message; }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, Confirm does nothing and the dialog stays open.
        if (ColumnInput.SelectedItem is not int columns) return;
        try
        {
            workspace.ApplyWrapSettings(columns);
            DialogResult = true;
        }
        catch (InvalidOperationException ex) { Feedback.Text = ex.Message; }
    }
}
