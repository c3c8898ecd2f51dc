/*
 * Builds a directed graph over the ladder grid in which every cell boundary is a node and every
 * wired cell is an edge. A cell with wires on both its left and right sides links its left node to
 * the node one span to the right. Terminal instructions are recorded as outputs instead of edges,
 * and linked vertical wires connect rows in both directions. Column 0 of every row is a source.
 * Reach then walks the graph forward or backward from a set of seeds.
 */
using System.Threading;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>连续单元和开放竖线路由建立的有向图。</summary>
internal sealed class LadderTopology
{
    private readonly Dictionary<int, List<Edge>> forward = new();
    private readonly Dictionary<int, List<Edge>> backward = new();
    private readonly int stride;
    public List<Edge> Edges { get; } = [];
    public List<(int Node, int Row, LadderGridCell Cell)> Outputs { get; } = [];
    public HashSet<int> Sources { get; } = [];

    public LadderTopology(LadderGridProgram program, CancellationToken cancellationToken = default)
    {
        // The extra column gives each row its own right-end node. With ColumnCount 10 the stride
        // is 11, so the end of row 0 is node 10 while the start of row 1 is node 11.
        stride = program.ColumnCount + 1;
        for (var row = 0; row < program.Rows.Count; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Sources.Add(Node(row, 0));
            foreach (var cell in program.Rows[row].Cells)
            {
                // Cells covered by a spanning element are skipped, and End elements add no edges
                // at all, not even vertical ones.
                if (cell.CoveredByColumn.HasValue || cell.Element?.Kind == LadderElementKind.End) continue;
                var from = Node(row, cell.Column);
                // An element with ColumnSpan 3 at column 2 connects node column 2 to node column
                // 5.
                var to = from + (cell.Element?.ColumnSpan ?? 1);
                // A terminal element never becomes a through-edge, even if it is wired on both
                // sides.
                if (cell.Element is { Kind: var kind } && LadderInstructionSemantics.IsTerminal(kind)) Outputs.Add((from, row, cell));
                else if ((cell.Connections & (LadderWireConnections.Left | LadderWireConnections.Right)) == (LadderWireConnections.Left | LadderWireConnections.Right)) Edges.Add(new(from, to, cell.Element));
                // The lower row's Cells are indexed by column number. A link needs Down on this
                // cell and Up on the cell below, and it joins the left nodes of both cells.
                if (row + 1 < program.Rows.Count && cell.Connections.HasFlag(LadderWireConnections.Down) && program.Rows[row + 1].Cells[cell.Column].Connections.HasFlag(LadderWireConnections.Up))
                {
                    var lower = Node(row + 1, cell.Column); Edges.Add(new(from, lower, null)); Edges.Add(new(lower, from, null));
                }
            }
        }
        // The forward and backward indexes are built only after every edge exists.
        foreach (var e in Edges)
        {
            if (!forward.TryGetValue(e.From, out var f)) forward.Add(e.From, f = []);
            f.Add(e);
            if (!backward.TryGetValue(e.To, out var b)) backward.Add(e.To, b = []);
            b.Add(e);
        }
    }

    public int Node(int row, int column) => row * stride + column;

    /// <summary>
    /// The seeds are always part of the result. The condition filters only edges that carry an
    /// element, so pure wire edges can always be crossed.
    /// </summary>
    public HashSet<int> Reach(IEnumerable<int> seeds, Func<LadderElement, bool>? condition = null, bool reverse = false, CancellationToken cancellationToken = default)
    {
        var seen = new HashSet<int>(seeds); var queue = new Queue<int>(seen);
        var index = reverse ? backward : forward;
        while (queue.TryDequeue(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!index.TryGetValue(current, out var edges)) continue;
            foreach (var e in edges)
            {
                var other = reverse ? e.From : e.To;
                if (!seen.Contains(other) && (e.Element is null || condition is null || condition(e.Element)))
                    if (seen.Add(other)) queue.Enqueue(other);
            }
        }
        return seen;
    }

    /// <summary>
    /// Element is null for vertical links, and also for horizontal wire cells that hold no element.
    /// </summary>
    internal sealed record Edge(int From, int To, LadderElement? Element);
}
