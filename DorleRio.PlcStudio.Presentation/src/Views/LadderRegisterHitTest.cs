/*
 * Maps a point inside a ladder grid cell to the index of the operand under it, or null. It first
 * checks the address text bands for block tokens, coil or timer operands and contact operands,
 * returning the first match. For cells with monitor data it then checks the value texts, repeating
 * LadderMonitorDrawing's slot walk and font fitting so the hit area matches the drawn value. Text
 * is measured at a pixels-per-dip of 1.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DorleRio.PlcStudio.Ladder;
using DorleRio.PlcStudio.Presentation.ViewModels;

namespace DorleRio.PlcStudio.Presentation.Views;

/// <summary>寄存器归属只复用网格已有的行间隙与单元格区间；编辑框继续覆盖自己的输入区域。</summary>
public static class LadderRegisterHitTest
{
    public static int? OperandAt(LadderGridCellViewModel cell, double width, Point point)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // Rejects empty cells, a non-finite or non-positive width, and any point outside [0,
        // width) × [0, Height).
        if (cell.IsEmpty || !double.IsFinite(width) || width <= 0 || !double.IsFinite(point.X) || !double.IsFinite(point.Y)
            || point.X < 0 || point.X >= width || point.Y < 0 || point.Y >= cell.Height) return null;
        var titleTop = cell.AnnotationOffset + cell.WireOffset;
        var centre = Math.Max(0, width - cell.BlockWidth);
        // A band's top moves up by half the extra height that scaling adds, clamped at 0. For
        // example, size 16 at scale 1.5 moves it up 4. Its height is the measured text height at
        // size × scale. Whitespace text never hits.
        bool AddressBand(string text, double slotLeft, double slotWidth, double top, double size) => !string.IsNullOrWhiteSpace(text)
            && Contains(slotLeft, slotWidth, Math.Max(0, top - size * (cell.TextScale - 1) / 2),
                Measure(text, size * cell.TextScale).Height);
        // Half-open ranges keep a point on a shared border from belonging to both neighbouring
        // slots.
        bool Contains(double left, double slotWidth, double top, double height) => point.X >= left
            && point.X < left + slotWidth && point.Y >= top && point.Y < top + height;
        if (cell.BlockTokens.Count > 0)
        {
            var left = centre;
            for (var index = 0; index < cell.BlockTokens.Count; index++)
            {
                var token = cell.BlockTokens[index];
                var slotWidth = LadderInstructionLayout.SlotWidth(token, index, cell.TextScale);
                // Token 0 is the instruction name and is skipped, so token i maps to operand i-1.
                if (index > 0 && AddressBand(token, left, slotWidth, titleTop - 11, 16)) return index - 1;
                left += slotWidth;
            }
        }
        else if (cell.Kind is LadderElementKind.Coil or LadderElementKind.TimerOnDelay)
        {
            if (AddressBand(cell.Operand, centre, width - centre, titleTop - 11, 16)) return 0;
            // The timer's parameter sits in a band at the annotation offset and counts as operand
            // 1.
            if (cell.Kind == LadderElementKind.TimerOnDelay && AddressBand(cell.Parameter, centre, width - centre, cell.AnnotationOffset, 16)) return 1;
        }
        else if (cell.Kind is LadderElementKind.NormallyOpenContact or LadderElementKind.NormallyClosedContact or LadderElementKind.RisingEdgeContact or LadderElementKind.FallingEdgeContact
            && AddressBand(cell.Operand, 0, width, cell.AnnotationOffset + 2, 14))
            return 0;
        // Without monitor data there are no value texts to hit.
        if (cell.Monitor is null) return null;
        var hasBlock = cell.BlockTokens.Count > 0 || cell.Kind is LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp;
        if (!hasBlock) return null;
        var valueLeft = centre;
        if (cell.BlockTokens.Count > 0)
            valueLeft += LadderInstructionLayout.SlotWidth(cell.BlockTokens[0], 0, cell.TextScale);
        foreach (var value in cell.Monitor.Values.Where(value => value.OperandIndex >= 0))
        {
            var operandIndex = value.OperandIndex + 1;
            var valueWidth = cell.BlockTokens.Count > operandIndex ? LadderInstructionLayout.SlotWidth(cell.BlockTokens[operandIndex], operandIndex, cell.TextScale) : width;
            if (value.Text.Length > 0)
            {
                // 复制渲染层的字号收敛逻辑，确保命中区域覆盖真实显示的可视值。
                var fontSize = Math.Max(8, Math.Min(14 * cell.TextScale,
                    (cell.Height - titleTop - 15) / 1.4));
                var formatted = Measure(value.Text, fontSize);
                if (formatted.Width > valueWidth - 8 && value.Text.StartsWith('H')) { fontSize = Math.Max(8, fontSize * Math.Max(1, valueWidth - 8) / formatted.Width); formatted = Measure(value.Text, fontSize); }
                else if (formatted.Width > valueWidth - 8 && !value.Text.StartsWith('H') && value.Number is { } number) formatted = Measure(number.ToString("0.##E+0", CultureInfo.InvariantCulture), fontSize);
                if (formatted.Width > valueWidth - 8) formatted = Measure("…", fontSize);
                // Returns the monitor entry's own operand index; the value row starts 13 below the
                // wire line, as in the renderer.
                if (Contains(valueLeft, valueWidth, titleTop + 13, formatted.Height)) return value.OperandIndex;
            }
            // The position advances even for empty text, matching the renderer's layout.
            valueLeft += valueWidth;
        }
        return null;
    }

    private static FormattedText Measure(string text, double size) => new(text,
        CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        LadderInstructionLayout.Typeface, size, Brushes.Black, 1);
}
