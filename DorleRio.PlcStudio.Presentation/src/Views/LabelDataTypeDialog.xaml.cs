using System.Windows;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// Picks the data type of a label: one of the types the label resolver allocates, or typed in.
/// SelectedType holds the confirmed text.
/// </summary>
public partial class LabelDataTypeDialog : Window
{
    public LabelDataTypeDialog(string dataType)
    {
        InitializeComponent();
        TypeInput.ItemsSource = LabelTableViewModel.Types;
        TypeInput.Text = dataType;
        SelectedType = dataType;
        Loaded += (_, _) => TypeInput.Focus();
    }

    public string SelectedType { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TypeInput.Text))
            return;
        SelectedType = TypeInput.Text.Trim();
        DialogResult = true;
    }
}
