/*
 * Decodes FX3U program memory into instruction rows. Decode turns the byte span into little-endian
 * 16-bit words, then repeatedly asks TryDecode to recognise the word at the current step, records
 * a row with that step number, and advances by the number of words the instruction used. TryDecode
 * tries its word patterns in a fixed order: single-word opcodes, pointers and interrupt labels,
 * timer and counter coils, basic contacts and coils, extended bit instructions, word RST, master
 * control, STL, jumps, FOR, comparison contacts, and finally application instructions. It reads
 * operands through the readers in Fx3uMachineCodeFormat. Decoding stops at the first END word,
 * which fixes the active byte count and the image slice; an unrecognised word, or running out of
 * words before END, yields a failure result carrying one error diagnostic.
 */
using System.Buffers.Binary;
using DorleRio.PlcStudio.Ladder;
using static DorleRio.PlcStudio.Compiler.Fx3uMachineCodeFormat;

namespace DorleRio.PlcStudio.Compiler;

/// <summary>
/// CanonicalProgramImage is the logic stream through END; a re-compile of Instructions must equal it
/// byte for byte for the read program to be trusted.
/// </summary>
public sealed record Fx3uMachineCodeDecodeResult(
    bool Succeeded,
    IReadOnlyList<CompilerDiagnostic> Diagnostics,
    IReadOnlyList<MitsubishiCsvInstructionRow> Instructions,
    int ActiveByteCount,
    int EndStep,
    ReadOnlyMemory<byte>? CanonicalProgramImage,
    string CsvContent);

