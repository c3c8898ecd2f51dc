/*
 * Checks operand text for ladder instructions: word sources, word destinations, master-control
 * numbers, bit devices, reset destinations and comparison mnemonics. Most checks trim and
 * uppercase the input, then hand the device part to NormalizeDeviceAddress and treat its
 * FormatException as "not valid". NormalizeDeviceAddress separates an index suffix, normalizes the
 * base through LadderDeviceAddress and strips leading zeros from the index.
 */
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>梯形图字组合和软元件编号校验。</summary>
public static partial class LadderOperand
{
    /// <summary>
    /// Matches forms such as D100, D100Z2, Z3, K-5, K2M0 and H1F. The digit-group form
    /// K[1-8][XYMS]n takes no Z/V index.
    /// </summary>
    [GeneratedRegex("^(?:[DTRC][0-9]+(?:[ZV][0-9]+)?|[ZV][0-9]+|K-?[0-9]+(?:[ZV][0-9]+)?|K[1-8][XYMS][0-9]+|H[0-9A-F]+(?:[ZV][0-9]+)?)$", RegexOptions.CultureInvariant)]
    private static partial Regex WordPattern();
    public static bool IsWordSource(string value) => WordPattern().IsMatch(value.Trim().ToUpperInvariant());
    public static bool IsWordDestination(string value)
    {
        var v = value.Trim().ToUpperInvariant();
        if (!IsWordSource(v)) return false;
        // A matched word that does not start with H or K is accepted as a destination. H constants
        // are never accepted, and K is accepted only in its digit-group form.
        if (v[0] is not ('H' or 'K')) return true;
        // For example, K4M0 passes this check, while K100 fails because v[2] is '0' and K4X0 fails
        // because X is not allowed.
        if (v.Length < 4 || v[0] != 'K' || !char.IsBetween(v[1], '1', '8') || v[2] is not ('M' or 'S' or 'Y')) return false;
        // Y numbers here may use only the digits 0–7, so K4Y10 passes and K4Y18 is rejected.
        if (v[2] == 'Y' && v.AsSpan(3).ContainsAnyExceptInRange('0', '7')) return false;
        try { NormalizeDeviceAddress(v[2..]); return true; } catch (FormatException) { return false; }
    }
    /// <summary>
    /// The input is not trimmed, so " N0" fails. At least one digit must follow the N.
    /// </summary>
    public static bool IsMasterControlNumber(string value) => value.Length >= 2 && char.ToUpperInvariant(value[0]) == 'N' && value[1..].All(char.IsAsciiDigit);
    public static bool IsBitDevice(string value)
    {
        var v = value.Trim().ToUpperInvariant();
        // The address must normalize, and it must either parse as a D-register bit address or
        // start with M, S or Y.
        try { NormalizeDeviceAddress(v); return DRegisterBitAddress.TryParse(v, out _, out _) || v[0] is 'M' or 'S' or 'Y'; }
        catch (FormatException) { return false; }
    }
    public static bool IsResetDestination(string value) { try { return NormalizeDeviceAddress(value)[0] is 'C' or 'D' or 'M' or 'S' or 'T' or 'Y'; } catch (FormatException) { return false; } }

    /// <summary>保留合法索引基址中的十六进制字母；仅规范化索引数值的十进制前导零。</summary>
    public static string NormalizeDeviceAddress(string address)
    {
        var value = address.Trim().ToUpperInvariant();
        if (value.Length < 2) return LadderDeviceAddress.Normalize(value);
        // The search starts at index 1, so in "Z5" the leading Z stays part of the base. In
        // "D10Z05" the marker is at index 3, the base is "D10" and the index is "05", which gives
        // "D10Z5".
        var marker = value.IndexOfAny(['Z', 'V'], 1);
        if (marker < 0) return LadderDeviceAddress.Normalize(value);
        var index = value[(marker + 1)..];
        // An empty index, as in "D10Z", or one that is not all digits, is rejected.
        if (index.Length == 0 || !index.All(char.IsAsciiDigit)) throw new FormatException($"无效索引软元件地址：{address}");
        var baseText = LadderDeviceAddress.Normalize(value[..marker]);
        var number = index.TrimStart('0');
        // An index made only of zeros, such as "000", becomes "0".
        return baseText + value[marker] + (number.Length == 0 ? "0" : number);
    }
    public static bool IsValidComparison(string op, int bits) => bits is 16 or 32 && op is "=" or "<>" or ">" or "<" or ">=" or "<=";

    /// <summary>
    /// The prefixes are tested in order, and the first one that matches decides the result. For
    /// example, "ANDD&gt;=" gives AND, 32 bits and "&gt;=". When the method returns false, the out
    /// values should be ignored, because bits may already have been set to 32.
    /// </summary>
    public static bool TryComparisonMnemonic(string mnemonic, out string prefix, out int bits, out string op)
    {
        prefix = ""; bits = 16; op = "";
        foreach (var p in new[] { "AND", "LD", "OR" })
        {
            if (!mnemonic.StartsWith(p, StringComparison.Ordinal)) continue;
            var rest = mnemonic[p.Length..];
            if (rest.StartsWith('D')) { bits = 32; rest = rest[1..]; }
            if (!IsValidComparison(rest, bits)) return false;
            prefix = p; op = rest;
            return true;
        }
        return false;
    }
}
