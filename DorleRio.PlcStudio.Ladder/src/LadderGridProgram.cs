/*
 * Defines a ladder program as a fixed-width grid of rows, plus factories that build ready-made
 * programs from cells laid out by column index. An empty program holds only an END rung. The
 * start/stop template links two rows through matching Down and Up wires in column 1, forming a
 * branch. The starter template fills three rungs and then four blank rows. LabelBindings is left
 * out of JSON serialization, so it does not travel with the stored program.
 */
using System.Text.Json.Serialization;

namespace DorleRio.PlcStudio.Ladder;

public sealed record LadderGridProgram(
    Guid DocumentId,
    string Name,
    int ColumnCount,
    IReadOnlyList<LadderGridRow> Rows)
{
    public const int DefaultColumnCount = 12;
    public const int MaximumColumnCount = 128;
    public const int TopologyVersion = 2;

    public string Language { get; init; } = "ladder";

    public string SourceText { get; init; } = string.Empty;

    public bool IsNumberingCurrent { get; init; } = true;

    [JsonIgnore]
    public IReadOnlyDictionary<string, string>? LabelBindings { get; init; }

    /// <summary>
    /// The END element goes in the last column (columns - 1), so the default 12 columns puts it at
    /// index 11; the source step is set to 0.
    /// </summary>
    public static LadderGridProgram CreateEmpty(int columns = DefaultColumnCount) =>
        new(Guid.NewGuid(), "MAIN", columns, [CreateEndRow(columns, 0)]);

    /// <summary>
    /// The `with` sets SourceStep after the rung is built; it stays null unless a caller passes a
    /// step.
    /// </summary>
    public static LadderGridRow CreateEndRow(int columns, int? sourceStep = null) =>
        LadderGridRow.CreateRung(
            columns,
            string.Empty,
            new[] { (columns - 1, LadderElement.Create(LadderElementKind.End, string.Empty)) })
        with
        {
            SourceStep = sourceStep,
        };

    public static LadderGridProgram CreateStartStop(int columns = DefaultColumnCount)
    {
        // At least three columns keep the coil at columns - 1 clear of the contacts in columns 0
        // and 1; with 2 columns the coil would land on column 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 3);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(columns, MaximumColumnCount);
        var first = LadderGridRow.CreateRung(
            columns,
            "起保停",
            new[]
            {
                (0, LadderElement.Create(LadderElementKind.NormallyOpenContact, "M0")),
                (1, LadderElement.Create(LadderElementKind.NormallyClosedContact, "M1")),
                (columns - 1, LadderElement.Create(LadderElementKind.Coil, "Y000")),
            });
        // Cells are copied into an array, edited, then assigned back with `with`, because the row
        // exposes them read-only.
        var firstCells = first.Cells.ToArray();
        // OR-ing adds Down while keeping the wires the rung already gave this cell; it pairs with
        // the Up set on the row below.
        firstCells[1] = firstCells[1] with { Connections = firstCells[1].Connections | LadderWireConnections.Down };
        first = first with { Cells = firstCells };

        var second = LadderGridRow.CreateBlank(columns);
        var secondCells = second.Cells.ToArray();
        // Connections are assigned outright, not OR-ed, so the blank cell's defaults are replaced
        // by Left and Right.
        secondCells[0] = secondCells[0] with
        {
            Element = LadderElement.Create(LadderElementKind.NormallyOpenContact, "Y000"),
            Connections = LadderWireConnections.Left | LadderWireConnections.Right,
        };
        // Up in column 1 closes the branch into the first row's Down wire, joining the Y000
        // contact into that rung after column 0.
        secondCells[1] = secondCells[1] with { Connections = LadderWireConnections.Up };
        second = second with { Cells = secondCells };

        // This END row gets no source step (null), unlike the one from CreateEmpty.
        return new LadderGridProgram(Guid.NewGuid(), "MAIN", columns,
            [first, second, CreateEndRow(columns)]);
    }

    public static LadderGridProgram CreateStarter(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The column count is fixed at the default 12 here, so every coil sits at index 11.
        var columns = DefaultColumnCount;
        var emergencyStop = LadderGridRow.CreateRung(
            columns,
            "系统启动条件",
            new[]
            {
                (0, LadderElement.Create(LadderElementKind.NormallyOpenContact, "X0", null, "启动按钮")),
                (1, LadderElement.Create(LadderElementKind.NormallyClosedContact, "X1", null, "急停回路")),
                (columns - 1, LadderElement.Create(LadderElementKind.Coil, "M0", null, "系统允许运行")),
            });
        // The timer element carries "K10" in the argument the coils leave null.
        var timer = LadderGridRow.CreateRung(
            columns,
            "启动延时",
            new[]
            {
                (0, LadderElement.Create(LadderElementKind.NormallyOpenContact, "M0")),
                (columns - 1, LadderElement.Create(LadderElementKind.TimerOnDelay, "T0", "K10", "启动稳定延时")),
            });
        var output = LadderGridRow.CreateRung(
            columns,
            "主输出",
            new[]
            {
                (0, LadderElement.Create(LadderElementKind.NormallyOpenContact, "M0")),
                (1, LadderElement.Create(LadderElementKind.NormallyOpenContact, "T0")),
                (columns - 1, LadderElement.Create(LadderElementKind.Coil, "Y0", null, "运行输出")),
            });

        // The name is trimmed after the whitespace check above.
        return new LadderGridProgram(Guid.NewGuid(), name.Trim(), columns,
            [emergencyStop, timer, output,
                LadderGridRow.CreateBlank(columns),
                LadderGridRow.CreateBlank(columns),
                LadderGridRow.CreateBlank(columns),
                LadderGridRow.CreateBlank(columns)]);
    }
}
