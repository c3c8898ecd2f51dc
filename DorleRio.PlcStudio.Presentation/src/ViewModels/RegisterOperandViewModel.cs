/*
 * Holds the online view of one ladder operand that is a register or a constant: its display format
 * and radix, a pending write draft, an editable comment and the latest sampled value. The format
 * setter refuses changes while a draft is pending and resets the radix and sample when it accepts
 * one. Both the format setter and the draft notify the owner through Changed. Comments keep a
 * baseline so incoming updates do not overwrite local edits, and a recorded conflict decides what
 * cancelling reverts to. Hint and CurrentValue derive their display text from the format, the
 * radix and the address.
 */
using System.Globalization;
using System.Linq;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>寄存器/常量操作数的在线视图。</summary>
public sealed class RegisterOperandViewModel : ObservableObject
{
    /// <summary>
    /// These hooks are set by the owner: Changed fires after an accepted format change or a draft
    /// edit, and Report receives user-facing rejection messages.
    /// </summary>
    internal Action? Changed { get; set; }
    internal Action<string>? Report { get; set; }

    private PlcValueFormat format;
    private int radix = 10;
    private string draft = "";
    private string commentText;
    private string commentBaseline;
    private string? conflictingComment;
    private bool selected;
    private PlcRegisterValue? sample;
    private DateTimeOffset received;

    public RegisterOperandViewModel(LadderMonitorOperand operand, string comment)
    {
        OperandIndex = operand.Index;
        Address = operand.Token;
        // Operands without a format fall back to signed word for display, but Supported stays
        // false for them, so CanChangeFormat is false too.
        format = operand.Format ?? PlcValueFormat.SignedWord;
        Supported = operand.Format.HasValue && MonitorAddress.TryParse(Address, out _);
        IsConstant = LadderMonitorRules.IsConstant(Address);
        commentText = commentBaseline = comment;
    }

    public int OperandIndex { get; }
    public string Address { get; }
    public bool Supported { get; }
    public bool IsConstant { get; }
    public bool CanComment => MonitorAddress.TryParse(Address, out _);
    public bool IsBit => Format == PlcValueFormat.Bit;
    public bool IsNumeric => !IsBit;
    /// <summary>浮点没有有意义的整数基数。</summary>
    public bool HasRadix => IsNumeric && Format != PlcValueFormat.Float;
    public bool CanChangeFormat => Supported && !IsBit;
    public bool IsSelected { get => selected; internal set => SetProperty(ref selected, value); }

    public string Caption => Address + (Draft.Length == 0 ? "" : " *");
    /// <summary>
    /// The index is zero-based, so index 0 shows as 参数 1.
    /// </summary>
    public string Role => IsConstant ? "常量" : $"参数 {OperandIndex + 1}";

    public PlcValueFormat Format
    {
        get => format;
        set
        {
            if (value == format) return;
            // A change is rejected when the operand cannot change format, the target is Bit or
            // undefined, or a draft is pending. Re-raising Format makes a bound selector snap back
            // to the kept value.
            if (!CanChangeFormat || value == PlcValueFormat.Bit
                || !Enum.IsDefined(value) || Draft.Length > 0)
            {
                Report?.Invoke("请先写入或按 Esc 清除待写值，再切换类型。");
                OnPropertyChanged(nameof(Format));
                return;
            }
            format = value;
            // A new format restarts at decimal and drops the old sample; resetting the received
            // time also keeps Fresh false until the next Apply.
            radix = 10;
            sample = null;
            received = default;
            Notify();
            Changed?.Invoke();
        }
    }

    public int Radix
    {
        get => radix;
        set
        {
            if (SetProperty(ref radix, value))
            {
                OnPropertyChanged(nameof(CurrentValue));
                OnPropertyChanged(nameof(Hint));
            }
        }
    }

    /// <summary>
    /// Parses decimal text and keeps its two's-complement bit pattern: "-1" as a signed word gives
    /// FFFF, and as a double word FFFFFFFF.
    /// </summary>
    private static string FormatHex(string text, PlcValueFormat type)
    {
        long value = long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        bool sixteenBit = type is PlcValueFormat.SignedWord or PlcValueFormat.UnsignedWord;
        return sixteenBit
            ? ((ushort)value).ToString("X4", CultureInfo.InvariantCulture)
            : ((uint)value).ToString("X8", CultureInfo.InvariantCulture);
    }

