using System.Text.Json;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Tests;

public sealed class AutomationTests
{
    private static readonly JsonElement NoArguments = JsonSerializer.SerializeToElement(new { });

    [Fact]
    public void Every_tool_argument_is_an_AutomationArguments_member_and_writes_carry_revision_and_request_id()
    {
        HashSet<string> members = [.. JsonSerializer.SerializeToElement(new AutomationArguments(), AutomationJson.Options).EnumerateObject().Select(p => p.Name)];
        Assert.Equal(AutomationTools.Definitions.Count, AutomationTools.Definitions.Select(d => d.Name).Distinct().Count());
        foreach (AutomationToolDefinition tool in AutomationTools.Definitions)
        {
            string[] arguments = [.. tool.InputSchema.GetProperty("properties").EnumerateObject().Select(p => p.Name)];
            Assert.All(arguments, name => Assert.Contains(name, members));
            string[] required = [.. tool.InputSchema.GetProperty("required").EnumerateArray().Select(e => e.GetString()!)];
            Assert.Equal(tool.Name != "list_instances", required.Contains("instanceId"));
            Assert.Equal(tool.Mutates, required.Contains("expectedRevision") && required.Contains("requestId"));
        }
        // Every argument the studio binds is reachable through some tool.
        Assert.Empty(members.Except(AutomationTools.Definitions.SelectMany(d => d.InputSchema.GetProperty("properties").EnumerateObject().Select(p => p.Name))));
    }

    [Fact]
    public async Task Pipe_serves_parallel_calls_and_refuses_other_versions()
    {
        int processId = Random.Shared.Next(2_000_000, 3_000_000);
        using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        const int parallel = 3;
        int entered = 0, handled = 0;
        var allEntered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every handler waits until all calls are inside it, so the calls only finish if the
        // server handles them at the same time.
        Task serving = AutomationPipe.ServeAsync(processId, async (request, token) =>
        {
            Interlocked.Increment(ref handled);
            if (Interlocked.Increment(ref entered) == parallel) allEntered.SetResult();
            await allEntered.Task.WaitAsync(token);
            return AutomationReply.Ok(new { tool = request.Tool });
        }, _ => { }, shutdown.Token);

        AutomationReply[] replies = await Task.WhenAll(Enumerable.Range(0, parallel)
            .Select(i => AutomationPipe.CallAsync(processId, new AutomationRequest("tool" + i, NoArguments), shutdown.Token)));
        Assert.Equal(["tool0", "tool1", "tool2"], replies.Select(r => r.Data!.Value.GetProperty("tool").GetString()));

        AutomationReply refused = await AutomationPipe.CallAsync(processId, new AutomationRequest("get_context", NoArguments) { Version = 2 }, shutdown.Token);
        Assert.False(refused.Success);
        Assert.Equal("unsupported_version", refused.Code);
        Assert.Equal(parallel, handled);

        await shutdown.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }

    [Fact]
    public void EditGrid_applies_a_batch_that_addresses_new_rows_by_key()
    {
        LadderGridProgram program = LadderGridProgram.CreateEmpty();
        string end = program.Rows[0].RowId.ToString();
        LadderGridProgram edited = LadderAutomation.EditGrid(program,
        [
            new GridEdit("insert_before", end, NewRowKey: "$rung"),
            new GridEdit("set_instruction", "$rung", 0, "LD X0"),
            new GridEdit("statement", "$rung", Text: "启动")
        ], CancellationToken.None);
        Assert.Single(program.Rows);
        Assert.Equal(2, edited.Rows.Count);
        Assert.Equal("X0", edited.Rows[0].Cells[0].Element!.Operand);
        Assert.Equal("启动", edited.Rows[0].Statement);
    }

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
}
