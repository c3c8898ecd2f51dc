/*
 * Converts label tables to and from tab-separated, quoted text. Read decodes the bytes, splits
 * them with Parse, checks the second row against the expected header and maps each non-blank later
 * row to a LabelDefinition. Write emits a title row, the header and one row per label whose
 * ProgramId equals the given one, then encodes the text as UTF-16LE with its byte-order mark. A
 * null programId selects the ten-column global layout; any other value selects the six-column
 * local layout.
 */
using System.Text;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

//摘要：标签表Tab分隔CSV。
public static class LabelCsv
{
    private static readonly string[] LocalHeader = new[] { "类", "标签名", "数据类型", "常量", "软元件", "注释" };
    private static readonly string[] GlobalHeader = new[] { "类", "标签名", "数据类型", "常量", "软元件", "注释", "备注", "系统标签的关联", "系统标签名", "属性" };

    public static LabelDefinition[] Read(byte[] bytes, Guid? programId)
    {
        if (bytes.Length > 16777216) throw new FormatException("标签CSV超过16MB。");
        // Bytes starting FF FE are read as UTF-16LE past those two bytes, and anything else as
        // UTF-8 with a leading BOM character dropped. Both decoders throw on invalid bytes instead
        // of substituting characters.
        var text = bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xFE ? new UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2) : new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        #region //解析输入内容，分离标题、元数据头与数据内容
        var rows = Parse(text); var header = programId is null ? GlobalHeader : LocalHeader;
        // Row 0 is the title row that Write produces and is never checked. Row 1 must equal the
        // header exactly, with no trimming or case folding.
        if (rows.Count < 2 || !rows[1].SequenceEqual(header)) throw new FormatException($"标签CSV必须包含{header.Length}列表头：{string.Join("、", header)}。");
        #endregion
        // Rows whose cells are all empty, such as the one-cell row a blank line produces, are
        // skipped.
        return rows.Skip(2).Where(r => r.Any(f => f.Length > 0)).Select((r, _) => {
            // For example, a local row with five cells throws here rather than failing on an index
            // below.
            if (r.Length != header.Length) throw new FormatException("标签CSV列数不正确。");
            // Class and Device are trimmed and uppercased, while Name and Constant are only
            // trimmed. Comment and the global-only columns are kept as they are, and local labels
            // get empty strings for those columns.
            return new LabelDefinition {
                ProgramId = programId, Class = r[0].Trim().ToUpperInvariant(), Name = r[1].Trim(),
                DataType = LabelResolver.NormalizeType(r[2]), Constant = r[3].Trim(), Device = r[4].Trim().ToUpperInvariant(), Comment = r[5],
                Remark = programId is null ? r[6] : "", SystemAssociation = programId is null ? r[7] : "", SystemName = programId is null ? r[8] : "", Attributes = programId is null ? r[9] : ""
            };
        }).ToArray();
    }

    private sealed class LabelWriteContext { public System.Text.StringBuilder text=new(); public Guid? programId;
        public Func<LabelDefinition, bool>? ProgramFilter;

        internal void AppendRow(IEnumerable<string> fields)
        {
            // Every field is quoted with inner quotes doubled, so a"b is written as "a""b", and
            // tabs or line breaks inside a value survive Parse.
            text.AppendJoin('\t', fields.Select(v => "\"" + v.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"")).Append("\r\n");
        }

        internal bool MatchesProgram(LabelDefinition l) => l.ProgramId == programId;

    }

    public static byte[] Write(IEnumerable<LabelDefinition> labels, Guid? programId, string title)
    {
        var c = new LabelWriteContext { programId = programId };
        c.AppendRow(new[] { title });
        c.AppendRow(programId is null ? GlobalHeader : LocalHeader);
        // The ??= stores MatchesProgram on first use, so only labels whose ProgramId equals
        // programId are written.
        foreach (var l in labels.Where(c.ProgramFilter ??= c.MatchesProgram)) {
            var fields = new[] { l.Class, l.Name, l.DataType, l.Constant, l.Device, l.Comment };
            c.AppendRow(programId is null ? [.. fields, l.Remark, l.SystemAssociation, l.SystemName, l.Attributes] : fields);
        }
        // Encoding.Unicode is UTF-16LE and its preamble is FF FE, the mark Read looks for.
        var preamble = Encoding.Unicode.GetPreamble(); var content = Encoding.Unicode.GetBytes(c.text.ToString());
        return [.. preamble, .. content];
    }

    /// <summary>
    /// Also reads the device comment CSV: comma then separates fields as a tab does, and name
    /// starts the error message.
    /// </summary>
    internal static List<string[]> Parse(string text, bool comma = false, string name = "标签")
    {
        var rows = new List<string[]>(); var row = new List<string>(); var cell = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < text.Length; ++i) {
            char ch = text[i];
            // Inside quotes a doubled quote adds one literal quote. Any other quote toggles quoted
            // mode, so quoting can also start or stop mid-cell.
            if (ch == '"') { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); ++i; } else quoted = !quoted; continue; }
            // Outside quotes a tab, or a comma when enabled, ends only the cell, while CR, LF or
            // CRLF also ends the row. For example, a tab b CRLF gives the row [a, b].
            if (!quoted && (ch == '\t' || comma && ch == ',' || ch == '\r' || ch == '\n')) { row.Add(cell.ToString()); cell.Clear(); if (ch is '\t' or ',') continue; if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ++i; rows.Add(row.ToArray()); row.Clear(); continue; }
            cell.Append(ch);
        }
        // A quote left open throws. A final row without a trailing line break is still added, and
        // a trailing line break adds no empty row.
        if (quoted) throw new FormatException(name + "CSV引号未闭合。"); if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
        return rows;
    }
}