    public string Draft
    {
        get => draft;
        set
        {
            if (SetProperty(ref draft, value))
            {
                OnPropertyChanged(nameof(Caption));
                Changed?.Invoke();
            }
        }
    }

    public string CommentText { get => commentText; set => SetProperty(ref commentText, value); }
    internal string CommentBaseline => commentBaseline;
    /// <summary>
    /// Accepting a comment clears any recorded conflict and moves the baseline, so the text no
    /// longer counts as a local edit.
    /// </summary>
    internal void AcceptComment(string text) { conflictingComment = null; commentBaseline = text; CommentText = text; }
    internal void MarkCommentConflict(string latest) => conflictingComment = latest;
    /// <summary>
    /// Cancel reverts to the conflicting newer comment when one was recorded, and otherwise to the
    /// last accepted baseline.
    /// </summary>
    public void CancelComment() => AcceptComment(conflictingComment ?? commentBaseline);

    /// <summary>采用新注释，但不覆盖用户未提交的行内草稿。</summary>
    internal void SynchronizeComment(string text)
    { if (CommentText == commentBaseline) AcceptComment(text); }

    /// <summary>
    /// Constants show their own token; bit samples read ON only for "1" or "ON", and anything else
    /// shows OFF.
    /// </summary>
    public string CurrentValue => IsConstant
        ? Address
        : sample is null ? "—"
        : IsBit ? (sample.Value == "1" || sample.Value == "ON" ? "ON" : "OFF")
        : PlcValueText.Format(sample, Format, Radix);

    public string Hint
    {
        get
        {
            if (IsConstant) return "常量只读";
            if (!Supported) return "暂不支持此地址形式或参数类型的修改";
            if (IsBit) return Address.Contains('.') ? Address + " · 寄存器点位" : "位操作数";
            var low = Address;
            // Double-word and float values on an address that is not natively double span two
            // registers, so the hint names the pair: this address and the next one.
            if (Format is PlcValueFormat.SignedDoubleWord or PlcValueFormat.UnsignedDoubleWord or PlcValueFormat.Float
                && MonitorAddress.TryParse(Address, out var monitor) && monitor is not null && !monitor.NativeDouble)
                low = low + "–" + monitor.Next(1).Name;
            string range = Format switch
            {
                PlcValueFormat.SignedWord => "−32768 ～ 32767",
                PlcValueFormat.UnsignedWord => "0 ～ 65535",
                PlcValueFormat.SignedDoubleWord => "−2147483648 ～ 2147483647",
                PlcValueFormat.UnsignedDoubleWord => "0 ～ 4294967295",
                _ => "单精度浮点 · 支持科学计数法",
            };
            // With radix 16, the hint describes a bit pattern instead of the signed or unsigned
            // range.
            return $"{low} · {(Radix == 16 ? "十六进制位模式" : range)}";
        }
    }

    /// <summary>
    /// A sample counts as fresh for two seconds after Apply. InvalidateSample only resets the time,
    /// so the last value stays visible while Fresh turns false.
    /// </summary>
    internal bool Fresh => sample is not null && DateTimeOffset.UtcNow - received < TimeSpan.FromSeconds(2);

    internal void Apply(PlcRegisterValue value)
    {
        sample = value;
        received = DateTimeOffset.UtcNow;
        OnPropertyChanged(nameof(CurrentValue));
    }

    internal void InvalidateSample() => received = default;

    private void Notify()
    {
        foreach (string property in new[] { nameof(Format), nameof(Radix), nameof(IsBit), nameof(IsNumeric), nameof(HasRadix), nameof(CanChangeFormat), nameof(CurrentValue), nameof(Hint) })
            OnPropertyChanged(property);
    }

    /// <summary>
    /// Lists every free-watch data type except Bit, which the format setter would reject anyway.
    /// </summary>
    public static IReadOnlyList<FreeWatchDataTypeOption> Formats { get; } =
        FreeWatchRowViewModel.DataTypes.Where(t => t.Value != PlcValueFormat.Bit).ToArray();

    public static IReadOnlyList<RegisterRadixOption> Radices { get; } = new[]
    {
        new RegisterRadixOption(10, "十进制"),
        new RegisterRadixOption(16, "十六进制"),
    };
}
