/*
 * Draws live monitor values on top of a ladder grid cell. The Cell property attaches a weak
 * property-changed listener to the bound cell view model, so any change on that model triggers a
 * redraw. OnRender paints the energised marks and then the operand value texts, clipped to this
 * element's bounds. The slot walk and font fitting here are repeated in LadderRegisterHitTest, so
 * clicks land on the text as drawn.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>热值以轻量绘制层覆盖源梯语义图。</summary>
public sealed class LadderMonitorDrawing : FrameworkElement
{
    public static readonly DependencyProperty CellProperty = DependencyProperty.Register(
        nameof(Cell), typeof(LadderGridCellViewModel), typeof(LadderMonitorDrawing),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, Changed));

    public LadderGridCellViewModel? Cell
    {
        get => (LadderGridCellViewModel?)GetValue(CellProperty);
        set => SetValue(CellProperty, value);
    }

    /// <summary>
    /// Moves the subscription from the old cell to the new one, so a cell that was replaced can no
    /// longer invalidate this element. Passing an empty property name listens to every property
    /// change.
    /// </summary>
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var item = (LadderMonitorDrawing)sender;
        if (args.OldValue is LadderGridCellViewModel old) PropertyChangedEventManager.RemoveHandler(old, item.Refresh, string.Empty);
        if (args.NewValue is LadderGridCellViewModel cell) PropertyChangedEventManager.AddHandler(cell, item.Refresh, string.Empty);
    }

    private void Refresh(object? sender, PropertyChangedEventArgs args) => InvalidateVisual();

    protected override void OnRender(DrawingContext drawingContext)
    {
        var dc = drawingContext;
        base.OnRender(dc);
        // Nothing is drawn without a cell or without monitor data on it.
        if (Cell is not { Monitor: { } monitor } cell) return;
        // The vertical position of the wire line; the marks and the value row are placed relative
        // to it.
        var titleTop = cell.AnnotationOffset + cell.WireOffset;
        var ink = cell.IsSelected ? Brushes.Cyan : Brushes.Blue;
        // Marks start at titleTop - 11, and text can overflow its slot, so the clip keeps them
        // inside the element. Both exits that follow must Pop this clip.
        dc.PushClip(new RectangleGeometry(new Rect(
            0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight))));
        // Only a true condition draws marks. Contacts get a filled 14×20 box centred on the wire,
        // and a normally closed contact also gets a white diagonal through it. Every other kind
        // gets two 4-pixel bars, one just inside the block's left edge and one near the right
        // edge.
        if (monitor.Condition == true)
            if (cell.Kind is LadderElementKind.NormallyOpenContact or LadderElementKind.NormallyClosedContact)
            {
                dc.DrawRectangle(ink, null, new Rect(ActualWidth / 2 - 7, titleTop - 10, 14, 20));
                if (cell.Kind == LadderElementKind.NormallyClosedContact)
                    dc.DrawLine(new Pen(Brushes.White, 1), new Point(ActualWidth / 2 - 8, titleTop + 10), new Point(ActualWidth / 2 + 8, titleTop - 10));
            }
            else
            {
                var centre = Math.Max(0, ActualWidth - cell.BlockWidth);
                dc.DrawRectangle(ink, null, new Rect(centre + 3, titleTop - 11, 4, 22));
                dc.DrawRectangle(ink, null, new Rect(Math.Max(0, ActualWidth - 7), titleTop - 11, 4, 22));
            }
        // Value text is only drawn for cells that have block tokens, or for timer and counter
        // kinds.
        if (cell.BlockTokens.Count == 0 && cell.Kind is not (LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp)) { dc.Pop(); return; }
        var slotLeft = Math.Max(0, ActualWidth - cell.BlockWidth);
        // Token 0 holds the instruction name, so its slot is skipped and values start under the
        // first operand.
        if (cell.BlockTokens.Count > 0) slotLeft += LadderInstructionLayout.SlotWidth(cell.BlockTokens[0], 0, cell.TextScale);
        foreach (var entry in monitor.Values.Where(value => value.OperandIndex >= 0))
        {
            // Operand index i sits in token slot i+1. Past the last token the slot falls back to
            // the full element width.
            var width = cell.BlockTokens.Count > entry.OperandIndex + 1
                ? LadderInstructionLayout.SlotWidth(cell.BlockTokens[entry.OperandIndex + 1], entry.OperandIndex + 1, cell.TextScale)
                : ActualWidth;
            if (entry.Text.Length > 0)
            {
                var text = entry.Text;
                var pixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                // 监控字号只放大用于观察变量数值，不参与格线、线号、注释或整体缩放。
                var fontSize = Math.Max(8, Math.Min(14 * cell.TextScale, (ActualHeight - titleTop - 15) / 1.4));
                FormattedText Make(string content) => new(content, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    LadderInstructionLayout.Typeface, fontSize, ink, pixels);
                var formatted = Make(text);
                // Text starting with 'H' is shrunk in proportion to fit width - 8, but never below
                // 8. Other text that carries a number switches to short scientific form, such as
                // 1.23E+5. Whatever still overflows becomes an ellipsis.
                if (formatted.Width > width - 8 && text.StartsWith('H')) { fontSize = Math.Max(8, fontSize * Math.Max(1, width - 8) / formatted.Width); formatted = Make(text); }
                else if (formatted.Width > width - 8 && !text.StartsWith('H') && entry.Number is { } number)
                    formatted = Make(number.ToString("0.##E+0", CultureInfo.InvariantCulture));
                if (formatted.Width > width - 8) formatted = Make("…");
                // 可视值放在所属执行线标题下方。
                var valueTop = titleTop + 13;
                dc.DrawText(formatted, new Point(slotLeft + width / 2 - formatted.Width / 2, valueTop));
            }
            // The position advances even for empty text, so later values stay under their own
            // operands.
            slotLeft += width;
        }
        dc.Pop();
    }
}
