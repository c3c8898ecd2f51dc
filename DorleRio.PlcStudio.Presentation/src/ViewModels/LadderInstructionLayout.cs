/*
 * Computes pixel sizes for drawing ladder programs in WPF: text widths, instruction block and coil
 * widths, comment heights and per-column widths for a grid program. Text is measured with
 * FormattedText in one shared typeface. Results go into two dictionaries guarded by one lock, and
 * each is emptied in full once it reaches its size limit. Element widths round up to whole
 * multiples of CellWidth. MeasureColumns starts every column at CellWidth and widens the last
 * spanned column of any element that does not fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public static class LadderInstructionLayout
{
    public const double FontSize = 16;
    public const double RowHeight = 80;
    public const double WireY = 32;
    public const double CellWidth = 76;
    public const double Padding = 6;
    public const double CommentFontSize = 14;
    public static readonly Typeface Typeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Measured widths keyed by text and font size, emptied once 8192 entries are stored.
    /// </summary>
    private static readonly Dictionary<(string Text, double FontSize), double> TextWidths = [];
    private static readonly Dictionary<(string Text, double Width, double Scale), double> CommentHeights = [];
    /// <summary>
    /// Both caches share this lock because Dictionary is not safe for concurrent reads and writes.
    /// </summary>
    private static readonly object MeasurementLock = new();

    /// <summary>
    /// Kinds drawn as a bracketed row of tokens. Coil and TimerOnDelay are not included and are
    /// sized by CoilWidth instead.
    /// </summary>
    public static bool IsBracket(LadderElementKind? kind) => kind is LadderElementKind.SetCoil or LadderElementKind.ResetCoil or LadderElementKind.CounterUp or LadderElementKind.CompareEqual or LadderElementKind.Move or LadderElementKind.End or LadderElementKind.Comparison or LadderElementKind.PulseRisingOutput or LadderElementKind.PulseFallingOutput or LadderElementKind.MasterControl or LadderElementKind.MasterControlReset or LadderElementKind.NoOperation or LadderElementKind.StepLadder or LadderElementKind.Return or LadderElementKind.ApplicationInstruction;

    /// <summary>
    /// The first token is the mnemonic and all operands follow it. A 32-bit Comparison gets a "D"
    /// before its operator, and any kind not listed falls back to "END".
    /// </summary>
    public static string[] Tokens(LadderElement element) =>
        new[]
        {
            element.Kind switch
            {
                LadderElementKind.SetCoil => "SET",
                LadderElementKind.ResetCoil => "RST",
                LadderElementKind.TimerOnDelay => "OUT",
                LadderElementKind.CounterUp => "OUT",
                LadderElementKind.CompareEqual => "=",
                LadderElementKind.Move => "MOV",
                LadderElementKind.Comparison => (element.BitWidth == 32 ? "D" : "") + element.ComparisonOperator,
                LadderElementKind.PulseRisingOutput => "PLS",
                LadderElementKind.PulseFallingOutput => "PLF",
                LadderElementKind.MasterControl => "MC",
                LadderElementKind.MasterControlReset => "MCR",
                LadderElementKind.StepLadder => "STL",
                LadderElementKind.Return => "RET",
                LadderElementKind.NoOperation => "NOP",
                LadderElementKind.ApplicationInstruction => element.Mnemonic,
                _ => "END"
            }
        }.Concat(element.AllOperands).ToArray();

    public static double TextWidth(string value, double fontSize = FontSize)
    {
        // Empty text returns zero without measuring or touching the cache.
        if (value.Length == 0)
        {
            return 0;
        }
        lock (MeasurementLock)
        {
            var key = (value, fontSize);
            if (TextWidths.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var text = new FormattedText(
                value,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                Typeface,
                fontSize,
                Brushes.Black,
                1.0);
            // Rounded up to whole pixels, and trailing spaces count toward the width.
            var width = Math.Ceiling(text.WidthIncludingTrailingWhitespace);
            // The whole cache is cleared rather than evicting single entries, so later calls
            // measure again.
            if (TextWidths.Count >= 8192)
            {
                TextWidths.Clear();
            }
            TextWidths.Add(key, width);
            return width;
        }
    }

    /// <summary>
    /// The first token gets 12 of padding and later tokens get 8, rounded up to whole cells.
    /// Example: a first token 90 wide gives 102/76 ≈ 1.34, which rounds up to 2 cells, or 152.
    /// </summary>
    public static double SlotWidth(string token, int index, double textScale = 1) => Math.Max(CellWidth, Math.Ceiling((TextWidth(token, FontSize * textScale) + (index == 0 ? 12 : 8)) / CellWidth) * CellWidth);

    public static double BlockWidth(IReadOnlyList<string> tokens, double textScale = 1) => tokens.Select((token, index) => SlotWidth(token, index, textScale)).Sum();

    /// <summary>
    /// Sized by the wider of operand and preset plus 24, with at least one cell. An empty preset
    /// measures zero, so only the operand counts.
    /// </summary>
    public static double CoilWidth(string operand, string preset = "", double textScale = 1) => Math.Max(CellWidth, Math.Ceiling((Math.Max(TextWidth(operand, FontSize * textScale), TextWidth(preset, FontSize * textScale)) + 24) / CellWidth) * CellWidth);

    /// <summary>
    /// Elements that are neither bracket nor coil size only their operand, measured at the comment
    /// font size plus 12.
    /// </summary>
    public static double ElementWidth(LadderElement element, double textScale = 1) => IsBracket(element.Kind) ? BlockWidth(Tokens(element), textScale) : element.Kind is LadderElementKind.Coil or LadderElementKind.TimerOnDelay ? CoilWidth(element.Operand, element.Parameter, textScale) : Math.Max(CellWidth, Math.Ceiling((TextWidth(element.Operand, CommentFontSize * textScale) + 12.0) / CellWidth) * CellWidth);

    public static double CommentHeight(string text, double width, double textScale = 1)
    {
        // Null or whitespace-only comments take no height.
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        lock (MeasurementLock)
        {
            var key = (text, width, textScale);
            if (CommentHeights.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var formatted = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                Typeface,
                CommentFontSize * textScale,
                Brushes.Green,
                1.0)
            {
                MaxTextWidth = Math.Max(1, width - 8)
            };
            var height = Math.Ceiling(formatted.Height) + 8;
            // Comment heights are cleared in full at 1024 entries.
            if (CommentHeights.Count >= 1024)
            {
                CommentHeights.Clear();
            }
            CommentHeights.Add(key, height);
            return height;
        }
    }

    public static double[] MeasureColumns(LadderGridProgram program, double textScale = 1)
    {
        // The array length follows ColumnCount, and each row can only widen columns from this
        // one-cell baseline.
        var widths = Enumerable.Repeat(CellWidth, program.ColumnCount).ToArray();
        foreach (var row in program.Rows)
        {
            ExpandColumnWidths(widths, row, textScale);
        }
        return widths;
    }

    public static void ExpandColumnWidths(double[] widths, LadderGridRow row, double textScale = 1)
    {
        foreach (var cell in row.Cells)
        {
            if (cell.Element is not { } element)
            {
                continue;
            }
            // Clamped so an element spanning past the grid edge measures only the columns that
            // exist; end - 1 then indexes the last real column.
            var end = Math.Min(widths.Length, cell.Column + element.ColumnSpan);
            // Current total width of the columns this element covers, including any widening from
            // earlier cells or rows.
            var available = widths.Skip(cell.Column).Take(end - cell.Column).Sum();
            var required = ElementWidth(element, textScale);
            if (required > available)
            {
                // The whole shortfall goes to the last covered column. Example: two 76 columns
                // give 152 against a required 228, so the second column becomes 152.
                widths[end - 1] += required - available;
            }
        }
    }
}
