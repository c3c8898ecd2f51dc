/*
 * Checks the automation layer. One test checks that the tool schemas agree with the
 * AutomationArguments members and with the rules for instance ids and write arguments. Another
 * checks that the pipe server, keyed by a process id, handles concurrent calls and refuses other
 * protocol versions. The remaining tests cover the LadderAutomation operations on ladder grid
 * programs: EditGrid, Check, Replace and Patch. These build new programs and refuse a whole batch
 * or list when any one part is bad.
 */
using System.Text.Json;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public sealed class AutomationTests
{
    /// <summary>
    /// An empty JSON object, used as the arguments of tools called without any.
    /// </summary>
    private static readonly JsonElement NoArguments = JsonSerializer.SerializeToElement(new { });

    [Fact]
    public void Every_tool_argument_is_an_AutomationArguments_member_and_writes_carry_revision_and_request_id()
    {
        // The member names come from serializing an AutomationArguments with
        // AutomationJson.Options, so they are the names as they appear on the wire, and those are
        // what the schema property names must match.
        HashSet<string> members = [.. JsonSerializer.SerializeToElement(new AutomationArguments(), AutomationJson.Options).EnumerateObject().Select(p => p.Name)];
        // The count of distinct names must equal the tool count, so no two tools share a name.
        Assert.Equal(AutomationTools.Definitions.Count, AutomationTools.Definitions.Select(d => d.Name).Distinct().Count());
        foreach (AutomationToolDefinition tool in AutomationTools.Definitions)
        {
            string[] arguments = [.. tool.InputSchema.GetProperty("properties").EnumerateObject().Select(p => p.Name)];
            Assert.All(arguments, name => Assert.Contains(name, members));
            string[] required = [.. tool.InputSchema.GetProperty("required").EnumerateArray().Select(e => e.GetString()!)];
            // Every tool except list_instances requires instanceId, and list_instances must not
            // require it.
            Assert.Equal(tool.Name != "list_instances", required.Contains("instanceId"));
            // A tool is marked Mutates exactly when it requires both expectedRevision and
            // requestId.
            Assert.Equal(tool.Mutates, required.Contains("expectedRevision") && required.Contains("requestId"));
        }
        // Every argument the studio binds is reachable through some tool.
        Assert.Empty(members.Except(AutomationTools.Definitions.SelectMany(d => d.InputSchema.GetProperty("properties").EnumerateObject().Select(p => p.Name))));
    }

    [Fact]
    public async Task Pipe_serves_parallel_calls_and_refuses_other_versions()
    {
        // The random id is only the key that ServeAsync and CallAsync both use to find the same
        // pipe.
        int processId = Random.Shared.Next(2_000_000, 3_000_000);
        using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        const int parallel = 3;
        int entered = 0, handled = 0;
        // RunContinuationsAsynchronously keeps SetResult from running the other waiting handlers
        // inline on the thread of the third handler.
        var allEntered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every handler waits until all calls are inside it, so the calls only finish if the
        // server handles them at the same time.
        Task serving = AutomationPipe.ServeAsync(processId, async (request, token) =>
        {
            Interlocked.Increment(ref handled);
            // The call that brings the count to three completes the gate, which releases all three
            // handlers.
            if (Interlocked.Increment(ref entered) == parallel) allEntered.SetResult();
            await allEntered.Task.WaitAsync(token);
            return AutomationReply.Ok(new { tool = request.Tool });
        }, _ => { }, shutdown.Token);

        AutomationReply[] replies = await Task.WhenAll(Enumerable.Range(0, parallel)
            .Select(i => AutomationPipe.CallAsync(processId, new AutomationRequest("tool" + i, NoArguments), shutdown.Token)));
        // Task.WhenAll keeps the order of the requests, so reply i belongs to "tool" + i.
        Assert.Equal(["tool0", "tool1", "tool2"], replies.Select(r => r.Data!.Value.GetProperty("tool").GetString()));

        AutomationReply refused = await AutomationPipe.CallAsync(processId, new AutomationRequest("get_context", NoArguments) { Version = 2 }, shutdown.Token);
        Assert.False(refused.Success);
        Assert.Equal("unsupported_version", refused.Code);
        // handled is still 3, so the request with version 2 was refused before it reached the
        // handler.
        Assert.Equal(parallel, handled);

        await shutdown.CancelAsync();
        // Cancelling the token stops the server. ThrowsAnyAsync also accepts TaskCanceledException
        // and other derived types.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }

    [Fact]
    public void EditGrid_applies_a_batch_that_addresses_new_rows_by_key()
    {
        // An empty program has a single row, the END row, which the edits insert in front of.
        LadderGridProgram program = LadderGridProgram.CreateEmpty();
        string end = program.Rows[0].RowId.ToString();
        // "$rung" names the row that insert_before creates, so later edits in the same batch can
        // address it before they know its RowId.
        LadderGridProgram edited = LadderAutomation.EditGrid(program,
        [
            new GridEdit("insert_before", end, NewRowKey: "$rung"),
            new GridEdit("set_instruction", "$rung", 0, "LD X0"),
            new GridEdit("statement", "$rung", Text: "启动")
        ], CancellationToken.None);
        // The input program keeps its single row; EditGrid returns a new program.
        Assert.Single(program.Rows);
        Assert.Equal(2, edited.Rows.Count);
        Assert.Equal("X0", edited.Rows[0].Cells[0].Element!.Operand);
        Assert.Equal("启动", edited.Rows[0].Statement);
    }

    /// <summary>
    /// Each second edit is bad in its own way: an END cell over the END row, a row id that is not
    /// in the program, column 99, an unknown kind "rotate", insert_before with the key "rung", and
    /// deleting the END row. The valid first insert must not be kept.
    /// </summary>
    [Theory]
    [InlineData("set_instruction", "end", 0, "END", "")]
    [InlineData("set_instruction", "missing", 0, "LD X0", "")]
    [InlineData("set_instruction", "end", 99, "LD X0", "")]
    [InlineData("rotate", "end", 0, "", "")]
    [InlineData("insert_before", "end", 0, "", "rung")]
    [InlineData("delete_row", "end", 0, "", "")]
    public void EditGrid_refuses_the_whole_batch_on_a_bad_edit(string kind, string row, int column, string text, string newRowKey)
    {
        LadderGridProgram program = LadderGridProgram.CreateEmpty();
        string rowId = row == "end" ? program.Rows[0].RowId.ToString() : Guid.NewGuid().ToString();
        Assert.Throws<ArgumentException>(() => LadderAutomation.EditGrid(program,
            [new GridEdit("insert_before", program.Rows[0].RowId.ToString()), new GridEdit(kind, rowId, column, text, newRowKey)], CancellationToken.None));
    }

    private static LadderGridProgram Program(params string[] lines) => LadderAutomation.Replace(LadderGridProgram.CreateEmpty(),
        [.. lines.Select(line => new AutomationInstruction(line))], CancellationToken.None);

    /// <summary>
    /// Exports the program through the seven-column CSV exporter and keeps each instruction's
    /// display text, one string per instruction.
    /// </summary>
    private static string[] Lines(LadderGridProgram program) =>
        [.. MitsubishiSevenColumnCsvExporter.ExportSource(program).Instructions.Select(i => i.DisplayText)];

    [Fact]
    public void Check_compiles_to_machine_code_and_stops_at_grid_errors()
    {
        AutomationCheck valid = LadderAutomation.Check(LadderGridProgram.CreateStartStop(), CancellationToken.None);
        Assert.True(valid.Succeeded, string.Join("; ", valid.Diagnostics.Select(d => d.Message)));
        Assert.NotNull(valid.Machine);

        // A rung whose contact drives nothing fails the grid compile, so no machine code is made.
        var session = new LadderGridEditorSession(LadderGridProgram.CreateEmpty());
        // A row is added before END, and only the contact LD X0 is placed in it, with no output.
        Guid rung = session.AddRowBefore(session.Program.Rows[0].RowId).RowId;
        session.CommitMnemonic(rung, 0, LadderMnemonicParser.Parse("LD X0"));
        AutomationCheck refused = LadderAutomation.Check(session.Program, CancellationToken.None);
        Assert.False(refused.Succeeded);
        Assert.Null(refused.Machine);
        Assert.Contains(refused.Diagnostics, d => d.Severity == "Error");
    }

    [Fact]
    public void Replace_rebuilds_the_program_under_the_same_document()
    {
        LadderGridProgram original = LadderGridProgram.CreateEmpty() with { Name = "PUMP" };
        LadderGridProgram replaced = LadderAutomation.Replace(original,
            [new("LD X0", "启动"), new("OUT Y0"), new("END")], CancellationToken.None);
        // Replace keeps the document id and the name "PUMP" and swaps only the instructions.
        Assert.Equal((original.DocumentId, "PUMP"), (replaced.DocumentId, replaced.Name));
        Assert.Equal(["LD X0", "OUT Y0", "END"], Lines(replaced));
        Assert.True(LadderAutomation.Check(replaced, CancellationToken.None).Succeeded);
    }

    /// <summary>
    /// Entries are split on '|'. The cases are: no instructions, no END, an END in the middle, a
    /// line holding a newline, and END with an operand.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("LD X0|OUT Y0")]
    [InlineData("LD X0|END|OUT Y0|END")]
    [InlineData("LD X0\nOUT Y0|END")]
    [InlineData("END K1")]
    public void Replace_refuses_lists_without_one_final_END_or_with_bad_lines(string lines)
    {
        Assert.Throws<ArgumentException>(() => LadderAutomation.Replace(LadderGridProgram.CreateEmpty(),
            [.. lines.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(line => new AutomationInstruction(line))], CancellationToken.None));
    }

    [Fact]
    public void Patch_edits_by_instruction_index()
    {
        // The indices refer to the original list: LD X0=0, OUT Y0=1, LD X1=2, OUT Y1=3, END=4.
        // Patch (3,1) replaces OUT Y1 with OUT Y2, and patch (0,0) inserts two lines before index
        // 0, even though it is listed second.
        LadderGridProgram original = Program("LD X0", "OUT Y0", "LD X1", "OUT Y1", "END");
        LadderGridProgram patched = LadderAutomation.Patch(original,
        [
            new InstructionPatch(3, 1, [new("OUT Y2")]),
            new InstructionPatch(0, 0, [new("LD X2"), new("OUT Y3")])
        ], CancellationToken.None);
        Assert.Equal(original.DocumentId, patched.DocumentId);
        Assert.Equal(["LD X2", "OUT Y3", "LD X0", "OUT Y0", "LD X1", "OUT Y2", "END"], Lines(patched));
    }

    /// <summary>
    /// The cases are: (0,2) deletes indices 0 and 1 while the second patch starts at 1; (1,0) and
    /// (1,1) share a start; 6 lies past the five instructions; (4,1) deletes END.
    /// </summary>
    [Theory]
    [InlineData(0, 2, 1, 0)]
    [InlineData(1, 0, 1, 1)]
    [InlineData(6, 0, 0, 0)]
    [InlineData(4, 1, 0, 0)]
    public void Patch_refuses_overlapping_duplicate_out_of_range_or_END_deleting_patches(int start, int delete, int secondStart, int secondDelete)
    {
        LadderGridProgram original = Program("LD X0", "OUT Y0", "LD X1", "OUT Y1", "END");
        Assert.Throws<ArgumentException>(() => LadderAutomation.Patch(original,
        [
            new InstructionPatch(start, delete, []),
            new InstructionPatch(secondStart, secondDelete, [])
        ], CancellationToken.None));
    }
}
