/*
 * Builds the fixed list of MCP tool descriptions, each holding a name, a description, a mutating
 * flag and a JSON schema for its input object. Small helper methods produce JSON schema nodes, and
 * a name-keyed table of argument factories supplies each argument's schema. Tool assembles one
 * tool's object schema from the arguments named in a space-separated string. It first adds the
 * arguments every tool of its kind carries, then adds defaults read from a freshly constructed
 * AutomationArguments. Each finished schema is frozen into a JsonElement, and Definitions holds
 * the whole list, built once when the class is first used.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorleRio.PlcStudio.Automation;

/// <summary>
/// One MCP tool. InputSchema is a JSON schema whose property names are AutomationArguments
/// members; Mutates marks tools that change the project, a file, a PLC or the virtual CPU.
/// </summary>
public sealed record AutomationToolDefinition(string Name, string Description, JsonElement InputSchema, bool Mutates);

/// <summary>
/// The tool list shared by the MCP server (tools/list) and the studio's dispatcher, which handles
/// every entry. Every tool but list_instances requires instanceId; every mutating tool also
/// requires expectedRevision and requestId.
/// </summary>
public static class AutomationTools
{
    // Schema defaults are read from AutomationArguments itself, so the two cannot drift apart.
    private static readonly JsonElement Defaults = JsonSerializer.SerializeToElement(new AutomationArguments(), AutomationJson.Options);

    /// <summary>
    /// Produces a string schema; the enum constraint is added only when at least one choice is
    /// passed, so Text("x") yields just type and description while Text("x", "a", "b") also limits
    /// the value to a or b.
    /// </summary>
    private static JsonObject Text(string description, params string[] choices)
    {
        var schema = new JsonObject { ["type"] = "string", ["description"] = description };
        // Each choice goes through the implicit string-to-JsonNode conversion, so the enum array
        // holds JSON string values in the order given.
        if (choices.Length > 0) schema["enum"] = new JsonArray(choices.Select(c => (JsonNode)c).ToArray());
        return schema;
    }
    /// <summary>
    /// Integers get a minimum of 0 unless the caller passes one; sizes and counts such as limit,
    /// watchId, scanCount and count pass 1, and baudRate passes 300.
    /// </summary>
    private static JsonObject Integer(string description, int minimum = 0) => new() { ["type"] = "integer", ["minimum"] = minimum, ["description"] = description };
    private static JsonObject Flag(string description) => new() { ["type"] = "boolean", ["description"] = description };
    /// <summary>
    /// The items schema becomes a child of the new array, so it must be a node that no other parent
    /// already owns, which is why callers build it inline.
    /// </summary>
    private static JsonObject List(string description, JsonObject items) => new() { ["type"] = "array", ["items"] = items, ["description"] = description };
    /// <summary>
    /// The required list comes from a space-separated name string. Closed objects, the default,
    /// reject any property not listed, while closed: false, used only for label rows, lets extra
    /// properties through.
    /// </summary>
    private static JsonObject Shape(JsonObject properties, string required, bool closed = true)
    {
        // Names drops empty entries, so an empty string gives an empty required array, as for
        // allocation. The trailing space that Tool's join produces when a tool has no required
        // arguments of its own adds no blank name either.
        var schema = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = Names(required) };
        if (closed) schema["additionalProperties"] = false;
        return schema;
    }
    private static JsonArray Names(string names) => new(names.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => (JsonNode)n).ToArray());

    /// <summary>
    /// Built by a method rather than a shared field because the instruction item schema appears in
    /// both instructions and patches, and one JsonNode cannot be inserted under two parents.
    /// </summary>
    private static JsonObject Instruction() => Shape(new()
    {
        ["text"] = Text("One instruction line in mnemonic form, e.g. \"LD X0\", \"OUT T0 K10\", \"MOV K1 D0\"; labels may stand for devices."),
        ["statement"] = Text("Optional single-line statement (rung comment) shown before the instruction.")
    }, "text");

    /// <summary>
    /// Schemas are stored as factories so every lookup yields a new node tree; inserting the same
    /// node into two tools' property objects would throw, since a JsonNode can have only one
    /// parent. Keys are compared ordinally and must match the names in Tool's argument strings
    /// exactly; a misspelled name makes the indexer in Tool throw KeyNotFoundException while
    /// Definitions is being built, so the class fails to initialise.
    /// </summary>
    private static readonly Dictionary<string, Func<JsonObject>> Arguments = new(StringComparer.Ordinal)
    {
        ["instanceId"] = () => Text("Decimal instanceId returned by list_instances."),
        ["expectedRevision"] = () => Text("Latest whole-project revision from get_context or the previous write reply; a stale revision is refused."),
        ["requestId"] = () => Text("Unique id of this write. A retry of an uncertain write must reuse the same requestId with identical arguments; it then returns the stored reply."),
        ["offset"] = () => Integer("Zero-based index of the first item of the page."),
        ["limit"] = () => Integer("Page size.", 1),
        ["format"] = () => Text("instructions: the instruction list with zero-based indexes (for patches); grid: rows with rowId and cells (for grid edits); source: ST source lines.", "instructions", "grid", "source"),
        ["query"] = () => Text("Case-insensitive text to look for; empty matches everything."),
        ["documentId"] = () => Text("Program GUID from get_context; empty means the active program. Addressing a program never switches the user's active editor."),
        ["programName"] = () => Text("Program name: 1-64 letters, digits or underscores, not starting with a digit; unique in the project."),
        ["language"] = () => Text("Program language.", "ladder", "st"),
        ["source"] = () => Text("Whole ST source text (at most 1 MB)."),
        ["search"] = () => Text("Text or regular expression to replace."),
        ["replace"] = () => Text("Replacement text; with searchMode regex, $1 and similar substitutions are expanded."),
        ["searchMode"] = () => Text("literal matches case-insensitively; regex uses a .NET regular expression.", "literal", "regex"),
        ["programIds"] = () => List("Program GUIDs to include; empty means every program.", Text("Program GUID.")),
        ["exportFormat"] = () => Text("csv: 7-column ladder CSV (ST programs as their compiled instruction list); st: ST source text.", "csv", "st"),
        ["exportPath"] = () => Text("Absolute path of an existing directory; each program is written as <name>.csv or <name>.st and existing files are not overwritten."),
        ["watchId"] = () => Integer("Free-watch table number (1-4).", 1),
        ["watchAddresses"] = () => List("Devices or labels for the watch table, in order, e.g. D100, M0, Speed.", Text("Device address or label name.")),
        ["monitor"] = () => Flag("true starts live monitoring of the table, false stops it."),
        ["scanCount"] = () => Integer("Number of scans to execute.", 1),
        ["inputIndex"] = () => Integer("Zero-based index of the virtual input as the virtual CPU panel lists it (X0 = 0)."),
        ["inputValue"] = () => Flag("New state of the virtual input."),
        ["target"] = () => Text("virtual: the virtual CPU of this studio (started when needed); online: the connected physical PLC (writes, downloads and RUN/STOP ask the user to confirm the target).", "virtual", "online"),
        ["sessionId"] = () => Text("With target online: the sessionId returned by connect_plc, so an action never reaches another connection."),
        ["host"] = () => Text("Network host of the PLC (kind network)."),
        ["port"] = () => Integer("Network port of the PLC (kind network)."),
        ["serialPort"] = () => Text("Serial port name, e.g. COM3 (kind serial)."),
        ["address"] = () => Text("First device, e.g. D100, M0, X0, or a global label."),
        ["count"] = () => Integer("Number of consecutive values to read (1-256).", 1),
        ["valueType"] = () => Text("Value format name (case-insensitive): Bit, SignedWord, UnsignedWord, SignedDoubleWord, UnsignedDoubleWord or Float."),
        ["values"] = () => List("Values to write from address on, as text in valueType.", Text("One value.")),
        ["run"] = () => Flag("true: RUN, false: STOP (download_program: switch to RUN after the download)."),
        ["kind"] = () => Text("Connection kind.", "network", "serial"),
        ["baudRate"] = () => Integer("Serial baud rate (kind serial).", 300),
        ["inputs"] = () => List("Virtual input states applied before the first scan.", Shape(new() { ["index"] = Integer("Virtual input index."), ["value"] = Flag("Input state.") }, "index value")),
        ["validationMode"] = () => Text("require_compilable commits only source that compiles; draft may commit invalid source and reports compilationSucceeded=false.", "require_compilable", "draft"),
        ["scope"] = () => Text("global label table, or the local table of documentId.", "global", "local"),
        ["projectName"] = () => Text("Project name (1-100 characters)."),
        ["projectDescription"] = () => Text("Project description (at most 2000 characters)."),
        ["projectPath"] = () => Text("Absolute .xtkj file path."),
        ["instructions"] = () => List("The whole program as instructions, ending with exactly one END (1-30000 items).", Instruction()),
        ["patches"] = () => List("1-1000 patches on the zero-based instruction indexes of the last read; ranges must not overlap or share a start.", Shape(new()
        {
            ["start"] = Integer("Index of the first instruction replaced; the instruction count appends."),
            ["deleteCount"] = Integer("Number of instructions removed at start."),
            ["instructions"] = List("Instructions inserted at start.", Instruction())
        }, "start deleteCount instructions")),
        ["edits"] = () => List("1-2000 grid edits applied in order as one undoable commit.", Shape(new()
        {
            ["kind"] = Text("Edit action.", "set_instruction", "clear_instruction", "insert_before", "insert_after", "delete_row", "branch_down",
                "add_horizontal", "remove_horizontal", "add_vertical", "remove_vertical", "statement", "labels", "note"),
            ["row"] = Text("rowId from read_program format grid, or a $key registered by an earlier edit's newRowKey."),
            ["column"] = Integer("Zero-based column."),
            ["text"] = Text("Instruction (set_instruction), statement, pointer labels or note text."),
            ["newRowKey"] = Text("$name under which later edits of this batch can address the row this edit creates or returns."),
            ["endColumn"] = Integer("Last column of the branch (branch_down).")
        }, "kind row")),
        ["executionOrder"] = () => List("Program GUIDs in execution order; distinct, existing programs; programs not listed do not run.", Text("Program GUID.")),
        ["labels"] = () => List("The complete label table of the scope; it replaces the current one.", Shape(new()
        {
            ["name"] = Text("Label name."), ["class"] = Text("Label class, e.g. VAR_GLOBAL, VAR, VAR_CONSTANT."),
            ["dataType"] = Text("Data type, e.g. BOOL, INT, DINT, REAL."), ["device"] = Text("Assigned device; empty lets allocation choose one."),
            ["constant"] = Text("Constant value for constant classes."), ["comment"] = Text("Comment."), ["remark"] = Text("Remark.")
        }, "name", closed: false)),
        ["allocation"] = () => Shape(new()
        {
            ["mStart"] = Integer("First M device."), ["mEnd"] = Integer("Last M device."), ["dStart"] = Integer("First D device."), ["dEnd"] = Integer("Last D device."),
            ["tStart"] = Integer("First T device."), ["tEnd"] = Integer("Last T device."), ["cStart"] = Integer("First C device."), ["cEnd"] = Integer("Last C device.")
        }, ""),
        ["comments"] = () => List("Device comment changes.", Shape(new()
        {
            ["address"] = Text("Device address, e.g. X0, D100."), ["text"] = Text("New comment text (at most 4096 characters)."), ["delete"] = Flag("Remove the comment.")
        }, "address")),
        ["dryRun"] = () => Flag("Only check and report the result; nothing is committed.")
    };

    /// <summary>
    /// arguments lists the tool-specific inputs and required the subset of them that must be given,
    /// both as space-separated names; the fixed arguments are not named here and are added by the
    /// method itself.
    /// </summary>
    private static AutomationToolDefinition Tool(string name, bool mutates, string description, string arguments = "", string required = "")
    {
        // list_instances carries no instanceId, since it is the call that yields instance ids.
        // Mutating tools also carry expectedRevision and requestId for the stale-revision and
        // retry checks described in those arguments' schemas.
        string[] fixedArguments = name == "list_instances" ? [] : mutates ? ["instanceId", "expectedRevision", "requestId"] : ["instanceId"];
        // JsonObject keeps insertion order, so the schema lists the fixed arguments first, then
        // the tool's own arguments in the order given.
        var properties = new JsonObject();
        // Tool-specific names are split with empty entries removed, so an empty arguments string
        // adds nothing beyond the fixed arguments.
        foreach (string argument in fixedArguments.Concat(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            // Each factory call gives a fresh schema, so attaching a default below changes only
            // this tool's copy and no other tool's.
            JsonObject schema = Arguments[argument]();
            // Optional arguments show the default AutomationArguments gives them; allocation has none.
            if (!fixedArguments.Contains(argument) && !required.Split(' ').Contains(argument)
                && Defaults.TryGetProperty(argument, out JsonElement value) && value.ValueKind != JsonValueKind.Null)
                schema["default"] = JsonNode.Parse(value.GetRawText());
            // Assignment by key means a name listed twice keeps only its last schema instead of
            // throwing.
            properties[argument] = schema;
        }
        // The required list is the fixed names followed by the tool's own required string. For
        // example, replace_st_source yields instanceId, expectedRevision, requestId, documentId
        // and source, while list_instances with nothing yields an empty list.
        var input = Shape(properties, string.Join(' ', fixedArguments.Append(required)));
        // SerializeToElement takes a snapshot of the finished JsonObject, so the stored definition
        // no longer shares nodes with the builder objects.
        return new(name, description, JsonSerializer.SerializeToElement(input), mutates);
    }

    /// <summary>
    /// Declared after Defaults and Arguments because static initializers run in text order and
    /// every Tool call reads both; placed above them, the list would be built while they are still
    /// null. Example: edit_ladder_grid is mutating, with arguments documentId, edits and dryRun and
    /// required edits. Its schema therefore has six properties and requires instanceId,
    /// expectedRevision, requestId and edits. documentId and dryRun get a default when
    /// AutomationArguments gives them a non-null value.
    /// </summary>
    public static IReadOnlyList<AutomationToolDefinition> Definitions { get; } =
    [
        Tool("list_instances", false, "List running DorleRio PLC Studio instances with their instanceId and context. Call first and select one instance explicitly."),
        Tool("get_context", false, "Project name, path and whole-project revision, programs (documentId, name, language, execution order, active program), automation, simulation and connection state."),
        Tool("get_instruction_spec", false, "Look up ladder (FX instruction catalog) or ST (function and instruction) specifications: operands, types and categories. Use when instruction typing is uncertain.", "query language offset limit"),
        Tool("read_program", false, "Read one program page by documentId without changing the active editor. Read every page until nextOffset is null.", "documentId format offset limit"),
        Tool("replace_ladder_program", true, "Replace a ladder program with a whole instruction list. The candidate is compiled (grid and FX machine code) and committed as one undoable change only if it compiles.", "documentId instructions dryRun", "instructions"),
        Tool("patch_ladder_program", true, "Replace, insert or delete instructions by zero-based index of the last read (format instructions); the patched program must compile.", "documentId patches dryRun", "patches"),
        Tool("edit_ladder_grid", true, "Apply grid edits (cells, rows, branches, wires, statements, pointer labels, notes) by rowId and column; the result must compile.", "documentId edits dryRun", "edits"),
        Tool("replace_st_source", true, "Replace the source of an ST program.", "documentId source validationMode dryRun", "documentId source"),
        Tool("create_program", true, "Create a ladder or ST program. It is not executed until set_execution_order lists it.", "programName language", "programName"),
        Tool("rename_program", true, "Rename a program.", "documentId programName", "documentId programName"),
        Tool("delete_program", true, "Delete a program and its local labels; the project keeps at least one program.", "documentId", "documentId"),
        Tool("set_execution_order", true, "Set which programs run and in which order.", "executionOrder", "executionOrder"),
        Tool("search_project", false, "Search instructions, operands, statements, notes and device comments.", "query searchMode programIds offset limit", "query"),
        Tool("replace_in_project", true, "Replace text in instructions, operands, statements, notes and device comments; every changed program must compile. Each changed program is its own undo step; device comment changes clear the comments' undo history.", "search replace searchMode programIds dryRun", "search"),
        Tool("get_labels", false, "Read the global label table or the local table of a program.", "scope documentId query offset limit"),
        Tool("set_labels", true, "Replace the global or a local label table; with allocation, labels without a device get one from the given ranges.", "scope documentId labels allocation", "labels"),
        Tool("get_device_comments", false, "Read global device comments.", "query offset limit"),
        Tool("set_device_comments", true, "Set or delete global device comments.", "comments", "comments"),
        Tool("export_programs", true, "Export programs to files in a directory.", "programIds exportFormat exportPath", "exportPath"),
        Tool("get_watch", false, "Read a free-watch table with its current values.", "watchId", "watchId"),
        Tool("set_watch", true, "Set the devices of a free-watch table and start or stop its monitoring.", "watchId watchAddresses monitor", "watchId watchAddresses"),
        Tool("start_simulation", true, "Start the virtual CPU with the current project; isolated from physical PLCs."),
        Tool("stop_simulation", true, "End the virtual CPU simulation."),
        Tool("set_virtual_input", true, "Set one input of the virtual CPU; never reaches a physical PLC.", "inputIndex inputValue", "inputIndex inputValue"),
        Tool("step_virtual_scans", true, "Apply virtual inputs, then execute a deterministic number of scans on the stopped virtual CPU and report the result.", "scanCount inputs"),
        Tool("connect_plc", true, "Connect to a physical PLC over the network or a serial port after the user confirms the target. Returns the sessionId for later online actions. Non-atomic external action.", "kind host port serialPort baudRate"),
        Tool("read_plc", false, "Read device values from the virtual CPU or the connected PLC.", "target address count valueType", "address"),
        Tool("write_plc", true, "Write device values to the virtual CPU or, after the user confirms the target, the connected PLC. Non-atomic external action.", "target sessionId address valueType values", "address values"),
        Tool("download_program", true, "Compile the project in execution order and download it to the virtual CPU or, after the user confirms the target, the connected PLC. Non-atomic external action.", "target sessionId run"),
        Tool("set_plc_run", true, "Switch the virtual CPU or, after the user confirms the target, the connected PLC to RUN or STOP. Non-atomic external action.", "target sessionId run", "run"),
        Tool("create_project", true, "Create, compile and save a new project from a ladder instruction list; only in a blank instance started for MCP.", "projectName projectDescription projectPath instructions", "projectName projectPath instructions"),
        Tool("open_project", true, "Open an existing .xtkj project in this instance.", "projectPath", "projectPath"),
        Tool("save_project", true, "Save the project to its file, or to projectPath when given (save as).", "projectPath")
    ];
}
