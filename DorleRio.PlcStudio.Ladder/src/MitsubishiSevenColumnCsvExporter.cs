/*
 * Converts a ladder grid program into tab-separated, quoted Mitsubishi seven-column CSV text, and
 * also returns the numbered instruction rows. Grid nodes joined by plain wires are merged with a
 * disjoint set. Each output's condition is then built as an And/Or expression tree by walking
 * element edges back to the left rail. Outputs that share a leading condition are emitted once,
 * with MPS/MRD/MPP branches for the parts that differ. Detached instructions and pointer labels
 * are interleaved by row, and END is appended if missing. Steps are then numbered: draft steps are
 * kept for previews, and only confirmed lengths are allowed for compilation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace DorleRio.PlcStudio.Ladder;

public static class MitsubishiSevenColumnCsvExporter
{
    /// <summary>
    /// WriteRows writes these fixed rows after the title row and before the column header, so every
    /// export starts with the same three header rows.
    /// </summary>
    private static readonly string[] PlcInformation = ["PLC信息:", "FXCPU FX3U/FX3UC"];
    private static readonly string[] SevenColumnHeader = ["步号", "行间声明", "指令", "I/O(软元件)", "空白栏", "PI声明", "注解"];
    /// <summary>
    /// Shared empty operand list for MPS/MRD/MPP, ORB/ANB, END and label rows.
    /// </summary>
    private static readonly string[] NoOperands = [];

    /// <summary>
    /// Label bindings are resolved before validation so that the validator and the builder both see
    /// the translated program. The first Error diagnostic aborts the export. Steps use draft
    /// numbering, which keeps source steps where they still fit.
    /// </summary>
    public static MitsubishiCsvExportResult Export(LadderGridProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // The translated program replaces the argument, so its Name becomes the CSV title.
        if (program.LabelBindings is { Count: > 0 } bindings)
            program = LabelResolver.Translate(program, bindings);
        var diagnostic = LadderGridValidator.Validate(program).FirstOrDefault(item => item.Severity == LadderDiagnosticSeverity.Error);
        if (diagnostic is not null) throw new FormatException("梯形图连接校验失败：" + diagnostic.Message);
        var pending = BuildInstructions(program);
        var instructions = NumberInstructions(pending);
        return new(WriteRows(instructions, program.Name), new ReadOnlyCollection<MitsubishiCsvInstructionRow>(instructions));
    }

    /// <summary>
    /// Unlike Export, this skips label translation and the null check, and it reports the validator
    /// message without a prefix.
    /// </summary>
    public static MitsubishiCsvExportResult ExportSource(LadderGridProgram program)
    {
        var diagnostic = LadderGridValidator.Validate(program).FirstOrDefault(d => d.Severity == LadderDiagnosticSeverity.Error);
        if (diagnostic is not null) throw new FormatException(diagnostic.Message);
        var instructions = NumberInstructions(BuildInstructions(program));
        return new(WriteRows(instructions, program.Name), instructions.AsReadOnly());
    }

    // Undefined lengths must not be guessed because later step numbers depend on them.
    private static List<MitsubishiCsvInstructionRow> NumberInstructions(
        List<PendingInstruction> pending, bool compile = false)
    {
        // Display previews intentionally keep their editable draft step numbers.
        // Formal compilation, however, must be deterministic: geometry order is
        // the authoritative instruction order, while encoding size determines the
        // next formal address.
        var rows = new List<MitsubishiCsvInstructionRow>();
        // Lowest step the next instruction may take; it always moves past the previous row's
        // length.
        var next = 0;
        foreach (var item in pending)
        {
            // Preview example: next=0 and SourceStep=5 give step 5, and with length 1 next becomes
            // 6. A later SourceStep of 3 still gets max(6,3)=6, so steps never go backwards and
            // WriteRows' strict-increase check holds. Compile mode ignores source steps.
            var current = (compile || item.SourceStep is null)
                ? next : Math.Max(next, item.SourceStep.Value);
            rows.Add(new(current, item.Statement, item.Mnemonic, item.Operands, item.Comment));
            // A null length means the step length rule is unknown. In preview it counts as 1 step,
            // but in compile mode it throws.
            var length = FxProgramStepRules.GetLength(item.Mnemonic, item.Operands);
            if (compile && length is null)
                throw new FormatException(
                    $"指令 {item.Mnemonic} {string.Join(' ', item.Operands)} 的步长规则尚未确认，不能生成正式步号。");
            // checked makes an int overflow throw instead of wrapping into smaller, non-increasing
            // step numbers.
            checked { next = current + (length ?? 1); }
        }
        return rows;
    }

    /// <summary>
    /// Appends LC3001 errors to the caller's list. Any Error already in that list, including ones
    /// the caller added earlier, makes this return empty text and no rows.
    /// </summary>
    internal static MitsubishiCsvExportResult CompileInstructions(
        LadderGridProgram program, List<LadderGridDiagnostic> diagnostics)
    {
        var pending = BuildInstructions(program);
        // Instructions whose step length is unknown are reported instead of numbered.
        foreach (var instruction in pending)
        {
            if (FxProgramStepRules.GetLength(instruction.Mnemonic, instruction.Operands) is not null)
                continue;
            // The diagnostic points at the label's own row or at the row containing the element.
            // If neither matches, the row id is Guid.Empty.
            var row = program.Rows.FirstOrDefault(row =>
                row.RowId == instruction.LabelRowId
                || row.Cells.Any(cell => cell.Element?.ElementId == instruction.ElementId));
            diagnostics.Add(new("LC3001", LadderDiagnosticSeverity.Error,
                instruction.Mnemonic + " " + string.Join(' ', instruction.Operands)
                    + "：该操作数形式的步长尚未确认，未按 1 步猜测。",
                row?.RowId ?? Guid.Empty, null, instruction.ElementId));
        }
        if (diagnostics.Any(item => item.Severity == LadderDiagnosticSeverity.Error))
            return new(string.Empty, Array.Empty<MitsubishiCsvInstructionRow>());

        // The loop above has already rejected every unknown length, so compile-mode numbering here
        // only advances by confirmed lengths.
        var instructions = NumberInstructions(pending, compile: true);
        return new(WriteRows(instructions, program.Name),
            new ReadOnlyCollection<MitsubishiCsvInstructionRow>(instructions));
    }

    // CSV editing passes rows through this parser.
    public static MitsubishiCsvInstructionRow ParseEditedRow(int step, string statement, string displayText)
    {
        // Text after the first ';' is the comment and the rest is the command. For example " ld x0
        // ; start " gives mnemonic LD, operands [X0] and comment "start". Case is kept only in the
        // comment.
        var text = displayText.Trim();
        var comment = text.IndexOf(';');
        var displayComment = comment >= 0 ? text[(comment + 1)..].Trim() : string.Empty;
        var command = comment >= 0 ? text[..comment].Trim() : text;
        // A null separator array splits on any whitespace, so runs of spaces or tabs count as one
        // separator.
        var tokens = command.Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) throw new FormatException($"步 {step}：指令不能为空。");
        return new(step, statement,
            tokens[0].ToUpperInvariant(),
            Array.AsReadOnly(tokens.Skip(1).Select(item => item.ToUpperInvariant()).ToArray()),
            displayComment);
    }

    /// <summary>
    /// Each instruction becomes several rows. First comes one row per non-empty statement line,
    /// carrying the step. Then comes the instruction row with step, mnemonic and first operand,
    /// then one row per extra operand, then one row per non-empty comment line. Example: step 4,
    /// statement "a\nb", MOV K1 D0, comment "x" gives rows (4,a), (4,b), (4,,MOV,K1), (,,,D0) and
    /// (,,,,,,x).
    /// </summary>
    public static string WriteRows(IEnumerable<MitsubishiCsvInstructionRow> instructions, string title = "MAIN")
    {
        ArgumentNullException.ThrowIfNull(instructions);
        var builder = new StringBuilder();
        // A blank title falls back to MAIN, and line breaks are collapsed so the title stays one
        // CSV row.
        WriteFields(builder, [SingleLine(string.IsNullOrWhiteSpace(title) ? "MAIN" : title.Trim())]);
        WriteFields(builder, PlcInformation);
        WriteFields(builder, SevenColumnHeader);
        // Starting at -1 lets step 0 be the first valid step.
        var previousStep = -1;
        foreach (var item in instructions)
        {
            if (item.Step <= previousStep) throw new FormatException($"步 {item.Step}：步号必须严格递增。");
            previousStep = item.Step;
            if (string.IsNullOrWhiteSpace(item.Mnemonic)) throw new FormatException($"步 {item.Step}：指令不能为空。");
            // Blank operands are dropped so they don't produce empty continuation rows.
            var operands = item.Operands.Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
            // CRLF and lone CR are both normalized to LF before splitting into lines.
            var comments = item.Comment.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
                .Split('\n', StringSplitOptions.None);
            foreach (var statement in item.Statement.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
                .Split('\n', StringSplitOptions.None).Where(value => value.Length > 0))
            {
                WriteFields(builder, [item.Step.ToString(CultureInfo.InvariantCulture), statement, "", "", "", "", ""]);
            }
            WriteFields(builder, [item.Step.ToString(CultureInfo.InvariantCulture), "",
                item.Mnemonic.Trim().ToUpperInvariant(), operands.Length == 0 ? "" : operands[0], "", "", ""]);
            foreach (var operand in operands.Skip(1))
                WriteFields(builder, ["", "", "", operand, "", "", ""]);
            foreach (var comment in comments.Where(value => value.Length > 0))
                WriteFields(builder, ["", "", "", "", "", "", comment]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Clears comments on contact and stack-style rows, as classified by IsGxContact, before
    /// writing. All other rows pass through unchanged.
    /// </summary>
    public static string WriteGxWorks2Rows(
        IEnumerable<MitsubishiCsvInstructionRow> instructions,
        string title = "MAIN") =>
        WriteRows(instructions.Select(row => IsGxContact(row.Mnemonic)
            ? row with { Comment = string.Empty }
            : row), title);

    /// <summary>
    /// Matches after trimming and upper-casing, so " ld " counts. Comparison mnemonics recognized
    /// by LadderOperand also count as contacts.
    /// </summary>
    public static bool IsGxContact(string mnemonic) =>
        mnemonic.Trim().ToUpperInvariant() is "LD" or "LDI" or "AND" or "ANI" or "OR" or "ORI"
        or "LDP" or "LDF" or "ANDP" or "ANDF" or "ORP" or "ORF"
        or "INV" or "MEP" or "MEF"
        or "MPS" or "MRD" or "MPP" or "ANB" or "ORB"
        || LadderOperand.TryComparisonMnemonic(mnemonic.Trim().ToUpperInvariant(), out _, out _, out _);

    private static List<PendingInstruction> BuildInstructions(LadderGridProgram program)
    {
        // Element-free edges are plain wires, so unioning their ends makes each set one electrical
        // node.
        var topology = new LadderTopology(program);
        // The node space is rows × (columns + 1). For example, 2 rows and 3 columns give 8 nodes,
        // so topology node indices must fall below that count.
        var wireCount = program.Rows.Count * (program.ColumnCount + 1);
        var wires = new DisjointSet(wireCount);
        foreach (var edge in topology.Edges.Where(item => item.Element is null)) wires.Union(edge.From, edge.To);
        // Components that contain a left-rail source; conditions stop recursing when they reach
        // one of these.
        var sources = topology.Sources.Select(wires.Find).ToHashSet();
        // Element edges indexed by the component they end in. BuildCondition reads these edges
        // backwards toward the rail.
        var incoming = new Dictionary<int, List<LadderTopology.Edge>>();
        foreach (var edge in topology.Edges.Where(item => item.Element is not null))
        {
            var node = wires.Find(edge.To);
            if (!incoming.TryGetValue(node, out var list)) incoming.Add(node, list = []);
            list.Add(edge);
        }
        // memo makes each component's condition be built once and shared by every output that
        // reaches it. visiting tracks the components currently on the recursion stack.
        var memo = new Dictionary<int, Expr>();
        var visiting = new HashSet<int>();
        // A component's condition is the OR of its incoming elements. Each element is ANDed with
        // the condition of its source component, unless that source is the rail. Edges are sorted
        // by From so that the expression order is deterministic.
        Expr BuildCondition(int component)
        {
            component = wires.Find(component);
            if (memo.TryGetValue(component, out var cached)) return cached;
            // Re-entering a component that is still being built means the wiring loops, which an
            // instruction list cannot express.
            if (!visiting.Add(component)) throw new FormatException("梯形图存在无法转换为指令表的回环连线。");
            var parts = new List<Expr>();
            if (incoming.TryGetValue(component, out var edges))
            {
                foreach (var edge in edges.OrderBy(item => item.From))
                {
                    var source = wires.Find(edge.From);
                    var atom = new Atom(edge.Element!);
                    parts.Add(sources.Contains(source) ? atom : MakeAnd(BuildCondition(source), atom));
                }
            }
            visiting.Remove(component);
            // A component with no incoming element and not on the rail can't be reached from the
            // left bus.
            if (parts.Count == 0) throw new FormatException("梯形图存在未连接到左母线的输出或条件。");
            var expression = parts[0];
            foreach (var part in parts.Skip(1)) expression = MakeOr(expression, part);
            memo.Add(component, expression);
            return expression;
        }

        var outputs = new List<OutputInfo>();
        var comments = new List<(int Row, LadderElement Element, string Statement)>();
        for (var rowIndex = 0; rowIndex < program.Rows.Count; rowIndex++)
        {
            var row = program.Rows[rowIndex];
            // A failed CSV import must not be silently replaced by an empty rung.
            if (row.ImportError.Length > 0)
                throw new FormatException($"图形行 {rowIndex + 1} 保留了未解析 CSV，修正后才能导出七列 CSV。");
            // A pointer label becomes its own row, with the label name as the
            // instruction and the label comment in the comment column.
            foreach (var label in row.PointerLabels)
                comments.Add((rowIndex, LadderElement.Create(LadderElementKind.NoOperation, "") with { SourceStep = label.SourceStep }, "@LABEL@" + label.Name + "\n" + label.Comment));
            foreach (var cell in row.Cells.Where(item => item.Element is not null))
            {
                var element = cell.Element!;
                // Only terminal elements create entries; contacts appear only inside conditions
                // built by BuildCondition.
                if (!LadderInstructionSemantics.IsTerminal(element.Kind)) continue;
                // FOR/NEXT/FEND postfix instructions cannot consume an input from
                // another branch. Treat the whole row as its statement.
                var detached = element.Kind is LadderElementKind.End or LadderElementKind.ForLoopStart
                    or LadderElementKind.ForLoopEnd or LadderElementKind.SubroutineReturn
                    || element.Kind == LadderElementKind.ApplicationInstruction
                        && element.Mnemonic is "FOR" or "NEXT" or "FEND";
                if (detached) comments.Add((rowIndex, element, row.Statement));
                else
                {
                    // The output's condition is whatever reaches its cell's node component.
                    var wire = wires.Find(topology.Node(rowIndex, cell.Column));
                    outputs.Add(new(rowIndex, BuildCondition(wire), element, row.Statement));
                }
            }
        }

        var pending = new List<PendingInstruction>();
        var outputIndex = 0;
        var commentIndex = 0;
        // OrderBy is stable, so entries from the same row keep their collection order.
        outputs = outputs.OrderBy(item => item.Row).ToList();
        comments = comments.OrderBy(item => item.Row).ToList();
        while (outputIndex < outputs.Count || commentIndex < comments.Count)
        {
            // Detached instructions in rows up to the next output are emitted
            // before that output group.
            if (commentIndex < comments.Count && (outputIndex >= outputs.Count || comments[commentIndex].Row <= outputs[outputIndex].Row))
            {
                var (commentRow, element, statement) = comments[commentIndex++];
                if (statement.StartsWith("@LABEL@", StringComparison.Ordinal))
                {
                    // Strips the 7-character marker. The label name becomes the mnemonic, and the
                    // text after the first newline becomes the comment.
                    var parts = statement[7..].Split('\n', 2);
                    Add(pending, "", parts[0], NoOperands,
                        parts.Length > 1 ? parts[1] : "", element.SourceStep, null, program.Rows[commentRow].RowId);
                }
                else AddElement(pending, statement, element);
                continue;
            }
            // Emit a complete consecutive shared precondition once, then append
            // divergent output conditions after it.
            var start = outputIndex;
            // A group grows while each next output shares at least one leading factor with the
            // group's first output. It also stops before any pending detached entry that falls
            // between those two rows.
            var factors = Factors(outputs[start].Condition);
            var end = start + 1;
            while (end < outputs.Count
                && comments.Skip(commentIndex).All(item => item.Row < outputs[start].Row || item.Row > outputs[end].Row)
                && CommonPrefix(factors, Factors(outputs[end].Condition)) > 0)
                end++;
            EmitOutputGroup(pending, outputs.GetRange(start, end - start));
            outputIndex = end;
        }
        // END is appended unless the program's last instruction is already END.
        if (pending.Count == 0 || pending[^1].Mnemonic != "END") Add(pending, "", "END", NoOperands, "");
        return pending;
    }

    // All statements of an output group are moved to its first instruction.
    private static void EmitOutputGroup(List<PendingInstruction> target, List<OutputInfo> group)
    {
        // start marks where this group's instructions begin. The statements collected after
        // emission are joined with newlines; for example "A" and "B" become "A\nB" on the first
        // instruction.
        var start = target.Count;
        EmitOutputGroupCore(target, group);
        var statement = string.Join("\n", target.Skip(start).Select(p => p.Statement).Where(s => s.Length > 0));
        // Nothing moves when no instruction was emitted or no statement exists.
        if (statement.Length == 0 || target.Count == start) return;
        for (var i = start; i < target.Count; i++) target[i] = target[i] with { Statement = "" };
        target[start] = target[start] with { Statement = statement };
    }

    private static void EmitOutputGroupCore(List<PendingInstruction> target, List<OutputInfo> group)
    {
        if (group.Count == 1)
        {
            EmitExpression(target, group[0].Condition, "LD", "");
            AddElement(target, group[0].Statement, group[0].Output);
            return;
        }
        var factors = group.Select(item => Factors(item.Condition)).ToArray();
        // The shared prefix length is the minimum, over all outputs, of each output's common
        // prefix with the first output's factors.
        var common = factors.Skip(1).Aggregate(factors[0].Count, (count, next) => Math.Min(count, CommonPrefix(factors[0], next)));
        if (common == 0)
        {
            // When no common precondition exists, emit each output as its own group.
            foreach (var output in group) EmitOutputGroup(target, [output]);
            return;
        }
        // The shared prefix is loaded once with LD. positions then records that every output has
        // consumed that many factors.
        EmitFactorRange(target, factors[0], 0, common, "LD", "");
        var positions = Enumerable.Repeat(common, group.Count).ToArray();
        EmitBranchNode(target, group, factors, positions, 0);
    }

    /// <summary>
    /// positions[i] counts how many of output i's factors are already emitted. Each call ANDs the
    /// longest run of factors that all outputs share. It writes outputs whose factors are used up,
    /// then splits the rest into MPS/MRD/MPP branches by their next factor.
    /// </summary>
    private static void EmitBranchNode(List<PendingInstruction> target, List<OutputInfo> group,
        List<Expr>[] factors, int[] positions, int depth)
    {
        // A shared prefix inside several OR branches is a normal ladder pattern and
        // is loaded once. A distinct next condition creates its own MPS sibling.
        var remaining = int.MaxValue;
        for (var index = 0; index < group.Count; index++)
            remaining = Math.Min(remaining, factors[index].Count - positions[index]);
        if (remaining > 0)
        {
            var offset = 0;
            while (offset < remaining)
            {
                var candidate = factors[0][positions[0] + offset];
                // The run stops at the first offset where any output's factor differs from output
                // 0's factor.
                if (Enumerable.Range(1, group.Count - 1).Any(index =>
                    factors[index][positions[index] + offset] != candidate)) { remaining = offset; break; }
                offset++;
            }
        }
        if (remaining > 0 && remaining != int.MaxValue)
        {
            EmitFactorRange(target, factors[0], positions[0], positions[0] + remaining, "AND", "");
            // Every output has emitted the shared run, so all positions advance together.
            for (var i = 0; i < positions.Length; i++) positions[i] += remaining;
        }

        // Outputs at the front of the group with no factors left are written in group order. The
        // remaining outputs recurse at the same depth, because no MPS was opened.
        var terminal = 0;
        while (terminal < group.Count && positions[terminal] == factors[terminal].Count)
        {
            AddElement(target, group[terminal].Statement, group[terminal].Output);
            terminal++;
        }
        if (terminal > 0)
        {
            if (terminal == group.Count) return;
            var restGroup = group.GetRange(terminal, group.Count - terminal);
            var restFactors = factors.Skip(terminal).ToArray();
            var restPositions = positions.Skip(terminal).ToArray();
            EmitBranchNode(target, restGroup, restFactors, restPositions, depth);
            return;
        }

        if (Enumerable.Range(0, group.Count).All(index => positions[index] == factors[index].Count))
        {
            foreach (var output in group) AddElement(target, output.Statement, output.Output);
            return;
        }
        // Each recursion level below adds one MPS level, and GX Works2 allows at most 11.
        if (depth >= 11) throw new FormatException("共享输出分支超过 GX Works2 的 11 层 MPS 嵌套限制。");
        var branches = new List<(int Start, int End, Expr? Next)>();
        for (var index = 0; index < group.Count;)
        {
            // null marks an output that has no factors left.
            var next = positions[index] < factors[index].Count ? factors[index][positions[index]] : null;
            if (next is null)
            {
                // A branch without a next condition takes the rest of the group.
                branches.Add((index, group.Count, null));
                break;
            }
            var end = index + 1;
            // Consecutive outputs whose next factor compares equal (records compare by value)
            // share one branch.
            while (end < group.Count && (positions[end] < factors[end].Count ? factors[end][positions[end]] : null) == next)
                end++;
            branches.Add((index, end, next));
            index = end;
        }
        // With a single branch, the stack instructions would not split anything, so the order
        // can't be expressed.
        if (branches.Count < 2) throw new FormatException("共享梯级的分支顺序不能无损转换为 MPS/MRD/MPP。");
        Add(target, "", "MPS", NoOperands, "");
        for (var index = 0; index < branches.Count; index++)
        {
            // Three branches produce MPS, branch 1, MRD, branch 2, MPP, branch 3: the last branch
            // pops the saved result.
            if (index > 0) Add(target, "", index == branches.Count - 1 ? "MPP" : "MRD", NoOperands, "");
            var segment = branches[index];
            var branchGroup = group.GetRange(segment.Start, segment.End - segment.Start);
            var branchFactors = factors.Skip(segment.Start).Take(segment.End - segment.Start).ToArray();
            var branchPositions = positions.Skip(segment.Start).Take(segment.End - segment.Start).ToArray();
            if (segment.Next is null) EmitBranchNode(target, branchGroup, branchFactors, branchPositions, depth + 1);
            else
            {
                EmitExpression(target, segment.Next, "AND", "");
                // The branch's next factor is now emitted, so each of its outputs moves one factor
                // forward.
                for (var i = 0; i < branchPositions.Length; i++) branchPositions[i]++;
                EmitBranchNode(target, branchGroup, branchFactors, branchPositions, depth + 1);
            }
        }
    }

    /// <summary>
    /// Only the first factor uses firstMode and carries the statement; the later ones are ANDed.
    /// </summary>
    private static void EmitFactorRange(List<PendingInstruction> target, List<Expr> factors, int start, int end, string firstMode, string statement)
    {
        for (var index = start; index < end; index++)
            EmitExpression(target, factors[index], index == start ? firstMode : "AND", index == start ? statement : "");
    }

    /// <summary>
    /// Atoms map straight to a mnemonic, and series expressions are flattened and emitted factor by
    /// factor. A parallel expression opens a new block: its first alternative is loaded with LD,
    /// atom alternatives use OR, and compound ones use LD plus ORB. In AND mode, ANB joins the
    /// block to the previous result, e.g. AND (X0 OR X1·X2) gives LD X0, LD X1, AND X2, ORB, ANB.
    /// </summary>
    private static void EmitExpression(List<PendingInstruction> target, Expr expression, string mode, string statement)
    {
        if (expression is Atom atom)
        {
            var mnemonic = ConditionMnemonic(atom.Element, mode);
            Add(target, statement, mnemonic, atom.Element.AllOperands, atom.Element.Comment, atom.Element.SourceStep, atom.Element.ElementId);
            return;
        }
        if (expression is And)
        {
            var factors = Factors(expression);
            EmitFactorRange(target, factors, 0, factors.Count, mode, statement);
            return;
        }
        // A parallel block can only start a line or be ANDed; an OR prefix has no block form here.
        if (mode != "LD" && mode != "AND")
            throw new FormatException("并联条件无法转换为当前指令前缀。");
        var alternatives = new List<Expr>();
        CollectParallelAlternatives(expression, alternatives);
        EmitExpression(target, alternatives[0], "LD", statement);
        for (var index = 1; index < alternatives.Count; index++)
        {
            var alternative = alternatives[index];
            if (alternative is Atom)
                EmitExpression(target, alternative, "OR", "");
            else
            {
                EmitExpression(target, alternative, "LD", "");
                Add(target, "", "ORB", NoOperands, "");
            }
        }
        if (mode == "AND") Add(target, "", "ANB", NoOperands, "");
    }

    /// <summary>
    /// Flattens nested Or nodes left to right, so (A+B)+C yields [A, B, C].
    /// </summary>
    private static void CollectParallelAlternatives(Expr expression, List<Expr> target)
    {
        if (expression is Or or_)
        {
            CollectParallelAlternatives(or_.Left, target);
            CollectParallelAlternatives(or_.Right, target);
            return;
        }
        target.Add(expression);
    }

    /// <summary>
    /// Builds the mnemonic from the prefix and the element kind. For example, a normally closed
    /// contact with OR gives ORI and a rising edge with LD gives LDP. A 32-bit comparison inserts D
    /// between the prefix and the operator. Invert and edge logic only exist in AND position, and
    /// any other prefix throws.
    /// </summary>
    private static string ConditionMnemonic(LadderElement element, string prefix) => element.Kind switch
    {
        LadderElementKind.NormallyOpenContact => prefix,
        LadderElementKind.NormallyClosedContact => prefix switch
        {
            "LD" => "LDI",
            "AND" => "ANI",
            "OR" => "ORI",
            _ => throw new FormatException("常闭触点不支持 " + prefix + " 指令前缀。"),
        },
        LadderElementKind.RisingEdgeContact => prefix + "P",
        LadderElementKind.FallingEdgeContact => prefix + "F",
        // 32-bit comparisons use the D form of the comparison mnemonic.
        LadderElementKind.Comparison => prefix + (element.BitWidth == 32 ? "D" : "") + element.ComparisonOperator, LadderElementKind.CompareEqual => prefix + "=",
        LadderElementKind.LogicInvert when prefix == "AND" => "INV",
        LadderElementKind.LogicRisingEdge when prefix == "AND" => "MEP",
        LadderElementKind.LogicFallingEdge when prefix == "AND" => "MEF",
        _ => throw new FormatException($"条件元件 {element.Kind} 不能转换为三菱七列 CSV。"),
    };

    private static void AddElement(List<PendingInstruction> target, string statement, LadderElement element)
    {
        // The formatter may append " ; comment" to the instruction. CSV export
        // keeps only the instruction fields and puts the element's own Comment
        // in the CSV's dedicated comment column.
        var formatted = LadderMnemonicFormatter.Format(element); var instruction = formatted.IndexOf(" ; ", StringComparison.Ordinal) is var index and >= 0 ? formatted[..index] : formatted;
        // The first token is the mnemonic and the rest are operands, so the formatter's operand
        // order is what ends up in the CSV.
        var tokens = instruction.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Add(target, statement, tokens[0], Array.AsReadOnly(tokens.Skip(1).ToArray()), element.Comment, element.SourceStep, element.ElementId);
    }

    private static void Add(
        List<PendingInstruction> target, string statement, string mnemonic, IReadOnlyList<string> operands, string comment,
        int? sourceStep = null,
        Guid? elementId = null,
        Guid? labelRowId = null) =>
        target.Add(new PendingInstruction(statement, mnemonic, operands, comment,
            sourceStep, elementId, labelRowId));

    /// <summary>
    /// The condition tree: Atom is one condition element, And is series and Or is parallel. Record
    /// value equality lets CommonPrefix, MakeOr and branch grouping match structurally equal
    /// conditions.
    /// </summary>
    private abstract record Expr;
    private sealed record Atom(LadderElement Element) : Expr;
    private sealed record And(Expr Left, Expr Right) : Expr;
    private sealed record Or(Expr Left, Expr Right) : Expr;
    private sealed record OutputInfo(int Row, Expr Condition, LadderElement Output, string Statement);
    /// <summary>
    /// SourceStep is the draft step used in preview numbering. ElementId and LabelRowId let
    /// CompileInstructions map a diagnostic back to a grid row.
    /// </summary>
    private sealed record PendingInstruction(
        string Statement,
        string Mnemonic,
        IReadOnlyList<string> Operands,
        string Comment,
        int? SourceStep,
        Guid? ElementId = null,
        Guid? LabelRowId = null);
    /// <summary>
    /// Union-find over node indices. Union makes the left root the parent, with no rank balancing.
    /// </summary>
    private sealed class DisjointSet
    {
        private readonly int[] parent;
        public DisjointSet(int count) => parent = Enumerable.Range(0, count).ToArray();
        /// <summary>
        /// Path halving: each visited node is pointed at its grandparent while walking to the root.
        /// </summary>
        public int Find(int value) { while (parent[value] != value) { parent[value] = parent[parent[value]]; value = parent[value]; } return value; }
        public void Union(int left, int right) { left = Find(left); right = Find(right); if (left != right) parent[right] = left; }
    }

    /// <summary>
    /// Flattens nested And nodes left to right into serial factors; an Or node counts as one
    /// factor. For example, And(And(A,B),Or(C,D)) gives [A, B, Or(C,D)].
    /// </summary>
    private static List<Expr> Factors(Expr expression)
    {
        var result = new List<Expr>();
        void Visit(Expr item)
        {
            if (item is And and) { Visit(and.Left); Visit(and.Right); }
            else result.Add(item);
        }
        Visit(expression);
        return result;
    }

    /// <summary>
    /// Counts the equal leading factors, e.g. [A,B,C] and [A,B,D] give 2.
    /// </summary>
    private static int CommonPrefix(List<Expr> left, List<Expr> right)
    {
        var count = Math.Min(left.Count, right.Count);
        var index = 0;
        while (index < count && left[index] == right[index]) index++;
        return index;
    }
    private static And MakeAnd(Expr left, Expr right) => new(left, right);

    /// <summary>
    /// Identical inputs collapse to one. A shared leading series is factored out, so A·B + A·C
    /// becomes A·(B + C).
    /// </summary>
    private static Expr MakeOr(Expr left, Expr right)
    {
        if (left == right) return left;
        var leftFactors = Factors(left);
        var rightFactors = Factors(right);
        var common = CommonPrefix(leftFactors, rightFactors);
        if (common == 0) return new Or(left, right);
        // If one side is entirely the shared prefix, as in A + A·B, the other branch would bypass
        // a condition, and this is rejected.
        if (common == leftFactors.Count || common == rightFactors.Count)
            throw new FormatException("梯形图包含无条件旁路，不能无损转换为指令表。");
        Expr remaining = new Or(
            BuildAnd(leftFactors, common),
            BuildAnd(rightFactors, common));
        return MakeAnd(BuildAnd(leftFactors, 0, common), remaining);
    }

    private static Expr BuildAnd(List<Expr> values, int start) => BuildAnd(values, start, values.Count);
    /// <summary>
    /// Builds a left-leaning And chain over values[start..end); start must be less than end.
    /// </summary>
    private static Expr BuildAnd(List<Expr> values, int start, int end)
    {
        var result = values[start];
        for (var index = start + 1; index < end; index++) result = new And(result, values[index]);
        return result;
    }


    /// <summary>
    /// Every field is quoted with inner quotes doubled, fields are tab-separated, and each row ends
    /// with CRLF. For example, He said "hi" is written as "He said ""hi""".
    /// </summary>
    private static void WriteFields(StringBuilder target, string[] values)
    {
        for (var index = 0; index < values.Length; index++)
        {
            EnsureSafeText(values[index]);
            if (index > 0) target.Append('\t');
            target.Append('"').Append(values[index].Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
        }
        target.Append("\r\n");
    }

    /// <summary>
    /// Each line break becomes a full-width semicolon, so a multi-line title still occupies one
    /// row.
    /// </summary>
    private static string SingleLine(string value) => value
        .Replace("\r\n", "；", StringComparison.Ordinal).Replace('\r', '；').Replace('\n', '；');

    /// <summary>
    /// Rejects NUL, U+FFFD and unpaired surrogates. A high surrogate is accepted only when a low
    /// surrogate follows, and the pair is skipped together.
    /// </summary>
    private static void EnsureSafeText(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            if (ch == '\0' || ch == '\uFFFD') throw new FormatException("CSV 包含空字符或 Unicode 替换字符，已停止保存以避免乱码。");
            if (char.IsHighSurrogate(ch))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) throw new FormatException("CSV 包含不完整的 Unicode 字符，已停止保存以避免乱码。");
                index++;
            }
            else if (char.IsLowSurrogate(ch)) throw new FormatException("CSV 包含不完整的 Unicode 字符，已停止保存以避免乱码。");
        }
    }
}
