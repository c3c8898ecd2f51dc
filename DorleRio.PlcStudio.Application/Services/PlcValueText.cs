using System.Globalization;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Application.Services;

/// <summary>
/// Text forms of register values: Format shows a read value in a radix, Normalize turns user input
/// in a radix into the decimal text a write takes. Radix is 10, 16, 2 or 8; any other value means
/// decimal.
/// </summary>
public static class PlcValueText
{
    public static string Format(PlcRegisterValue value, PlcValueFormat format, int radix)
    {
        if (format == PlcValueFormat.Bit) return value.Value is "1" or "ON" ? "ON" : "OFF";
        if (format == PlcValueFormat.Float || radix is not (16 or 2 or 8)) return value.Value;
        bool wide = IsDouble(format);
        // The raw bits come from Hex when present, else from the decimal text; negative values show
        // as their two's complement in the format's width.
        ulong bits = value.Hex.Length >= (wide ? 8 : 4)
            ? Convert.FromHexString(value.Hex[..(wide ? 8 : 4)]) is var b ? (ulong)(wide ? BitConverter.ToUInt32(b) : BitConverter.ToUInt16(b)) : 0
            : (ulong)long.Parse(value.Value, CultureInfo.InvariantCulture) & (wide ? 0xFFFF_FFFFUL : 0xFFFFUL);
        return radix switch
        {
            16 => bits.ToString(wide ? "X8" : "X4", CultureInfo.InvariantCulture),
            2 => Convert.ToString((long)bits, 2).PadLeft(wide ? 32 : 16, '0'),
            _ => Convert.ToString((long)bits, 8)
        };
    }

    /// <summary>
    /// Throws FormatException for text that is no number in the radix and OverflowException for a
    /// value outside the format's range. Hex, binary and octal input are raw bits, so FFFF as a
    /// SignedWord is -1.
    /// </summary>
    public static string Normalize(string text, PlcValueFormat format, int radix)
    {
        string input = text.Trim();
        if (format == PlcValueFormat.Bit)
            return input.ToUpperInvariant() switch
            {
                "1" or "ON" or "TRUE" => "1",
                "0" or "OFF" or "FALSE" => "0",
                _ => throw new FormatException("位值只能为 0/1 或 ON/OFF。")
            };
        if (format == PlcValueFormat.Float)
        {
            if (!float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) || !float.IsFinite(real))
                throw new FormatException("不是有效的浮点数。");
            return real.ToString("R", CultureInfo.InvariantCulture);
        }
        long value;
        if (radix is 16 or 2 or 8)
        {
            if (input.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && radix == 16) input = input[2..];
            if (input.Length == 0 || input.Length > (radix == 2 ? 32 : radix == 16 ? 8 : 11)) throw new FormatException("数值位数不正确。");
            ulong bits;
            try { bits = Convert.ToUInt64(input, radix); }
            catch (ArgumentException) { throw new FormatException("不是有效的数值。"); }
            bool wide = IsDouble(format);
            if (bits > (wide ? 0xFFFF_FFFFUL : 0xFFFFUL)) throw new OverflowException("数值超出范围。");
            value = format switch
            {
                PlcValueFormat.SignedWord => (short)bits,
                PlcValueFormat.SignedDoubleWord => (int)bits,
                _ => (long)bits
            };
        }
        else if (!long.TryParse(input, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            throw new FormatException("不是有效的整数。");
        (long min, long max) = format switch
        {
            PlcValueFormat.SignedWord => ((long)short.MinValue, (long)short.MaxValue),
            PlcValueFormat.UnsignedWord => (0L, (long)ushort.MaxValue),
            PlcValueFormat.SignedDoubleWord => ((long)int.MinValue, (long)int.MaxValue),
            _ => (0L, (long)uint.MaxValue)
        };
        if (value < min || value > max) throw new OverflowException($"数值超出范围 {min}–{max}。");
        return value.ToString(CultureInfo.InvariantCulture);
    }

    internal static bool IsDouble(PlcValueFormat format) => format is PlcValueFormat.SignedDoubleWord or PlcValueFormat.UnsignedDoubleWord or PlcValueFormat.Float;
}
