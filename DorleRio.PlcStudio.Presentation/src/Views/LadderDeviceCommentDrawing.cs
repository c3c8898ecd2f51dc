/*
 * Renders the device comment texts of one ladder grid cell, one centered text per slot from
 * LadderDeviceCommentLayout, in dark green, or in white when the cell is selected. Setting Cell
 * moves a weak PropertyChanged subscription to the new cell view model, and any property change of
 * that cell repaints the element.
 */
using System;
using System.Windows;
using System.Windows.Media;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public sealed class LadderDeviceCommentDrawing : FrameworkElement
{
    public static readonly DependencyProperty CellProperty = DependencyProperty.Register(
        nameof(Cell), typeof(LadderGridCellViewModel), typeof(LadderDeviceCommentDrawing),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, Changed));

    public LadderGridCellViewModel? Cell
    {
        get => (LadderGridCellViewModel?)GetValue(CellProperty);
        set => SetValue(CellProperty, value);
    }

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var target = (LadderDeviceCommentDrawing)sender;
        if (e.OldValue is LadderGridCellViewModel old)
            System.ComponentModel.PropertyChangedEventManager.RemoveHandler(
                old, target.Refresh, string.Empty);
        if (e.NewValue is LadderGridCellViewModel cell)
            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                cell, target.Refresh, string.Empty);
    }

    private void Refresh(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (Cell is not { } cell) return;
        foreach (var slot in LadderDeviceCommentLayout.Slots(cell))
        {
            // Empty slots are skipped, so no empty text is laid out.
            if (slot.Text.Length == 0) continue;
            var text = new FormattedText(slot.Text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, LadderInstructionLayout.Typeface, LadderInstructionLayout.CommentFontSize * cell.TextScale,
                cell.IsSelected ? Brushes.White : Brushes.DarkGreen,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = Math.Max(4, slot.Width - 8), TextAlignment = TextAlignment.Center };
            // The vertical position adds the annotation offset, the wire offset, a fixed 16 and 20
            // scaled by the text scale. For example, offsets 10 and 30 at scale 1 give y = 76.
            drawingContext.DrawText(text, new Point(slot.Left + 4,
                cell.AnnotationOffset + cell.WireOffset + 16 + 20 * cell.TextScale));
        }
    }
}
