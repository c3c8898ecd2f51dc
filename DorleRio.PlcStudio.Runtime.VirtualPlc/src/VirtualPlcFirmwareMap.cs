/*
 * Translates the virtual PLC's outside numbering schemes into indices of its internal word and bit
 * stores. These cover register numbers, Modbus word and bit addresses, programming byte and bit
 * addresses, 16-bit program addresses and device numbers per bit area. Each Try method tests the
 * input against fixed ranges, rebases the first match onto a base, and returns false when nothing
 * matches or the result leaves the store bounds. The routes converge on shared bases, so Modbus
 * bit 9216, programming bit 27392 and SBitAddress(1024) all reach bit 5120. A separate
 * lock-guarded bank keeps the pressed state of sixteen keys.
 */
using System;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal static class VirtualPlcFirmwareMap
{
    /// <summary>
    /// Start bits of each area in the bit store; the Modbus, programming and per-device paths all
    /// rebase onto these, so changing one moves that area for every route.
    /// </summary>
    public const int XBitBase = 1024;
    public const int YBitBase = 1280;
    public const int TBitBase = 1536;
    public const int M0BitBase = 2048;
    public const int CBitBase = 3584;
    public const int CCoilBitBase = 4864;
    /// <summary>
    /// M8000 to M8511 fill bits 3840 to 4351, between the C and C-coil bases.
    /// </summary>
    public const int M8000BitBase = 3840;
    public const int M1536BitBase = 10240;
    /// <summary>
    /// 64 KiB, used by the three-argument ProgramAddress16ToOffset as the size of the first bank.
    /// </summary>
    public const int FirmwareProgramSize = 64 * 1024;

    /// <summary>
    /// Three register blocks, each rebased on its own base index: D8000 becomes D8000BaseIndex + 0
    /// and D8300 becomes D8256BaseIndex + 44. Negative numbers and 8512 and above give -1 and
    /// false. Unlike the Modbus path, the result is not checked against PlcBaseWords.
    /// </summary>
    public static bool TryMapDRegisterToWordIndex(int dNumber, out int wordIndex)
    {
        if (dNumber is >= 0 and <= 7999)
        {
            wordIndex = VirtualPlcConstants.DNormalBaseIndex + dNumber;
            return true;
        }

        if (dNumber is >= 8000 and <= 8255)
        {
            wordIndex = VirtualPlcConstants.D8000BaseIndex + (dNumber - 8000);
            return true;
        }

        if (dNumber is >= 8256 and <= 8511)
        {
            wordIndex = VirtualPlcConstants.D8256BaseIndex + (dNumber - 8256);
            return true;
        }

        wordIndex = -1;
        return false;
    }

    /// <summary>
    /// Words 8512 to 41279 address area R from index 0, so 8512 is R0 and 41279 is R32767; every
    /// other address goes through TryMapModbusPlcWord to the PlcData area.
    /// </summary>
    public static bool TryMapModbusWord(ushort address, out VirtualPlcWordReference reference)
    {
        if (address is >= 8512 and <= 41279)
        {
            reference = new VirtualPlcWordReference(VirtualPlcWordArea.R, address - 8512);
            return true;
        }

        if (TryMapModbusPlcWord(address, out var d))
        {
            reference = new VirtualPlcWordReference(VirtualPlcWordArea.PlcData, d);
            return true;
        }

        reference = default;
        return false;
    }

    /// <summary>
    /// Coils are laid out in ascending blocks, each yielding both the device number and its
    /// bit-store address. For example, 7680 yields M8000 at bit 3840. Addresses 13248 to 13311 and
    /// above 13503 match nothing and fail.
    /// </summary>
    public static bool TryMapModbusBit(ushort address, out VirtualPlcBitReference reference)
    {
        if (address <= 1535)
        {
            return MakeBitReference(VirtualPlcBitArea.M, address, M0BitBase + address, out reference);
        }

        if (address is >= 1536 and <= 7679)
        {
            // Address 1536 becomes M1536 at bit 10240.
            return MakeBitReference(VirtualPlcBitArea.M, address, M1536BitBase + (address - 1536), out reference);
        }

        if (address is >= 7680 and <= 8191)
        {
            return MakeBitReference(VirtualPlcBitArea.M, 8000 + (address - 7680), M8000BitBase + (address - 7680), out reference);
        }

        if (address is >= 8192 and <= 9215)
        {
            return MakeBitReference(VirtualPlcBitArea.S, address - 8192, address - 8192, out reference);
        }

        if (address is >= 9216 and <= 12287)
        {
            // 9216 yields S1024 at bit 5120, the same bit SBitAddress gives S1024.
            return MakeBitReference(VirtualPlcBitArea.S, 1024 + (address - 9216), address - 4096, out reference);
        }

        if (address is >= 12288 and <= 12799)
        {
            return MakeBitReference(VirtualPlcBitArea.T, address - 12288, TBitBase + (address - 12288), out reference);
        }

        if (address is >= 12800 and <= 13055)
        {
            return MakeBitReference(VirtualPlcBitArea.C, address - 12800, CBitBase + (address - 12800), out reference);
        }

        if (address is >= 13056 and <= 13247)
        {
            return MakeBitReference(VirtualPlcBitArea.Y, address - 13056, YBitBase + (address - 13056), out reference);
        }

        if (address is >= 13312 and <= 13503)
        {
            return MakeBitReference(VirtualPlcBitArea.X, address - 13312, XBitBase + (address - 13312), out reference);
        }

        reference = default;
        return false;
    }

    /// <summary>
    /// Rebases the first matching range. An address in no range keeps its own value, so the bound
    /// check against TotalBytes is the only failure path, and an unmatched address below TotalBytes
    /// still succeeds. Example: 16384 gives 4096 and 36064 gives 0.
    /// </summary>
    public static bool TryMapProgrammingByte(ushort address, out int byteOffset)
    {
        byteOffset = address;
        if (address is >= 16384 and <= 32383)
        {
            byteOffset = address - 12288;
        }
        else if (address is >= 4096 and <= 4607)
        {
            // Address 4096 becomes byte offset 2048.
            byteOffset = address - 2048;
        }
        else if (address is >= 4608 and <= 5119)
        {
            // This block moves up rather than down: 4608 becomes 20608.
            byteOffset = address + 16000;
        }
        else if (address is >= 32768 and <= 33279)
        {
            byteOffset = address - 29184;
        }
        else if (address is >= 33280 and <= 33791)
        {
            byteOffset = address - 13184;
        }
        else if (address is >= 35776 and <= 35839)
        {
            byteOffset = address - 35616;
        }
        else if (address is >= 36000 and <= 36063)
        {
            byteOffset = address - 35872;
        }
        else if (address is >= 36064 and <= 36191)
        {
            byteOffset = address - 36064;
        }
        else if (address is >= 36192 and <= 36575)
        {
            byteOffset = address - 35552;
        }
        else if (address is >= 35904 and <= 35935)
        {
            byteOffset = address - 35456;
        }
        else if (address is >= 37600 and <= 37631)
        {
            byteOffset = address - 36992;
        }
        else if (address is >= 35936 and <= 35999)
        {
            byteOffset = address - 35744;
        }
        else if (address is >= 37632 and <= 37695)
        {
            byteOffset = address - 37088;
        }
        else if (address is >= 34816 and <= 35007)
        {
            byteOffset = address - 34560;
        }
        else if (address is >= 35008 and <= 35775)
        {
            byteOffset = address - 33728;
        }
        else if (address is >= 35840 and <= 35903)
        {
            byteOffset = address - 35360;
        }
        else if (address is >= 640 and <= 767)
        {
            byteOffset = address - 640;
        }
        else if (address is >= 576 and <= 598)
        {
            byteOffset = address - 448;
        }
        else if (address is >= 384 and <= 406)
        {
            byteOffset = address - 224;
        }
        else if (address is >= 512 and <= 543)
        {
            byteOffset = address - 320;
        }
        else if (address is >= 1280 and <= 1311)
        {
            byteOffset = address - 736;
        }
        else if (address is >= 480 and <= 511)
        {
            byteOffset = address - 32;
        }
        else if (address <= 191)
        {
            // 0 to 191 shift up by 256, while the next block, 192 to 383, jumps by 1088 to start
            // at 1280.
            byteOffset = address + 256;
        }
        else if (address is >= 192 and <= 383)
        {
            byteOffset = address + 1088;
        }
        else if (address is >= 448 and <= 479)
        {
            byteOffset = address + 32;
        }

        return byteOffset >= 0 && byteOffset < VirtualPlcConstants.TotalBytes;
    }

    /// <summary>
    /// Works like TryMapProgrammingByte for bits: the first matching range wins, unmatched
    /// addresses pass through unchanged, and only results outside 0 to 177151 fail, the same limit
    /// MakeBitReference uses. Most areas are reachable from two address blocks: 16384 and 0 both
    /// land on M0BitBase, 25856 and 4608 on XBitBase, and 26368 and 5120 on bit 0.
    /// </summary>
    public static bool TryMapProgrammingBit(ushort address, out int bitAddress)
    {
        bitAddress = address;
        if (address is >= 16384 and <= 17919)
        {
            bitAddress = address - 14336;
        }
        else if (address is >= 17920 and <= 24063)
        {
            // 17920 lands on M1536BitBase, 10240, as does low address 1536 further down.
            bitAddress = address - 7680;
        }
        else if (address is >= 24064 and <= 24319)
        {
            bitAddress = address - 22784;
        }
        else if (address is >= 24576 and <= 25087)
        {
            // 24576 lands on M8000BitBase, 3840, as does low address 3584.
            bitAddress = address - 20736;
        }
        else if (address is >= 25856 and <= 26111)
        {
            bitAddress = address - 24832;
        }
        else if (address is >= 26368 and <= 27391)
        {
            bitAddress = address - 26368;
        }
        else if (address is >= 27392 and <= 30463)
        {
            // 27392 becomes 5120, where SBitAddress places S1024.
            bitAddress = address - 22272;
        }
        else if (address is >= 38912 and <= 39423)
        {
            bitAddress = address - 34560;
        }
        else if (address is >= 38656 and <= 38911)
        {
            // 38656 lands on CCoilBitBase, 4864.
            bitAddress = address - 33792;
        }
        else if (address is >= 25344 and <= 25855)
        {
            bitAddress = address - 23808;
        }
        else if (address is >= 25088 and <= 25343)
        {
            // 25088 lands on CBitBase, 3584, as does low address 3840.
            bitAddress = address - 21504;
        }
        else if (address is >= 39424 and <= 39679)
        {
            bitAddress = address - 30720;
        }
        else if (address is >= 39680 and <= 40191)
        {
            bitAddress = address - 31488;
        }
        else if (address <= 1535)
        {
            bitAddress = address + M0BitBase;
        }
        else if (address is >= 1536 and <= 3071)
        {
            bitAddress = address + 8704;
        }
        else if (address is >= 3072 and <= 3255)
        {
            bitAddress = address - 1792;
        }
        else if (address is >= 4608 and <= 4799)
        {
            // Address 4608 becomes bit 1024.
            bitAddress = address - 3584;
        }
        else if (address is >= 5120 and <= 6119)
        {
            bitAddress = address - 5120;
        }
        else if (address is >= 10240 and <= 10495)
        {
            // Address 10240 becomes bit 8192.
            bitAddress = address - 2048;
        }
        else if (address is >= 4096 and <= 4351)
        {
            bitAddress = address - 2560;
        }
        else if (address is >= 3584 and <= 3839)
        {
            bitAddress = address + 256;
        }
        else if (address is >= 3840 and <= 4095)
        {
            bitAddress = address - 256;
        }

        return bitAddress >= 0 && bitAddress < 177152;
    }

    /// <summary>
    /// Swaps the two halves of the 16-bit space: 0x8000 becomes offset 0 and 0x0000 becomes 32768.
    /// ProgramOffsetToAddress16 undoes it for offsets 0 to 65535.
    /// </summary>
    public static int ProgramAddress16ToOffset(ushort address)
    {
        return address < 32768 ? address + 32768 : address - 32768;
    }

    public static int ProgramAddress16ToOffset(byte ecode, ushort address, int firmwareProgramSize)
    {
        var offset = ProgramAddress16ToOffset(address);
        // Only ecode 0x12 with a firmware program larger than 64 KiB moves the offset into the
        // second bank. For example, address 0x8010 gives 16 normally, or 65552 under both
        // conditions.
        return ecode == 0x12 && firmwareProgramSize > FirmwareProgramSize
            ? offset + FirmwareProgramSize
            : offset;
    }

    public static ushort ProgramOffsetToAddress16(int offset)
    {
        // For offsets of 65536 or more the cast drops the high bits, so offset 65552 returns the
        // same address as offset 16.
        return (ushort)(offset < 32768 ? 32768 + offset : offset - 32768);
    }

    /// <summary>
    /// Each family is a contiguous run from its base, and the count is an exclusive limit, so X192
    /// or C256 yields -1 and false.
    /// </summary>
    public static bool TryGetXBitAddress(int number, out int bitAddress) => TryMakeSequentialBitAddress(number, 192, XBitBase, out bitAddress);
    public static bool TryGetYBitAddress(int number, out int bitAddress) => TryMakeSequentialBitAddress(number, 192, YBitBase, out bitAddress);
    public static bool TryGetTimerBitAddress(int number, out int bitAddress) => TryMakeSequentialBitAddress(number, 512, TBitBase, out bitAddress);
    public static bool TryGetCounterBitAddress(int number, out int bitAddress) => TryMakeSequentialBitAddress(number, 256, CBitBase, out bitAddress);
    public static bool TryGetCounterCoilBitAddress(int number, out int bitAddress) => TryMakeSequentialBitAddress(number, 256, CCoilBitBase, out bitAddress);

    // S0–S1023 sit at their own bit number, S1024 and up from bit 5120.
    public static int SBitAddress(int number) => number < 1024 ? number : number + 4096;

    public static bool TryGetMBitAddress(int number, out int bitAddress)
    {
        // M1536 lands at 10240, well above the other areas, and M8000 starts at 3840. M7680 to
        // M7999 match no arm and give -1.
        bitAddress = number switch
        {
            >= 0 and <= 1535 => M0BitBase + number,
            >= 1536 and <= 7679 => M1536BitBase + (number - 1536),
            >= 8000 and <= 8511 => M8000BitBase + (number - 8000),
            _ => -1,
        };
        return bitAddress >= 0;
    }

    public static bool TryGetTimerValueWordIndex(int number, out int wordIndex)
    {
        if (number is >= 0 and <= 255)
        {
            // T0 to T255 take words 1024 to 1279, one word each.
            wordIndex = 1024 + number;
            return true;
        }

        if (number is >= 256 and <= 511)
        {
            // Timers 256 to 511 continue at word 10304 instead of following on from timer 255 at
            // 1279.
            wordIndex = 10304 + (number - 256);
            return true;
        }

        wordIndex = -1;
        return false;
    }

    public static bool TryGetCounterValueWordIndex(int number, out int wordIndex)
    {
        if (number is >= 0 and <= 199)
        {
            // C0 to C199 take words 1280 to 1479, one word each.
            wordIndex = 1280 + number;
            return true;
        }

        if (number is >= 200 and <= 255)
        {
            // C200 to C255 take two words each, so C201 maps to 1538 and C255 to 1646.
            wordIndex = 1536 + ((number - 200) * 2);
            return true;
        }

        wordIndex = -1;
        return false;
    }

    /// <summary>
    /// Covers every non-R Modbus word address. The first three blocks repeat
    /// TryMapDRegisterToWordIndex, and from 41280 the blocks reuse the timer and counter value
    /// words, so 41536 reaches 10304 just as timer 256 does. Every mapped index must also lie below
    /// PlcBaseWords. Addresses 42889 to 42903, and those above 42951, reach the else branch and
    /// fail.
    /// </summary>
    private static bool TryMapModbusPlcWord(ushort address, out int wordIndex)
    {
        if (address <= 7999)
        {
            wordIndex = VirtualPlcConstants.DNormalBaseIndex + address;
        }
        else if (address is >= 8000 and <= 8255)
        {
            wordIndex = VirtualPlcConstants.D8000BaseIndex + (address - 8000);
        }
        else if (address is >= 8256 and <= 8511)
        {
            wordIndex = VirtualPlcConstants.D8256BaseIndex + (address - 8256);
        }
        else if (address is >= 41280 and <= 41535)
        {
            wordIndex = 1024 + (address - 41280);
        }
        else if (address is >= 41536 and <= 41791)
        {
            wordIndex = 10304 + (address - 41536);
        }
        else if (address is >= 41792 and <= 41991)
        {
            // C0 to C199 match TryGetCounterValueWordIndex one word each. The next block is 112
            // addresses long, two per counter for C200 to C255, so 41993 reaches 1537, the second
            // word of C200.
            wordIndex = 1280 + (address - 41792);
        }
        else if (address is >= 41992 and <= 42103)
        {
            // C200 to C255 follow C199 in the Modbus block but keep their own words from 1536.
            wordIndex = 1536 + (address - 41992);
        }
        else if (address is >= 42104 and <= 42200)
        {
            wordIndex = 128 + (address - 42104);
        }
        else if (address is >= 42201 and <= 42583)
        {
            wordIndex = 640 + (address - 42201);
        }
        else if (address is >= 42584 and <= 42615)
        {
            wordIndex = 240 + (address - 42584);
        }
        else if (address is >= 42616 and <= 42871)
        {
            wordIndex = address - 42616;
        }
        else if (address is >= 42872 and <= 42888)
        {
            wordIndex = 96 + (address - 42872);
        }
        else if (address is >= 42904 and <= 42919)
        {
            wordIndex = 224 + (address - 42904);
        }
        else if (address is >= 42920 and <= 42935)
        {
            wordIndex = 80 + (address - 42920);
        }
        else if (address is >= 42936 and <= 42951)
        {
            wordIndex = 64 + (address - 42936);
        }
        else
        {
            wordIndex = -1;
            return false;
        }

        return wordIndex >= 0 && wordIndex < VirtualPlcConstants.PlcBaseWords;
    }

    /// <summary>
    /// Accepts 0 to count - 1 only and sets -1 otherwise, so callers may test either the flag or
    /// the result.
    /// </summary>
    private static bool TryMakeSequentialBitAddress(int number, int count, int baseAddress, out int bitAddress)
    {
        if (number is >= 0 && number < count)
        {
            bitAddress = baseAddress + number;
            return true;
        }

        bitAddress = -1;
        return false;
    }

    /// <summary>
    /// Only the bit address is checked, against the same 177152 limit as TryMapProgrammingBit; the
    /// number is stored as given.
    /// </summary>
    private static bool MakeBitReference(VirtualPlcBitArea area, int number, int bitAddress, out VirtualPlcBitReference reference)
    {
        if (bitAddress < 0 || bitAddress >= 177152)
        {
            reference = default;
            return false;
        }

        reference = new VirtualPlcBitReference(area, number, bitAddress);
        return true;
    }
}

/// <summary>
/// Keeps the pressed state of keys 0 to 15. Each read and write takes _sync, so callers on
/// different threads see whole updates.
/// </summary>
public sealed class VirtualPlcHexKeyBank
{
    public const int KeyCount = 16;
    private readonly object _sync = new();
    private readonly bool[] _pressed = new bool[KeyCount];

    public bool SetPressed(int key, bool pressed)
    {
        // An out-of-range key changes nothing and returns false, which lets the caller detect a
        // bad index.
        if (key is < 0 or >= KeyCount)
        {
            return false;
        }

        lock (_sync)
        {
            _pressed[key] = pressed;
        }

        return true;
    }

    public bool GetPressed(int key)
    {
        // An out-of-range key reports false, the same as a released key.
        if (key is < 0 or >= KeyCount)
        {
            return false;
        }

        lock (_sync)
        {
            return _pressed[key];
        }
    }

    public bool[] Capture()
    {
        lock (_sync)
        {
            // Clones under the lock, so the caller gets a consistent copy it can keep or change
            // without affecting the bank.
            return (bool[])_pressed.Clone();
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            // Sets every key back to not pressed.
            Array.Clear(_pressed);
        }
    }
}
