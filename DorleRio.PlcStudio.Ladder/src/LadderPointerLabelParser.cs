/*
 * Splits a pointer-label line on whitespace, ASCII commas or fullwidth commas after uppercasing
 * it. Each entry must be P followed by digits and must appear only once. The split array is
 * returned as a read-only list, and an empty line gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>指针标签行内联非空格分隔符。</summary>
public static class LadderPointerLabelParser
{
    private static readonly char[] Separators = [' ', '\t', '\r', '\n', ',', '，'];

    /// <summary>按非空格分隔符解析指针标签并拒绝重复名称。</summary>
    public static IReadOnlyList<string> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var names = text.ToUpperInvariant().Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            // Because the text was uppercased first, "p5" is accepted as "P5". A lone "P" is
            // rejected.
            if (name.Length < 2 || name[0] != 'P' || !name.Skip(1).All(char.IsAsciiDigit))
                throw new FormatException($"“{name}”不是有效的 P 标签，请输入 P2048 这样的名称；CJ P2048 应在指令格输入。");
            if (!seen.Add(name)) throw new FormatException($"P 标签 {name} 重复定义。");
        }

        return Array.AsReadOnly(names);
    }
}
