using System.Windows;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>A vertical wire that cannot reach its partner row in the next display row; drawn as a labelled stub.</summary>
public sealed record LadderDisplayBridge(double X, bool Down, string Label);

/// <summary>
/// One display band of a ladder rung. A rung longer than the wrap width continues in further bands,
/// joined by the Outgoing/Incoming connector labels; the output cell is drawn at the end of the last
/// band, at the right rail.
/// </summary>
public sealed class LadderDisplayRowViewModel : ObservableObject
{
    internal LadderDisplayRowViewModel(LadderGridRowViewModel source, IReadOnlyList<LadderGridCellViewModel> cells, bool firstBand,
        string incoming, string outgoing, double contentWidth, double bodyStart, double bodyEnd, LadderGridCellViewModel? output,
        bool tailConnected, IReadOnlyList<LadderDisplayBridge> bridges)
    {
        Source = source; Cells = cells; FirstBand = firstBand; Incoming = incoming; Outgoing = outgoing; ContentWidth = contentWidth;
        BodyStart = bodyStart; BodyEnd = bodyEnd; Output = output; OutputNode = output?.DisplayX ?? bodyEnd; TailConnected = tailConnected;
        Bridges = bridges;
        Height = source.Height;
        WireY = source.Cells.Count == 0 ? LadderInstructionLayout.WireY : source.Cells[0].AnnotationOffset + source.Cells[0].WireOffset;
    }

    public LadderGridRowViewModel Source { get; }
    public IReadOnlyList<LadderGridCellViewModel> Cells { get; }
    public bool FirstBand { get; }
    public string Incoming { get; }
    public string Outgoing { get; }
    public double ContentWidth { get; }
    public double BodyStart { get; }
    public double BodyEnd { get; }
    public LadderGridCellViewModel? Output { get; }
    public double OutputNode { get; }
    public bool TailConnected { get; }
    public IReadOnlyList<LadderDisplayBridge> Bridges { get; }
    public double Height { get; }
    public double WireY { get; }
    public Thickness SelectionMargin { get; private set; }
    public double SelectionWidth { get; private set; }

    /// <summary>Highlights the band from left over width (0 clears it).</summary>
    public void SetSelection(double left, double width)
    {
        if (SelectionMargin.Left == left && SelectionWidth == width) return;
        SelectionMargin = new Thickness(left, 0, 0, 0);
        SelectionWidth = width;
        OnPropertyChanged(nameof(SelectionMargin));
        OnPropertyChanged(nameof(SelectionWidth));
    }
}

/// <summary>
/// 梯形图换行布局：每个梯级的输入部分按每行 columns 列分段，输出元件接在最后一段的右母线处。
/// </summary>
public static class LadderWrappedLayout
{
    public sealed record Result(IReadOnlyList<LadderDisplayRowViewModel> Rows, double Width);

    public static IReadOnlyList<int> Choices { get; } = [.. Enumerable.Range(8, 25)];
    private const double ConnectorWidth = 48;

    /// <summary>The narrowest choice that shows every rung's input part without wrapping (the widest when none does).</summary>
    public static int ChooseColumns(LadderGridProgram program, double textScale)
    {
        int used = program.Rows.Select(BodyEnd).DefaultIfEmpty(0).Max();
        return Choices.FirstOrDefault(choice => choice >= used, Choices[^1]);
    }

    /// <summary>Refuses (InvalidOperationException) a wrap width narrower than an element of the program.</summary>
    public static void Validate(LadderGridProgram program, int columns, double textScale)
    {
        if (columns < 1) throw new ArgumentOutOfRangeException(nameof(columns));
        if (program.Rows.SelectMany(row => row.Cells).Any(cell => cell.Element is { ColumnSpan: var span } && span > columns))
            throw new InvalidOperationException($"存在宽于 {columns} 列的指令，不能按每行 {columns} 列显示。");
    }

