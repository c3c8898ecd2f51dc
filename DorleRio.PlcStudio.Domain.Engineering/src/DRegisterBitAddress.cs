/*
 * Reads and writes bit addresses like "D100.A": a decimal register and one hex bit digit.
 */
using System;
using System.Globalization;

namespace DorleRio.PlcStudio.Domain.Engineering;

public static class DRegisterBitAddress
{
    public static bool TryParse(string? text, out int register, out int bit)
    {
        register = 0;
        bit = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // After trimming, s is nonempty, and upper-casing accepts "d100.a".
        string s = text.Trim().ToUpperInvariant();
        int dot = s.IndexOf('.');
        // The dot must be second-to-last, leaving exactly one bit digit, with at least one
        // register digit before it.
        if (s[0] != 'D' || dot < 2 || dot != s.Length - 2 ||
            s.AsSpan(1, dot - 1).IndexOfAnyExcept("0123456789".AsSpan()) >= 0)
        {
            return false;
        }

        // Register must lie in 0 to 8511.
        return int.TryParse(s.AsSpan(1, dot - 1), NumberStyles.None, CultureInfo.InvariantCulture, out register) &&
               register is >= 0 and <= 8511 &&
               int.TryParse(s.AsSpan(dot + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bit) &&
               bit is >= 0 and <= 0x0f;
    }

    public static string Format(int register, int bit)
    {
        // Uppercase hex lets TryParse read the result back.
        return $"D{register.ToString(CultureInfo.InvariantCulture)}.{bit.ToString("X", CultureInfo.InvariantCulture)}";
    }
}
