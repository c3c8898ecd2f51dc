/*
 * Groups grid rows into blocks joined by vertical wires and picks a step number to display for
 * each block start or labelled row. FindStartRows walks the rows top to bottom and carries each
 * row's block start forward. GetVisibleSteps uses those starts to skip continuation rows that have
 * no pointer labels.
 */
namespace DorleRio.PlcStudio.Ladder;

public static class LadderGridBlocks
{
    public static int[] FindStartRows (LadderGridProgram program)
    {
        var starts = Enumerable.Range (0, program.Rows.Count).ToArray ();
        for (var row = 1; row < program.Rows.Count; row++)
        {
            // Column 0 is not checked; a row joins the block above when any other column has Down
            // on the upper cell and Up on the lower cell.
            var primaryConnected = Enumerable.Range (1, program.ColumnCount - 1).Any (column =>
                program.Rows[row - 1].Cells[column].Connections.HasFlag (LadderWireConnections.Down)
                && program.Rows[row].Cells[column].Connections.HasFlag (LadderWireConnections.Up));
            if (primaryConnected)
            {
                // Starts chain downward, so three mutually connected rows give [0, 0, 0].
                starts[row] = starts[row - 1];
            }
        }

        return starts;
    }

    public static IReadOnlyDictionary<Guid, int> GetVisibleSteps (LadderGridProgram program)
    {
        var steps = new Dictionary<Guid, int> ();
        var starts = FindStartRows (program);
        for (var index = 0; index < program.Rows.Count; index++)
        {
            var row = program.Rows[index];
            if (starts[index] != index && row.PointerLabels.Count == 0)
            {
                continue;
            }

            // Precedence is the first pointer label's step, then the row's SourceStep, then the
            // first cell holding an element; rows that end with null are left out, and a repeated
            // RowId makes Add throw.
            var step = row.PointerLabels.Count > 0
                ? (int?)row.PointerLabels[0].SourceStep
                : row.SourceStep
                    ?? row.Cells
                        .Where (cell => cell.Element is not null)
                        .Select (cell => cell.Element!.SourceStep)
                        .FirstOrDefault ();
            if (step is not null)
            {
                steps.Add (row.RowId, step.Value);
            }
        }

        return steps;
    }
}
