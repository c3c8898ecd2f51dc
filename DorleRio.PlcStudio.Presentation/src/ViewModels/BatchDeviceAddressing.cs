/*
 * Converts PLC device addresses between text and integer indexes and checks batch ranges before
 * they are added. X and Y addresses are written and read in octal, and every other prefix in
 * decimal. RangeText combines AddressStep, MaximumAddress and Format to check a requested batch
 * and to produce its display text. DataTypesFor and DefaultDataType pick which value formats each
 * device type offers.
 */
using System.Globalization;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public static class BatchDeviceAddressing
{
    public const int MaximumItemCount = 2000;
    public static IReadOnlyList<BatchDeviceTypeOption> DeviceTypes { get; } =
    [
        new("D", "数据寄存器", false),
        new("M", "辅助继电器", true),
        new("X", "输入继电器", true),
        new("Y", "输出继电器", true),
        new("S", "状态继电器", true),
        new("T", "定时器当前值", false),
        new("C", "计数器当前值", false),
        new("R", "文件寄存器", false)
    ];
    /// <summary>
    /// The prefix must match exactly, including case. First throws InvalidOperationException when
    /// no option matches.
    /// </summary>
    public static BatchDeviceTypeOption Find(string prefix) => DeviceTypes.First(option => option.Prefix == prefix);

    public static string Format(string prefix, int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        var octal = prefix is "X" or "Y";
        // Octal digits are zero-padded to three places. For example, Format("X", 8) gives "X010",
        // while Format("D", 8) gives "D8".
        var digits = octal ? Convert.ToString(index, 8) : index.ToString(CultureInfo.InvariantCulture);
        return prefix + digits.ToUpperInvariant().PadLeft(octal ? 3 : 1, '0');
    }

    /// <summary>
    /// Reads a start address typed with or without its prefix ("X010", "10", "D100"); X and Y are
    /// octal, as Format writes them.
    /// </summary>
    public static int ParseStart(string prefix, string text)
    {
        var digits = text.Trim().ToUpperInvariant();
        // The input is uppercased before the prefix is stripped, so "x17" parses like "17", which
        // is 15 in octal.
        if (digits.StartsWith(prefix, StringComparison.Ordinal)) digits = digits[prefix.Length..];
        var octal = prefix is "X" or "Y";
        // Nine digits at most keeps the value within int range in both bases. An X or Y address
        // containing 8 or 9 is rejected.
        if (digits.Length == 0 || digits.Length > 9 || digits.Any(ch => ch < '0' || ch > (octal ? '7' : '9')))
            throw new FormatException($"{text} 不是有效的 {prefix} 软元件地址。");
        return octal ? Convert.ToInt32(digits, 8) : int.Parse(digits, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Double-word and float values occupy two consecutive addresses, and all other formats occupy
    /// one.
    /// </summary>
    public static int AddressStep(PlcValueFormat type) => type is PlcValueFormat.SignedDoubleWord or PlcValueFormat.UnsignedDoubleWord or PlcValueFormat.Float ? 2 : 1;

    public static int MaximumAddress(string prefix) => prefix switch
    {
        "D" => 8511,
        "R" => 32767,
        "X" or "Y" => 255,
        "M" => 8511,
        "S" => 4095,
        "T" => 511,
        "C" => 255,
        _ => throw new ArgumentException("未知软元件类型。", nameof(prefix))
    };

    public static PlcValueFormat DefaultDataType(BatchDeviceTypeOption type) => type.IsBit ? PlcValueFormat.Bit : PlcValueFormat.UnsignedWord;

    /// <summary>
    /// Bit devices offer only Bit, D and R offer every non-bit format, C adds double words, and any
    /// other word device, such as T, gets single words only.
    /// </summary>
    public static IReadOnlyList<FreeWatchDataTypeOption> DataTypesFor(BatchDeviceTypeOption type)
    {
        if (type.IsBit) return [FreeWatchRowViewModel.DataTypes.First(option => option.Value == PlcValueFormat.Bit)];
        if (type.Prefix is "D" or "R") return FreeWatchRowViewModel.DataTypes.Where(option => option.Value != PlcValueFormat.Bit).ToArray();
        if (type.Prefix == "C") return FreeWatchRowViewModel.DataTypes.Where(option => option.Value is PlcValueFormat.SignedWord or PlcValueFormat.UnsignedWord or PlcValueFormat.SignedDoubleWord or PlcValueFormat.UnsignedDoubleWord).ToArray();
        return FreeWatchRowViewModel.DataTypes.Where(option => option.Value is PlcValueFormat.SignedWord or PlcValueFormat.UnsignedWord).ToArray();
    }

    public static string RangeText(BatchWatchAddRequest request)
    {
        var step = AddressStep(request.DataType);
        // last is the first address of the final item, and end is the last address that item
        // occupies. For example, D100 with a count of 3 as float gives last 104, end 105 and the
        // text "D100 — D104". Overflow throws OverflowException.
        var last = checked(request.Start + ((request.Count - 1) * step));
        var end = checked(last + step - 1);
        if (request.Start < 0 || end > MaximumAddress(request.Prefix)) throw new FormatException("添加范围超出当前固件支持的软元件地址。");
        // A range that starts below 8000 is rejected if its last item starts at 7680 or higher.
        if (request.Prefix == "M" && request.Start < 8000 && last >= 7680) throw new FormatException("M7680–M7999 是保留区，请调整起始地址或数量。");
        return $"{Format(request.Prefix, request.Start)} — {Format(request.Prefix, last)}";
    }
}
