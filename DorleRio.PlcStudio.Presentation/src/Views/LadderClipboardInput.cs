/*
 * Maps Ctrl+C, Ctrl+X and Ctrl+V to the view model's copy, cut and paste selection commands. It
 * declines when importing, in CSV view, or when the key came from inside a text input or an
 * element tagged LadderPointerInput.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public static class LadderClipboardInput
{
    public static bool TryExecute(MainWindowViewModel vm, DependencyObject source, Key key, ModifierKeys modifiers)
    {
        if (vm.IsImporting || vm.IsCsvView || modifiers != ModifierKeys.Control ||
            (key != Key.C && key != Key.X && key != Key.V))
        {
            return false;
        }

        // Climbs visual parents, or logical parents for non-visual nodes, up to the root.
        for (var current = source; current != null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is TextBoxBase or PasswordBox ||
                (current is FrameworkElement { Tag: "LadderPointerInput" }))
            {
                return false;
            }
        }
        var command = key == Key.C ? vm.CopySelectionCommand : key == Key.X ? vm.CutSelectionCommand : vm.PasteSelectionCommand;
        if (command.CanExecute(null)) command.Execute(null);
        // Returns true even when the command cannot execute, so the key still counts as handled.
        return true;
    }
}
