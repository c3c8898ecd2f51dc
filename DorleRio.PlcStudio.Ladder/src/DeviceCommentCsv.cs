/*
 * Reads and writes the global device comment table as CSV and turns device addresses into the
 * table's keys. Parse and Lookup both go through NormalizeAddress, so an address entered as X007
 * or x7 finds the comment stored under X7. Export writes a title row holding the project name,
 * then the header row, then the comments sorted ordinally by address. Parse skips that two-row
 * header because neither row holds an address.
 */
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
        // The index-register check runs on the upper-cased text, so v3 becomes V3 without going
        // through the general normalizer.
        return IndexRegister().IsMatch(text) ? text : LadderDeviceAddress.Normalize(text);
    }

    /// <summary>地址的注释；无注释或不是软元件（如常数 K10）时为空串。</summary>
    public static string Lookup(IReadOnlyDictionary<string, string> values, string address)
    {
        // Any address that fails to normalize is treated as having no comment rather than as an
        // error.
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
        var rows = LabelCsv.Parse(text.TrimStart('\uFEFF'), comma: true, name: "注释");
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Rows of only whitespace are skipped at any position, before the address check, so a
            // blank row never throws.
            if (row.All(field => field.Trim().Length == 0)) continue;
            string address;
            // Example: a title row whose first field is not an address is dropped at index 0 or 1.
            // The same failure at index 2 or later is reported with its 1-based row number.
            try { address = NormalizeAddress(row[0]); }
            catch (FormatException) when (index < 2) { continue; }
            catch (FormatException exception) { throw new FormatException($"注释CSV第 {index + 1} 行：{exception.Message}"); }
            // A row holding only an address gets an empty comment, and fields after the second are
            // ignored.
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

    [GeneratedRegex("^[VZ][0-7]$", RegexOptions.CultureInvariant)]
    private static partial Regex IndexRegister();
}
