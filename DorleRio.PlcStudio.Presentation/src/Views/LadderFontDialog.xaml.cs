/*
 * Lets the user set the ladder font percentage. The box starts from the workspace's current value,
 * written in invariant culture, and Reset puts back 100. Confirm only calls SetLadderFontPercent
 * and closes when the text parses as an integer in range; otherwise it shows a message and stays
 * open.
 */
using System.Globalization;
using System.Windows;
using Application = System.Windows.Application;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>设置梯图字号百分比（50–200）。</summary>
public partial class LadderFontDialog : Window
{
    private readonly MainWindowViewModel workspace;

    public LadderFontDialog(MainWindowViewModel workspace)
    {
        InitializeComponent();
        this.workspace = workspace;
        Percent.Text = workspace.LadderFontPercent.ToString(CultureInfo.InvariantCulture);
        Loaded += (_, _) =>
        {
            Percent.Focus();
            Percent.SelectAll();
        };
    }

    private void Reset_Click(object sender, RoutedEventArgs e) => Percent.Text = "100";

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Both bounds are inclusive, so "50" and "200" pass, while "49", "201", "12.5" or an empty
        // box fail.
        if (!int.TryParse(Percent.Text, out var value) || value < 50 || value > 200)
        {
            Feedback.Text = "请输入 50–200 之间的整数。";
            return;
        }
        workspace.SetLadderFontPercent(value);
        DialogResult = true;
    }
}
