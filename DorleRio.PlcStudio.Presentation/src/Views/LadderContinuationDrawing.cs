/*
 * Draws the connectors of one ladder display row: wire segments, arrowed incoming and outgoing
 * labels, vertical bridge arrows with their labels, and the wires leading into the row's output.
 * The Row property subscribes weakly to the row view model through PropertyChangedEventManager,
 * and any change of the row redraws the element. Lines and labels that fall inside the row's
 * selection band are drawn in white, so they stay visible on the selection highlight.
 */
using System;
using System.Windows;
using System.Windows.Media;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

public sealed class LadderContinuationDrawing : FrameworkElement
{
    public static readonly DependencyProperty RowProperty = DependencyProperty.Register(nameof(Row),
        typeof(LadderDisplayRowViewModel), typeof(LadderContinuationDrawing),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, RowChanged));
    public LadderDisplayRowViewModel? Row { get => (LadderDisplayRowViewModel?)GetValue(RowProperty); set => SetValue(RowProperty, value); }

    /// <summary>
    /// Moves the weak subscription from the old row to the new one. The empty property name listens
    /// to every property, so any row change triggers a repaint.
    /// </summary>
    private static void RowChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var target = (LadderContinuationDrawing)sender;
        if (args.OldValue is LadderDisplayRowViewModel oldRow)
            System.ComponentModel.PropertyChangedEventManager.RemoveHandler(oldRow,
                target.RowPropertyChanged, string.Empty);
        if (args.NewValue is LadderDisplayRowViewModel newRow)
            System.ComponentModel.PropertyChangedEventManager.AddHandler(newRow,
                target.RowPropertyChanged, string.Empty);
    }

    private void RowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => InvalidateVisual();

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (Row is not { } row) return;
        var pen = new Pen(Brushes.Black, 1.2);
        var y = row.WireY;
        // Draws a black segment. If the row has a selection, it then redraws the same segment in
        // white, clipped to the selection rectangle, so only the covered part turns white.
        void Line(double x1, double y1, double x2, double y2)
        {
            drawingContext.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
            if (row.SelectionWidth <= 0) return;
            drawingContext.PushClip(new RectangleGeometry(
                new Rect(row.SelectionMargin.Left, 0d, row.SelectionWidth, row.Height)));
            drawingContext.DrawLine(new Pen(Brushes.White, 1.2), new Point(x1, y1), new Point(x2, y2));
            drawingContext.Pop();
        }
        void Connector(string label, double start, double end, bool placeAtEnd)
        {
            var size = 14d * LadderDisplaySettings.GetTextScale(this);
            var text = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, LadderInstructionLayout.Typeface, size,
                Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // An end-placed label finishes 18 units before the arrow tip. For example, with end
            // 300 and a label 40 wide, x = 242. The Max keeps the label at least 4 past start when
            // the span is too short.
            var x = placeAtEnd ? Math.Max(start + 4, end - text.Width - 18) : start + 4;
            if (row.SelectionWidth > 0 && x >= row.SelectionMargin.Left &&
                x < row.SelectionMargin.Left + row.SelectionWidth)
                text.SetForegroundBrush(Brushes.White);
            drawingContext.DrawText(text, new Point(x, Math.Max(0, y - text.Height - 4)));
            Line(start, y, end, y);
            Line(end - 9, y - 7, end, y);
            Line(end - 9, y + 7, end, y);
        }
        foreach (var bridge in row.Bridges)
        {
            // Down bridges end 8 units above the row bottom and others 8 below its top, and the
            // two short strokes form an arrowhead pointing at that end.
            var branchY = bridge.Down ? row.Height - 8 : 8;
            Line(bridge.X, y, bridge.X, branchY);
            Line(bridge.X - 4, branchY + (bridge.Down ? -5 : 5), bridge.X, branchY);
            Line(bridge.X + 4, branchY + (bridge.Down ? -5 : 5), bridge.X, branchY);
            var text = new FormattedText(bridge.Label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, LadderInstructionLayout.Typeface, 12,
                Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            if (row.SelectionWidth > 0 && bridge.X >= row.SelectionMargin.Left &&
                bridge.X < row.SelectionMargin.Left + row.SelectionWidth)
                text.SetForegroundBrush(Brushes.White);
            // The label sits 6 right of the bridge, but is pulled left so it ends at least 2 units
            // before the content width.
            drawingContext.DrawText(text, new Point(Math.Min(bridge.X + 6, row.ContentWidth - text.Width - 2),
                bridge.Down ? branchY - text.Height : branchY));
        }
        if (row.Incoming.Length > 0) Connector(row.Incoming, 0, row.BodyStart, false);
        if (row.Outgoing.Length > 0) Connector(row.Outgoing, row.BodyEnd, row.ContentWidth - 4, true);
        if (row.Output is { } output)
        {
            // A connected tail runs the wire from the body end to the output. Otherwise, only an
            // output with a left wire gets a segment, which starts at the output node.
            if (row.TailConnected) Line(row.BodyEnd, y, output.DisplayX, y);
            else if (output.HasLeftWire) Line(row.OutputNode, y, output.DisplayX, y);
            if (output.HasVerticalUp && !output.DisplaySuppressUp) Line(row.OutputNode, 0, row.OutputNode, y);
            if (output.HasVerticalDown && !output.DisplaySuppressDown)
                Line(row.OutputNode, y, row.OutputNode, row.Height);
        }
    }
}
