/*
 * Wraps one ladder grid cell as a bindable view model, copying its element data at construction
 * and deriving display text, note sizes and wire flags from it. The row view model creates each
 * cell, then assigns its height, annotation offset and note margin. Later layout passes call
 * SetDisplayLayout, SetDisplayHeight and Measure, each returning early when nothing changed. Width
 * starts from the column widths and is replaced by SetDisplayLayout, while BlockWidth is
 * recomputed by Measure whenever the text scale differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class LadderGridCellViewModel : ObservableObject
{
    private LadderMonitorSnapshot? monitor;

    public LadderMonitorSnapshot? Monitor
    {
        get => monitor;
        internal set
        {
            // MonitorTooltip is computed from Monitor, so its change is raised only when
            // SetProperty reports that Monitor itself changed.
            if (SetProperty(ref monitor, value))
            {
                OnPropertyChanged(nameof(MonitorTooltip));
            }
        }
    }

    /// <summary>
    /// With no snapshot the tooltip is just Comment; with one, Comment and the snapshot's Detail
    /// appear on separate lines.
    /// </summary>
    public string MonitorTooltip => Monitor is null
        ? Comment
        : Comment + '\n' + Monitor.Detail;
    /// <summary>
    /// The setter raises a change notification on every assignment, even when the same dictionary
    /// is assigned again.
    /// </summary>
    public IReadOnlyDictionary<string, string> DeviceCommentValues { get => deviceCommentValues; internal set { deviceCommentValues = value; OnPropertyChanged(nameof(DeviceCommentValues)); } }
    private IReadOnlyDictionary<string, string> deviceCommentValues = new Dictionary<string, string>();
    public double WireOffset { get; internal set; } = LadderInstructionLayout.WireY;
    public double Height { get; internal set; } = LadderInstructionLayout.RowHeight;
    public double TextScale { get; private set; } = 1;
    public LadderGridCellViewModel(Guid rowId, int rowIndex, LadderGridCell cell, int columns = 12, IReadOnlyList<double>? columnWidths = null)
    {
        // A cell with no element falls back to span 1, bit width 16, operator "=" and empty
        // strings.
        Span = cell.Element?.ColumnSpan ?? 1;
        // Without column widths the width is CellWidth times Span; with them it sums Span widths
        // starting at this column, e.g. column 2 with span 3 sums entries 2, 3 and 4, and fewer
        // are summed if the list ends early.
        Width = columnWidths is null ? LadderInstructionLayout.CellWidth * Span : columnWidths.Skip(cell.Column).Take(Span).Sum();
        BitWidth = cell.Element?.BitWidth ?? 16;
        ComparisonOperator = cell.Element?.ComparisonOperator ?? "=";
        RowId = rowId;
        RowIndex = rowIndex;
        Column = cell.Column;
        Connections = cell.Connections;
        ElementId = cell.Element?.ElementId;
        Kind = cell.Element?.Kind;
        Operand = cell.Element?.Operand ?? string.Empty;
        Parameter = cell.Element?.Parameter ?? string.Empty;
        Comment = cell.Element?.Comment ?? string.Empty;
        Mnemonic = cell.Element?.Mnemonic ?? string.Empty;
        AdditionalOperands = cell.Element?.AdditionalOperands ?? Array.Empty<string>();
        // Only bracket kinds get block tokens; every other cell sizes its block from Operand and
        // Parameter as a coil.
        BlockTokens = cell.Element is { } element && LadderInstructionLayout.IsBracket(element.Kind) ? LadderInstructionLayout.Tokens(element) : Array.Empty<string>();
        BlockWidth = BlockTokens.Count == 0 ? LadderInstructionLayout.CoilWidth(Operand, Parameter) : LadderInstructionLayout.BlockWidth(BlockTokens);
    }
    public Guid RowId { get; }
    public int RowIndex { get; private set; }
    public int Column { get; }
    internal void UpdateRowIndex(int rowIndex)
    {
        // The early return avoids redundant notifications; AccessibleName embeds RowIndex, so it
        // is raised as well.
        if (RowIndex == rowIndex) return;
        RowIndex = rowIndex;
        OnPropertyChanged(nameof(RowIndex));
        OnPropertyChanged(nameof(AccessibleName));
    }
    public double Width { get; private set; }
    public double DisplayX { get; private set; }
    public double DisplayTop { get; internal set; }
    public int DisplayBand { get; internal set; }
    public int DisplayStartColumn { get; internal set; }
    public double DisplayWireX { get; internal set; }
    public bool IsDisplayVisible { get; internal set; }
    public bool DisplaySuppressVertical { get; internal set; }
    public bool DisplaySuppressUp { get; internal set; }
    public bool DisplaySuppressDown { get; internal set; }
    internal void SetDisplayLayout(double left, double width)
    {
        // DisplayWireX is set before the equality check, so it always follows left, but no
        // notification is raised for it.
        DisplayWireX = left;
        if (DisplayX == left && Width == width) return;
        DisplayX = left;
        Width = width;
        OnPropertyChanged(nameof(DisplayX));
        OnPropertyChanged(nameof(Width));
        // NoteWidth is derived from Width, so it must be re-raised whenever Width changes.
        OnPropertyChanged(nameof(NoteWidth));
    }
    internal void SetDisplayHeight(double height, double annotation, double statementHeight)
    {
        // The margin is built first so it can be compared with the current one before anything is
        // assigned.
        var margin = new Thickness(LadderVisualMetrics.AnnotationGap, statementHeight + LadderVisualMetrics.TextMargin, LadderVisualMetrics.AnnotationGap, 0);
        if (Height == height && AnnotationOffset == annotation && NoteMargin == margin) return;
        Height = height;
        AnnotationOffset = annotation;
        NoteMargin = margin;
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged(nameof(AnnotationOffset));
        OnPropertyChanged(nameof(NoteMargin));
    }
    public double AnnotationOffset { get; internal set; }
    public Thickness NoteMargin { get; internal set; }
    public string NoteText => string.IsNullOrWhiteSpace(Comment) ? string.Empty : "*<" + Comment + ">";
    /// <summary>
    /// Terminal kinds cap the note at the narrower of Width and BlockWidth, minus 8, never below 1;
    /// e.g. Width 120 and BlockWidth 80 give 72, and Width 5 gives 1.
    /// </summary>
    public double NoteWidth => Math.Max(1d, (Kind is not null && LadderInstructionSemantics.IsTerminal(Kind.Value) ? Math.Min(Width, BlockWidth) : Width) - 8d);
    public int Span { get; }
    public IReadOnlyList<string> BlockTokens { get; }
    public double BlockWidth { get; private set; }
    private bool isActive;

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }
    internal void Measure(double textScale)
    {
        // Exact equality skips remeasuring; this method raises no change notification for
        // TextScale or BlockWidth.
        if (TextScale == textScale) return;
        TextScale = textScale;
        BlockWidth = BlockTokens.Count == 0 ? LadderInstructionLayout.CoilWidth(Operand, Parameter, textScale) : LadderInstructionLayout.BlockWidth(BlockTokens, textScale);
    }
    public int BitWidth { get; }
    public string ComparisonOperator { get; }
    /// <summary>
    /// 32-bit comparisons get a "D" prefix, so width 32 with "&gt;=" shows "D&gt;=", while width 16
    /// shows "&gt;=".
    /// </summary>
    public string ComparisonLabel => (BitWidth == 32 ? "D" : string.Empty) + ComparisonOperator;
    public string AccessibleName => $"第 {RowIndex} 行 第 {Column} 列 {KindName} {Operand}";
    public LadderWireConnections Connections { get; }
    public Guid? ElementId { get; }
    public LadderElementKind? Kind { get; }
    public string Operand { get; }
    public string Parameter { get; }
    public string Comment { get; }
    public string Mnemonic { get; }
    public IReadOnlyList<string> AdditionalOperands { get; }
    /// <summary>
    /// Blank entries are dropped before joining, so Operand "D0", Parameter "" and additional "K5"
    /// yield "D0 K5".
    /// </summary>
    public string OperandsDisplay => string.Join(" ", new[] { Operand, Parameter }.Concat(AdditionalOperands).Where(static item => !string.IsNullOrWhiteSpace(item)));
    public bool IsEmpty => ElementId is null;
    public bool HasHorizontalWire => Connections.HasFlag(LadderWireConnections.Left) || Connections.HasFlag(LadderWireConnections.Right);
    public bool HasLeftWire => Connections.HasFlag(LadderWireConnections.Left);
    public bool HasRightWire => Connections.HasFlag(LadderWireConnections.Right);
    public bool HasVerticalUp => Connections.HasFlag(LadderWireConnections.Up);
    public bool HasVerticalDown => Connections.HasFlag(LadderWireConnections.Down);
    /// <summary>
    /// A single space is returned instead of an empty string when there is no parameter.
    /// </summary>
    public string ParameterDisplay => string.IsNullOrWhiteSpace(Parameter) ? " " : Parameter;
    /// <summary>
    /// Comparisons name their bit width and operator; other kinds use the presentation name; a cell
    /// with no kind is named as an empty cell.
    /// </summary>
    public string KindName => Kind switch
    {
        LadderElementKind.Comparison => $"{BitWidth} 位比较 {ComparisonOperator}",
        { } kind => LadderInstructionPresentation.GetName(kind),
        _ => "空单元格"
    };
    public string Symbol => Kind is { } kind ? LadderInstructionPresentation.GetSymbol(kind) : string.Empty;

    private bool isInputOpen;

    public bool IsInputOpen
    {
        get => isInputOpen;
        set => SetProperty(ref isInputOpen, value);
    }

    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    private bool isSearchMatch;

    public bool IsSearchMatch
    {
        get => isSearchMatch;
        set => SetProperty(ref isSearchMatch, value);
    }
}
