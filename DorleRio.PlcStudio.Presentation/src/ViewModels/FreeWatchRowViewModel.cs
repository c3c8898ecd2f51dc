/*
 * Holds one row of a free watch table and a comparer that sorts such rows for a grid. Changing the
 * device text, data type or radix replaces the shown value with a dash placeholder and clears the
 * error. The owner then fills the value through Apply or ApplyError. The Begin/End edit and write
 * methods set two flags, and IsValuePaused is true while either is set. The comparer reads row
 * properties by name and keeps blank rows at the bottom.
 */
using System;
using System.Collections.Generic;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class FreeWatchRowViewModel : ObservableObject
{
    private string deviceOrLabel = string.Empty;
    private string currentValue = string.Empty;
    private PlcValueFormat? dataType;
    private FreeWatchRadix? radix;
    private string comment = string.Empty;
    private string? error;
    private bool valueEditing;
    private bool valueWriting;

    public static IReadOnlyList<FreeWatchDataTypeOption> DataTypes { get; } = new[]
    {
        new FreeWatchDataTypeOption(PlcValueFormat.Bit, "位"),
        new FreeWatchDataTypeOption(PlcValueFormat.SignedWord, "16 位有符号"),
        new FreeWatchDataTypeOption(PlcValueFormat.UnsignedWord, "16 位无符号"),
        new FreeWatchDataTypeOption(PlcValueFormat.SignedDoubleWord, "32 位有符号"),
        new FreeWatchDataTypeOption(PlcValueFormat.UnsignedDoubleWord, "32 位无符号"),
        new FreeWatchDataTypeOption(PlcValueFormat.Float, "32 位浮点")
    };

    public static IReadOnlyList<FreeWatchRadixOption> Radices { get; } = new[]
    {
        new FreeWatchRadixOption(FreeWatchRadix.Base10, "十进制"),
        new FreeWatchRadixOption(FreeWatchRadix.Base16, "十六进制"),
        new FreeWatchRadixOption(FreeWatchRadix.Base2, "二进制"),
        new FreeWatchRadixOption(FreeWatchRadix.Base8, "八进制")
    };

    public string DeviceOrLabel
    {
        get => deviceOrLabel;
        set
        {
            // Captured before the store, so a switch from a bit device to a word device can be
            // detected below.
            bool previousWasBit = IsBitDevice(deviceOrLabel);
            if (!SetProperty(ref deviceOrLabel, value))
            {
                return;
            }
            // A blanked row clears value, type and radix entirely instead of showing placeholders.
            if (string.IsNullOrWhiteSpace(value))
            {
                CurrentValue = string.Empty;
                DataType = null;
                Radix = null;
            }
            else
            {
                CurrentValue = "—";
                // Bit devices force Bit. Otherwise a chosen type is kept unless the old text was a
                // bit device, so M10 to a word device turns Bit into SignedWord, while a
                // word-to-word change keeps a chosen Float.
                if (IsBitDevice(value)) DataType = PlcValueFormat.Bit;
                else if (!DataType.HasValue || previousWasBit) DataType = PlcValueFormat.SignedWord;
                // Fills in a radix only when none is set, so a chosen radix survives device edits.
                Radix ??= FreeWatchRadix.Base10;
            }
            Error = null;
        }
    }

    public string CurrentValue
    {
        get => currentValue;
        set => SetProperty(ref currentValue, value);
    }

    public PlcValueFormat? DataType
    {
        get => dataType;
        set
        {
            if (!SetProperty(ref dataType, value))
            {
                return;
            }
            // Text formatted under the old type is no longer valid; setting the same type returns
            // early and leaves it.
            CurrentValue = "—";
            Error = null;
        }
    }

    public FreeWatchRadix? Radix
    {
        get => radix;
        set
        {
            if (!SetProperty(ref radix, value))
            {
                return;
            }
            CurrentValue = "—";
            Error = null;
        }
    }

    public string Comment
    {
        get => comment;
        set => SetProperty(ref comment, value);
    }

    public string? Error
    {
        get => error;
        internal set => SetProperty(ref error, value);
    }

    /// <summary>
    /// Computed from two flags, so every method that changes them raises this notification by hand.
    /// </summary>
    public bool IsValuePaused => valueEditing || valueWriting;

    public bool IsValueWriting
    {
        get => valueWriting;
        private set => SetProperty(ref valueWriting, value);
    }

    internal void BeginValueEdit()
    {
        valueEditing = true;
        Error = null;
        OnPropertyChanged(nameof(IsValuePaused));
    }

    internal void EndValueEdit()
    {
        valueEditing = false;
        OnPropertyChanged(nameof(IsValuePaused));
    }

    /// <summary>
    /// Clears the edit flag as the write takes over, so IsValuePaused stays true with no gap
    /// between edit and write.
    /// </summary>
    internal void BeginValueWrite()
    {
        valueEditing = false;
        IsValueWriting = true;
        OnPropertyChanged(nameof(IsValuePaused));
    }

    internal void EndValueWrite()
    {
        IsValueWriting = false;
        OnPropertyChanged(nameof(IsValuePaused));
    }

    /// <summary>
    /// A row with no type formats as SignedWord. A null Radix gives the enum's default value, and
    /// RadixNumber maps any value it does not list to 10.
    /// </summary>
    internal void Apply(PlcRegisterValue value)
    {
        CurrentValue = Format(value, DataType ?? PlcValueFormat.SignedWord, Radix.GetValueOrDefault());
        Error = null;
    }

    internal void ApplyError(string message)
    {
        CurrentValue = "错误";
        Error = message;
    }

    internal static string Format(PlcRegisterValue value, PlcValueFormat type, FreeWatchRadix radix) =>
        PlcValueText.Format(value, type, RadixNumber(radix));

    /// <summary>The radix number PlcValueText and saved watch tables use.</summary>
    internal static int RadixNumber(FreeWatchRadix radix) => radix switch
    {
        FreeWatchRadix.Base10 => 10,
        FreeWatchRadix.Base16 => 16,
        FreeWatchRadix.Base2 => 2,
        FreeWatchRadix.Base8 => 8,
        _ => 10
    };

    /// <summary>
    /// True when DRegisterBitAddress parses the text, or when it is M, S, X or Y in either case
    /// followed by one or more digits only; x17 and M0 pass that rule, while M alone or M1A do not.
    /// </summary>
    private static bool IsBitDevice(string value)
    {
        string trimmed = value.Trim();
        return DRegisterBitAddress.TryParse(trimmed, out _, out _) ||
               (trimmed.Length > 1 && char.ToUpperInvariant(trimmed[0]) is 'M' or 'S' or 'X' or 'Y' &&
                trimmed.AsSpan(1).ContainsAnyExceptInRange('0', '9') == false);
    }
}
public sealed class FreeWatchRowComparer : System.Collections.IComparer
{
    private readonly string property;
    private readonly System.ComponentModel.ListSortDirection direction;