/// <summary>
/// 把 FX3U 程序存储器字流（小端 16 位字）还原为七列 CSV 指令行，读到 END 为止；END 之后的内容忽略。
/// </summary>
public static class Fx3uMachineCodeDecoder
{
    /// <summary>
    /// An odd trailing byte is dropped by the integer division. The step column is the word index,
    /// not the row index, so multi-word instructions leave gaps: MOV K1 D0 at step 0 uses 5 words
    /// and the next row is at step 5.
    /// </summary>
    public static Fx3uMachineCodeDecodeResult Decode(ReadOnlySpan<byte> logic, string programName, CancellationToken token = default)
    {
        var words = new ushort[logic.Length / 2];
        for (int i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt16LittleEndian(logic[(i * 2)..]);

        var rows = new List<MitsubishiCsvInstructionRow>();
        int pos = 0;
        while (pos < words.Length)
        {
            // Cancellation is checked once per instruction, so a long scan can be stopped between
            // rows.
            token.ThrowIfCancellationRequested();
            // Any unrecognised step aborts the whole decode, and the rows collected so far are
            // discarded.
            if (!TryDecode(words, pos, out string mnemonic, out string[] operands, out int consumed))
                return Failure("FX4001", $"步 {pos} 的机器码 0x{words[pos]:X4} 无法识别，程序未解析。");
            rows.Add(new MitsubishiCsvInstructionRow(pos, string.Empty, mnemonic, Array.AsReadOnly(operands), string.Empty));
            // This compares the raw word with 0x000F; TryDecode has already named it END through
            // SingleWords.
            if (words[pos] == End)
            {
                // The active length counts the END word itself, so END at step 10 gives 22 bytes,
                // and that prefix becomes the canonical image.
                int active = (pos + 1) * 2;
                return new Fx3uMachineCodeDecodeResult(true, [], rows.AsReadOnly(), active, pos,
                    logic[..active].ToArray(), MitsubishiSevenColumnCsvExporter.WriteRows(rows, programName));
            }

            // Skipping consumed words keeps operand words from being decoded as instructions.
            pos += consumed;
        }

        // Reached for empty input or when no END appears before the words run out.
        return Failure("FX4002", "程序缺少 END。");
    }

    /// <summary>
    /// A failure carries no rows, no image and an empty CSV, with EndStep -1 and zero active bytes.
    /// </summary>
    private static Fx3uMachineCodeDecodeResult Failure(string code, string message) =>
        new(false, [new CompilerDiagnostic(code, DiagnosticSeverity.Error, message)], [], 0, -1, null, string.Empty);

    /// <summary>
    /// The first matching check wins, so earlier patterns shadow later ranges. For example, 0x000F
    /// is taken by SingleWords before any type-nibble test sees it. consumed defaults to 1 for the
    /// operand-less forms.
    /// </summary>
    private static bool TryDecode(ushort[] words, int pos, out string mnemonic, out string[] operands, out int consumed)
    {
        ushort word = words[pos];
        mnemonic = string.Empty;
        operands = [];
        consumed = 1;
        // For 0x2405 this gives high 0x24, type 2 and payload 0x405.
        int high = word >> 8, type = word >> 12, payload = word & 0x0FFF;
        // 0x0FF8..0x0FFD 与 0x07FF 是 ANB..INV 与 RET 的另一种写法。
        if (SingleWords.TryGetValue(word, out var single) || word is >= 0x0FF8 and <= 0x0FFD or 0x07FF && SingleWords.TryGetValue((ushort)(word | 0xF000), out single))
        {
            mnemonic = single;
            return true;
        }

        // 0x8000 is the same value as the Padding constant.
        if (word is 0x0000 or 0x8000 or 0xFFFF)
        {
            mnemonic = "NOP";
            return true;
        }

        if (word == 0x101E)
        {
            mnemonic = "WDTP";
            return true;
        }

        // STL with the state number in the low 12 bits, e.g. 0xF00A is STL S10; 0xFFF8..0xFFFD
        // were already taken as SingleWords.
        if (type == 0xF && payload <= 0x3FF)
            return Named("STL", ["S" + payload], 1, out mnemonic, out operands, out consumed);
        // One-word pointer label P0..P255 taken from the low byte.
        if (high == 0xB0)
            return Named("P" + (word & 0xFF), [], 1, out mnemonic, out operands, out consumed);
        // Two-word pointer: the next word's low byte supplies bits 8 and up, masked to 12 bits, so
        // 0xB12C followed by 0x8001 gives P300. Without a following word the check falls through.
        if (high is 0xB1 or 0xB2 && pos + 1 < words.Length)
            return Named("P" + ((((words[pos + 1] & 0xFF) << 8) | (word & 0xFF)) & 0x0FFF), [], 2, out mnemonic, out operands, out consumed);
        // Interrupt pointer numbered by offset from 0xB800, e.g. 0xB864 is I100.
        if (word is >= 0xB800 and <= 0xBB83)
            return Named($"I{word - 0xB800:D3}", [], 1, out mnemonic, out operands, out consumed);

        // 定时器/计数器线圈：0x06/0x07 为 T，0x0E 为 C；变址形式 0x04/0x05 为 T、0x0C 为 C，后随变址字。
        if (high is 0x04 or 0x05 or 0x06 or 0x07 or 0x0C or 0x0E)
        {
            bool counter = high is 0x0C or 0x0E, indexed = high is 0x04 or 0x05 or 0x0C;
            // Indexed timers take nine bits of the word; high byte 0x07 adds 256, so 0x0705 is
            // T261. Counters use the low byte.
            int number = high is 0x04 or 0x05 ? word & 0x1FF : high == 0x07 ? 256 + (word & 0xFF) : word & 0xFF;
            string name = (counter ? "C" : "T") + number;
            int at = pos + 1;
            if (indexed)
            {
                // The index word has high byte 0x80 for V or 0x82 for Z, and a low byte with
                // exactly one bit set; that bit's position is the register number, so 0x8008 is
                // V3.
                if (at >= words.Length || (words[at] >> 8) is not (0x80 or 0x82) || !int.IsPow2(words[at] & 0xFF)) return false;
                name += ((words[at] >> 8) == 0x80 ? "V" : "Z") + int.Log2(words[at] & 0xFF);
                at++;
            }

            // Counters C200 and up take a 32-bit preset (4 words), others 2; consumed spans from
            // the opcode through the preset, e.g. C5 with K10 gives 3 words.
            bool wide = counter && number >= 200;
            if (!TryReadValue(words, at, wide, out var preset)) return false;
            return Named("OUT", [name, preset], at - pos + (wide ? 4 : 2), out mnemonic, out operands, out consumed);
        }

        // Basic contact or coil with the bit number in the payload: 0x2405 is LD X5, because 1029
        // − 1024 = 5. Types C..E select OUT, SET or RST.
        if (type is >= 2 and <= 7 or >= 0xC and <= 0xE)
        {
            if (!TryBitFromRaw(payload, out var bit)) return false;
            return Named(type <= 7 ? Contacts[type] : Coils[type - 0xC], [Name(bit)], 1, out mnemonic, out operands, out consumed);
        }

        // Extended opcodes take a separate operand; the coil ranges repeat OUT/SET/RST through the
        // modulo. Empty Contacts slots 8 and 9 give an empty name, which the Length test below
        // treats as no match.
        string? bitInstruction = word switch
        {
            >= 0x01C2 and <= 0x01CF => Contacts[word - 0x01C0],
            >= 0x03C2 and <= 0x03CF => Contacts[word - 0x03C0],
            >= 0x0002 and <= 0x0007 => Coils[(word - 2) % 3],
            >= 0x0202 and <= 0x0207 => Coils[(word - 0x0202) % 3],
            Pls or 0x0208 => "PLS",
            Plf or 0x0209 => "PLF",
            RstTimerCounter or 0x020C => "RST",
            _ => null,
        };
        if (bitInstruction is { Length: > 0 })
        {
            // The operand is either a two-word packed bit or a one-word extended bit, and size
            // says which.
            if (!TryReadBitOperand(words, pos + 1, out var bit, out int size)) return false;
            return Named(bitInstruction, [Name(bit)], 1 + size, out mnemonic, out operands, out consumed);
        }

        if (word is RstWord or 0x020D)
        {
            // RST of a word device reads a 16-bit value; the indexed forms 0x96/0xA6 are given 4
            // words, other forms 3.
            if (!TryReadValue(words, pos + 1, false, out var target)) return false;
            bool indexed = words[pos + 1] >> 8 is 0x96 or 0xA6;
            return Named("RST", [target], indexed ? 4 : 3, out mnemonic, out operands, out consumed);
        }

        if (word is Mc or Mcr or 0x020A or 0x020B && pos + 1 < words.Length)
        {
            // The low three bits of the next word are the nesting level. Testing the low byte
            // against Mcr also catches 0x020B.
            string nesting = "N" + (words[pos + 1] & 7);
            if ((word & 0xFF) == Mcr) return Named("MCR", [nesting], 2, out mnemonic, out operands, out consumed);
            if (!TryReadBitOperand(words, pos + 2, out var control, out int size)) return false;
            return Named("MC", [nesting, Name(control)], 2 + size, out mnemonic, out operands, out consumed);
        }

        if (word == 0x000E)
        {
            // This STL form is valid only if its one-word operand decodes to an S device.
            if (pos + 1 >= words.Length || !TryBitFromSingleWord(words[pos + 1], out var state) || state.Kind != 'S') return false;
            return Named("STL", [Name(state)], 2, out mnemonic, out operands, out consumed);
        }

        // A top nibble of 1 marks pulse execution; the suffix is used by CJ/CALL and by
        // application instructions.
        string pulse = (word & 0xF000) == 0x1000 ? "P" : "";
        if ((payload is Cj or Call) && type is 0 or 1)
        {
            // The jump target occupies two words with high bytes 0x88 then 0x80; their low bytes
            // form twice the pointer number, so 0x8814, 0x8000 gives raw 20, which is P10. Odd
            // values are rejected.
            if (pos + 2 >= words.Length || words[pos + 1] >> 8 != 0x88 || words[pos + 2] >> 8 != 0x80) return false;
            int raw = (words[pos + 1] & 0xFF) | ((words[pos + 2] & 0xFF) << 8);
            if ((raw & 1) != 0) return false;
            return Named((payload == Cj ? "CJ" : "CALL") + pulse, ["P" + raw / 2], 3, out mnemonic, out operands, out consumed);
        }

        if (word == For)
        {
            if (!TryReadValue(words, pos + 1, false, out var count)) return false;
            return Named("FOR", [count], 3, out mnemonic, out operands, out consumed);
        }

        // The high nibble picks LD/AND/OR and the low nibble picks the relation, with odd for
        // 32-bit; empty slot 3 is rejected. 0x01E3 becomes ANDD> and uses 1 + 2×4 = 9 words.
        if (word is >= 0x01D0 and <= 0x01FD && (word & 0x0F) <= 0x0D && CompareOperators[(word & 0x0F) >> 1].Length > 0)
        {
            bool wide = (word & 1) != 0;
            int size = wide ? 4 : 2;
            if (!TryReadValue(words, pos + 1, wide, out var left) || !TryReadValue(words, pos + 1 + size, wide, out var right)) return false;
            string name = ComparePrefixes[(word - 0x01D0) >> 4] + (wide ? "D" : "") + CompareOperators[(word & 0x0F) >> 1];
            return Named(name, [left, right], 1 + 2 * size, out mnemonic, out operands, out consumed);
        }

        // Application opcodes have type 0 or 1 and payload ≥ 0x24, which is FNC 10 and up, with
        // FNC = (payload − 0x10) >> 1. 0x1029 is FNC 12, 32-bit and pulsed, which is DMOVP.
        if (type > 1 || payload < 0x24 || !FunctionsByFnc.TryGetValue((payload - 0x10) >> 1, out var function))
            return false;
        bool isDouble = (payload & 1) != 0;
        int width = isDouble ? 4 : 2;
        var values = new string[function.OperandCount];
        int next = pos + 1;
        // Every operand slot has the fixed width (2 or 4 words). A packed bit device is tried
        // before the word-value forms.
        for (int i = 0; i < values.Length; i++, next += width)
        {
            if (next + 1 < words.Length && TryReadPackedBit(words[next], words[next + 1], out var bit))
                values[i] = Name(bit);
            else if (!TryReadValue(words, next, isDouble, out values[i]))
                return false;
            if (next + width > words.Length) return false;
        }

        // consumed equals 1 + OperandCount × width, because next has advanced once per slot.
        return Named((isDouble ? "D" : "") + function.Name + pulse, values, next - pos, out mnemonic, out operands, out consumed);
    }

    /// <summary>
    /// Sets all three outputs and returns true, so each recognising branch can end in a single
    /// return.
    /// </summary>
    private static bool Named(string name, string[] values, int size, out string mnemonic, out string[] operands, out int consumed)
    {
        mnemonic = name;
        operands = values;
        consumed = size;
        return true;
    }
}
