using System.Text.RegularExpressions;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// Finds the direct device addresses written in ST source, such as X0, Y10, D100.F or K4M0.
/// </summary>
public static partial class StDirectDevices
{
    // 依次匹配：块注释 (* *)、行注释 //、字符串 '...' 或 "..."（$ 转义下一字符），以及由字母、数字、下划线和点组成的单词。
    [GeneratedRegex(@"\(\*[\s\S]*?(?:\*\)|$)|//[^\r\n]*|'(?:\$[\s\S]|[^'$])*'?|""(?:\$[\s\S]|[^""$])*""?|[\p{L}\p{N}_.]+", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();

    // X/Y 编号为八进制，其余软元件为十进制；可带 K 位数与 Z/V 变址，D 寄存器可带 .位号 (0-F)。
    [GeneratedRegex(@"^(?:K[1-8])?(?:[XY][0-7]+|[MSTCR][0-9]+|D[0-9]+(?:\.[0-9A-F])?)(?:[ZV][0-7])?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DevicePattern();

    /// <summary>
    /// Returns each address once, upper-cased, in order of first appearance. Comments and string
    /// literals are skipped; a device must stand as a whole word, so MOTOR1 or A_D0 give none.
    /// </summary>
    public static IEnumerable<string> Scan(string text) =>
        TokenPattern().Matches(text)
            .Select(match => match.Value)
            .Where(token => DevicePattern().IsMatch(token))
            .Select(token => token.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal);
}
