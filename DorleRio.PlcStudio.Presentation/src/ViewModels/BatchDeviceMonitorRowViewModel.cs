/*
 * Holds one monitored address per row, with its formatted value, comment, error text and sixteen
 * bit cells ordered from bit 15 down to bit 0. Callers feed word reads to ApplyWord, sixteen
 * consecutive bit reads to ApplyBits, failures to ApplyError, and resets to ClearValue. Between
 * BeginValueEdit and EndValueEdit, ApplyWord leaves CurrentValue unchanged, though its bits still
 * update. ApplyBits does not check the edit flag.
 */
using System.Globalization;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class BatchDeviceMonitorBitViewModel : ObservableObject
{
    private bool? value;
    public BatchDeviceMonitorBitViewModel(int index) => Index = index;
    public int Index { get; }
    /// <summary>
    /// The header is a single hex digit, so bit 10 shows as "A".
    /// </summary>
    public string Header => Index.ToString("X", CultureInfo.InvariantCulture);
    public bool? Value
    {
        get => value;
        set
        {
            // Text is derived from Value, so its change is raised too.
            if (SetProperty(ref this.value, value)) OnPropertyChanged(nameof(Text));
        }
    }
    public string Text => Value switch { true => "1", false => "0", null => "—" };
}

public sealed class BatchDeviceMonitorRowViewModel : ObservableObject
{
    private string currentValue = "—";
    private string comment = string.Empty;
    private string? error;
    private bool valueEditing;

    public BatchDeviceMonitorRowViewModel(string address)
    {
        Address = address;
        // Bits[0] is bit 15 and Bits[15] is bit 0, which is why the apply methods index with 15 -
        // bit.
        Bits = Enumerable.Range(0, 16).Reverse().Select(index => new BatchDeviceMonitorBitViewModel(index)).ToArray();
    }

    public string Address { get; }
    public IReadOnlyList<BatchDeviceMonitorBitViewModel> Bits { get; }
    public string CurrentValue { get => currentValue; private set => SetProperty(ref currentValue, value); }
    public string Comment { get => comment; set => SetProperty(ref comment, value); }
    public string? Error { get => error; private set => SetProperty(ref error, value); }
    /// <summary>
    /// No change notification is raised when the edit flag flips.
    /// </summary>
    public bool IsValueEditing => valueEditing;

    public void BeginValueEdit() => valueEditing = true;

    public void EndValueEdit() => valueEditing = false;

    public void ApplyWord(PlcRegisterValue value, PlcValueFormat format, FreeWatchRadix radix)
    {
        if (!valueEditing) CurrentValue = FreeWatchRowViewModel.Format(value, format, radix);
        // The first byte is the low byte. For example, hex "3412" gives word 0x1234. With fewer
        // than two bytes every bit shows 0, and malformed hex throws FormatException.
        var bytes = Convert.FromHexString(value.Hex);
        var word = bytes.Length >= 2 ? (uint)(bytes[0] | (bytes[1] << 8)) : 0U;
        for (var bit = 0; bit < 16; bit++) Bits[15 - bit].Value = (word & (1U << bit)) != 0;
        Error = null;
    }

    public void ApplyBits(IReadOnlyList<PlcRegisterValue> values, FreeWatchRadix radix)
    {
        ushort word = 0;
        for (var bit = 0; bit < 16; bit++)
        {
            // Only the text "1" counts as set. Missing entries leave the cell null, shown as "—",
            // and add nothing to the word.
            var active = bit < values.Count ? values[bit].Value == "1" : (bool?)null;
            Bits[15 - bit].Value = active;
            if (active == true) word |= (ushort)(1 << bit);
        }
        // With bits 0 and 3 set, the word is 9, shown as "0x0009", "0b0000000000001001", "0o11" or
        // "9".
        CurrentValue = radix switch
        {
            FreeWatchRadix.Base16 => "0x" + word.ToString("X4", CultureInfo.InvariantCulture),
            FreeWatchRadix.Base2 => "0b" + Convert.ToString(word, 2).PadLeft(16, '0'),
            FreeWatchRadix.Base8 => "0o" + Convert.ToString(word, 8),
            _ => word.ToString(CultureInfo.InvariantCulture)
        };
        Error = null;
    }

    /// <summary>
    /// All bit cells go back to null so no stale states stay on screen.
    /// </summary>
    public void ApplyError(string message)
    {
        Error = message;
        CurrentValue = "错误";
        foreach (var bit in Bits) bit.Value = null;
    }

    public void ClearValue()
    {
        Error = null;
        CurrentValue = "—";
        foreach (var bit in Bits) bit.Value = null;
    }
}
