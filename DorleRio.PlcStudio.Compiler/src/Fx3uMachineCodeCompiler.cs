/*
 * Turns a list of seven-column instruction rows into a little-endian FX3U program image, one
 * 16-bit word per step. Compile normalises each row to trimmed upper-case text and hands it to
 * Encode, which appends the row's words to a shared list or returns an error. Compile then checks
 * that the row started at its own step number and produced exactly the word count
 * FxProgramStepRules gives for it. Any diagnostic suppresses the image; otherwise the word list is
 * flattened into bytes. A SHA-256 hash of the rows is returned in both cases.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DorleRio.PlcStudio.Ladder;
using static DorleRio.PlcStudio.Compiler.Fx3uMachineCodeFormat;

namespace DorleRio.PlcStudio.Compiler;

/// <summary>
/// 把七列 CSV 指令行编译为 FX3U 程序存储器字流：每步一个小端 16 位字，恰好结束于 END（0x000F），
/// 最多 64,000 字节；每行的字数等于其步长，行的步号即字偏移。
/// </summary>
public static class Fx3uMachineCodeCompiler
{
    public const string TargetDescriptor = "FX3U";
    public const string InstructionSet = "DorleRio.FX3U";
    /// <summary>
    /// 64,000 bytes is 32,000 two-byte words; the limit is checked once all rows are encoded.
    /// </summary>
    public const int MaxProgramBytes = 64_000;

    /// <summary>
    /// Falls back to a fixed version string when the assembly carries no version.
    /// </summary>
    public static string CompilerVersion { get; } =
        typeof(Fx3uMachineCodeCompiler).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

    public static CompilationResult Compile(IReadOnlyList<MitsubishiCsvInstructionRow> rows, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var diagnostics = new List<CompilerDiagnostic>();
        var words = new List<ushort>();
        var ended = false;
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            string mnemonic = row.Mnemonic.Trim().ToUpperInvariant();
            // Blank operand cells are dropped, so a row with X0 and two empty cells is encoded as
            // a one-operand instruction.
            string[] operands = row.Operands.Select(value => value.Trim().ToUpperInvariant()).Where(value => value.Length > 0).ToArray();
            string text = string.Join(' ', [mnemonic, .. operands]);
            // Only the first row after END is reported, and the loop stops there.
            if (ended)
            {
                diagnostics.Add(Error("FX3005", $"步 {row.Step}：END 之后不能再有指令（{text}）。"));
                break;
            }

            // Step numbers are checked only while no error has been recorded, because a failed row
            // leaves no words and every later row would otherwise be reported as shifted too.
            if (diagnostics.Count == 0 && row.Step != words.Count)
                diagnostics.Add(Error("FX3004", $"步 {row.Step}：{text} 的步号与编码位置 {words.Count} 不一致。"));
            int start = words.Count;
            var (code, message) = Encode(mnemonic, operands, words);
            if (message is not null)
            {
                // Encode may have appended some words before failing; removing them keeps the list
                // holding only the words of rows that encoded.
                words.RemoveRange(start, words.Count - start);
                diagnostics.Add(Error(code, $"步 {row.Step}：{text}：{message}"));
                continue;
            }

            // 每行的字数须与步长规则一致，否则 CSV 步号与机器码地址会错开。
            int? length = FxProgramStepRules.GetLength(mnemonic, operands);
            // A null length, for a mnemonic the step rules do not define, never equals the written
            // count, so such rows are reported here even when they encoded.
            if (length != words.Count - start)
                diagnostics.Add(Error("FX3004", $"步 {row.Step}：{text} 编码为 {words.Count - start} 字，步长规则为 {length?.ToString() ?? "未定义"}。"));
            // END counts only on a row that encoded; an END row that failed leaves ended false.
            ended = mnemonic == "END";
        }

        // A missing END is reported only when nothing else failed.
        if (!ended && diagnostics.Count == 0)
            diagnostics.Add(Error("FX3006", "程序缺少 END。"));
        // The size limit is checked whatever other errors were found.
        if (words.Count * 2 > MaxProgramBytes)
            diagnostics.Add(Error("FX3007", $"程序 {words.Count * 2} 字节，超过 {MaxProgramBytes} 字节上限。"));
        // Hashed even when compilation fails, so a failed result still identifies its input.
        string hash = Hash(rows);
        if (diagnostics.Count > 0)
            return new CompilationResult(diagnostics, null, hash);

        var image = new byte[words.Count * 2];
        for (int i = 0; i < words.Count; i++)
        {
            // Low byte first: END, 0x000F, becomes the bytes 0F 00.
            image[i * 2] = (byte)words[i];
            image[i * 2 + 1] = (byte)(words[i] >> 8);
        }

        return new CompilationResult(diagnostics, image, hash, TargetDescriptor, InstructionSet, CompilerVersion);
    }

    private static CompilerDiagnostic Error(string code, string message) => new(code, DiagnosticSeverity.Error, message);

    /// <summary>
    /// 输入行（步号、指令、操作数）的 SHA-256，注释与行间声明不计入。
    /// </summary>
    private static string Hash(IReadOnlyList<MitsubishiCsvInstructionRow> rows)
    {
        // Each row adds its step, mnemonic and operands, separated by tabs and ended by a newline;
        // unlike Compile, empty operand cells are kept here, so they still change the hash.
        var text = new StringBuilder();
        foreach (var row in rows)
            text.Append(row.Step).Append('\t').Append(row.Mnemonic.Trim().ToUpperInvariant()).Append('\t')
                .AppendJoin(' ', row.Operands.Select(value => value.Trim().ToUpperInvariant())).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static (string Code, string? Message) Encode(string mnemonic, string[] operands, List<ushort> words)
    {
        // Some branches return this code together with a null message on success; Compile looks
        // only at the message, so a null message means success whatever the code.
        const string Operand = "FX3003";
        // A trailing P marks the pulse form: CJP gives CJ, while a bare P stays P.
        string baseName = mnemonic.Length > 1 && mnemonic.EndsWith('P') ? mnemonic[..^1] : mnemonic;
        bool resolved = TryResolveFunction(mnemonic, out var function, out bool isDouble, out bool pulse);
        // 步长规则把 INT 记作 DINT（9 步），故按 32 位形式编码。
        if (resolved && function.Name == "INT") isDouble = true;
        // A mnemonic is refused if its raw, pulse-stripped, resolved or resolved 32-bit name is in
        // the unsupported table; empty candidates are skipped.
        foreach (var name in new[] { mnemonic, baseName, resolved ? function.Name : "", resolved ? "D" + function.Name : "" })
        {
            if (name.Length > 0 && Fx3uGeneralMachineCodeRules.Unsupported.TryGetValue(name, out var reason))
                return ("FX3002", "不支持该指令：" + reason);
        }

        if (operands.Length == 0)
        {
            // When no entry matches, FirstOrDefault yields a default item whose Value is null,
            // which the next check detects.
            var single = SingleWords.FirstOrDefault(item => item.Value == mnemonic);
            if (single.Value is not null)
            {
                words.Add(single.Key);
                return ("", null);
            }

            if (mnemonic == "WDTP")
            {
                words.Add(0x101E);
                return ("", null);
            }

            // Pointer labels P0 to P4095 take one word up to P127 and two words above that; for
            // example, P300 (0x12C) gives 0xB12C, then Padding | 0x01.
            if (mnemonic.Length is >= 2 and <= 5 && mnemonic[0] == 'P' && mnemonic[1..].All(char.IsAsciiDigit))
            {
                int pointer = int.Parse(mnemonic[1..], CultureInfo.InvariantCulture);
                if (pointer > 4095) return (Operand, "指针标签超出 P4095");
                if (pointer <= 127) words.Add((ushort)(0xB000 | pointer));
                else
                {
                    words.Add((ushort)(0xB100 | (pointer & 0xFF)));
                    words.Add((ushort)(Padding | (pointer >> 8)));
                }

                return ("", null);
            }

            // Interrupt pointers need exactly three digits and add the number to 0xB800, so I001
            // gives 0xB801.
            if (mnemonic.Length == 4 && mnemonic[0] == 'I' && mnemonic[1..].All(char.IsAsciiDigit))
            {
                int pointer = int.Parse(mnemonic[1..], CultureInfo.InvariantCulture);
                if (pointer > 899) return (Operand, "中断指针超出 I899");
                words.Add((ushort)(0xB800 + pointer));
                return ("", null);
            }
        }

        int contact = Array.IndexOf(Contacts, mnemonic);
        int coil = Array.IndexOf(Coils, mnemonic);
        // Contacts at index 0 and 1 do not enter this one-operand bit path on their own.
        if (operands.Length == 1 && (contact >= 2 || coil >= 0 || mnemonic is "PLS" or "PLF"))
        {
            if (!TryParseDevice(operands[0], out var device))
                return (Operand, "无法识别的软元件");
            // RST on a D or R word device writes the RST word, then the device as an address
            // operand, plus one Padding word when the device is indexed.
            if (mnemonic == "RST" && device.Kind is 'D' or 'R')
            {
                words.Add(RstWord);
                string? error = TryEncodeValue(operands[0], false, true, words);
                if (error is null && device.Indexed) words.Add(Padding);
                return (Operand, error);
            }

            // && binds tighter than ||, so the device is refused when neither bit encoding accepts
            // it, or when it is a D or R word device.
            if (BitRaw(device) < 0 && SingleBitWord(device) < 0 || device.Kind is 'D' or 'R')
                return (Operand, "位软元件超出范围");
            bool edge = contact >= 10;
            int raw = BitRaw(device);
            // Short form: a plain contact on an unindexed device with a raw number up to 0x0FFF
            // fits in one word, so contact index 2 with raw 0x005 gives 0x2005. Edge contacts
            // (index 10 and up) always take the long form.
            if (contact >= 2 && !edge && !device.Indexed && raw is >= 0 and <= 0x0FFF)
            {
                words.Add((ushort)((contact << 12) | raw));
                return ("", null);
            }

            // Timer and counter coils are left to the two-operand OUT branch below, which also
            // encodes the preset.
            if (coil >= 0 && mnemonic != "RST" && device.Kind is 'T' or 'C')
                return (Operand, "定时器/计数器线圈需要设定值");
            if (coil >= 0 && device.Kind is 'X')
                return (Operand, "输入 X 不能作为线圈");
            if (mnemonic is "PLS" or "PLF" && device.Kind is not ('M' or 'Y'))
                return (Operand, "PLS/PLF 只能用于 Y 或 M");
            if (coil >= 0 && device.Kind is 'Y' or 'M' && !device.Indexed && raw is >= 0 and <= 0x0FFF)
            {
                // The short coil form puts 0xC plus the coil index in the top four bits, so coil
                // index 0 on raw 0x010 gives 0xC010.
                words.Add((ushort)((0xC + coil) << 12 | raw));
                return ("", null);
            }

            // Long form: an opcode word, then the device as one single-bit word or, failing that,
            // as packed bit words.
            words.Add(mnemonic switch
            {
                "PLS" => Pls,
                "PLF" => Plf,
                "RST" when device.Kind is 'T' or 'C' => RstTimerCounter,
                _ when coil >= 0 => (ushort)(0x0002 + coil),
                _ => (ushort)(0x01C0 + contact),
            });
            int singleWord = SingleBitWord(device);
            if (singleWord >= 0) words.Add((ushort)singleWord);
            else if (!TryPackedBit(device, words)) return (Operand, "位软元件超出范围");
            return ("", null);
        }

        if (mnemonic == "OUT" && operands.Length == 2 && TryParseDevice(operands[0], out var timer) && timer.Kind is 'T' or 'C')
        {
            bool counter = timer.Kind == 'C';
            // Timers go up to T511 and counters up to C255.
            if (timer.Number > (counter ? 255 : 511)) return (Operand, "定时器/计数器编号超出范围");
            if (!(operands[1][0] is 'K' or 'H' || TryParseDevice(operands[1], out var preset) && preset.Kind is 'D' or 'R' or 'T' or 'C'))
                return (Operand, "设定值须为 K/H 常数或 D、R、T、C");
            // Unindexed counters use 0x0E00 | n, timers below 256 use 0x0600 | n, and higher
            // timers use 0x0700 | (n - 256), so T300 gives 0x072C.
            if (timer.Indexed)
            {
                words.Add((ushort)((counter ? 0x0C00 : 0x0400) | timer.Number));
                // The index word has 0x80 in its high byte for V and 0x82 otherwise, and sets the
                // bit of the index number in its low byte.
                words.Add((ushort)(((timer.Index == 'V' ? 0x80 : 0x82) << 8) | (1 << timer.IndexNumber)));
            }
            else
                words.Add((ushort)(counter ? 0x0E00 | timer.Number : timer.Number < 256 ? 0x0600 | timer.Number : 0x0700 | (timer.Number - 256)));
            // Counters from C200 up get a 32-bit preset; all others get 16 bits.
            return (Operand, TryEncodeValue(operands[1], counter && timer.Number >= 200, false, words));
        }

        if (mnemonic is "MC" or "MCR" && operands.Length == (mnemonic == "MC" ? 2 : 1))
        {
            // The nesting level N0 to N7 is stored as its digit in a Padding word; MC then adds
            // its Y or M control bit, while MCR ends there.
            if (operands[0] is not { Length: 2 } nesting || nesting[0] != 'N' || nesting[1] is < '0' or > '7')
                return (Operand, "嵌套层须为 N0..N7");
            words.Add(mnemonic == "MC" ? Mc : Mcr);
            words.Add((ushort)(Padding | (nesting[1] - '0')));
            if (mnemonic == "MCR") return ("", null);
            if (!TryParseDevice(operands[1], out var control) || control.Kind is not ('M' or 'Y'))
                return (Operand, "MC 的操作数须为 Y 或 M");
            int singleWord = SingleBitWord(control);
            if (singleWord >= 0) words.Add((ushort)singleWord);
            else if (!TryPackedBit(control, words)) return (Operand, "位软元件超出范围");
            return ("", null);
        }

        if (mnemonic == "STL" && operands.Length == 1)
        {
            // STL accepts unindexed S0 to S1023 in one word, so S20 gives 0xF014.
            if (!TryParseDevice(operands[0], out var state) || state.Kind != 'S' || state.Indexed || state.Number > 1023)
                return (Operand, "STL 只支持 S0..S1023");
            words.Add((ushort)(0xF000 | state.Number));
            return ("", null);
        }

        if (baseName is "CJ" or "CALL" && operands.Length == 1)
        {
            if (operands[0].Length < 2 || operands[0][0] != 'P' || !operands[0][1..].All(char.IsAsciiDigit)
                || !int.TryParse(operands[0][1..], CultureInfo.InvariantCulture, out int pointer) || pointer > 4095)
                return (Operand, "需要 P0..P4095 指针");
            // The pulse forms CJP and CALLP add 0x1000 to the opcode.
            words.Add((ushort)((baseName == "CJ" ? Cj : Call) | (mnemonic != baseName ? 0x1000 : 0)));
            // The pointer is stored doubled and split in two: P10 gives 20, so 0x8814, then
            // Padding | 0; P200 gives 400 (0x190), so 0x8890, then Padding | 0x01.
            words.Add((ushort)(0x8800 | ((pointer * 2) & 0xFF)));
            words.Add((ushort)(Padding | (pointer * 2 >> 8)));
            return ("", null);
        }

        if (mnemonic == "FOR" && operands.Length == 1)
        {
            words.Add(For);
            return (Operand, TryEncodeValue(operands[0], false, false, words));
        }

        if (operands.Length == 2 && LadderOperand.TryComparisonMnemonic(mnemonic, out string prefix, out int bits, out string op))
        {
            // The opcode is 0x01D0, plus 0x10 per prefix position, plus 2 per operator position,
            // plus 1 for 32 bits; prefix 1 with operator 2 in 32 bits gives 0x01E5.
            words.Add((ushort)(0x01D0 + 0x10 * Array.IndexOf(ComparePrefixes, prefix) + 2 * Array.IndexOf(CompareOperators, op) + (bits == 32 ? 1 : 0)));
            // The second operand is encoded only when the first succeeds.
            return (Operand, TryEncodeValue(operands[0], bits == 32, false, words) ?? TryEncodeValue(operands[1], bits == 32, false, words));
        }

        // Only resolved functions numbered 10 and above reach the general encoder below.
        if (!resolved || function.Fnc < 10)
            return ("FX3001", "未知指令或操作数个数不符");
        if (operands.Length != function.OperandCount)
            return (Operand, $"需要 {function.OperandCount} 个操作数");
        // For example, function number 12 in 32-bit pulse form gives 0x10 + 24 + 1 = 0x29, and
        // with 0x1000 the opcode is 0x1029.
        ushort opcode = (ushort)((0x10 + 2 * function.Fnc + (isDouble ? 1 : 0)) | (pulse ? 0x1000 : 0));
        // 32 位形式没有自己的规则时按 16 位形式的操作数种类检查。
        if (!Fx3uGeneralMachineCodeRules.ByOpcode.TryGetValue((ushort)(opcode & 0x0FFF), out var rule))
            Fx3uGeneralMachineCodeRules.ByOpcode.TryGetValue((ushort)(opcode & 0x0FFE), out rule);
        words.Add(opcode);
        for (int i = 0; i < operands.Length; i++)
        {
            // The rule's form is used when the rule covers this operand. Otherwise, bit-operand
            // functions accept a bit or a value, the last operand of a destination function is an
            // address, and everything else is a 16-bit value.
            var form = rule is not null && i < rule.Operands.Length ? rule.Operands[i]
                : BitOperandFunctions.Contains(function.Name) ? Fx3uGeneralMachineCodeRules.Form.BitOrValue2
                : DestinationFunctions.Contains(function.Name) && i == operands.Length - 1 ? Fx3uGeneralMachineCodeRules.Form.Address2
                : Fx3uGeneralMachineCodeRules.Form.Value2;
            if (TryParseDevice(operands[i], out var bit) && bit.IsBit)
            {
                // A bit device is refused where only a value fits, and for a function without a
                // rule unless that function takes bit operands.
                if (form is Fx3uGeneralMachineCodeRules.Form.Value2 or Fx3uGeneralMachineCodeRules.Form.Value4
                    || rule is null && !BitOperandFunctions.Contains(function.Name))
                    return (Operand, $"第 {i + 1} 个操作数须为字软元件或常数");
                if (!TryPackedBit(bit, words)) return (Operand, "位软元件超出范围");
                // In 32-bit form the packed bit operand is followed by two Padding words.
                if (isDouble) { words.Add(Padding); words.Add(Padding); }
                continue;
            }

            // The address flag is set only for the Address2 form.
            string? error = TryEncodeValue(operands[i], isDouble, form == Fx3uGeneralMachineCodeRules.Form.Address2, words);
            if (error is not null) return (Operand, $"第 {i + 1} 个操作数{error}");
        }

        return ("", null);
    }
}
