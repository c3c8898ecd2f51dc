/*
 * Turns a device address into one canonical string, so addresses written differently compare equal
 * as dictionary keys.
 */
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// 梯形图侧受支持 PLC 地址的规范化工具。
/// </summary>
public static class LadderDeviceAddress
{
    /// <summary>
    /// 将 X/Y/M/S/D/C/T/Rn.m 地址规范化为 PLC 约定的大写字母和十进制数字。
    /// </summary>
    /// <param name="address">待规范化的地址。</param>
    /// <returns>规范化后的地址。</returns>
    /// <exception cref="FormatException">地址不受支持或位号非法时由底层解析器抛出。</exception>
    public static string Normalize(string address)
    {
        if (DRegisterBitAddress.TryParse(address, out var normalized, out var bit))
        {
            return DRegisterBitAddress.Format(normalized, bit);
        }

        var text = address.Trim().ToUpperInvariant();
        if (text.Length < 2 || !"XYMSTCDR".Contains(text[0]) || !text[1..].All(char.IsAsciiDigit))
        {
            throw new FormatException($"无效软元件地址：{address}");
        }

        // Leading zeros are dropped but one zero is kept. When the bit-address parser does not
        // take them, " y007 " becomes "Y7" and "M000" becomes "M0".
        var digits = text[1..].TrimStart('0');
        return $"{text[..1]}{(digits.Length == 0 ? "0" : digits)}";
    }
}
