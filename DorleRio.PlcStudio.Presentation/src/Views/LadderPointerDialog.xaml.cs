/*
 * Modal editor for the pointer label of one row, identified by rowId. ShowFor closes any open cell
 * editor and then shows the dialog, which starts from the supplied text or from the row's current
 * label. Confirming, by button or by plain Enter, passes the text to ApplyPointerLabelText. A null
 * result closes the dialog; any other string is shown as the error and the dialog stays open.
 */
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>指针注释编辑小窗口：由用户主动打开，<c>Enter</c> 确认。</summary>
public partial class LadderPointerDialog : Window
{
    private readonly MainWindowViewModel workspace;
    private readonly Guid rowId;

    private LadderPointerDialog(MainWindowViewModel workspace, Guid rowId, string? initialText = null)
    {
        InitializeComponent();
        this.workspace = workspace;
        this.rowId = rowId;
        LabelInput.Text = initialText ?? workspace.GetPointerLabelText(rowId);
        Loaded += (_, _) =>
        {
            LabelInput.Focus();
            // With supplied text the caret goes to the end so typing continues it; otherwise the
            // existing label is selected so typing replaces it.
            if (initialText is not null) { LabelInput.CaretIndex = LabelInput.Text.Length; }
            else { LabelInput.SelectAll(); }
        };
    }

    /// <summary>从指针行内容单元格打开（单击上选），右键菜单"编辑指针注释…"或辅助键均触发此路径。导入中或 CSV 视图下静默跳过。</summary>
    public static void ShowFor(Window? owner, MainWindowViewModel workspace, Guid rowId, string? initialText = null)
    {
        if (workspace.IsImporting || workspace.IsCsvView) return;
        // Ends any active in-grid editor before the modal dialog takes input.
        workspace.CancelCellEditor();
        var dialog = new LadderPointerDialog(workspace, rowId, initialText);
        if (owner is not null) dialog.Owner = owner;
        dialog.ShowDialog();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        var error = workspace.ApplyPointerLabelText(rowId, LabelInput.Text);
        if (error is null) { DialogResult = true; return; }
        Feedback.Text = error;
        LabelInput.Focus();
    }

    private void LabelInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Shift+Enter = 换行；其余 Enter = 确认。
        if (Keyboard.Modifiers == ModifierKeys.Shift) return;
        Confirm();
        // Marking Enter handled keeps it from reaching the text box as a newline.
        e.Handled = true;
    }
}
