/*
 * Edits one virtual PLC channel configuration. The constructor copies the record into text
 * properties, turning numbers into invariant-culture strings, and moves any mode outside 0–6 to 0.
 * Changing Mode re-announces the visibility flags and the hint that depend on it. Capture builds a
 * new record from the original with `with`, taking only the field groups that are visible for the
 * current mode and parsing their numbers back. Hidden groups keep the original values. Whether the
 * channel is serial or network comes only from the original record.
 */
using System.Collections.Generic;
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class VirtualCpuChannelEditor : ObservableObject
{
    private readonly DorleRio.PlcStudio.Application.Contracts.VirtualPlcChannelConfiguration original;
    private int mode;

    public VirtualCpuChannelEditor(DorleRio.PlcStudio.Application.Contracts.VirtualPlcChannelConfiguration config)
    {
        original = config;
        // An out-of-range mode falls back to 0 so it always indexes the seven-entry Modes list;
        // Capture can still carry over the original RawMode.
        Mode = config.Mode is >= 0 and <= 6 ? config.Mode : 0;
        Station = config.Station.ToString(System.Globalization.CultureInfo.InvariantCulture);
        LocalPort = config.LocalPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RemoteHost = config.RemoteHost;
        RemotePort = config.RemotePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        BindAddress = config.BindAddress;
        ComPort = config.ComPort;
        PeerPort = config.PeerPort;
        BaudRate = config.BaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DataBits = config.DataBits.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Parity = config.Parity;
        StopBits = config.StopBits;
        Bound = config.Bound;
    }

    public bool Serial => original.Serial;
    public bool Network => !Serial;
    public int Number => original.Number;
    /// <summary>
    /// A network channel's instruction is its number plus 3: for channel 2 the title reads "网口通道 2
    /// · 指令 K5".
    /// </summary>
    public string Title => (Serial ? "串口 " : "网口通道 ") + Number + (Serial ? string.Empty : $" · 指令 K{Number + 3}");

    public int Mode
    {
        get => mode;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent properties
            // are re-announced only on a real change.
            if (!SetProperty(ref mode, value)) return;
            foreach (string property in new[] { nameof(ShowEnable), nameof(ShowListener), nameof(ShowRemote), nameof(ShowSerial), nameof(ShowStation), nameof(ModeHint) })
                OnPropertyChanged(property);
        }
    }

    public bool ShowEnable => Serial && Mode != 0;
    public bool ShowListener => Network && VirtualPlcChannelModes.IsListener(Mode);
    public bool ShowRemote => Network && VirtualPlcChannelModes.IsClient(Mode);
    public bool ShowSerial => Serial && Mode != 0;
    /// <summary>
    /// The station field appears only for a serial channel whose number isn't 0, in mode 2 or 3.
    /// </summary>
    public bool ShowStation => ShowSerial && Number != 0 && Mode is 2 or 3;
    /// <summary>
    /// The setter doesn't clamp, so a value above 6 reaches the last arm.
    /// </summary>
    public string ModeHint => Mode switch
    {
        0 => "应用后关闭此通道，其他通信参数保留。",
        1 => "FX 编程口：外部工程软件下载、监控和读写。",
        2 => "Modbus TCP 主站：由 ADPRW 指令指定目标站号，访问远端设备。",
        3 => "Modbus TCP 从站：外部 HMI / 主站可读写当前虚拟 CPU。",
        4 => "CMP 二进制上位机协议，与 W9.4 一致，无需站号。",
        5 => "RS2 TCP 主站：连接远端，由 RS2 程序收发数据。",
        6 => "RS2 TCP 从站：等待客户端，由 RS2 程序处理数据。",
        _ => "保留原始模式值，当前服务不支持。"
    };

    /// <summary>
    /// These setters raise no change notification; they only hold the edited text until Capture
    /// reads it.
    /// </summary>
    public bool Bound { get; set; }
    public string Station { get; set; }
    public string LocalPort { get; set; }
    public string RemoteHost { get; set; }
    public string RemotePort { get; set; }
    public string BindAddress { get; set; }
    public string ComPort { get; set; }
    public string PeerPort { get; set; }
    public string BaudRate { get; set; }
    public string DataBits { get; set; }
    public string Parity { get; set; }
    public string StopBits { get; set; }

    public DorleRio.PlcStudio.Application.Contracts.VirtualPlcChannelConfiguration Capture()
    {
        DorleRio.PlcStudio.Application.Contracts.VirtualPlcChannelConfiguration result = original with { Mode = Mode };
        // RawMode survives only while the mode still equals its clamped starting value. For
        // example, an original mode 9 loads as 0: if it is still 0 at capture, the original
        // RawMode is kept, but choosing 3 sets RawMode to null.
        result.RawMode = Mode == (original.Mode is >= 0 and <= 6 ? original.Mode : 0) ? original.RawMode : null;
        // A serial channel is bound only when its mode isn't 0 and Bound is checked. A network
        // channel is bound whenever its mode isn't 0, whatever Bound says.
        result.Bound = Serial ? ShowEnable && Bound : Mode != 0;
        // int.Parse throws on empty or non-numeric text in a visible field. Text in hidden fields
        // is never parsed.
        if (ShowListener) result = result with { LocalPort = int.Parse(LocalPort, System.Globalization.CultureInfo.InvariantCulture), BindAddress = BindAddress.Trim() };
        if (ShowRemote) result = result with { RemoteHost = RemoteHost.Trim(), RemotePort = int.Parse(RemotePort, System.Globalization.CultureInfo.InvariantCulture) };
        if (ShowSerial) result = result with { ComPort = ComPort.Trim(), PeerPort = PeerPort.Trim(), BaudRate = int.Parse(BaudRate, System.Globalization.CultureInfo.InvariantCulture), DataBits = int.Parse(DataBits, System.Globalization.CultureInfo.InvariantCulture), Parity = Parity, StopBits = StopBits };
        if (ShowStation) result = result with { Station = int.Parse(Station, System.Globalization.CultureInfo.InvariantCulture) };
        return result;
    }

    /// <summary>
    /// Each entry's index is the mode value it selects, from 0 to 6.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } = ["关闭", "编程口", "Modbus 主站", "Modbus 从站", "上位机协议", "RS2 主站", "RS2 从站"];
    public static IReadOnlyList<string> Parities { get; } = ["None", "Even", "Odd"];
    public static IReadOnlyList<string> StopBitOptions { get; } = ["One", "Two"];
}
