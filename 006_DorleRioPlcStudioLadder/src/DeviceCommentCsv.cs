using System.Text;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

//摘要：全局软元件注释 CSV（标题行、表头行“软元件/注释”，其后每行一个地址）。
public static partial class DeviceCommentCsv
{
    private static readonly string[] Header = ["软元件", "注释"];

    /// <summary>注释表的键：X007、x7 均为 X7；D5.3 为位地址；V0–V7、Z0–Z7 为变址寄存器。非法地址抛 FormatException。</summary>
    public static string NormalizeAddress(string address)
    {
        var text = address.Trim().ToUpperInvariant();
        return IndexRegister().IsMatch(text) ? text : LadderDeviceAddress.Normalize(text);
    }

    /// <summary>地址的注释；无注释或不是软元件（如常数 K10）时为空串。</summary>
    public static string Lookup(IReadOnlyDictionary<string, string> values, string address)
    {
        try { return values.GetValueOrDefault(NormalizeAddress(address), string.Empty); }
        catch (FormatException) { return string.Empty; }
    }

    /// <summary>
    /// Tab- or comma-separated, fields optionally quoted. The first two rows may be the title and
    /// header and are skipped when they hold no address; a later row with a bad address throws.
    /// </summary>
    public static IReadOnlyList<DeviceComment> Parse(string text)
    {
        var result = new List<DeviceComment>();
        var rows = Rows(text.TrimStart('\uFEFF'));
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (row.All(field => field.Trim().Length == 0)) continue;
            string address;
            try { address = NormalizeAddress(row[0]); }
            catch (FormatException) when (index < 2) { continue; }
            catch (FormatException exception) { throw new FormatException($"注释CSV第 {index + 1} 行：{exception.Message}"); }
            result.Add(new DeviceComment(address, row.Length > 1 ? row[1] : string.Empty));
        }
        return result;
    }

    public static string Export(string projectName, IEnumerable<DeviceComment> comments)
    {
        var text = new StringBuilder();
        Append(text, [projectName]);
        Append(text, Header);
        foreach (var comment in comments.OrderBy(c => c.Address, StringComparer.Ordinal))
            Append(text, [comment.Address, comment.Text]);
        return text.ToString();
    }

    private static void Append(StringBuilder text, string[] fields)
        => text.AppendJoin('\t', fields.Select(v => "\"" + v.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"")).Append("\r\n");

    private static List<string[]> Rows(string text)
    {
        var rows = new List<string[]>(); var row = new List<string>(); var cell = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < text.Length; ++i)
        {
            char ch = text[i];
            if (ch == '"') { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); ++i; } else quoted = !quoted; continue; }
            if (!quoted && ch is '\t' or ',' or '\r' or '\n')
            {
                row.Add(cell.ToString()); cell.Clear();
                if (ch is '\t' or ',') continue;
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ++i;
                rows.Add([.. row]); row.Clear(); continue;
            }
            cell.Append(ch);
        }
        if (quoted) throw new FormatException("注释CSV引号未闭合。");
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add([.. row]); }
        return rows;
    }

    [GeneratedRegex("^[VZ][0-7]$", RegexOptions.CultureInvariant)]
    private static partial Regex IndexRegister();
}
