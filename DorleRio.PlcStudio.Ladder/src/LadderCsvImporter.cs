/*
 * Turns a tab-separated PLC instruction-list export into ladder grid rows. Import checks the size
 * limit and the UTF-16LE byte order mark, decodes the rest strictly, and passes the text to
 * ImportText. ParseRow splits each line into fields, and RejoinsPreviousCondition looks ahead
 * through block loads. Layout places series and parallel condition trees on a cell grid, with each
 * output in the last column. AttachPointerLabels and AttachStatements then bind labels and
 * statement text to rows by step number, and ExpandCompletedRows widens rows that are already
 * built.
 */
namespace DorleRio.PlcStudio.Ladder;

using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Imports the UTF-16 tab-separated grid CSV exported by PLC programming software.
/// </summary>
public static partial class LadderCsvImporter
{
    public const int MaximumCsvRows = 32_000;
    /// <summary>
    /// 32 MiB, that is 33,554,432 bytes, checked against the raw byte length before decoding.
    /// </summary>
    public const int MaximumCsvBytes = 32 * 1024 * 1024;
    /// <summary>
    /// EnsureRow allows row indexes 0 to 1,023 in one rung layout.
    /// </summary>
    public const int MaximumRungRows = 1_024;

    /// <summary>
    /// Candidate grid widths, listed in ascending order.
    /// </summary>
    private static readonly int[] AutomaticColumnCounts = [12, 16, 21, 32, 48, 64, 96, 128];

