/*
 * Modal dialog for choosing the ladder view's zoom: automatic, one of four preset percentages, or
 * a custom integer. The constructor reads the workspace's current settings to preselect an option
 * and fill the text box. Confirm_Click reads the choice back, checks any custom value, and passes
 * the automatic flag and the percent to the workspace in one call. ShowFor is the entry point and
 * does nothing while an import is running.
 */
using System.Globalization;
using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public partial class LadderZoomDialog : Window
{
    private readonly MainWindowViewModel workspace;

    private LadderZoomDialog(MainWindowViewModel workspace)
    {
        InitializeComponent();
        this.workspace = workspace;
        // The text box always shows the manual percent, even when automatic zoom is on, so
        // choosing the custom option starts from the last manual value.
        PercentInput.Text = workspace.ManualZoomPercent.ToString(CultureInfo.CurrentCulture);
        // Automatic takes precedence over any percent. A percent that matches no preset, for
        // example 120, selects the custom option.
        if (workspace.AutoZoom)
            Automatic.IsChecked = true;
        else if (workspace.ManualZoomPercent == 150)
            Percent150.IsChecked = true;
        else if (workspace.ManualZoomPercent == 100)
            Percent100.IsChecked = true;
        else if (workspace.ManualZoomPercent == 75)
            Percent75.IsChecked = true;
        else if (workspace.ManualZoomPercent == 50)
            Percent50.IsChecked = true;
        else
            CustomPercent.IsChecked = true;
    }

    public static void ShowFor(Window owner, MainWindowViewModel workspace)
    {
        if (workspace.IsImporting)
            return;
        var dialog = new LadderZoomDialog(workspace);
        if (owner is not null)
            dialog.Owner = owner;

        dialog.ShowDialog();
    }

    private void PercentInput_PreviewGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Focusing the text box selects the custom option, so a typed value is the one applied on
        // confirm.
        CustomPercent.IsChecked = true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // If Automatic is chosen, the current manual percent is passed back unchanged.
        var percent = workspace.ManualZoomPercent;
        if (Percent150.IsChecked == true)
            percent = 150;
        else if (Percent100.IsChecked == true)
            percent = 100;
        else if (Percent75.IsChecked == true)
            percent = 75;
        else if (Percent50.IsChecked == true)
            percent = 50;
        else if (CustomPercent.IsChecked == true)
        {
            // Input such as "5", "500" or "abc" shows the validation message and returns without
            // setting DialogResult, so the dialog stays open.
            if (!int.TryParse(PercentInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out percent) ||
                percent is < 10 or > 400)
            {
                Feedback.Text = "请输入 10–400 之间的整数百分比。";
                PercentInput.Focus();
                return;
            }
        }

        workspace.ApplyZoomSettings(Automatic.IsChecked == true, percent);
        DialogResult = true;
    }
}
