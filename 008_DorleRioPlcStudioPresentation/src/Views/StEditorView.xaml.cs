using System.Windows;
using System.Windows.Controls;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// The ST program editor: the source text of the active ST program, templates inserted at the
/// caret and compile errors shown by moving the caret to their line and column.
/// </summary>
public partial class StEditorView : UserControl
{
    public StEditorView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainWindowViewModel old)
            {
                old.StTemplateRequested -= InsertTemplate;
                old.StErrorRequested -= ShowError;
            }
            if (e.NewValue is MainWindowViewModel workspace)
            {
                workspace.StTemplateRequested += InsertTemplate;
                workspace.StErrorRequested += ShowError;
            }
        };
    }

    private void InsertSyntax_Click(object sender, RoutedEventArgs e)
    {
        if (Syntax.SelectedItem is StCompletion item && DataContext is MainWindowViewModel workspace && workspace.InsertStTemplateCommand.CanExecute(item.Text))
            workspace.InsertStTemplateCommand.Execute(item.Text);
    }

    private void InsertTemplate(object? sender, string template)
    {
        var caret = Source.CaretIndex;
        Source.SelectedText = template;
        Source.CaretIndex = caret + template.Length;
        Source.Focus();
    }

    /// <summary>Lines and columns of the diagnostic count from 1.</summary>
    private void ShowError(object? sender, DorleRio.PlcStudio.Compiler.StDiagnostic diagnostic)
    {
        if (Source.LineCount == 0)
            return;
        var line = Math.Clamp(diagnostic.Line - 1, 0, Source.LineCount - 1);
        var start = Source.GetCharacterIndexFromLineIndex(line);
        Source.Focus();
        Source.CaretIndex = Math.Min(Source.Text.Length, start + Math.Max(0, diagnostic.Column - 1));
        Source.ScrollToLine(line);
    }
}
