using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>
/// The ST program editor: the source text of the active ST program, templates inserted at the
/// caret, Ctrl+Space completing the word before the caret, and compile errors shown by moving the
/// caret to their line and column.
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

    /// <summary>Ctrl+Space completes the word before the caret: one match is inserted at once, several are offered in a menu at the caret.</summary>
    private void Source_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.Control || Source.IsReadOnly || DataContext is not MainWindowViewModel workspace)
            return;
        e.Handled = true;
        int end = Source.CaretIndex, start = end;
        while (start > 0 && (char.IsLetterOrDigit(Source.Text[start - 1]) || Source.Text[start - 1] == '_'))
            start--;
        var items = workspace.CompleteSt(Source.Text[start..end]);
        if (items.Count == 1)
        {
            Complete(start, end, items[0].Text);
            return;
        }
        var caret = Source.GetRectFromCharacterIndex(end);
        var menu = new ContextMenu { PlacementTarget = Source, Placement = PlacementMode.Relative, HorizontalOffset = caret.Left, VerticalOffset = caret.Bottom };
        foreach (var item in items)
        {
            var entry = new MenuItem { Header = new TextBlock { Text = item.Text }, InputGestureText = item.Detail };
            entry.Click += (_, _) => Complete(start, end, item.Text);
            menu.Items.Add(entry);
        }
        menu.IsOpen = items.Count > 0;
    }

    private void Complete(int start, int end, string text)
    {
        Source.Select(start, end - start);
        Source.SelectedText = text;
        Source.CaretIndex = start + text.Length;
        Source.Focus();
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
