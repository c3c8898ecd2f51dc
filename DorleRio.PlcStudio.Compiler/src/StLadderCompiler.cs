/*
 * Compiles a ladder-grid program's Structured Text source into FX instruction rows with step
 * numbers. Lex turns the text into tokens. An Emitter then parses the tokens by recursive descent
 * and emits rows as it goes. Expressions become Expr trees typed by Infer. Num lowers their
 * numeric parts into arithmetic instructions that write to temporary D registers. Condition turns
 * boolean parts into Cond contact trees, which Block writes as LD/AND/OR/ANB/ORB sequences.
 * Control flow uses CJ jumps to numbered P labels. Errors are thrown as StError with a source
 * position, and Compile turns them into a diagnostic.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

/// <summary>
/// ST源码编译为等价的FX指令行：条件用 LD/AND/OR/ANB/ORB 与比较触点，赋值与运算用
/// MOV/ADD… 及其 D、DE 形式，IF/CASE/循环用 CJ 与 P 标签；步号按 FxProgramStepRules。
/// </summary>
public static partial class StLadderCompiler
{
    /// <summary>
    /// appendEnd 为真时末尾加 END，结果可单独编码或参与链接。失败时返回首个错误及其行列。
    /// </summary>
    public static StCompileResult Compile(LadderGridProgram source, StMemoryAllocator memory,
        Dictionary<string, LabelDefinition> scope, bool appendEnd)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(scope);
        // A fresh Emitter per call holds the rows, the label counter and the temporary pool, so
        // none of these carry over between programs; only memory is shared.
        var emitter = new Emitter(memory, scope);
        try
        {
            // On success the diagnostic is null; on failure the compilation is null.
            return new(emitter.Run(source, appendEnd), null);
        }
        catch (Exception ex) when (ex is StError or FormatException)
        {
            // An StError carries the position of the offending token. A FormatException, such as
            // one from long.Parse on constant text in Num or Infer, has no position, so the start
            // of the statement being compiled, tracked in Location, is reported instead.
            var (line, column) = ex is StError e ? (e.Line, e.Column) : emitter.Location;
            return new(null, new StDiagnostic(ex.Message, line, column) { ProgramName = source.Name });
        }
    }

    /// <summary>
    /// Matches a D or E prefix with digits, such as D10 or E1, so the lexer can take a following
    /// '.' and digit into the same token (D10.3, E1.5); case-insensitive.
    /// </summary>
    [GeneratedRegex(@"^[DE][0-9]+$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DotToken();
    /// <summary>
    /// Matches bit-group word operands like K4M0 or K2Y10: a count from 1 to 8, then X, Y, M or S
    /// and a number.
    /// </summary>
    [GeneratedRegex(@"^K[1-8][XYMS][0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex BitGroup();

    /// <summary>
    /// Compile error tied to a 1-based source line and column.
    /// </summary>
    private sealed class StError(string message, int line, int column) : Exception(message)
    {
        public int Line { get; } = line;
        public int Column { get; } = column;
    }

    /// <summary>Kind: i 标识符, n 整数, r 实数, o 运算符, e 结尾。</summary>
    private sealed record Token(string Text, char Kind, int Line, int Column);

    /// <summary>
    /// Kind: i 名称(Dev 为地址或常量), n 整数, r 实数, t TRUE/FALSE, u 一元(Text 为 - 或 NOT),
    /// b 二元(Text 为运算符), f 函数调用。Type 由 Infer 填写。
    /// </summary>
    private sealed class Expr(string kind, string text, Token at)
    {
        public string Kind = kind, Text = text, Type = "", Dev = "";
        public Token At = at;
        /// <summary>
        /// A is the operand of a unary node and the left operand of a binary one; B is the right
        /// operand.
        /// </summary>
        public Expr? A, B;
        public List<Expr> Args = [];
        // Flex: 整数常数和直接字软元件随另一侧的类型；Writable: 可作写入目标。
        public bool Flex, Writable;
    }

    /// <summary>Kind: c 触点(Mn 为 "" 或 "I"), k 比较触点(Mn 如 "D>="), &amp; 与, | 或。</summary>
    private sealed record Cond(string Kind, string Mn, string[] Ops, Cond? L = null, Cond? R = null);

    /// <summary>
    /// Binary precedence, lowest first: Expression(level) parses its operands at level+1, so MOD, *
    /// and / bind tightest and OR loosest. For example, a + b * c &lt; d parses as (a + (b * c))
    /// &lt; d.
    /// </summary>
    private static readonly string[][] Levels = [["OR"], ["XOR"], ["AND", "&"], ["=", "<>"], ["<", ">", "<=", ">="], ["+", "-"], ["*", "/", "MOD"]];

    /// <summary>
    /// Produces tokens with 1-based line and column, skipping whitespace and comments. The list
    /// always ends with one 'e' token, so the parser can look one token ahead without running off
    /// the list.
    /// </summary>
    private static List<Token> Lex(string s)
    {
        var list = new List<Token>();
        int i = 0, line = 1, lineStart = 0;
        while (true)
        {
            // 空白与 (* *)、// 注释
            while (i < s.Length)
            {
                // A newline advances the line and restarts column counting just after it; columns
                // are i - lineStart + 1.
                if (s[i] == '\n') { line++; lineStart = ++i; }
                else if (char.IsWhiteSpace(s[i])) i++;
                else if (s.AsSpan(i).StartsWith("//")) { while (i < s.Length && s[i] != '\n') i++; }
                else if (s.AsSpan(i).StartsWith("(*"))
                {
                    // The opening (* position is kept so an unterminated comment is reported where
                    // it starts; newlines inside the comment still advance the line count.
                    var at = new Token("", 'o', line, i - lineStart + 1);
                    i += 2;
                    while (i < s.Length && !s.AsSpan(i).StartsWith("*)")) { if (s[i] == '\n') { line++; lineStart = i + 1; } i++; }
                    if (i >= s.Length) throw new StError("注释没有结束的 *)。", at.Line, at.Column);
                    i += 2;
                }
                else break;
            }
            var col = i - lineStart + 1;
            if (i >= s.Length) { list.Add(new("", 'e', line, col)); return list; }
            int start = i;
            var c = s[i];
            var kind = 'o';
            if (char.IsLetter(c) || c == '_')
            {
                // For a D or E name followed by '.' and a hex digit, the dot and that one digit
                // join the token. Further decimal digits are taken only for E, so D10.F keeps a
                // one-digit bit index while E1.25 becomes one real token.
                kind = 'i';
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                // 字软元件的位 D10.3 与实数常数 E1.5
                if (i + 1 < s.Length && s[i] == '.' && char.IsAsciiHexDigit(s[i + 1]) && DotToken().IsMatch(s[start..i]))
                    for (i += 2; c is 'E' or 'e' && i < s.Length && char.IsAsciiDigit(s[i]); i++) { }
            }
            else if (char.IsAsciiDigit(c))
            {
                // Numbers absorb letters, underscores and '#', so based literals like 16#FF and
                // 1_000 stay one token for Integer. A following '.digit' makes a real with an
                // optional signed exponent. Because the character after the dot must be a digit,
                // 1..5 lexes as 1, .. and 5.
                kind = 'n';
                while (i < s.Length && (char.IsAsciiLetterOrDigit(s[i]) || s[i] is '_' or '#')) i++;
                if (i + 1 < s.Length && s[i] == '.' && char.IsAsciiDigit(s[i + 1]))
                {
                    kind = 'r';
                    i++;
                    while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                    if (i < s.Length && s[i] is 'E' or 'e')
                    {
                        i++;
                        if (i < s.Length && s[i] is '+' or '-') i++;
                        while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                    }
                }
            }
            else if (i + 1 < s.Length && s.Substring(i, 2) is ":=" or "<=" or ">=" or "<>" or "..") i += 2;
            else if ("+-*/();,:=<>&".Contains(c)) i++;
            else throw new StError($"无法识别的字符 {c}。", line, col);
            list.Add(new(s[start..i], kind, line, col));
        }
    }

    /// <summary>
    /// Parses the token list by recursive descent and emits rows directly; all state below belongs
    /// to one compilation.
    /// </summary>
    private sealed class Emitter(StMemoryAllocator memory, Dictionary<string, LabelDefinition> scope)
    {
        /// <summary>
        /// Emitted rows in program order, each stamped with the source position current when it was
        /// written; steps are assigned later in Run.
        /// </summary>
        private readonly List<(string Mn, string[] Ops, int Line, int Column)> code = [];
        /// <summary>
        /// Pool of released temporaries keyed by device area and width, from which Temp reuses
        /// before allocating.
        /// </summary>
        private readonly Dictionary<(char, int), Stack<string>> free = [];
        /// <summary>
        /// Temporaries in use, in acquisition order; Release(mark) returns everything after mark to
        /// the pool.
        /// </summary>
        private readonly List<((char, int) Key, string Dev)> held = [];
        /// <summary>
        /// Every device ever obtained from memory, returned with the result.
        /// </summary>
        private readonly List<string> temps = [];
        /// <summary>
        /// Exit labels of the enclosing loops, innermost on top, used by EXIT.
        /// </summary>
        private readonly Stack<string> loops = new();
        private List<Token> tokens = [];
        /// <summary>
        /// pos indexes the current token; pointer is the next P label number.
        /// </summary>
        private int pos, pointer;
        /// <summary>
        /// Created by the first RETURN and placed by Run after all statements, before END.
        /// </summary>
        private string? returnLabel;
        // on: 当前已有 LD M8000 开头的常通回路，应用指令可直接接在后面。
        private bool on;

        /// <summary>
        /// Position of the statement, or IF/UNTIL header, being compiled. Row stamps it onto every
        /// row, and errors without a token report it.
        /// </summary>
        public (int Line, int Column) Location { get; private set; } = (1, 1);

        private Token Cur => tokens[pos];

        /// <summary>
        /// Parses the whole program, then walks the rows to assign steps. Each row starts at the
        /// running total and adds its length from FxProgramStepRules; for example, rows of lengths
        /// 1, 1 and 5 get steps 0, 1 and 2.
        /// </summary>
        public StCompilation Run(LadderGridProgram source, bool appendEnd)
        {
            tokens = Lex(source.SourceText);
            Statements(false);
            if (returnLabel is not null) Place(returnLabel);
            if (appendEnd) Row("END");
            var rows = new List<MitsubishiCsvInstructionRow>();
            var locations = new List<StInstructionLocation>();
            var step = 0;
            foreach (var (mn, ops, line, column) in code)
            {
                var length = FxProgramStepRules.GetLength(mn, ops)
                    ?? throw new StError($"指令 {mn} {string.Join(' ', ops)} 的步长尚未确认，不能生成步号。", line, column);
                rows.Add(new(step, "", mn, ops, ""));
                locations.Add(new(step, line, column));
                // checked makes an oversized program throw instead of wrapping the step counter.
                step = checked(step + length);
            }
            // The result bundles the CSV text and rows, a step-to-source map, and the allocated
            // temporaries.
            return new(new MitsubishiCsvExportResult(MitsubishiSevenColumnCsvExporter.WriteRows(rows, source.Name), rows.AsReadOnly()),
                locations.AsReadOnly(), temps.AsReadOnly());
        }

        private static StError Error(Token at, string message) => new(message, at.Line, at.Column);
        /// <summary>
        /// Case-insensitive, and only identifier or operator tokens can match, so a number never
        /// matches a keyword.
        /// </summary>
        private bool Is(string text) => Cur.Kind is 'i' or 'o' && Cur.Text.Equals(text, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Advances but never reads past the final 'e' token, so reading beyond the end keeps
        /// returning it.
        /// </summary>
        private Token Next() => tokens[Math.Min(pos++, tokens.Count - 1)];
        private bool Accept(string text) { if (!Is(text)) return false; pos++; return true; }
        private Token Expect(string text) => Is(text) ? Next() : throw Error(Cur, $"缺少 {text}。");

        private void Row(string mn, params string[] ops) => code.Add((mn, ops, Location.Line, Location.Column));
        /// <summary>
        /// Emits an unconditional application instruction. A new LD M8000 line is started unless
        /// one is open, so MOV then ADD give LD M8000, MOV, ADD. Anything that writes conditional
        /// contacts must clear on; otherwise a later Exec would land under those contacts.
        /// </summary>
        private void Exec(string mn, params string[] ops)
        {
            if (!on) Row("LD", "M8000");
            on = true;
            Row(mn, ops);
        }
        /// <summary>
        /// Hands out P0, P1, … in order.
        /// </summary>
        private string NewLabel()
        {
            // P63 跳到 END，不用作程序标签。
            if (pointer == 63) pointer++;
            if (pointer > 4095) throw new StError("ST程序的跳转标签超过 P4095。", Location.Line, Location.Column);
            return "P" + (pointer++).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Writes a label row; rows after a label need a fresh LD, so the open M8000 line ends
        /// here.
        /// </summary>
        private void Place(string label) { Row(label); on = false; }

        /// <summary>
        /// Returns a temporary of the given area and width in consecutive units, preferring one
        /// released by an earlier statement. New ones come from memory and are recorded in temps.
        /// The device stays held until the enclosing statement ends.
        /// </summary>
        private string Temp(char area, int width)
        {
            var key = (area, width);
            if (!free.TryGetValue(key, out var stack) || !stack.TryPop(out var dev)) temps.Add(dev = memory.Allocate(area, width));
            held.Add((key, dev));
            return dev;
        }
        /// <summary>
        /// Returns the temporaries taken since mark to the pool. Nested statements release theirs
        /// before the outer statement does, so pool use is stack-like.
        /// </summary>
        private void Release(int mark)
        {
            foreach (var (key, dev) in held.Skip(mark))
            {
                if (!free.TryGetValue(key, out var stack)) free[key] = stack = new();
                stack.Push(dev);
            }
            held.RemoveRange(mark, held.Count - mark);
        }

        /// <summary>
        /// Stops at end of input, at one of the end keywords, or, inside a CASE branch, at the next
        /// branch label (an integer or '-'). Hitting end of input while an end keyword is expected
        /// reports the last keyword, e.g. END_IF for an unterminated IF.
        /// </summary>
        private void Statements(bool inCase, params string[] ends)
        {
            while (Cur.Kind != 'e' && !ends.Any(Is) && !(inCase && (Cur.Kind == 'n' || Is("-")))) Statement();
            if (Cur.Kind == 'e' && ends.Length > 0) throw Error(Cur, $"缺少 {ends[^1]}。");
        }

        /// <summary>
        /// Compiles one statement; the temporaries it takes are released at the end for the next
        /// statement to reuse.
        /// </summary>
        private void Statement()
        {
            var t = Cur;
            Location = (t.Line, t.Column);
            var mark = held.Count;
            // 简单语句必须以分号结尾；复合语句的分号可省略。
            var simple = true;
            // An empty statement emits nothing.
            if (Accept(";")) return;
            // Each branch jumps to its own next label when its condition is false, runs its body,
            // then jumps to the shared end label unless END_IF follows. E.g. IF a THEN x; ELSE y;
            // END_IF gives LDI a, CJ P1, x, LD M8000, CJ P0, P1, y, P0.
            if (Accept("IF"))
            {
                simple = false;
                var end = NewLabel();
                do
                {
                    var condition = Expression();
                    Expect("THEN");
                    var next = NewLabel();
                    JumpUnless(condition, next);
                    Statements(false, "ELSIF", "ELSE", "END_IF");
                    // Jump rows are attributed to the IF line, not to the last body statement.
                    Location = (t.Line, t.Column);
                    if (!Is("END_IF")) Exec("CJ", end);
                    Place(next);
                } while (Accept("ELSIF"));
                if (Accept("ELSE")) Statements(false, "END_IF");
                Expect("END_IF");
                Place(end);
            }
            else if (Accept("CASE"))
            {
                simple = false;
                // The selector is lowered once into an operand, possibly a temporary held until
                // the CASE ends, and compared with = or D= according to its width.
                var selector = Infer(Expression());
                var type = Integer(selector);
                var value = Num(selector, type);
                var prefix = Bits(type) == 32 ? "D" : "";
                Expect("OF");
                var end = NewLabel();
                while (!Is("ELSE") && !Is("END_CASE"))
                {
                    Cond? match = null;
                    do
                    {
                        var low = CaseValue();
                        // A range low..high becomes value >= low AND value <= high, and
                        // comma-separated items are ORed. For example, 1, 3..5 gives (= K1) OR (>=
                        // K3 AND <= K5).
                        var item = Accept("..")
                            ? new Cond("&", "", [], new("k", prefix + ">=", [value, low]), new("k", prefix + "<=", [value, CaseValue()]))
                            : new Cond("k", prefix + "=", [value, low]);
                        match = match is null ? item : new("|", "", [], match, item);
                    } while (Accept(","));
                    Expect(":");
                    var next = NewLabel();
                    // The branch is skipped by jumping on the negated match, so comparisons flip
                    // in place (= to <>, >= to <) and AND/OR swap.
                    Jump(Negate(match), next);
                    // Body parsing stops at the next integer or '-' label, so a branch needs no
                    // terminator.
                    Statements(true, "ELSE", "END_CASE");
                    Location = (t.Line, t.Column);
                    // After a branch body, control always jumps to the end; there is no
                    // fall-through into the next branch.
                    Exec("CJ", end);
                    Place(next);
                }
                if (Accept("ELSE")) Statements(false, "END_CASE");
                Expect("END_CASE");
                Place(end);
            }
            else if (Accept("FOR"))
            {
                simple = false;
                // The loop variable must be a writable integer name; from, to and the optional by
                // are each width-checked against it.
                var variable = Target(Primary());
                var type = Integer(variable);
                Expect(":=");
                var from = Infer(Expression());
                Expect("TO");
                var to = Infer(Expression());
                var by = Accept("BY") ? Infer(Expression()) : null;
                Expect("DO");
                foreach (var item in new[] { from, to, by }.OfType<Expr>()) Unify(variable, item, item.At);
                // The start value is stored before the top label, so it runs once.
                Move(from, variable, type);
                var top = NewLabel();
                var exit = NewLabel();
                Place(top);
                // 步长为负常数时向下计数，越过终值即退出。
                var down = by is { Kind: "n" } && by.Text.StartsWith('-');
                // The test at the top jumps out once the variable has passed the end value: > for
                // counting up, < when BY is a negative literal. The to expression is lowered after
                // the top label, so it is recomputed each pass. E.g. FOR i := 1 TO 10 gives MOV K1
                // i, P0, LD> i K10, CJ P1, body, ADD i K1 i, CJ P0, P1.
                Jump(new Cond("k", Op(down ? "<" : ">", type), [variable.Dev, Num(to, type)]), exit);
                loops.Push(exit);
                Statements(false, "END_FOR");
                loops.Pop();
                Location = (t.Line, t.Column);
                // Adds BY, or K1 without it, after the body, then jumps back to re-test.
                Exec(Op("ADD", type), variable.Dev, by is null ? "K1" : Num(by, type), variable.Dev);
                Exec("CJ", top);
                Expect("END_FOR");
                Place(exit);
            }
            else if (Accept("WHILE"))
            {
                simple = false;
                var top = NewLabel();
                var exit = NewLabel();
                Place(top);
                // The condition is tested at the top; false jumps past the loop.
                JumpUnless(Expression(), exit);
                Expect("DO");
                loops.Push(exit);
                Statements(false, "END_WHILE");
                loops.Pop();
                Location = (t.Line, t.Column);
                Exec("CJ", top);
                Expect("END_WHILE");
                Place(exit);
            }
            else if (Accept("REPEAT"))
            {
                simple = false;
                var top = NewLabel();
                var exit = NewLabel();
                Place(top);
                loops.Push(exit);
                Statements(false, "UNTIL");
                loops.Pop();
                var until = Expect("UNTIL");
                // Rows of the UNTIL test are attributed to the UNTIL token.
                Location = (until.Line, until.Column);
                // The body runs first. A false UNTIL condition jumps back to the top, and a true
                // one falls through to the exit label that EXIT also targets.
                JumpUnless(Expression(), top);
                Expect("END_REPEAT");
                Place(exit);
            }
            else if (Accept("EXIT"))
            {
                if (loops.Count == 0) throw Error(t, "EXIT 只能用在 FOR、WHILE 或 REPEAT 循环内。");
                // Jumps to the innermost enclosing loop's exit label.
                Exec("CJ", loops.Peek());
            }
            else if (Accept("RETURN"))
            {
                // All RETURNs share one label, created on first use and placed at the end of the
                // program body.
                Exec("CJ", returnLabel ??= NewLabel());
            }
            else if (t.Kind == 'i' && !StReservedNames.Contains(t.Text) || t.Kind == 'i' && tokens[pos + 1].Text is "(" or ":=")
            {
                // An identifier statement is a call when '(' follows and an assignment otherwise.
                // Reserved names reach here only when directly followed by '(' or ':='; tokens[pos
                // + 1] exists because the current token is not the final 'e'.
                var name = Next();
                if (Is("(")) Call(name, Arguments());
                else
                {
                    var target = Target(Name(name));
                    Expect(":=");
                    Assign(target, Infer(Expression()));
                }
            }
            else throw Error(t, $"意外的 {(t.Kind == 'e' ? "程序结尾" : t.Text)}。");
            if (simple) Expect(";");
            else Accept(";");
            Release(mark);
        }

        /// <summary>
        /// Reads an optionally negated integer literal as a K constant, e.g. -16#10 gives K-16.
        /// </summary>
        private string CaseValue()
        {
            var negative = Accept("-");
            var t = Cur;
            if (t.Kind != 'n') throw Error(t, "CASE 分支值必须是整数常数。");
            pos++;
            return "K" + (negative ? -Integer(t) : Integer(t)).ToString(CultureInfo.InvariantCulture);
        }

        private void Assign(Expr target, Expr value)
        {
            // BOOL targets become an output coil: the value's contact tree is written, then OUT
            // target, so the target follows the condition every scan.
            if (target.Type == "BOOL")
            {
                if (!IsBool(value.Type)) throw Error(value.At, $"类型不匹配：{value.Type} 不能赋给 BOOL 变量 {target.Text}。");
                var condition = Condition(value);
                // Condition has already emitted any computation rows. Clearing on makes the next
                // Exec after this OUT start its own LD M8000 instead of running under these
                // contacts.
                on = false;
                Block(condition);
                Row("OUT", target.Dev);
                return;
            }
            // TIMER and COUNTER names cannot be assigned, and BOOL-like values cannot go into
            // numeric targets.
            if (target.Type is "TIMER" or "COUNTER" || IsBool(value.Type))
                throw Error(value.At, $"类型不匹配：{value.Type} 不能赋给 {target.Type} 变量 {target.Text}。");
            Unify(target, value, value.At);
            Move(value, target, target.Type);
        }

        /// <summary>
        /// Computes the value straight into the target when it can: x := a + b gives ADD a b x.
        /// Constants and names are copied with MOV/DMOV/DEMOV instead, e.g. x := 5 gives MOV K5 x.
        /// </summary>
        private void Move(Expr value, Expr target, string type)
        {
            var result = Num(value, type, target.Dev);
            if (result != target.Dev) Exec(Op("MOV", type), result, target.Dev);
        }

        /// <summary>
        /// The first argument is the enable condition, and the rest pair with the definition's
        /// parameters from index 1. Operand computations are emitted before the enable contacts, so
        /// they run every scan whatever the enable; the contacts and the instruction row follow.
        /// </summary>
        private void Call(Token name, List<Expr> args)
        {
            var definition = StInstructionCatalog.Find(name.Text) ?? throw Error(name, $"未定义指令 {name.Text}。");
            if (!definition.Callable) throw Error(name, $"{definition.Name}：{definition.Note}");
            var parameters = definition.Parameters;
            // 定时器/计数器线圈可多带一个设定值：OUT(EN, T0, K10)。
            var preset = definition.Name == "OUT" && args.Count == 3 && Infer(args[1]).Type is "TIMER" or "COUNTER";
            if (args.Count != parameters.Count && !preset)
                throw Error(name, $"{definition.Name} 需要 {parameters.Count} 个参数：{definition.Signature}");
            var operands = new List<string>();
            for (var i = 1; i < args.Count; i++)
            {
                var arg = Infer(args[i]);
                // An argument beyond the definition's parameters, the OUT preset, is checked as
                // ANY16.
                var parameter = i < parameters.Count ? parameters[i] : new StParameter("preset", "ANY16");
                // Address-only or writable parameters need a plain name, not an expression or
                // literal.
                if (parameter.AddressOnly || parameter.Writable)
                {
                    if (arg.Kind != "i") throw Error(arg.At, $"{definition.Name} 的参数 {parameter.Name} 必须是变量或软元件。");
                    if (parameter.Writable && !arg.Writable) throw Error(arg.At, $"{arg.Text} 不能写入。");
                }
                // BOOL parameters take contact-like values, and RST also accepts any name. ANY16
                // and ANY32 need a matching width unless the argument is flexible, and ANY32 also
                // takes REAL. Other parameter types take any name or any non-BOOL value.
                var fits = parameter.Type switch
                {
                    "BOOL" => IsBool(arg.Type) || definition.Name == "RST" && arg.Kind == "i",
                    "ANY16" => arg.Flex || Bits(NumType(arg)) == 16,
                    "ANY32" => arg.Flex || Bits(NumType(arg)) == 32 || arg.Type == "REAL",
                    _ => arg.Kind == "i" || !IsBool(arg.Type)
                };
                if (!fits) throw Error(arg.At, $"类型不匹配：{definition.Name} 的参数 {parameter.Name} 需要 {parameter.Type}，实际为 {arg.Type}。");
                // Names pass their device unchanged. An expression is lowered as INT for ANY16, as
                // DINT when flexible for ANY32, or else at its own type. E.g. D0 + 1 gives ADD D0
                // K1 into a one-word temporary for ANY16, but DADD into a two-word one for ANY32.
                operands.Add(arg.Kind == "i" ? arg.Dev
                    : Num(arg, parameter.Type == "ANY16" || arg.Flex && parameter.Type != "ANY32" ? "INT" : arg.Flex ? "DINT" : NumType(arg)));
            }
            var enable = Condition(Infer(args[0]));
            // Clearing on puts the instruction under the enable contacts and makes the next Exec
            // open a new M8000 line.
            on = false;
            Block(enable);
            Row(definition.Name, [.. operands]);
        }

        /// <summary>
        /// Jumps to label when the condition is false; the condition's computation rows come before
        /// the jump contacts.
        /// </summary>
        private void JumpUnless(Expr condition, string label) => Jump(Negate(Condition(Infer(condition))), label);
        /// <summary>
        /// Writes the condition's contacts and then CJ label, so the jump is taken when the
        /// condition holds.
        /// </summary>
        private void Jump(Cond condition, string label)
        {
            on = false;
            Block(condition);
            Row("CJ", label);
        }

        // ---- 表达式 ----

        private Expr Expression(int level = 0)
        {
            if (level == Levels.Length) return Unary();
            var left = Expression(level + 1);
            // Operators at this level fold left to right, so a - b - c is (a - b) - c; '&' is
            // stored as AND and the other operators are upper-cased.
            while (Levels[level].FirstOrDefault(Is) is { } op)
            {
                var at = Next();
                left = new Expr("b", op == "&" ? "AND" : op.ToUpperInvariant(), at) { A = left, B = Expression(level + 1) };
            }
            return left;
        }

        private Expr Unary()
        {
            // Unary minus and NOT can nest and bind tighter than every binary operator.
            if (Is("-") || Is("NOT"))
            {
                var at = Next();
                var operand = Unary();
                // 负整数常数直接折叠为 K-n。
                if (at.Text == "-" && operand.Kind == "n") return new Expr("n", "-" + operand.Text, at);
                return new Expr("u", at.Text.ToUpperInvariant(), at) { A = operand };
            }
            return Primary();
        }

        private Expr Primary()
        {
            var t = Cur;
            if (Accept("("))
            {
                var inner = Expression();
                Expect(")");
                return inner;
            }
            pos++;
            // Integer literals are normalized to decimal text, so 16#FF becomes 255 and later
            // stages parse plain decimals.
            if (t.Kind == 'n') return new Expr("n", Integer(t).ToString(CultureInfo.InvariantCulture), t);
            if (t.Kind == 'r') return new Expr("r", t.Text, t);
            if (t.Kind != 'i') throw Error(t, t.Kind == 'e' ? "表达式不完整。" : $"意外的 {t.Text}。");
            if (t.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || t.Text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return new Expr("t", t.Text.ToUpperInvariant(), t);
            // A name followed by '(' becomes a function node; Infer decides which functions are
            // allowed in expressions.
            if (Is("(")) return new Expr("f", t.Text.ToUpperInvariant(), t) { Args = Arguments() };
            return Name(t);
        }

        private List<Expr> Arguments()
        {
            Expect("(");
            var args = new List<Expr>();
            if (!Is(")"))
                do args.Add(Expression()); while (Accept(","));
            Expect(")");
            return args;
        }

        /// <summary>
        /// Removes underscores, then parses decimal text or base#digits through Convert.ToInt64,
        /// e.g. 2#1010 gives 10. An unsupported base, bad digits or overflow are all reported as an
        /// invalid integer at the token.
        /// </summary>
        private static long Integer(Token t)
        {
            var text = t.Text.Replace("_", "", StringComparison.Ordinal);
            var hash = text.IndexOf('#');
            try
            {
                return hash < 0 ? long.Parse(text, CultureInfo.InvariantCulture)
                    : Convert.ToInt64(text[(hash + 1)..], int.Parse(text[..hash], CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                throw Error(t, $"无效的整数 {t.Text}。");
            }
        }

        /// <summary>标签取其分配地址或常量值；未声明的名称只接受直接软元件和 K/H/E 常数。</summary>
        private Expr Name(Token t)
        {
            var e = new Expr("i", t.Text, t);
            if (scope.TryGetValue(t.Text, out var label))
            {
                // Declared labels take their normalized data type, and only the listed types can
                // be lowered.
                e.Type = LabelResolver.NormalizeType(label.DataType);
                if (e.Type is not ("BOOL" or "INT" or "WORD" or "DINT" or "DWORD" or "REAL" or "TIMER" or "COUNTER"))
                    throw Error(t, $"标签 {label.Name} 的类型 {label.DataType} 不能用于ST。");
                var constant = label.Constant.Trim();
                // A constant label becomes an operand. A BOOL constant of TRUE or 1 reads the
                // always-on M8000, and any other value M8001. REAL gets an E prefix and other
                // types a K prefix. A variable uses its allocated device when there is one, else
                // its declared device.
                e.Dev = label.IsConstant
                    ? e.Type switch
                    {
                        "BOOL" => constant.ToUpperInvariant() is "TRUE" or "1" ? "M8000" : "M8001",
                        "REAL" => "E" + constant,
                        _ => "K" + constant
                    }
                    : (label.AllocatedDevice.Length > 0 ? label.AllocatedDevice : label.Device).Trim().ToUpperInvariant();
                if (e.Dev.Length == 0) throw Error(t, $"标签 {label.Name} 尚未分配软元件。");
                // Constants and input X devices cannot be written.
                e.Writable = !label.IsConstant && e.Dev[0] != 'X';
                return e;
            }
            var device = t.Text.ToUpperInvariant();
            if (!LabelResolver.IsPhysicalToken(device) || device[0] is 'P' or 'N' or 'U') throw Error(t, $"未定义标签 {t.Text}。");
            e.Dev = device;
            // The device letter decides the type: a D with '.' is a bit of a word register. Other
            // word devices and K/H constants, including bit groups such as K4M0, are INT.
            e.Type = device[0] switch
            {
                'X' or 'Y' or 'M' or 'S' => "BOOL",
                'D' when device.Contains('.') => "BOOL",
                'T' => "TIMER",
                'C' => "COUNTER",
                'E' => "REAL",
                _ => "INT"
            };
            // Undeclared INT operands are flexible and adopt the other side's type, so D0 next to
            // a DINT label is used through the 32-bit D instruction.
            e.Flex = e.Type == "INT";
            // Writable unless the operand starts with X, K, H or E. A bit group is writable unless
            // it is built on X, so K4Y0 can be written but K4X0 cannot.
            e.Writable = device[0] is not ('X' or 'K' or 'H' or 'E') || BitGroup().IsMatch(device) && device[2] != 'X';
            return e;
        }

        private static Expr Target(Expr e)
        {
            if (e.Kind != "i" || !e.Writable) throw Error(e.At, $"{e.Text} 不能写入。");
            return e;
        }

        /// <summary>
        /// Timers and counters count as BOOL-like because in conditions they are read as contacts.
        /// </summary>
        private static bool IsBool(string type) => type is "BOOL" or "TIMER" or "COUNTER";
        /// <summary>
        /// Word width: 16 for INT/WORD, 32 for DINT/DWORD, 0 for REAL and everything else.
        /// </summary>
        private static int Bits(string type) => type is "INT" or "WORD" ? 16 : type is "DINT" or "DWORD" ? 32 : 0;
        /// <summary>
        /// Prefixes a mnemonic by type: Op("ADD", "DINT") is DADD and Op("&gt;", "REAL") is DE&gt;.
        /// </summary>
        private static string Op(string name, string type) => (type == "REAL" ? "DE" : Bits(type) == 32 ? "D" : "") + name;

        /// <summary>
        /// Numeric view of an operand: timers and counters read as INT, and BOOL is rejected.
        /// </summary>
        private static string NumType(Expr e) => e.Type is "TIMER" or "COUNTER" ? "INT"
            : e.Type == "BOOL" ? throw Error(e.At, $"类型不匹配：{e.Text} 为 BOOL，不能参与数值运算。") : e.Type;

        private static string Integer(Expr e) => Bits(NumType(e)) != 0 ? NumType(e)
            : throw Error(e.At, $"类型不匹配：需要整数，实际为 {e.Type}。");

        /// <summary>两侧数值类型一致（16位、32位或REAL）；Flex 一侧随另一侧。</summary>
        private static (string Type, bool Flex) Unify(Expr a, Expr b, Token at)
        {
            // Two flexible sides stay flexible and widen, e.g. INT with DINT gives DINT and any
            // REAL gives REAL. One flexible side adopts the other's type. Two fixed sides must
            // have equal width, returning the left type: INT with WORD passes, while INT with DINT
            // or REAL with INT fails.
            string ta = NumType(a), tb = NumType(b);
            if (a.Flex && b.Flex) return (ta == "REAL" || tb == "REAL" ? "REAL" : Bits(ta) == 32 || Bits(tb) == 32 ? "DINT" : "INT", true);
            if (a.Flex) return (tb, false);
            if (b.Flex || Bits(ta) == Bits(tb)) return (ta, false);
            throw Error(at, $"类型不匹配：{ta} 与 {tb}。");
        }

        private Expr Infer(Expr e)
        {
            // A node that already has a type is returned as is, so repeated Infer calls cost
            // nothing and agree.
            if (e.Type.Length > 0) return e;
            switch (e.Kind)
            {
                case "n":
                    // Literals from -32768 to 65535 fit one 16-bit word, signed or unsigned, and
                    // are INT; larger ones such as 70000 are DINT. Literals are flexible either
                    // way.
                    e.Type = long.Parse(e.Text, CultureInfo.InvariantCulture) is >= short.MinValue and <= ushort.MaxValue ? "INT" : "DINT";
                    e.Flex = true;
                    break;
                case "r": e.Type = "REAL"; break;
                case "t": e.Type = "BOOL"; break;
                case "u":
                    Infer(e.A!);
                    // NOT on a BOOL-like operand is logical; on an integer it is a same-width
                    // bitwise complement.
                    if (e.Text == "NOT") e.Type = IsBool(e.A!.Type) ? "BOOL" : Integer(e.A!);
                    else e.Type = NumType(e.A!);
                    e.Flex = e.A!.Flex && e.Type != "BOOL";
                    break;
                case "b":
                    Infer(e.A!);
                    Infer(e.B!);
                    // AND, OR and XOR on two BOOL-like operands are logical; otherwise they are
                    // bitwise word operations that need matching widths.
                    if (e.Text is "AND" or "OR" or "XOR" && IsBool(e.A!.Type) && IsBool(e.B!.Type)) { e.Type = "BOOL"; break; }
                    (e.Type, e.Flex) = Unify(e.A!, e.B!, e.At);
                    if (e.Text is "AND" or "OR" or "XOR" or "MOD" && e.Type == "REAL") throw Error(e.At, $"类型不匹配：{e.Text} 不能用于 REAL。");
                    // Comparisons yield BOOL; Condition unifies the operand type again when
                    // lowering them.
                    if (e.Text is "=" or "<>" or "<" or ">" or "<=" or ">=") { e.Type = "BOOL"; e.Flex = false; }
                    break;
                case "f":
                    if (e.Text is not ("ABS" or "INT_TO_DINT" or "DINT_TO_INT")) throw Error(e.At, $"未定义函数 {e.Text}，应用指令须作为语句调用。");
                    if (e.Args.Count != 1) throw Error(e.At, $"{e.Text} 需要 1 个参数。");
                    var arg = Infer(e.Args[0]);
                    var type = Integer(arg);
                    // Conversions check the source width unless the argument is flexible:
                    // INT_TO_DINT needs 16-bit and DINT_TO_INT needs 32-bit. ABS keeps its
                    // argument's type.
                    if (e.Text != "ABS" && !arg.Flex && Bits(type) != (e.Text == "INT_TO_DINT" ? 16 : 32))
                        throw Error(arg.At, $"类型不匹配：{e.Text} 的参数不能为 {type}。");
                    e.Type = e.Text switch { "INT_TO_DINT" => "DINT", "DINT_TO_INT" => "INT", _ => type };
                    e.Flex = e.Text == "ABS" && arg.Flex;
                    break;
                default:
                    // "i": Name 已定类型
                    break;
            }
            return e;
        }

        /// <summary>计算数值表达式为 type 类型，返回操作数；into 给出时结果可直接写入该目标。</summary>
        private string Num(Expr e, string type, string? into = null)
        {
            Infer(e);
            // Temporary size in words: 1 for 16-bit types, 2 for 32-bit types and REAL.
            var width = Bits(type) == 16 ? 1 : 2;
            switch (e.Kind)
            {
                case "n":
                    // 16-bit contexts accept -32768..65535; in REAL context the literal gets an E
                    // prefix, so 5 becomes E5.
                    if (Bits(type) == 16 && long.Parse(e.Text, CultureInfo.InvariantCulture) is < short.MinValue or > ushort.MaxValue)
                        throw Error(e.At, $"常数 {e.Text} 超出 {type} 范围。");
                    return (type == "REAL" ? "E" : "K") + e.Text;
                case "r": return "E" + e.Text;
                case "i":
                    NumType(e);
                    // A flexible K constant in REAL context is rewritten as E, e.g. K10 becomes
                    // E10; bit groups like K4M0 are devices and stay unchanged.
                    return type == "REAL" && e.Flex && e.Dev[0] == 'K' && !BitGroup().IsMatch(e.Dev) ? "E" + e.Dev[1..] : e.Dev;
                case "u":
                {
                    // Negation is computed as 0 - a with SUB/DSUB/DESUB, and NOT as CML. The
                    // result goes into into when given, else into a temporary.
                    var a = Num(e.A!, type);
                    var d = into ?? Temp('D', width);
                    if (e.Text == "NOT") Exec(Op("CML", type), a, d);
                    else Exec(Op("SUB", type), type == "REAL" ? "E0" : "K0", a, d);
                    return d;
                }
                case "b":
                {
                    // Operands are lowered first, so inner expressions emit their rows before this
                    // node's instruction.
                    var a = Num(e.A!, type);
                    var b = Num(e.B!, type);
                    var name = e.Text switch { "+" => "ADD", "-" => "SUB", "*" => "MUL", "/" or "MOD" => "DIV", "AND" => "WAND", "OR" => "WOR", "XOR" => "WXOR", _ => throw Error(e.At, $"类型不匹配：{e.Text} 的结果为 BOOL。") };
                    // 整数乘除的结果占两倍宽度（商与余数）。
                    var wide = name is "MUL" or "DIV" && type != "REAL";
                    // Integer MUL/DIV need a destination twice the operand width, so they never
                    // write into the caller's target and take a double-size temporary instead.
                    var d = into is not null && !wide ? into : Temp('D', wide ? width * 2 : width);
                    Exec(Op(name, type), a, b, d);
                    // MOD returns the remainder, which sits width words after the quotient: DIV
                    // into D100 leaves it at D101, and DDIV into D100 at D102. Every other
                    // operator returns d itself.
                    return e.Text == "MOD" ? "D" + (int.Parse(d.AsSpan(1), CultureInfo.InvariantCulture) + width).ToString(CultureInfo.InvariantCulture) : d;
                }
                default:
                {
                    var arg = e.Args[0];
                    // A constant is folded by truncating to 16 bits, so 70000 becomes K4464;
                    // otherwise the 32-bit operand's first register is used as the INT.
                    if (e.Text == "DINT_TO_INT") return Num(arg, "DINT") is var low && low[0] == 'K' ? "K" + (short)long.Parse(low.AsSpan(1), CultureInfo.InvariantCulture) : low;
                    if (e.Text == "INT_TO_DINT")
                    {
                        var value = Num(arg, "INT");
                        // A constant needs no widening.
                        if (value[0] == 'K') return value;
                        // 乘 K1 得到带符号扩展的32位结果。
                        var wideResult = Temp('D', 2);
                        Exec("MUL", value, "K1", wideResult);
                        return wideResult;
                    }
                    // ABS copies into the destination, then LD< d K0 (LDD< for 32-bit) guards NEG
                    // so only negative values are negated. E.g. ABS(D0) gives MOV D0 D100, LD<
                    // D100 K0, NEG D100.
                    var source = Num(arg, type);
                    var d = into ?? Temp('D', width);
                    if (source != d) Exec(Op("MOV", type), source, d);
                    var prefix = Bits(type) == 32 ? "D" : "";
                    Row("LD" + prefix + "<", d, "K0");
                    Row(Op("NEG", type), d);
                    // NEG sits under the comparison contact, so the open M8000 line must be closed
                    // before further Exec rows.
                    on = false;
                    return d;
                }
            }
        }

        // ---- 条件 ----

        /// <summary>把BOOL表达式化为触点树；比较所需的运算先行输出，触点序列随后由 Block 写出。</summary>
        private Cond Condition(Expr e)
        {
            Infer(e);
            if (!IsBool(e.Type)) throw Error(e.At, $"类型不匹配：条件需要 BOOL，实际为 {e.Type}。");
            switch (e.Kind)
            {
                // Constant TRUE and FALSE read the always-on M8000 or the always-off M8001.
                case "t": return new("c", "", [e.Text == "TRUE" ? "M8000" : "M8001"]);
                // A name becomes a contact on its device, including timer and counter contacts and
                // word bits like D10.3.
                case "i": return new("c", "", [e.Dev]);
                case "u": return Negate(Condition(e.A!));
            }
            // XOR has no contact form, so a XOR b expands to (a AND NOT b) OR (NOT a AND b).
            if (e.Text is "AND" or "OR" or "XOR")
            {
                var l = Condition(e.A!);
                var r = Condition(e.B!);
                return e.Text switch
                {
                    "AND" => new("&", "", [], l, r),
                    "OR" => new("|", "", [], l, r),
                    _ => new("|", "", [], new("&", "", [], l, Negate(r)), new("&", "", [], Negate(l), r))
                };
            }
            var (type, _) = Unify(e.A!, e.B!, e.At);
            // Comparison operands are lowered before the contacts are written, so their arithmetic
            // rows come first. An integer comparison becomes a single comparison contact such as
            // D>= a b.
            var a = Num(e.A!, type);
            var b = Num(e.B!, type);
            if (type != "REAL") return new("k", Op(e.Text, type), [a, b]);
            // REAL 比较用 DECMP：m 为 >，m+1 为 =，m+2 为 <。
            var m = Temp('M', 3);
            Exec("DECMP", a, b, m);
            string Bit(int offset) => "M" + (int.Parse(m.AsSpan(1), CultureInfo.InvariantCulture) + offset).ToString(CultureInfo.InvariantCulture);
            // <>, >= and <= use a normally closed contact on the opposite bit: <> is not =, >= is
            // not <, and <= is not >.
            return e.Text switch
            {
                ">" => new("c", "", [Bit(0)]),
                "=" => new("c", "", [Bit(1)]),
                "<" => new("c", "", [Bit(2)]),
                "<>" => new("c", "I", [Bit(1)]),
                ">=" => new("c", "I", [Bit(2)]),
                _ => new("c", "I", [Bit(0)])
            };
        }

        /// <summary>
        /// Negates without emitting rows. A contact toggles between normally open and normally
        /// closed. A comparison swaps to its complement and keeps the D prefix, so D&lt; becomes
        /// D&gt;= and &lt;= becomes &gt;. AND and OR swap with negated children.
        /// </summary>
        private static Cond Negate(Cond c) => c.Kind switch
        {
            "c" => c with { Mn = c.Mn == "" ? "I" : "" },
            "k" => c with
            {
                Mn = (c.Mn.StartsWith('D') ? "D" : "") + c.Mn.TrimStart('D') switch
                {
                    "=" => "<>", "<>" => "=", "<" => ">=", ">=" => "<", ">" => "<=", _ => ">"
                }
            },
            "&" => new("|", "", [], Negate(c.L!), Negate(c.R!)),
            _ => new("&", "", [], Negate(c.L!), Negate(c.R!))
        };

        /// <summary>
        /// Writes a contact tree as an instruction-list block: the leftmost leaf opens it with LD
        /// and the rest is joined to it.
        /// </summary>
        private void Block(Cond c)
        {
            if (c.Kind is "&" or "|")
            {
                Block(c.L!);
                Join(c.R!, c.Kind);
            }
            else Leaf("LD", c);
        }

        /// <summary>
        /// Adds c to the open block. A leaf joins with AND or OR, a same-kind subtree is flattened,
        /// and an other-kind subtree is built as its own LD block, then merged with ANB or ORB.
        /// E.g. a AND (b OR c) gives LD a, LD b, OR c, ANB, while (a OR b) AND c gives LD a, OR b,
        /// AND c.
        /// </summary>
        private void Join(Cond c, string kind)
        {
            if (c.Kind is "c" or "k") Leaf(kind == "&" ? "AND" : "OR", c);
            else if (c.Kind == kind) { Join(c.L!, kind); Join(c.R!, kind); }
            else { Block(c); Row(kind == "&" ? "ANB" : "ORB"); }
        }

        private void Leaf(string prefix, Cond c) =>
            Row(c.Kind == "c" && prefix == "AND" && c.Mn == "I" ? "ANI" : prefix + c.Mn, c.Ops);
    }
}
