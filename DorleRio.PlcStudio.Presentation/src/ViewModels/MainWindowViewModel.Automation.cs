/*
 * Serves automation tool requests on the main view model. ExecuteAutomationAsync lets one request
 * run at a time through a one-slot semaphore, binds the JSON arguments, and checks instanceId and
 * whether the editor is busy. Mutating tools must also pass requestId and expectedRevision checks
 * before DispatchAutomationAsync routes the tool name to its handler. The handlers read and edit
 * programs, labels, device comments and watch tables, and drive the virtual CPU, a physical PLC
 * link and project files. Program edits are built as candidate copies, compile-checked on the
 * thread pool, and applied only if the session still holds the program object that was read.
 * Successful writes are stored per requestId in a bounded receipt map, so a retried write gets its
 * first reply back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Automation;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Cap on stored write receipts. Once the order queue grows past it, the oldest requestId is
    /// evicted, and a later retry of that id is treated as a new request.
    /// </summary>
    private const int MaximumAutomationReceipts = 256;
    /// <summary>
    /// One-slot gate: only one request at a time gets past WaitAsync, and the finally block below
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim automationGate = new(1, 1);
    /// <summary>The connection connect_plc made, so an online action never reaches another one.</summary>
    private (string SessionId, string Target)? automationPlcSession;

    /// <summary>
    /// Serves one AutomationTools request on the UI thread. Requests run one at a time; each
    /// failure comes back as a reply with a code, never as an exception.
    /// </summary>
    public async Task<AutomationReply> ExecuteAutomationAsync(AutomationRequest request, CancellationToken token)
    {
        // A null request throws here, before the gate. An unknown tool name is answered without
        // taking the gate at all.
        ArgumentNullException.ThrowIfNull(request);
        AutomationToolDefinition? tool = AutomationTools.Definitions.FirstOrDefault(d => d.Name == request.Tool);
        if (tool is null) return AutomationReply.Fail("invalid_arguments", "未知工具：" + request.Tool);
        // If the caller cancels while this request waits in the queue, the method returns before
        // the try/finally, so the gate is not released for a slot it never held.
        try { await automationGate.WaitAsync(token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return AutomationReply.Fail("cancelled", "请求在排队时已取消，未执行。"); }
        // The linked source can be cancelled by the caller's token or through cancelAutomation,
        // set below. It is disposed when the method returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // Checked after waiting, so a request queued behind one that disabled AI/MCP is refused too.
            if (!AutomationEnabled) return AutomationReply.Fail("automation_disabled", "AI/MCP 已暂停，请在软件中启用后重试。");
            // Binding problems become invalid_arguments: a non-object, a forbidden null, or a JSON
            // value of the wrong type.
            AutomationArguments args;
            try { args = BindAutomationArguments(request.Arguments); }
            catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
            { return AutomationReply.Fail("invalid_arguments", "参数无效：" + exception.Message); }
            // Every tool except list_instances must send this process's id as instanceId, written
            // in invariant digits; for process 4120 that is "4120". list_instances is how a client
            // learns the id.
            if (tool.Name != "list_instances" && args.InstanceId != Environment.ProcessId.ToString(CultureInfo.InvariantCulture))
                return AutomationReply.Fail("invalid_arguments", "instanceId 不是本实例，请重新调用 list_instances。");
            // get_context only reports state, so it stays available and shows why writes wait.
            if (tool.Name is not ("get_context" or "list_instances") && AutomationEditorHeld)
                return AutomationReply.Fail("invalid_state", "导入、助记符输入或 CSV 视图正在占用编辑器，请完成后重试。");
            // A label sent without an id gets a new one on every binding, so ids stay out of the comparison.
            string receiptKey = tool.Name + "\n" + JsonSerializer.Serialize(args with { RequestId = "", Labels = args.Labels.Select(l => l with { Id = Guid.Empty }).ToArray() }, AutomationJson.Options);
            // Only tools marked as mutating go through the requestId, receipt and revision checks;
            // read tools skip them and are never stored.
            if (tool.Mutates)
            {
                // The receipt map is keyed by requestId, so a write without one cannot be matched
                // on retry and is refused.
                if (string.IsNullOrWhiteSpace(args.RequestId)) return AutomationReply.Fail("invalid_arguments", "写操作必须提供 requestId。");
                // A retry is matched before the revision check: the stored reply answers it even
                // though its expectedRevision is no longer current.
                if (automationReceipts.TryGetValue(args.RequestId, out var receipt))
                    return receipt.TargetKey == receiptKey ? receipt.Reply
                        : AutomationReply.Fail("request_conflict", "该 requestId 已用于其他工具或参数，请使用新的 requestId。");
                // The revision is read only after the gate and the receipt lookup. Any difference
                // from expectedRevision returns stale_revision together with the current revision,
                // so the client can re-read.
                string revision = GetAutomationRevision();
                if (args.ExpectedRevision != revision)
                    return AutomationReply.Fail("stale_revision", "expectedRevision 已过期，请重新读取工程。", new { revision });
            }
            // Exposes the linked source's Cancel so the running request can be aborted from
            // elsewhere. It is cleared in finally so it does not outlive this request.
            cancelAutomation = cancellation.Cancel;
            // A handler returns either plain data or its own AutomationReply, for example
            // compile_failed.
            object data = await DispatchAutomationAsync(tool.Name, args, cancellation.Token).ConfigureAwait(true);
            // A handler's own reply passes through unchanged; any other data is wrapped as Ok,
            // with the revision added.
            AutomationReply reply = data as AutomationReply ?? AutomationReply.Ok(WithRevision(data));
            // Only successful, committed writes are stored. Failed replies and dry runs are not,
            // so a retry with the same requestId runs again.
            if (tool.Mutates && reply.Success && !args.DryRun)
            {
                // The key cannot already be present here, since a hit returned earlier. Each
                // requestId therefore enters the order queue once.
                automationReceipts[args.RequestId] = (receiptKey, reply);
                // Eviction is oldest-first: storing the 257th receipt removes the first one that
                // was stored.
                automationReceiptOrder.Enqueue(args.RequestId);
                while (automationReceiptOrder.Count > MaximumAutomationReceipts) automationReceipts.Remove(automationReceiptOrder.Dequeue());
            }
            // Only successful replies have reached this point; failures returned early or were
            // mapped by the catch clauses.
            return reply;
        }
        catch (OperationCanceledException) { return AutomationReply.Fail("cancelled", "操作已取消；写操作可能未完成，请重新读取工程确认。"); }
        catch (Exception exception) when (exception is ArgumentException or FormatException or JsonException or OverflowException or KeyNotFoundException or RegexMatchTimeoutException)
        { return AutomationReply.Fail("invalid_arguments", exception.Message); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return AutomationReply.Fail("io_error", exception.Message); }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        { return AutomationReply.Fail("invalid_state", exception.Message); }
        finally
        {
            // Cleared before the gate opens, so the next request cannot trigger this request's
            // cancel.
            cancelAutomation = null;
            // The release sits in finally, so it also runs when an exception type not listed above
            // propagates out of the method.
            automationGate.Release();
        }
    }

    /// <summary>
    /// Import, mnemonic entry or CSV view each hold the editor. While any of them is true, only
    /// get_context and list_instances are served.
    /// </summary>
    private bool AutomationEditorHeld => IsImporting || IsMnemonicEditorOpen || IsCsvView;

    /// <summary>
    /// A JSON null would overwrite a default and surface later as a NullReferenceException, so it
    /// is refused here; only allocation and a grid edit's endColumn default to null.
    /// </summary>
    private static AutomationArguments BindAutomationArguments(JsonElement arguments)
    {
        // An array, string, number or null arguments value is refused before any deserialization.
        if (arguments.ValueKind != JsonValueKind.Object) throw new ArgumentException("参数必须是 JSON 对象。");
        // Walks the whole tree. Object properties are checked under their own names and array
        // items under the array's name plus "[]", so a null inside labels is reported as labels[].
        static void RefuseNull(JsonElement element, string name)
        {
            // The exemption goes by property name at any depth. {"edits":[{"endColumn":null}]} is
            // accepted, while {"query":null} is refused.
            if (element.ValueKind == JsonValueKind.Null && name is not ("allocation" or "endColumn")) throw new ArgumentException($"{name} 不能为 null。");
            if (element.ValueKind == JsonValueKind.Object) foreach (JsonProperty property in element.EnumerateObject()) RefuseNull(property.Value, property.Name);
            if (element.ValueKind == JsonValueKind.Array) foreach (JsonElement item in element.EnumerateArray()) RefuseNull(item, name + "[]");
        }
        // The root is checked under the name "arguments". Its value kind is already Object, so
        // this call only recurses into the properties.
        RefuseNull(arguments, "arguments");
        // Deserialize yields null only for a JSON null, which the object check has already ruled
        // out; the ?? keeps the non-null type.
        return arguments.Deserialize<AutomationArguments>(AutomationJson.Options) ?? throw new ArgumentException("参数不能为空。");
    }

    /// <summary>
    /// Adds the project revision to a successful reply's data.
    /// </summary>
    private JsonObject WithRevision(object data)
    {
        // Data that serializes to a JSON object gets the revision added in place. An array or
        // scalar is first wrapped as {"result": ...}.
        JsonObject node = JsonSerializer.SerializeToNode(data, AutomationJson.Options) as JsonObject ?? new JsonObject { ["result"] = JsonSerializer.SerializeToNode(data, AutomationJson.Options) };
        // ??= keeps a revision the handler already put in its data. Otherwise the revision read
        // after the handler ran is reported.
        node["revision"] ??= GetAutomationRevision();
        return node;
    }

    /// <summary>
    /// Routes a tool name to its handler. Most cases return anonymous objects that WithRevision
    /// later serializes.
    /// </summary>
    private async Task<object> DispatchAutomationAsync(string tool, AutomationArguments args, CancellationToken token)
    {
        // Paging arguments are checked for every tool, paged or not. Offset 0 and limit 1 are the
        // smallest values accepted.
        if (args.Offset < 0 || args.Limit < 1) throw new ArgumentException("offset 不能为负，limit 至少为 1。");
        switch (tool)
        {
            // Lists only this process, marked available and with its context, so a client gets the
            // instanceId the other tools require.
            case "list_instances": return new { instances = new[] { new { instanceId = Environment.ProcessId.ToString(CultureInfo.InvariantCulture), available = true, context = AutomationContext() } } };
            case "get_context": return AutomationContext();
            case "get_instruction_spec": return InstructionSpec(args);
            case "read_program": return ReadAutomationProgram(args);
            case "replace_ladder_program":
            case "patch_ladder_program":
            // All three ladder-editing tools share one path; the tool name picks the edit kind
            // inside WriteAutomationLadderAsync.
            case "edit_ladder_grid": return await WriteAutomationLadderAsync(tool, args, token).ConfigureAwait(true);
            case "replace_st_source": return await ReplaceStSourceAsync(args, token).ConfigureAwait(true);
            // The program is created without switching the editor to it.
            case "create_program": return new { documentId = CreateProgram(args.ProgramName, args.Language, activate: false) };
            // RequiredProgram refuses a blank documentId before the rename. The reply echoes the
            // requested id and the trimmed name.
            case "rename_program": RenameProgram(RequiredProgram(args).DocumentId, args.ProgramName); return new { documentId = args.DocumentId, programName = args.ProgramName.Trim() };
            case "delete_program": DeleteProgram(RequiredProgram(args).DocumentId); return new { documentId = args.DocumentId, deleted = true };
            case "set_execution_order":
                // Each id must parse as a GUID. The first bad one aborts the whole reorder before
                // SetExecutionOrder runs.
                SetExecutionOrder(args.ExecutionOrder.Select(id => Guid.TryParse(id, out Guid parsed) ? parsed : throw new ArgumentException("executionOrder 含无效 GUID：" + id)).ToArray());
                // The reply reports the executionOrder field after SetExecutionOrder has run.
                return new { executionOrder };
            case "search_project": return SearchAutomationProject(args);
            case "replace_in_project": return await ReplaceInProjectAsync(args, token).ConfigureAwait(true);
            case "get_labels": return AutomationLabels(args);
            case "set_labels":
                // A null scope is stored together with the labels, so the reply's documentId is
                // null in that case.
                Guid? scope = AutomationLabelScope(args);
                // A null allocation, which the binder allows, keeps the current LabelAllocation.
                SaveLabels(scope, args.Labels, args.Allocation ?? LabelAllocation);
                return new { scope = args.Scope, documentId = scope, count = args.Labels.Length };
            case "get_device_comments": return AutomationDeviceComments(args);
            case "set_device_comments": return SetAutomationDeviceComments(args);
            case "export_programs": return await ExportAutomationProgramsAsync(args, token).ConfigureAwait(true);
            case "get_watch": return AutomationWatch(args.WatchId);
            case "set_watch": return SetAutomationWatch(args);
            case "start_simulation":
                // A running simulation is not downloaded again. Either way the reply is a fresh
                // snapshot of the virtual CPU.
                if (!SimulationActive) await DownloadVirtualAsync(token).ConfigureAwait(true);
                return await VirtualStateAsync(token).ConfigureAwait(true);
            case "stop_simulation":
                // The ladder monitor and every free-watch table stop monitoring before the
                // simulation is stopped.
                LadderMonitor.Stop("监控已停止 · 结束模拟");
                foreach (FreeWatchViewModel watch in FreeWatch?.Watches ?? []) watch.StopMonitoring();
                await StopVirtualSimulationAsync().ConfigureAwait(true);
                // The reply reports SimulationActive as read after the stop has been awaited.
                return new { simulationActive = SimulationActive };
            case "set_virtual_input":
                // Setting a virtual input needs a running simulation. VirtualCommandAsync refuses
                // it with invalid_state otherwise.
                await VirtualCommandAsync(new VirtualPlcRequest("input") { Input = args.InputIndex, Value = args.InputValue }, token).ConfigureAwait(true);
                return new { inputIndex = args.InputIndex, inputValue = args.InputValue };
            case "step_virtual_scans": return await StepVirtualScansAsync(args, token).ConfigureAwait(true);
            case "connect_plc": return await ConnectAutomationPlcAsync(args, token).ConfigureAwait(true);
            case "read_plc": return await ReadAutomationPlcAsync(args, token).ConfigureAwait(true);
            case "write_plc": return await WriteAutomationPlcAsync(args, token).ConfigureAwait(true);
            case "download_program": return await DownloadAutomationProgramAsync(args, token).ConfigureAwait(true);
            case "set_plc_run": return await SetAutomationRunAsync(args, token).ConfigureAwait(true);
            case "create_project": return await CreateAutomationProjectAsync(args, token).ConfigureAwait(true);
            case "open_project": return await OpenAutomationProjectAsync(args, token).ConfigureAwait(true);
            case "save_project": return await SaveAutomationProjectAsync(args, token).ConfigureAwait(true);
            // A tool defined in AutomationTools but without a case here ends as invalid_arguments
            // through the ArgumentException handler.
            default: throw new ArgumentException("工具未在本实例实现：" + tool);
        }
    }

    private object AutomationContext()
    {
        RememberActiveProgram();
        PlcConnectionSnapshot? connection = plcConnection?.Snapshot;
        // Programs are listed in programOrder. executionIndex is null for a program that is
        // missing from executionOrder.
        return new
        {
            instanceId = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            projectName = ProjectName, projectPath = ProjectPath, revision = GetAutomationRevision(), isDirty = IsDirty,
            activeProgramId = ActiveProgramId,
            programs = programOrder.Select(id => programSessions[id].Program).Select(p => new
            {
                documentId = p.DocumentId, name = p.Name, language = p.Language,
                executionIndex = executionOrder.IndexOf(p.DocumentId) is int index and >= 0 ? index : (int?)null, active = p.DocumentId == ActiveProgramId
            }).ToArray(),
            executionOrder,
            automationEnabled = AutomationEnabled, editorBusy = AutomationEditorHeld, blankInstance = IsCleanEmptyAutomationWorkspace(),
            simulationActive = SimulationActive,
            connection = connection is null ? null : new
            {
                state = connection.State.ToString(), runState = connection.RunState.ToString(), target = connection.Target,
                sessionId = automationPlcSession is { } session && session.Target == connection.Target && connection.State == PlcOnlineState.Connected ? session.SessionId : null
            }
        };
    }

    /// <summary>
    /// The page holds total, offset, nextOffset and the slice under the given key. With 25 items,
    /// offset 20 and limit 10, the slice holds the last 5 items.
    /// </summary>
    private static object Page<T>(IReadOnlyList<T> items, AutomationArguments args, string name) => new Dictionary<string, object?>
    {
        ["total"] = items.Count, ["offset"] = args.Offset, ["nextOffset"] = NextOffset(args.Offset, args.Limit, items.Count),
        [name] = items.Skip(args.Offset).Take(args.Limit).ToArray()
    };

    private static object InstructionSpec(AutomationArguments args)
    {
        // ST entries are searched over name, category, signature and note, joined with spaces. A
        // null regex is passed, so the query is matched as given.
        if (args.Language == "st")
            return Page(StInstructionCatalog.All.Where(i => Matches(i.Name + " " + i.Category + " " + i.Signature + " " + i.Note, args.Query, null))
                .Select(i => new { name = i.Name, category = i.Category, signature = i.Signature, callable = i.Callable, note = i.Note,
                    parameters = i.Parameters.Select(p => new { name = p.Name, type = p.Type, addressOnly = p.AddressOnly, writable = p.Writable }).ToArray() }).ToArray(), args, "instructions");
        // Any other language value, including an empty one, is refused.
        if (args.Language != "ladder") throw new ArgumentException("language 必须为 ladder 或 st。");
        // operandCount is null when the operand catalog has no entry for the instruction.
        return Page(InstructionLibrary.Items.Where(i => Matches(i.SearchText, args.Query, null))
            .Select(i => new { name = i.Name, category = i.Category, description = i.Description, status = i.Status, canInput = i.CanInput, inputText = i.InputText, hint = i.Hint,
                operandCount = Fx3uInstructionCatalog.TryGetOperandCount(i.Name, out int count) ? count : (int?)null }).ToArray(), args, "instructions");
    }

    /// <summary>
    /// Refuses a blank documentId before the lookup. read_program calls AutomationProgram directly
    /// instead.
    /// </summary>
    private LadderGridProgram RequiredProgram(AutomationArguments args) =>
        string.IsNullOrWhiteSpace(args.DocumentId) ? throw new ArgumentException("必须指定 documentId。") : AutomationProgram(args.DocumentId);

    private object ReadAutomationProgram(AutomationArguments args)
    {
        LadderGridProgram program = AutomationProgram(args.DocumentId);
        object page;
        if (program.Language == "st")
        {
            // ST programs are only readable as source; the instructions and grid formats apply to
            // ladder programs.
            if (args.Format != "source") throw new ArgumentException("ST 程序请使用 format source 读取。");
            // Splitting on \n and trimming \r handles both line-ending styles: "a\r\nb" yields the
            // lines "a" and "b".
            page = Page(program.SourceText.Split('\n').Select(line => line.TrimEnd('\r')).ToArray(), args, "lines");
        }
        else page = args.Format switch
        {
            "instructions" => InstructionPage(program, args),
            "grid" => Page(program.Rows.Select(row => new
            {
                rowId = row.RowId, statement = row.Statement, comment = row.Comment, pointerLabels = row.PointerLabels.Select(l => l.Name).ToArray(),
                cells = row.Cells.Where(c => c.Element is not null || c.Connections != LadderWireConnections.None).Select(c => new
                {
                    column = c.Column, text = c.Element is { } e ? LadderMnemonicFormatter.Format(e) : "", note = c.Element?.Comment ?? "",
                    elementId = c.Element?.ElementId, wires = c.Connections.ToString()
                }).ToArray()
            }).ToArray(), args, "rows"),
            _ => throw new ArgumentException("梯形图程序请使用 format instructions 或 grid 读取。")
        };
        // The ! and AsObject assume the page serializes to a JSON object. Program identity fields
        // are then added next to the page fields.
        JsonObject node = JsonSerializer.SerializeToNode(page, AutomationJson.Options)!.AsObject();
        node["documentId"] = program.DocumentId.ToString(); node["name"] = program.Name; node["language"] = program.Language; node["columnCount"] = program.ColumnCount;
        return node;
    }

    private async Task<object> WriteAutomationLadderAsync(string tool, AutomationArguments args, CancellationToken token)
    {
        LadderGridProgram original = AutomationProgram(args.DocumentId);
        if (original.Language == "st") throw new ArgumentException("该程序是 ST 程序，请使用 replace_st_source。");
        // projectData is assumed to be loaded. Its id is captured before the awaits below.
        Guid projectId = projectData!.ProjectId;
        // Each edit kind returns a new candidate program; the original is not touched until the
        // commit.
        LadderGridProgram candidate = tool switch
        {
            "replace_ladder_program" => LadderAutomation.Replace(original, args.Instructions, token),
            "patch_ladder_program" => LadderAutomation.Patch(original, args.Patches, token),
            _ => LadderAutomation.EditGrid(original, args.Edits, token)
        };
        // The check runs on the thread pool with the request token. A cancellation surfaces as
        // OperationCanceledException and becomes a cancelled reply.
        AutomationCheck check = await Task.Run(() => LadderAutomation.Check(candidate, token), token).ConfigureAwait(true);
        // A failed check returns compile_failed with its summary. The reply is unsuccessful, so no
        // receipt is stored.
        if (!check.Succeeded) return AutomationReply.Fail("compile_failed", "修改后的程序未通过编译，未提交。", check.Summary);
        // A dry run returns the check result before any commit, and it is not stored as a receipt.
        if (args.DryRun) return new { documentId = original.DocumentId, committed = false, check = check.Summary };
        // The active program goes through the editor's own commit (layout, diagnostics, machine
        // code); any other program is replaced in its session without switching the editor.
        if (original.DocumentId == ActiveProgramId) await CommitAutomationAsync(original, projectId, check, token).ConfigureAwait(true);
        else if (!ReferenceEquals(programSessions[original.DocumentId].Program, original)) throw new InvalidOperationException("提交前程序发生变化，未应用修改。请重新读取。");
        else ApplyAutomationLadder(original.DocumentId, check.Ladder.Program!);
        // committed is true only on this path; a failed check or a dry run returned earlier.
        return new { documentId = original.DocumentId, committed = true, check = check.Summary };
    }

    /// <summary>
    /// Labels and memory are resolved on the UI thread, which owns the program sessions; only the
    /// compile itself runs on the thread pool.
    /// </summary>
    private async Task<StCompileResult> CompileStProgramAsync(LadderGridProgram program, CancellationToken token)
    {
        LabelResolution resolution = ResolveLabels(token);
        // The allocator is given every program session and the resolved labels, not only the
        // program being compiled.
        var memory = new StMemoryAllocator(programSessions.Values.Select(s => s.Program), resolution.Labels, LabelAllocation);
        Dictionary<string, LabelDefinition> scope = LabelScope(program.DocumentId, resolution.Labels);
        // Labels and memory are passed in ready, so the pool thread only runs the compile.
        return await Task.Run(() => StLadderCompiler.Compile(program, memory, scope, true), token).ConfigureAwait(true);
    }

    private async Task<object> ReplaceStSourceAsync(AutomationArguments args, CancellationToken token)
    {
        LadderGridProgram program = RequiredProgram(args);
        if (program.Language != "st") throw new ArgumentException("指定程序不是 ST 程序。");
        if (args.ValidationMode is not ("require_compilable" or "draft")) throw new ArgumentException("validationMode 必须为 require_compilable 或 draft。");
        // The candidate is a copy with the new source; the session still holds the original until
        // ReplaceAutomationStSource.
        LadderGridProgram candidate = program with { SourceText = args.Source };
        StCompileResult compiled = await CompileStProgramAsync(candidate, token).ConfigureAwait(true);
        // Only one diagnostic is formatted, as its line, column and message.
        string? error = compiled.Diagnostic is { } d ? $"第 {d.Line} 行第 {d.Column} 列：{d.Message}" : null;
        // With no compilation, the instruction count reports 0.
        int instructions = compiled.Compilation?.Csv.Instructions.Count ?? 0;
        // In draft mode, source that fails to compile is still committed. The reply then carries
        // compilationSucceeded false and the diagnostic.
        if (error is not null && args.ValidationMode == "require_compilable")
            return AutomationReply.Fail("compile_failed", "ST 源码未通过编译，未提交：" + error, new { compilationSucceeded = false, diagnostic = error });
        if (!args.DryRun)
        {
            // This identity check runs after the awaited compile. If the session's program object
            // changed meanwhile, the write is refused instead of overwriting the change.
            if (!ReferenceEquals(AutomationProgram(args.DocumentId), program)) throw new InvalidOperationException("提交前程序发生变化，未应用修改。请重新读取。");
            ReplaceAutomationStSource(program.DocumentId, args.Source);
        }
        return new { documentId = program.DocumentId, committed = !args.DryRun, compilationSucceeded = error is null, diagnostic = error, instructions };
    }

    private IEnumerable<LadderGridProgram> AutomationPrograms(string[] ids)
    {
        RememberActiveProgram();
        // An empty id list means every program, in programOrder. Otherwise each id is resolved in
        // the order given, duplicates included. Both results are arrays, fixed at call time.
        return ids.Length == 0 ? programOrder.Select(id => programSessions[id].Program).ToArray() : ids.Select(AutomationProgram).ToArray();
    }

    /// <summary>
    /// The regex gets a 2-second match timeout; RegexMatchTimeoutException and bad patterns both
    /// surface as invalid_arguments. Any mode other than literal or regex is refused.
    /// </summary>
    private static Regex? AutomationRegex(AutomationArguments args, string pattern) => args.SearchMode switch
    {
        "literal" => null,
        "regex" => new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2)),
        _ => throw new ArgumentException("searchMode 必须为 literal 或 regex。")
    };

    private object SearchAutomationProject(AutomationArguments args)
    {
        Regex? regex = AutomationRegex(args, args.Query);
        var hits = new List<object>();
        // Each candidate text goes through Matches with the shared regex. A hit keeps the location
        // fields that apply, and the rest stay null.
        void Hit(LadderGridProgram? program, string field, string text, Guid? rowId = null, int? column = null, Guid? elementId = null, int? line = null)
        {
            if (Matches(text, args.Query, regex)) hits.Add(new { documentId = program?.DocumentId, program = program?.Name, field, text, rowId, column, elementId, line });
        }
        foreach (LadderGridProgram program in AutomationPrograms(args.ProgramIds))
        {
            if (program.Language == "st")
            {
                string[] lines = program.SourceText.Split('\n');
                // ST source hits are reported per line, numbered from 1.
                for (int index = 0; index < lines.Length; index++) Hit(program, "source", lines[index].TrimEnd('\r'), line: index + 1);
                continue;
            }
            foreach (LadderGridRow row in program.Rows)
            {
                // Empty statements are skipped. Instruction text is matched in its formatted
                // mnemonic form.
                if (row.Statement.Length > 0) Hit(program, "statement", row.Statement, row.RowId);
                foreach (LadderGridCell cell in row.Cells.Where(c => c.Element is not null))
                {
                    Hit(program, "instruction", LadderMnemonicFormatter.Format(cell.Element!), row.RowId, cell.Column, cell.Element!.ElementId);
                    // A note is searched only when it is non-empty, and it is reported at the same
                    // cell as its instruction.
                    if (cell.Element.Comment.Length > 0) Hit(program, "note", cell.Element.Comment, row.RowId, cell.Column, cell.Element.ElementId);
                }
            }
        }
        // Device comments are searched once per request, ordered by address. They have no program
        // and are included even when programIds narrows the programs.
        foreach (DeviceComment comment in DeviceComments.Snapshot().OrderBy(c => c.Address, StringComparer.Ordinal)) Hit(null, "deviceComment", comment.Address + " " + comment.Text);
        // All hits are collected first and then paged, so total counts every match.
        return Page(hits, args, "matches");
    }

    private async Task<object> ReplaceInProjectAsync(AutomationArguments args, CancellationToken token)
    {
        // An empty search string is refused.
        if (args.Search.Length == 0) throw new ArgumentException("search 不能为空。");
        Regex? regex = AutomationRegex(args, args.Search);
        int total = 0;
        // Each call adds its match count to total. The count tells which programs changed and how
        // many replacements came from comments.
        string Replace(string value) { string result = ReplaceMatches(value, args.Search, args.Replace, regex, out int count); total += count; return result; }
        var candidates = new List<(LadderGridProgram Original, LadderGridProgram Candidate)>();
        // ST programs are excluded from replacement.
        foreach (LadderGridProgram program in AutomationPrograms(args.ProgramIds).Where(p => p.Language != "st"))
        {
            int before = total;
            LadderGridProgram candidate = program with
            {
                Rows = program.Rows.Select(row => row with
                {
                    Statement = Replace(row.Statement),
                    Cells = row.Cells.Select(cell => cell.Element is not { } e ? cell : cell with
                    {
                        Element = e with
                        {
                            Mnemonic = Replace(e.Mnemonic), Operand = Replace(e.Operand), Parameter = Replace(e.Parameter),
                            AdditionalOperands = e.AdditionalOperands.Select(Replace).ToArray(), Comment = Replace(e.Comment)
                        }
                    }).ToArray()
                }).ToArray()
            };
            // A program becomes a candidate only if total grew while it was rebuilt. With total 3
            // before and 3 after, it is skipped.
            if (total > before) candidates.Add((program, candidate));
        }
        DeviceComment[] comments = DeviceComments.Snapshot();
        // Fixes the program-side count before the comments are rewritten, so total minus
        // programHits is the number of comment replacements.
        int programHits = total;
        DeviceComment[] nextComments = comments.Select(c => c with { Text = Replace(c.Text) }).ToArray();
        // The 4096-character limit is checked on every rewritten comment before anything is
        // compiled or applied.
        if (nextComments.Any(c => c.Text.Length > 4096)) throw new ArgumentException("替换后的注释超过 4096 字符。");
        var checks = new List<(LadderGridProgram Original, AutomationCheck Check)>();
        foreach (var (original, candidate) in candidates)
        {
            // Each candidate is checked together with the rewritten comments it would be committed
            // with.
            AutomationCheck check = await Task.Run(() => AutomationCheck.Run(candidate, projectPath, nextComments), token).ConfigureAwait(true);
            // The first failing program aborts the batch while no program or comment has been
            // changed yet.
            if (!check.Succeeded) return AutomationReply.Fail("compile_failed", $"替换后程序 {original.Name} 未通过编译，未提交。", check.Summary);
            checks.Add((original, check));
        }
        if (!args.DryRun)
        {
            // Every candidate compiled against the programs read above; any edit since then refuses the whole batch.
            if (checks.Any(c => !ReferenceEquals(AutomationProgram(c.Original.DocumentId.ToString()), c.Original))) throw new InvalidOperationException("替换期间程序发生变化，未应用修改。请重新读取。");
            // Programs are applied first, then comments.
            foreach (var (original, check) in checks) ApplyAutomationLadder(original.DocumentId, check.Ladder.Program!);
            // Comments are restored only when at least one of them matched.
            if (total > programHits) DeviceComments.RestoreSnapshot(nextComments);
        }
        // A dry run reports the same counts and program ids, with committed set to false.
        return new { replacements = total, programs = checks.Select(c => c.Original.DocumentId).ToArray(), deviceComments = total - programHits, committed = !args.DryRun };
    }

    private object AutomationLabels(AutomationArguments args)
    {
        Guid? scope = AutomationLabelScope(args);
        // Labels are filtered by ProgramId equal to the scope, so a null scope lists only global
        // labels.
        return new Dictionary<string, object?>
        {
            ["scope"] = args.Scope, ["documentId"] = scope, ["allocation"] = LabelAllocation,
            ["page"] = Page(LabelDefinitions.Where(l => l.ProgramId == scope && Matches(l.Name + " " + l.Device + " " + l.AllocatedDevice + " " + l.Comment, args.Query, null)).ToArray(), args, "labels")
        };
    }

    /// <summary>
    /// Filtered by address and text, then sorted by address in ordinal order before paging.
    /// </summary>
    private object AutomationDeviceComments(AutomationArguments args) =>
        Page(DeviceComments.Snapshot().Where(c => Matches(c.Address + " " + c.Text, args.Query, null)).OrderBy(c => c.Address, StringComparer.Ordinal).ToArray(), args, "comments");

    private object SetAutomationDeviceComments(AutomationArguments args)
    {
        // An empty comments list is refused.
        if (args.Comments.Length == 0) throw new ArgumentException("comments 不能为空。");
        // Every change is checked first, so one bad address or text leaves all comments unchanged.
        var changes = args.Comments.Select(c => (Address: DeviceCommentCsv.NormalizeAddress(c.Address ?? throw new ArgumentException("注释缺少 address。")), Text: c.Delete ? "" : c.Text)).ToArray();
        // Every length is checked before the first SetComment. A deletion is written as empty
        // text.
        if (changes.Any(c => c.Text.Length > 4096)) throw new ArgumentException("注释不能超过 4096 字符。");
        foreach (var (address, text) in changes) DeviceComments.SetComment(address, text);
        // The rows are refreshed once, after all the changes.
        DeviceComments.RefreshRows();
        return new { changed = changes.Length, total = DeviceComments.Values.Count };
    }

    private async Task<object> ExportAutomationProgramsAsync(AutomationArguments args, CancellationToken token)
    {
        // Only a fully qualified path is accepted; a relative path is refused, not resolved
        // against the working directory.
        if (!Path.IsPathFullyQualified(args.ExportPath)) throw new ArgumentException("exportPath 必须是绝对目录路径。");
        string directory = Path.GetFullPath(args.ExportPath);
        // The directory must already exist; it is not created.
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("导出目录不存在。");
        if (args.ExportFormat is not ("csv" or "st")) throw new ArgumentException("exportFormat 必须为 csv 或 st。");
        var files = new List<(string Path, string Text, Encoding Encoding)>();
        foreach (LadderGridProgram program in AutomationPrograms(args.ProgramIds))
        {
            string path = Path.Combine(directory, program.Name + "." + args.ExportFormat);
            // Existing files are refused while the list is built. FileMode.CreateNew below also
            // refuses a file that appears later.
            if (File.Exists(path)) throw new IOException("目标文件已存在，不覆盖：" + path);
            if (args.ExportFormat == "st")
            {
                if (program.Language != "st") throw new ArgumentException($"{program.Name} 不是 ST 程序，不能导出为 .st。");
                // .st export is allowed only for ST programs and is written as UTF-8 with a
                // byte-order mark.
                files.Add((path, program.SourceText, new UTF8Encoding(true)));
                continue;
            }
            string csv;
            if (program.Language == "st")
            {
                // An ST program exported as CSV is compiled first. A diagnostic aborts the whole
                // export as a FormatException, reported as invalid_arguments.
                StCompileResult result = await CompileStProgramAsync(program, token).ConfigureAwait(true);
                if (result.Diagnostic is { } d) throw new FormatException($"{program.Name} 第 {d.Line} 行：{d.Message}");
                csv = result.Compilation!.Csv.Content;
            }
            else
            {
                LadderGridProgram exported = ResolveExportProgram(program);
                // A ladder program goes through ResolveExportProgram before its instructions are
                // written as CSV rows.
                csv = MitsubishiSevenColumnCsvExporter.WriteGxWorks2Rows(MitsubishiSevenColumnCsvExporter.Export(exported).Instructions, exported.Name);
            }
            // CSV text is written as UTF-16 little-endian (Encoding.Unicode).
            files.Add((path, csv, Encoding.Unicode));
        }
        // Files are written only after every content is built, so a compile or name error writes
        // none.
        foreach (var (path, text, encoding) in files)
        {
            await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            await using var writer = new StreamWriter(stream, encoding);
            await writer.WriteAsync(text.AsMemory(), token).ConfigureAwait(true);
        }
        return new { files = files.Select(f => f.Path).ToArray() };
    }

    /// <summary>
    /// watchId must be 1 to 4 inclusive; a missing FreeWatch is refused with the same message.
    /// </summary>
    private FreeWatchViewModel AutomationWatchTable(int watchId) =>
        watchId is < 1 or > 4 || FreeWatch is null ? throw new ArgumentException("watchId 应为 1–4。") : FreeWatch.Get(watchId);

    private object AutomationWatch(int watchId)
    {
        FreeWatchViewModel watch = AutomationWatchTable(watchId);
        return new
        {
            watchId, monitoring = watch.IsMonitoring, status = watch.Status, intervalMilliseconds = watch.IntervalMilliseconds,
            rows = watch.Rows.Select(r => new { address = r.DeviceOrLabel, dataType = r.DataType?.ToString(), value = r.CurrentValue, comment = r.Comment, error = r.Error }).ToArray()
        };
    }

    private object SetAutomationWatch(AutomationArguments args)
    {
        FreeWatchViewModel watch = AutomationWatchTable(args.WatchId);
        // A global label is watched at its device, in the format its data type reads as.
        WatchRowData[] rows = args.WatchAddresses.Select(address => GlobalLabel(address) is { } label
            ? new WatchRowData(LabelDevice(label), WatchFormat(label.DataType), null, label.Name)
            : new WatchRowData(address.Trim().ToUpperInvariant(), null, null, "")).ToArray();
        // The table is rebuilt from the given addresses and keeps its number and interval; the
        // previous rows are replaced.
        watch.RestoreTable(new WatchTableData(watch.Number, watch.IntervalMilliseconds, rows));
        // RestoreTable raises no configuration change, so the project is marked here.
        NotifyProjectConfigurationChanged();
        // Monitoring is started only when asked. It is not stopped when Monitor is false.
        if (args.Monitor) watch.StartMonitoring();
        // The reply reads the table back in the same shape as get_watch.
        return AutomationWatch(args.WatchId);
    }

    /// <summary>
    /// Only global labels (no program id) match. The name is trimmed and compared
    /// case-insensitively, and the first match wins.
    /// </summary>
    private LabelDefinition? GlobalLabel(string name) =>
        LabelDefinitions.FirstOrDefault(l => l.ProgramId is null && string.Equals(l.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An explicit device wins over the allocated one. A label with neither throws, reported as
    /// invalid_state.
    /// </summary>
    private static string LabelDevice(LabelDefinition label) =>
        label.Device.Length > 0 ? label.Device : label.AllocatedDevice.Length > 0 ? label.AllocatedDevice : throw new InvalidOperationException($"标签 {label.Name} 尚未分配软元件，请先编译。");

    private async Task DownloadVirtualAsync(CancellationToken token)
    {
        if (virtualSession is null) throw new InvalidOperationException("虚拟PLC服务未配置。");
        // Compiling first leaves a current image, so the simulation start asks no compile question.
        CompilationResult compiled = await CompileForDownloadAsync(token).ConfigureAwait(true);
        if (!compiled.Succeeded) throw new InvalidOperationException("工程编译失败，请查看诊断。");
        await SimulateAsync(SimulationActive).ConfigureAwait(true);
        // Comparing input hashes confirms that the virtual CPU runs the image just compiled. A
        // mismatch or a failed start is invalid_state.
        if (!SimulationActive || virtualSession.ProgramInputHash != compiled.InputHash) throw new InvalidOperationException("虚拟 CPU 未完成启动或下载。");
    }

    private async Task<VirtualPlcState> VirtualStateAsync(CancellationToken token)
    {
        if (!SimulationActive) throw new InvalidOperationException("虚拟 CPU 未启动，请先 start_simulation。");
        VirtualPlcReply reply = await VirtualControlAsync(new VirtualPlcRequest("snapshot"), token).ConfigureAwait(true);
        // A failed snapshot or one without a state throws with the reply's message.
        return reply.Success && reply.State is { } state ? state : throw new InvalidOperationException(reply.Message);
    }

    private async Task VirtualCommandAsync(VirtualPlcRequest request, CancellationToken token)
    {
        if (!SimulationActive) throw new InvalidOperationException("虚拟 CPU 未启动，请先 start_simulation。");
        VirtualPlcReply reply = await VirtualControlAsync(request, token).ConfigureAwait(true);
        if (!reply.Success) throw new InvalidOperationException(reply.Message);
    }

    private async Task<object> StepVirtualScansAsync(AutomationArguments args, CancellationToken token)
    {
        // Stepping requires STOP; a running virtual CPU is refused before any input is changed.
        if ((await VirtualStateAsync(token).ConfigureAwait(true)).Running) throw new InvalidOperationException("虚拟 CPU 正在 RUN，步进扫描需先切换为 STOP。");
        // Inputs are applied in the order given, before the step.
        foreach (VirtualInputChange input in args.Inputs)
            await VirtualCommandAsync(new VirtualPlcRequest("input") { Input = input.Index, Value = input.Value }, token).ConfigureAwait(true);
        await VirtualCommandAsync(new VirtualPlcRequest("step") { ScanCount = args.ScanCount }, token).ConfigureAwait(true);
        VirtualPlcState state = await VirtualStateAsync(token).ConfigureAwait(true);
        // Collects the indexes of the set points: [false, true, true] gives [1, 2].
        static int[] On(bool[] points) => points.Select((on, index) => on ? index : -1).Where(index => index >= 0).ToArray();
        return new { scans = args.ScanCount, scanCount = state.ScanCount, inputsOn = On(state.Inputs), outputsOn = On(state.Outputs), fault = state.Fault, running = state.Running };
    }

    /// <summary>
    /// An online action reaches only the physical PLC connect_plc connected. While simulating, the
    /// studio's link points at the virtual CPU, so online actions are refused then.
    /// </summary>
    private IPlcConnectionService OnlinePlc(AutomationArguments args)
    {
        if (plcConnection is null) throw new InvalidOperationException("PLC连接服务未配置。");
        if (SimulationActive) throw new InvalidOperationException("模拟运行中，连接指向虚拟 CPU；请先 stop_simulation。");
        if (plcConnection.Snapshot.State != PlcOnlineState.Connected) throw new InvalidOperationException("PLC 未连接，请先 connect_plc。");
        // The session id must match, and the link must still point at the target recorded by
        // connect_plc.
        if (automationPlcSession is not { } session || session.SessionId != args.SessionId || session.Target != plcConnection.Snapshot.Target)
            throw new InvalidOperationException("sessionId 与当前 PLC 连接不符，请重新 connect_plc。");
        return plcConnection;
    }

    private void ConfirmOnline(string target, string operation)
    {
        // Only an explicit true from ConfirmTarget proceeds. A missing Connection or any other
        // answer refuses.
        if (Connection?.ConfirmTarget(target, operation) != true) throw new InvalidOperationException("用户未确认目标 PLC，操作未执行。");
    }

    private static void CheckTarget(AutomationArguments args)
    {
        if (args.Target is not ("virtual" or "online")) throw new ArgumentException("target 必须为 virtual 或 online。");
    }

    private async Task<object> ConnectAutomationPlcAsync(AutomationArguments args, CancellationToken token)
    {
        if (plcConnection is null) throw new InvalidOperationException("PLC连接服务未配置。");
        if (SimulationActive) throw new InvalidOperationException("模拟运行中，请先 stop_simulation。");
        // network needs a non-blank host and a port from 1 to 65535; serial needs a non-blank port
        // name. BaudRate is passed as given.
        PlcConnectionSettings settings = args.Kind switch
        {
            "network" when args.Host.Trim().Length > 0 && args.Port is > 0 and <= 65535 => new PlcConnectionSettings { Kind = PlcLinkKind.Tcp, Host = args.Host.Trim(), Port = args.Port },
            "serial" when args.SerialPort.Trim().Length > 0 => new PlcConnectionSettings { Kind = PlcLinkKind.Serial, SerialPort = args.SerialPort.Trim(), BaudRate = args.BaudRate },
            "network" or "serial" => throw new ArgumentException("network 需要 host 与 port（1–65535），serial 需要 serialPort。"),
            _ => throw new ArgumentException("kind 必须为 network 或 serial。")
        };
        // The user confirms before any setting or connection changes.
        ConfirmOnline(settings.Target, "AI/MCP 请求连接此 PLC。");
        Connection?.RestoreSettings(settings);
        // The old session is cleared before connecting, so a failed connect leaves no usable
        // sessionId.
        automationPlcSession = null;
        OperationResult result = await plcConnection.ConnectAsync(settings, token).ConfigureAwait(true);
        if (!result.IsSuccess) throw new IOException(result.Message);
        // The new id is a random GUID in "N" form (32 hex digits), bound to the target the
        // connection now reports.
        automationPlcSession = (Guid.NewGuid().ToString("N"), plcConnection.Snapshot.Target);
        return new { sessionId = automationPlcSession.Value.SessionId, target = plcConnection.Snapshot.Target, runState = plcConnection.Snapshot.RunState.ToString() };
    }

    private async Task<object> ReadAutomationPlcAsync(AutomationArguments args, CancellationToken token)
    {
        CheckTarget(args);
        // An online read needs a connected physical link, but unlike a write it does not check
        // sessionId.
        if (args.Target == "online" && (SimulationActive || plcConnection?.Snapshot.State != PlcOnlineState.Connected))
            throw new InvalidOperationException("没有已连接的物理 PLC（模拟运行中连接指向虚拟 CPU）。");
        // A global label name is read at its device; anything else is read as the trimmed address.
        string address = GlobalLabel(args.Address) is { } label ? LabelDevice(label) : args.Address.Trim();
        // Starting the virtual CPU here compiles first, so the read asks no compile question.
        if (args.Target == "virtual" && !SimulationActive) await DownloadVirtualAsync(token).ConfigureAwait(true);
        PlcReadResult read = await ReadOnlineAsync(args with { Address = address }, token).ConfigureAwait(true);
        if (!read.Result.IsSuccess) throw new IOException(read.Result.Message);
        return new { target = args.Target, address, values = read.Values.Select(v => new { address = v.Address, value = v.Value, hex = v.Hex }).ToArray() };
    }

    private async Task<object> WriteAutomationPlcAsync(AutomationArguments args, CancellationToken token)
    {
        CheckTarget(args);
        // From 1 to 256 values are accepted.
        if (args.Values.Length is < 1 or > 256) throw new ArgumentException("values 应为 1–256 项。");
        string address = GlobalLabel(args.Address) is { } label ? LabelDevice(label) : args.Address.Trim();
        PlcValueFormat format = ParseValueType(args.ValueType);
        IPlcConnectionService connection;
        if (args.Target == "virtual")
        {
            if (!SimulationActive) await DownloadVirtualAsync(token).ConfigureAwait(true);
            // The virtual target uses the studio's own connection, which points at the virtual CPU
            // while simulating.
            connection = plcConnection!;
        }
        else
        {
            connection = OnlinePlc(args);
            // The confirmation shows only the first 8 values.
            ConfirmOnline(connection.Snapshot.Target, $"AI/MCP 请求写入 {address} 起 {args.Values.Length} 个值：{string.Join(", ", args.Values.Take(8))}");
        }
        OperationResult result = await connection.WriteAsync(new PlcRegisterRequest(address, args.Values.Length, format), args.Values, token).ConfigureAwait(true);
        if (!result.IsSuccess) throw new IOException(result.Message);
        // width is the address step of the value format and is used for word offsets.
        int width = BatchDeviceAddressing.AddressStep(format);
        string prefix = address[..1].ToUpperInvariant();
        // Each bit is reported at its own device, X and Y stepping in octal; a D bit such as D100.F keeps its start address.
        return new
        {
            target = args.Target,
            written = args.Values.Select((value, index) => new { address = format == PlcValueFormat.Bit && !address.Contains('.')
                ? BatchDeviceAddressing.Format(prefix, BatchDeviceAddressing.ParseStart(prefix, address) + index) : AddWordOffset(address, index * width), value }).ToArray()
        };
    }

    private async Task<object> DownloadAutomationProgramAsync(AutomationArguments args, CancellationToken token)
    {
        CheckTarget(args);
        if (args.Target == "virtual")
        {
            await DownloadVirtualAsync(token).ConfigureAwait(true);
            // RUN is sent only after the download has been confirmed by DownloadVirtualAsync.
            if (args.Run) await VirtualCommandAsync(new VirtualPlcRequest("run"), token).ConfigureAwait(true);
            return new { target = args.Target, programHash = virtualSession!.ProgramInputHash, running = (await VirtualStateAsync(token).ConfigureAwait(true)).Running };
        }
        IPlcConnectionService connection = OnlinePlc(args);
        if (programTransfer is null) throw new InvalidOperationException("程序传输服务未配置。");
        // Compile before asking, so the user is never asked to confirm a download that cannot happen.
        CompilationResult compiled = await CompileForDownloadAsync(token).ConfigureAwait(true);
        if (!compiled.Succeeded || compiled.ProgramImage is not { } image) throw new InvalidOperationException("工程编译失败，请查看诊断。");
        // The confirmation states the image size in bytes and whether RUN follows.
        ConfirmOnline(connection.Snapshot.Target, $"AI/MCP 请求下载程序（{image.Length} 字节）{(args.Run ? "并切换为 RUN" : "")}。");
        PlcProgramDownloadResult download = await programTransfer.DownloadProgramAsync(new PlcProgramDownloadRequest(image, compiled.TargetDescriptor, compiled.InstructionSet,
            compiled.CompilerVersion, compiled.InputHash), null, token).ConfigureAwait(true);
        if (!download.Result.IsSuccess) throw new IOException(download.Result.Message);
        AddOutput("下载", "AI/MCP " + download.Result.Message, "成功");
        OperationResult? run = args.Run ? await connection.SetRunStateAsync(true, token).ConfigureAwait(true) : null;
        // A failed RUN after a successful download is reported as io_error, with a message that
        // says the download completed.
        if (run is { IsSuccess: false }) throw new IOException("下载已完成，但 " + run.Message);
        return new { target = args.Target, writtenBytes = download.WrittenBytes, verifiedBytes = download.VerifiedBytes, runState = connection.Snapshot.RunState.ToString() };
    }

    private async Task<object> SetAutomationRunAsync(AutomationArguments args, CancellationToken token)
    {
        CheckTarget(args);
        if (args.Target == "virtual")
        {
            await VirtualCommandAsync(new VirtualPlcRequest(args.Run ? "run" : "stop"), token).ConfigureAwait(true);
            return new { target = args.Target, running = (await VirtualStateAsync(token).ConfigureAwait(true)).Running };
        }
        IPlcConnectionService connection = OnlinePlc(args);
        // The confirmation wording depends on whether RUN or STOP is requested.
        ConfirmOnline(connection.Snapshot.Target, args.Run ? "AI/MCP 请求切换 PLC 为 RUN，程序将开始执行。" : "AI/MCP 请求切换 PLC 为 STOP，程序将停止执行。");
        OperationResult result = await connection.SetRunStateAsync(args.Run, token).ConfigureAwait(true);
        if (!result.IsSuccess) throw new IOException(result.Message);
        return new { target = args.Target, runState = connection.Snapshot.RunState.ToString() };
    }

    private async Task<object> CreateAutomationProjectAsync(AutomationArguments args, CancellationToken token)
    {
        ValidateNewProjectArguments(args);
        // Creating is allowed only in a clean, empty workspace.
        if (!IsCleanEmptyAutomationWorkspace()) throw new InvalidOperationException("只能在为 MCP 启动的空白实例中创建工程。");
        // The editor's current program is the base that the instructions replace.
        LadderGridProgram snapshot = editor.Program;
        Guid projectId = projectData!.ProjectId;
        LadderGridProgram candidate = LadderAutomation.Replace(snapshot, args.Instructions, token);
        AutomationCheck check = await Task.Run(() => LadderAutomation.Check(candidate, token), token).ConfigureAwait(true);
        // A failed check returns compile_failed, and no project file is created.
        if (!check.Succeeded) return AutomationReply.Fail("compile_failed", "程序未通过编译，未创建工程。", check.Summary);
        string path = await CommitNewAutomationProjectAsync(snapshot, projectId, args, check, token).ConfigureAwait(true);
        return new { projectPath = path, documentId = ActiveProgramId, check = check.Summary };
    }

    private async Task<object> OpenAutomationProjectAsync(AutomationArguments args, CancellationToken token)
    {
        string path = ValidateExistingProjectPath(args.ProjectPath);
        // Unsaved work is not dropped silently: the open asks the user as the menu command does.
        await OpenProjectFileAsync(path, token).ConfigureAwait(true);
        // OpenProjectFileAsync returns nothing. Success is judged by projectPath now equalling the
        // requested path, ignoring case.
        if (!string.Equals(projectPath, path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("工程未打开（用户取消或软件忙）。");
        return AutomationContext();
    }

    private async Task<object> SaveAutomationProjectAsync(AutomationArguments args, CancellationToken token)
    {
        // An empty projectPath saves to the current path. A given path must be absolute and end
        // with .xtkj.
        string path = args.ProjectPath.Length == 0
            ? projectPath ?? throw new ArgumentException("工程尚未保存过，请提供 projectPath。")
            : Path.IsPathFullyQualified(args.ProjectPath) && args.ProjectPath.EndsWith(".xtkj", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFullPath(args.ProjectPath) : throw new ArgumentException("projectPath 必须是绝对 .xtkj 文件路径。");
        await SaveProjectFileAsync(path, token).ConfigureAwait(true);
        // SaveProjectFileAsync returns no result: a save leaves the project at path with nothing unsaved.
        if (!string.Equals(projectPath, path, StringComparison.OrdinalIgnoreCase) || IsDirty) throw new InvalidOperationException("工程未保存（用户取消或软件忙）。");
        return new { projectPath = path };
    }
}