    /// <summary>
    /// Imports a CSV file that starts with a UTF-16LE byte order mark.
    /// </summary>
    public static LadderCsvImportResult Import(
        byte[] bytes,
        int columns = LadderGridProgram.DefaultColumnCount,
        bool continueOnError = false,
        bool autoExpand = false,
        IProgress<LadderImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The size is checked first, so an oversized file is rejected before any decoding work.
        if (bytes.Length > MaximumCsvBytes) throw new FormatException("CSV 超出 32 MB 导入上限。");
        if (bytes.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xFE)
            throw new FormatException("CSV 应为带 BOM 的 UTF-16LE、Tab 分隔文件，请使用编程软件导出的 CSV。");
        // The decoder is built with throwOnInvalidBytes set, so malformed UTF-16 fails instead of
        // being replaced. Decoding starts at offset 2, so the byte order mark does not reach the
        // text.
        return ImportText(new UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2),
            columns, continueOnError, autoExpand, progress, cancellationToken);
    }

    /// <summary>
    /// Requires oldColumns to be at least 1 and each row to hold at least oldColumns cells. Each
    /// new cell gets a blank entry with its own column index.
    /// </summary>
    private static void ExpandCompletedRows(List<LadderGridRow> rows, int oldColumns, int newColumns)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            // The original cells are captured so the former last column can still be read after
            // expansion.
            var old = rows[index].Cells.ToArray();
            var expanded = Enumerable.Range(0, newColumns)
                .Select(column => column < oldColumns ? rows[index].Cells[column] : new LadderGridCell(column, null, LadderWireConnections.None))
                .ToArray();
            // A terminal instruction in the former last column moves to the new last
            // column; the columns it crosses are bridged with wire.
            var terminal = old[oldColumns - 1].Element;
            if (terminal is not null && LadderInstructionSemantics.IsTerminal(terminal.Kind))
            {
                // Example: widening from 12 to 16 columns wires columns 11 through 15, clears
                // their elements, and then puts the terminal back only in column 15.
                for (var column = oldColumns - 1; column < newColumns; column++)
                    expanded[column] = expanded[column] with
                    {
                        Element = null,
                        Connections = expanded[column].Connections
                            | LadderWireConnections.Left | LadderWireConnections.Right,
                    };
                expanded[^1] = expanded[^1] with { Element = terminal };
            }
            rows[index] = rows[index] with { Cells = expanded };
        }
    }

    /// <summary>Places a lone instruction in the last column of a new rung.</summary>
    private static LadderGridRow CreateStandaloneRow(int columns, LadderElement instruction, int sourceStep)
    {
        // The instruction goes in the last column, so it reads as a rung with no condition cells.
        return LadderGridRow.CreateRung(columns, string.Empty,
            new (int Column, LadderElement Element)[] { (columns - 1, instruction) })
            with { SourceStep = sourceStep };
    }

    // Scans forward from a load row: true when an ANB/ORB closes it back into the
    // preceding condition, false when the run ends in any other instruction.
    private static bool RejoinsPreviousCondition(string[][] rows, int loadIndex)
    {
        // The load row at loadIndex counts as the first open block.
        var openStartConditions = 1;
        for (var index = loadIndex + 1; index < rows.Length; index++)
        {
            var row = rows[index];
            // Any row without exactly seven fields ends the scan as not rejoining.
            if (row.Length != 7) return false;
            var mnemonic = row[2].Trim().ToUpperInvariant();
            // Rows with a blank mnemonic do not change the count.
            if (mnemonic.Length == 0) continue;
            if (mnemonic is "LD" or "LDI" or "LDP" or "LDF"
                || LadderOperand.TryComparisonMnemonic(mnemonic, out var comparisonKind, out _, out _)
                    && comparisonKind == "LD")
            {
                // Each further load opens a block that a later ANB/ORB must close.
                openStartConditions++;
                continue;
            }
            if (mnemonic is "ANB" or "ORB")
            {
                // Example: LD, LD, ANB, ANB goes 1, 2, 1, 0, so the second ANB returns true.
                if (--openStartConditions != 0) continue;
                return true;
            }
            // Series and parallel contacts and modifiers keep the current block open without
            // changing the count.
            if (mnemonic is "AND" or "ANI" or "ANDP" or "ANDF" or "OR" or "ORI" or "ORP" or "ORF" or "MEP" or "MEF" or "INV")
                continue;
            if (LadderOperand.TryComparisonMnemonic(mnemonic, out var comparison, out _, out _)
                && comparison is "AND" or "OR")
                continue;
            // Any other instruction, such as an output, ends the block before it is closed.
            return false;
        }

        return false;
    }

    /// <summary>A pointer label is a P followed only by digits.</summary>
    private static bool IsPointerLabel(string text)
        => text.Length > 1 && text[0] == 'P' && text[1..].All(char.IsAsciiDigit);

    private static void AttachPointerLabels(List<LadderGridRow> grid, List<LadderPointerLabel> labels)
    {
        // The row cursor never moves back, so labels must arrive in ascending step order to bind
        // correctly.
        var row = 0;
        foreach (var label in labels)
        {
            while (row < grid.Count)
            {
                // Rows without a step are passed over. A label binds to the first row whose step
                // is strictly greater. Example: with row steps 0, 5 and 10, a label at step 5 goes
                // to the row at step 10.
                if (grid[row].SourceStep is { } rowStep && rowStep > label.SourceStep) break;
                row++;
            }
            // When no later row exists, this label and all remaining labels are dropped.
            if (row >= grid.Count) return;
            grid[row] = grid[row] with
                { PointerLabels = [.. grid[row].PointerLabels, label] };
        }
    }

    // Statement text gathers until a source row carries a step number, then joins the
    // first grid row at or after that step. Any remainder joins the last grid row.
    private static void AttachStatements(List<LadderGridRow> grid, string[][] sourceRows)
    {
        string AppendStatement(string previous, string next)
            => previous.Length == 0 ? next.Trim() : previous + "\n" + next.Trim();

        var rowByStep = new Dictionary<int, int>();
        for (var row = 0; row < grid.Count; row++)
        {
            // TryAdd keeps the first row for a step, so later rows that repeat a step never take
            // its statements.
            if (grid[row].SourceStep is { } step) rowByStep.TryAdd(step, row);
            foreach (var label in grid[row].PointerLabels) rowByStep.TryAdd(label.SourceStep, row);
            foreach (var cell in grid[row].Cells)
                if (cell.Element?.SourceStep is { } elementStep) rowByStep.TryAdd(elementStep, row);
        }
        var targetSteps = rowByStep.Keys.Order().ToArray();
        var pending = string.Empty;
        // The first three source rows are header records.
        foreach (var csvRow in sourceRows.Skip(3))
        {
            // Rows without exactly seven fields are skipped, and their text is never gathered.
            if (csvRow.Length != 7) continue;
            if (!string.IsNullOrWhiteSpace(csvRow[1])) pending = AppendStatement(pending, csvRow[1]);
            // NumberStyles.None accepts only plain digits, so a signed or padded step does not
            // flush the pending text. Text on the same row as the step is gathered before this
            // check, so it is included.
            if (pending.Length == 0 || !int.TryParse(csvRow[0], NumberStyles.None,
                CultureInfo.InvariantCulture, out var step)) continue;
            // The complement of a negative search result is the next larger step. Example: for
            // targets [0, 4, 9], step 6 gives ~2, so the text goes to the row at step 9.
            var target = Array.BinarySearch(targetSteps, step);
            if (target < 0) target = ~target;
            // Text for a step past every target keeps gathering and later falls through to the
            // last row.
            if (target >= targetSteps.Length) continue;
            var index = rowByStep[targetSteps[target]];
            grid[index] = grid[index] with { Statement = AppendStatement(grid[index].Statement, pending) };
            pending = string.Empty;
        }
        if (pending.Length > 0 && grid.Count > 0)
            grid[^1] = grid[^1] with { Statement = AppendStatement(grid[^1].Statement, pending) };
    }

    // Joins two comment fragments with a full-width semicolon, skipping blank ones.
    private static string AppendComment(string current, string next)
    {
        var left = current.Trim();
        var right = next.Trim();
        return left.Length == 0 ? right : right.Length == 0 ? left : left + "；" + right;
    }

    private static string[] ParseRow(string line)
    {
        var fields = new List<string>();
        // The loop bound is inclusive, so an empty line yields one empty field and a trailing tab
        // yields a final empty field.
        for (var index = 0; index <= line.Length; index++)
        {
            var field = new StringBuilder();
            if (index < line.Length && line[index] == '"')
            {
                // Skips the opening quote. Each line is parsed on its own, so a quoted field
                // cannot span lines.
                index++;
                var complete = false;
                while (index < line.Length)
                {
                    var ch = line[index++];
                    // A doubled quote inside a quoted field becomes one literal quote.
                    if (ch != '"') field.Append(ch);
                    // Escaped quote. If the next char is not another quote, closed.
                    else if (index < line.Length && line[index] == '"') { field.Append('"'); index++; }
                    else { complete = true; break; }
                }
                if (!complete) throw new FormatException("CSV 存在未闭合引号或多行字段。");
                if (index < line.Length && line[index] != '\t')
                    throw new FormatException("CSV 引号字段结束后只能使用 Tab 分隔。");
            }
            else
            {
                while (index < line.Length && line[index] != '\t')
                {
                    // A bare quote inside an unquoted field is rejected, not copied.
                    if (line[index] == '"') throw new FormatException("CSV 未加引号字段中不能包含双引号。");
                    field.Append(line[index++]);
                }
            }
            fields.Add(field.ToString());
            // The cursor is on a tab or one-past-end.
            if (index >= line.Length) break;
        }
        return [.. fields];
    }

    /// <summary>
    /// A node is either a leaf contact or a two-child node that joins its children in series or in
    /// parallel. Example: a one-column contact in series with a parallel pair of one-column
    /// contacts has width 2 and height 2.
    /// </summary>
    private sealed record Expression(LadderElement? Contact, Expression? Left = null,
        Expression? Right = null, bool Parallel = false)
    {
        /// <summary>
        /// Width and Height are computed once, at construction.
        /// </summary>
        public int Width { get; } = Contact?.ColumnSpan ?? (Parallel ? Math.Max(Left!.Width, Right!.Width) : Left!.Width + Right!.Width);
        public int Height { get; } = Contact is not null ? 1 : Parallel ? Left!.Height + Right!.Height : Math.Max(Left!.Height, Right!.Height);
    }

    /// <summary>An output instruction and the condition that drives it.</summary>
    private sealed record OutputPath(Expression Condition, LadderElement Output);

    /// <summary>
    /// Places condition expressions on a cell grid; each output sits in the last column.
    /// </summary>
    private sealed class Layout(int columns, CancellationToken cancellationToken)
    {
        private readonly List<LadderGridCell[]> cells = [];
        /// <summary>
        /// Reference equality keeps value-equal record nodes apart, so each subtree instance is
        /// placed once, even if it matches another subtree field for field.
        /// </summary>
        private readonly Dictionary<Expression, (int Row, int End)> placed = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Maps a condition head to the next row where another output from that head may start.
        /// </summary>
        private readonly Dictionary<(int Top, int Start), int> nextOutputRows = [];

        public LadderGridRow[] PlaceOutputs(List<OutputPath> paths, int sourceStep)
        {
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var head = Place(path.Condition, 0, 0);
                // The search starts below the last output already hung from the same head, and
                // falls back to the head's own row.
                var row = nextOutputRows.GetValueOrDefault(head, head.Row);
                while (!Free(row, head.End, columns)) row++;
                Vertical(head.Row, row, head.End);
                Wire(row, head.End, columns);
                cells[row][columns - 1] = cells[row][columns - 1] with { Element = path.Output };
                // A later output sharing this head starts below this one.
                nextOutputRows[head] = row + 1;
            }

            // Only the first row carries the source step. Every row below it is marked as a
            // continuation of the same rung.
            return cells.Select((row, r) => new LadderGridRow(Guid.NewGuid(), string.Empty, row)
                { SourceStep = r == 0 ? sourceStep : null, IsContinuation = r > 0 }).ToArray();
        }

        // Returns the head row and the first cell after its path segment.
        private (int Row, int End) Place(Expression node, int row, int column)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A node shared by several outputs is placed only once.
            if (placed.TryGetValue(node, out var existing)) return existing;

            (int Row, int End) head;
            if (node.Contact is not null)
            {
                var r = row;
                while (!Free(r, column, Math.Max(columns, column + node.Width))) r++;
                // Adds a vertical link from the entry row down to the row that was found, so a
                // shifted contact stays connected.
                Vertical(row, r, column);
                cells[r][column] = cells[r][column] with { Element = node.Contact };
                Wire(r, column, column + 1);
                for (var extra = column + 1; extra < column + node.Width; extra++)
                    cells[r][extra] = cells[r][extra] with { CoveredByColumn = column };
                head = (r, column + node.Width);
            }
            else if (node.Parallel)
            {
                var left = Place(node.Left!, row, column);
                // The right branch starts below both the left subtree's full height and its head
                // row, so the two branches never overlap.
                var rightStart = Math.Max(row + node.Left!.Height, left.Row + 1);
                while (!Free(rightStart, column, column + node.Width)) rightStart++;
                var right = Place(node.Right!, rightStart, column);
                var end = column + node.Width;
                Wire(left.Row, left.End, end);
                Wire(right.Row, right.End, end);
                // Splits at the start column and merges at the end column. Vertical skips column 0
                // because that is the left rail.
                Vertical(row, right.Row, column);
                Vertical(left.Row, right.Row, end);
                head = (left.Row, end);
            }
            else
            {
                var branchHead = Place(node.Left!, row, column);
                // The right child starts at the left child's head row and end column, so series
                // elements share one row unless a cell is blocked.
                head = Place(node.Right!, branchHead.Row, branchHead.End);
            }
            placed.Add(node, head);
            return head;
        }

        private void EnsureRow(int row)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before any row is added, so the grid never grows past the limit.
            if (row >= MaximumRungRows) throw new FormatException($"单梯级图形行数超出 {MaximumRungRows}。");
            while (cells.Count <= row) cells.Add(LadderGridRow.CreateBlank(columns).Cells.ToArray());
        }

        private bool Free(int row, int start, int end)
        {
            EnsureRow(row);
            if (start < 0 || end > columns) throw new FormatException("分支超出当前列数。");
            // Up and Down links alone do not mark a cell as busy, so a horizontal path may cross a
            // vertical line.
            return cells[row].Skip(start).Take(end - start)
                .All(cell => cell.Element is null && cell.CoveredByColumn is null
                    && (cell.Connections & (LadderWireConnections.Left | LadderWireConnections.Right)) == 0);
        }

        private void Wire(int row, int start, int end)
        {
            EnsureRow(row);
            for (var column = start; column < end; column++)
                cells[row][column] = cells[row][column] with
                { Connections = cells[row][column].Connections
                    | LadderWireConnections.Left | LadderWireConnections.Right };
        }

        private void Vertical(int top, int bottom, int boundary)
        {
            EnsureRow(bottom);
            // Column 0 is the left power rail and takes no vertical marks. EnsureRow still runs,
            // so the bottom row exists.
            if (boundary == 0) return;
            if (boundary >= columns) throw new FormatException("不能从输出后的节点分支。");
            // Each step marks Down on the upper cell and Up on the cell below it. If top is not
            // above bottom, nothing is marked.
            for (var row = top; row < bottom; row++)
            {
                cells[row][boundary] = cells[row][boundary] with
                { Connections = cells[row][boundary].Connections | LadderWireConnections.Down };
                cells[row + 1][boundary] = cells[row + 1][boundary] with
                { Connections = cells[row + 1][boundary].Connections | LadderWireConnections.Up };
            }
        }
    }
}