    public FreeWatchRowComparer(string property, System.ComponentModel.ListSortDirection direction) => (this.property, this.direction) = (property, direction);

    /// <summary>
    /// A non-row on the left sorts first, and a non-row on the right sorts last.
    /// </summary>
    public int Compare(object? x, object? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x is not FreeWatchRowViewModel left)
        {
            return -1;
        }

        if (y is not FreeWatchRowViewModel right)
        {
            return 1;
        }

        bool leftEmpty = string.IsNullOrWhiteSpace(left.DeviceOrLabel);
        bool rightEmpty = string.IsNullOrWhiteSpace(right.DeviceOrLabel);
        // Returns before the direction flip below, so blank rows stay last in both ascending and
        // descending order.
        if (leftEmpty != rightEmpty)
        {
            return leftEmpty ? 1 : -1;
        }
        if (leftEmpty)
        {
            return 0;
        }
        object? first = Value(left, property);
        object? second = Value(right, property);
        // Strings compare ordinally ignoring case, and boxed enums compare by value. A null on the
        // left sorts before a non-null value. An unknown property name yields null for both rows
        // and so 0.
        int result = first switch
        {
            string text => StringComparer.OrdinalIgnoreCase.Compare(text, second as string),
            IComparable comparable when second is not null => comparable.CompareTo(second),
            null when second is null => 0,
            null => -1,
            _ => 0
        };
        return direction == System.ComponentModel.ListSortDirection.Descending ? -result : result;
    }

    private static object? Value(FreeWatchRowViewModel row, string property) => property switch
    {
        nameof(row.DeviceOrLabel) => row.DeviceOrLabel,
        nameof(row.CurrentValue) => row.CurrentValue,
        nameof(row.DataType) => row.DataType,
        nameof(row.Radix) => row.Radix,
        nameof(row.Comment) => row.Comment,
        _ => null
    };
}
