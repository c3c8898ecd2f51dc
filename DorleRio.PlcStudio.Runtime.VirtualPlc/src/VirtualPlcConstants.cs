using System;
using System.Globalization;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public static class VirtualPlcConstants
{
    // Datasheet base indexes.
    public const int PlcBaseWords = 11072;
    public const int PlcBaseBytes = 22144;

    // A-section firmware-index aliases for the virtual PLC CPU memory map.
    public const int RWords = 32768;
    /// <summary>
    /// TotalWords is RWords plus PlcBaseWords (32768 + 11072 = 43840), and TotalBytes doubles it at
    /// two bytes per word.
    /// </summary>
    public const int TotalWords = 43840;
    public const int TotalBytes = 87680;

    public const int XCount = 192;
    public const int YCount = 192;
    public const int MCount = 8512;
    public const int TCount = 512;
    public const int CCount = 512;

    // Firmware's D7030 special base is firmware word index 9078 (0x2376).
    public const int D7030BaseIndex = 9078;
    /// <summary>
    /// Special indexes below are offsets from their base, e.g. D8030 = 1792 + 30 = 1822 and D8112 =
    /// 1792 + 112 = 1904.
    /// </summary>
    public const int D8000BaseIndex = 1792;
    public const int D8256BaseIndex = 10048;
    public const int DNormalBaseIndex = 2048;
    public const int D8030Index = 1822;
    public const int D8050Index = 1842;
    public const int AdcModeRegisterIndex = 1852;
    public const int D8112Index = 1904; // AD ch1 average.
    public const int D8113Index = 1905; // AD ch2 average.
    public const int D8120Index = 1912; // DA ch1.
    public const int D8121Index = 1913; // DA ch2.
    /// <summary>
    /// D8400 sits at D8256BaseIndex + 144 (10048 + 144 = 10192).
    /// </summary>
    public const int D8400Index = 10192;
    public const int D8401Index = 10193;
    public const int D8421Index = 10213; // PWM ch1 duty.
    public const int D8431Index = 10223; // PWM ch2 duty.

    public static int DRegisterToWordIndex(int dNumber)
    {
        if (VirtualPlcFirmwareMap.TryMapDRegisterToWordIndex(dNumber, out var index))
        {
            return index;
        }

        // Numbers the firmware map rejects throw instead of returning a sentinel index.
        throw new ArgumentOutOfRangeException(
            nameof(dNumber),
            dNumber,
            "D register is outside the supported virtual PLC range.");
    }

    public static string FormatD(int dNumber)
    {
        // Pads to at least four digits (5 gives "D0005", 12345 gives "D12345"); invariant culture
        // keeps the digits culture-independent.
        return "D" + dNumber.ToString("0000", CultureInfo.InvariantCulture);
    }
}