    public static Result Create(LadderGridProgram program, IReadOnlyList<LadderGridRowViewModel> rows, int columns, double gutterWidth, double textScale)
    {
        Validate(program, columns, textScale);
        var bandWidth = columns * LadderVisualMetrics.CellWidth;
        // First the bands of every rung, so a vertical wire can tell whether its partner row is in
        // the display row next to it.
        var plans = rows.Select((row, index) => Plan(row, index < program.Rows.Count ? BodyEnd(program.Rows[index]) : 0, columns)).ToArray();
        var result = new List<LadderDisplayRowViewModel>();
        double top = 0, width = 0;
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var (bands, output) = plans[index];
            foreach (var cell in row.Cells) { cell.Measure(textScale); cell.IsDisplayVisible = false; }
            for (int band = 0; band < bands.Count; band++)
            {
                bool first = band == 0, last = band == bands.Count - 1;
                double x = first ? 0 : ConnectorWidth, bodyStart = x;
                var cells = new List<LadderGridCellViewModel>();
                var bridges = new List<LadderDisplayBridge>();
                foreach (var cell in bands[band])
                {
                    Place(cell, x, result.Count, top, bands[band][0].Column);
                    // A vertical wire whose partner rung is not in the neighbouring display row becomes a bridge.
                    cell.DisplaySuppressUp = cell.HasVerticalUp && !(first && index > 0 && InLastBand(plans[index - 1], cell.Column));
                    cell.DisplaySuppressDown = cell.HasVerticalDown && !(last && index + 1 < rows.Count && InFirstBand(plans[index + 1], cell.Column));
                    cell.DisplaySuppressVertical = cell.DisplaySuppressUp || cell.DisplaySuppressDown;
                    if (cell.DisplaySuppressUp) bridges.Add(new(x, false, $"↑ 行 {index}"));
                    if (cell.DisplaySuppressDown) bridges.Add(new(x, true, $"↓ 行 {index + 2}"));
                    cells.Add(cell);
                    x += cell.Width;
                }
                double bodyEnd = x, contentWidth = ConnectorWidth + bandWidth + (output?.Width ?? LadderVisualMetrics.CellWidth);
                bool tail = false;
                if (last && output is not null)
                {
                    Place(output, contentWidth - output.Width, result.Count, top, output.Column);
                    output.DisplaySuppressUp = output.DisplaySuppressDown = output.DisplaySuppressVertical = false;
                    cells.Add(output);
                    // The rung's wire runs on to the output when the first cell after the inputs carries it.
                    var next = row.Cells.FirstOrDefault(cell => cell.Column >= (bands[band].Count == 0 ? 0 : bands[band][^1].Column + bands[band][^1].Span));
                    tail = next is null || next == output ? output.HasLeftWire || !output.IsEmpty : next.HasLeftWire;
                }
                result.Add(new LadderDisplayRowViewModel(row, cells, first, first ? string.Empty : $"续 {band}",
                    last ? string.Empty : $"续 {band + 1}", contentWidth, bodyStart, bodyEnd, last ? output : null, tail, bridges));
                top += row.Height;
                width = Math.Max(width, contentWidth);
            }
        }
        return new Result(result, width + gutterWidth);
    }

    private static void Place(LadderGridCellViewModel cell, double x, int band, double top, int startColumn)
    {
        cell.SetDisplayLayout(x, cell.Width);
        cell.DisplayBand = band;
        cell.DisplayTop = top;
        cell.DisplayStartColumn = startColumn;
        cell.IsDisplayVisible = true;
    }

    /// <summary>
    /// Splits the input cells (all but the output column) into bands of at most columns columns,
    /// never cutting a wide element; trailing plain wire cells are left to the output's tail.
    /// </summary>
    private static (List<List<LadderGridCellViewModel>> Bands, LadderGridCellViewModel? Output) Plan(LadderGridRowViewModel row, int bodyEnd, int columns)
    {
        var output = row.Cells.Count == 0 ? null : row.Cells[^1];
        var bands = new List<List<LadderGridCellViewModel>> { new() };
        int start = 0;
        foreach (var cell in row.Cells.Where(cell => cell != output && cell.Column < bodyEnd))
        {
            if (cell.Column + cell.Span - start > columns && bands[^1].Count > 0) { bands.Add([]); start = cell.Column; }
            bands[^1].Add(cell);
        }
        return (bands, output);
    }

    private static bool InFirstBand((List<List<LadderGridCellViewModel>> Bands, LadderGridCellViewModel? Output) plan, int column)
        => plan.Bands.Count == 1 || plan.Bands[0].Any(cell => cell.Column == column);

    private static bool InLastBand((List<List<LadderGridCellViewModel>> Bands, LadderGridCellViewModel? Output) plan, int column)
        => plan.Bands.Count == 1 || plan.Bands[^1].Any(cell => cell.Column == column) || plan.Output?.Column == column;

    /// <summary>End column of a rung's inputs: past the last element or vertical wire before the output column.</summary>
    private static int BodyEnd(LadderGridRow row)
        => row.Cells.Take(Math.Max(0, row.Cells.Count - 1))
            .Where(cell => cell.Element is not null || (cell.Connections & LadderWireConnections.Vertical) != 0)
            .Select(cell => cell.Column + (cell.Element?.ColumnSpan ?? 1)).DefaultIfEmpty(0).Max();
}
