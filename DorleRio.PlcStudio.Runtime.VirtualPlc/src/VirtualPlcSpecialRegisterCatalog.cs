/*
 * Turns a device prefix, a number and a raw 16-bit value into a one-line Chinese description of a
 * special relay or data register, with the current value embedded. Describe is the only public
 * entry point. M numbers go to the relay table, and any nonzero value counts as ON. D numbers pass
 * through a chain of range checks and then a fixed table. Any other prefix yields an empty string.
 * The two pulse-axis helpers also return an empty string for numbers outside their blocks, which
 * the callers treat as a signal to keep looking.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>Compact descriptions for the DorleRio special relay/register catalogue.</summary>
public static class VirtualPlcSpecialRegisterCatalog
{
    /// <summary>
    /// The prefix comparison ignores case, so "m" and "d" match too. An unknown D number falls
    /// through every range test and the pulse helper to the switch's discard arm. The caller then
    /// gets an empty string rather than an exception, for any number and any value.
    /// </summary>
    public static string Describe(string devicePrefix, int number, ushort value)
    {
        if (string.Equals(devicePrefix, "M", StringComparison.OrdinalIgnoreCase))
            return DescribeSpecialRelay(number, value != 0);

        if (!string.Equals(devicePrefix, "D", StringComparison.OrdinalIgnoreCase))
            return "";

        // D7002..D7017 are sixteen registers: four addresses of four octets each, one octet per
        // register, split up in DescribeEthernetAddress.
        if (number is >= 7002 and <= 7017)
            return DescribeEthernetAddress(number, value);

        if (number == 7030)
            return $"D7030: 网口/socket初始化控制默认值；socket_ints()初始化为1。固定网口通道0编程口5556不占用D7031-D7037；当前值={value}。";

        // These registers select the function of Ethernet channels 1..7. Channel 0 has no mode
        // register of its own and is covered by the D7030 text.
        if (number is >= 7031 and <= 7037)
            return DescribeEthernetMode(number, value);

        // Twenty-eight registers, four per Ethernet channel for channels 1..7.
        if (number is >= 7042 and <= 7069)
            return DescribeEthernetParameter(number, value);

        if (number is >= 7100 and <= 7107)
            return DescribeD7100Default(number, value);

        // Eight analog-input results map to AI0..AI7 by subtracting 8030, so D8035 reads as AI5.
        if (number is >= 8030 and <= 8037)
            return $"D{number}: 模拟量输入AI{number - 8030}转换结果；当前值={value}。";

        if (number == 8049)
            return $"D8049: ANS报警最小编号；M8049=ON时扫描S900..S999，记录首个ON编号，无报警时为HFFFF；当前值={value}(H{value:X4})。";

        // Hex output uses the X4 specifier, so 65535 prints as HFFFF and 200 as H00C8.
        if (number is >= 8040 and <= 8048)
            return $"D{number}: 状态S区初始搜索/保持相关寄存器；PLC_InitData()初始化为HFFFF；当前值={value}(H{value:X4})。";

        // Pulse-axis registers D8340..D8379 and D8440..D8459 are resolved here, before the fixed
        // table. None of the table's numbers lie in those ranges, so this order hides no table
        // entry.
        var pulseDefault = DescribePulseDefault(number, value);
        if (!string.IsNullOrEmpty(pulseDefault)) return pulseDefault;

        // Most numbers have their own fixed text. Some entries delegate to shared formatters, so
        // serial port 1, serial port 2 and Ethernet RS2 registers with the same role get the same
        // layout, differing only in the register and channel names passed in.
        return number switch
        {
            8000 => $"D8000: 固件看门狗/系统参数；PLC_InitData()初始化为K200(H00C8)；当前值={value}(H{value:X4})。",
            8001 => $"D8001: PLC型号/版本识别默认值；PLC_InitData()初始化为H5ED8；当前值={value}(H{value:X4})。",
            8002 => $"D8002: 内存容量识别默认值；PLC_InitData()初始化为H0008；当前值={value}(H{value:X4})。",
            8003 => $"D8003: 可编程存储区识别默认值；PLC_InitData()初始化为H0010；当前值={value}(H{value:X4})。",
            8010 => $"D8010: 当前扫描周期时间ms；当前值={value}。",
            8011 => $"D8011: 最小扫描周期时间ms；RUN初始化为HFFFF后逐次取更小值；当前值={value}。",
            8012 => $"D8012: 最大扫描周期时间ms；RUN初始化为0后逐次取更大值；当前值={value}。",
            8013 => $"D8013: RTC秒，范围0-59；TRD读取、TWR/M8015写入；当前值={value}。",
            8014 => $"D8014: RTC分，范围0-59；TRD读取、TWR/M8015写入；当前值={value}。",
            8015 => $"D8015: RTC时，范围0-23；TRD读取、TWR/M8015写入；当前值={value}。",
            8016 => $"D8016: RTC日；TRD读取、TWR/M8015写入；当前值={value}。",
            8017 => $"D8017: RTC月；TRD读取、TWR/M8015写入；当前值={value}。",
            8018 => $"D8018: RTC年；固件允许小于2000的年份自动加2000；当前值={value}。",
            8019 => $"D8019: RTC星期，0=周日、1=周一、...、6=周六；TRD读取；当前值={value}。",
            8020 => $"D8020: 固件清除初始化默认值K10；当前值={value}。",
            8022 => $"D8022: PLC_InitData()初始化为H0018；当前值={value}(H{value:X4})。",
            8050 => $"D8050: ADC每通道采样次数；动作值<=0时PLC修正为1；当前值={value}。",
            8060 => $"D8060: 当前下载/导入程序长度；当前值={value}字节。",
            8063 => $"D8063: 串口1通信/ADPRW错误码；RS2串口错误写入6301，ADPRW写入205/211/212/213/217/218；当前值={value}。",
            8070 => $"D8070: 编程/通信超时默认值；PLC_InitData()初始化为K500；当前值={value}。",
            8100 => $"D8100: PLC_InitData()系统识别默认值H1501；当前值={value}(H{value:X4})。",
            8101 => $"D8101: PLC_InitData()系统识别默认值H3F98；当前值={value}(H{value:X4})。",
            8102 => $"D8102: PLC_InitData()系统识别默认值H0020；当前值={value}(H{value:X4})。",
            8112 => $"D8112: 模拟量输出AO0原始值；写入后驱动AO0；当前值={value}。",
            8113 => $"D8113: 模拟量输出AO1原始值；写入后驱动AO1；当前值={value}。",
            8116 => $"D8116: PLC_InitData()系统识别默认值HAF14；当前值={value}(H{value:X4})。",
            8117 => $"D8117: PLC_InitData()系统识别默认值H009A；当前值={value}(H{value:X4})。",
            8118 => $"D8118: PLC_InitData()系统识别默认值H6AEE；当前值={value}(H{value:X4})。",
            8119 => $"D8119: PLC_InitData()系统识别默认值HF330；当前值={value}(H{value:X4})。",
            8120 => DescribeSerialMode("串口1", "D8120", value),
            8121 => $"D8121: 串口1站号；Modbus/扩展通信使用；当前值={value}。",
            8122 => $"D8122: 串口1 RS2发送状态/通信监视寄存器；发送开始时由固件清零；当前值={value}。",
            8123 => $"D8123: 串口1 RS2接收字节数/通信监视寄存器；接收完成后记录有效数据量；当前值={value}。",
            8124 => DescribeRs2Frame("D8124", "串口1", "STX", value),
            8125 => DescribeRs2Frame("D8125", "串口1", "ETX", value),
            8126 => $"D8126: 串口1通信保持/超时相关默认值；清除初始化为K20；当前值={value}。",
            8128 => $"D8128: 串口1 ADPRW当前重试次数；每次重发递增，事务结束或复位时清零；当前值={value}。",
            8129 => DescribeRs2Timeout("D8129", "串口1", value),
            8130 => $"D8130: 串口1 Modbus/轮询间隔参数；当前值={value}ms。",
            8132 => $"D8132: 串口1 Modbus主站最大重试次数；当前值={value}。",
            8139 => $"D8139: 串口1 ADPRW动作模式；固件执行ADPRW时写入K9；当前值={value}。",
            8310 => $"D8310: RND随机数下限；RND结果从该值开始，当前值={value}。",
            8311 => $"D8311: RND随机数上限；固件按上限排除方式取值，需大于D8310；当前值={value}。",
            8336 => $"D8336: DVIT/DDVIT 的Y0轴触发输入选择；M8336=ON时可写H0400..H0405选择X0..X5；当前值={value}(H{value:X4})。",
            8337 => $"D8337: DVIT/DDVIT 的Y1轴触发输入选择；M8337=ON时可写H0400..H0405选择X0..X5；当前值={value}(H{value:X4})。",
            8395 => $"D8395: PLC_InitData()脉冲/轴相关默认值H0100；当前值={value}(H{value:X4})。",
            8400 => DescribeSerialMode("串口2", "D8400", value),
            8401 => $"D8401: 串口2 Modbus RTU站号；PLC_Modbus.c按该值判断串口2从站地址；当前值={value}。",
            8402 => $"D8402: 串口2 ADPRW错误码/RS2发送状态；错误码205/211/212/213/217/218，RS2发送开始时清零；当前值={value}。",
            8403 => $"D8403: 串口2 RS2接收字节数/通信监视寄存器；接收完成后记录有效数据量；当前值={value}。",
            8404 => DescribeRs2Frame("D8404", "串口2", "STX", value),
            8405 => DescribeRs2Frame("D8405", "串口2", "ETX", value),
            8406 => $"D8406: 串口2 Modbus主站最大重试次数；当前值={value}。",
            8408 => $"D8408: 串口2 ADPRW当前重试次数；每次重发递增，事务结束或复位时清零；当前值={value}。",
            8409 => DescribeRs2Timeout("D8409", "串口2", value),
            8410 => $"D8410: 串口2 Modbus/轮询间隔参数；当前值={value}ms。",
            8412 => $"D8412: PLC_InitData()初始化为H0003；当前值={value}(H{value:X4})。",
            8420 => $"D8420: 网口RS2帧控制位；bit0启用STX，bit1启用ETX；当前值={value}。",
            8421 => $"D8421: 串口2 PCLink/扩展通信站号；PLC_COM_Ex.c使用；当前值={value}。",
            8422 => $"D8422: 网口ADPRW错误码/RS2发送状态；错误码211/212/213/217/218；当前值={value}。",
            8423 => $"D8423: 网口RS2接收有效字节数/通信监视寄存器；当前值={value}。",
            8424 => DescribeRs2Frame("D8424", "网口RS2", "STX", value),
            8425 => DescribeRs2Frame("D8425", "网口RS2", "ETX/部分扩展超时参数", value),
            8426 => $"D8426: 网口ADPRW最大重试次数；当前值={value}。",
            8428 => $"D8428: 网口ADPRW当前重试次数；每次重发递增，事务结束或复位时清零；当前值={value}。",
            8429 => DescribeRs2Timeout("D8429", "网口RS2", value),
            8430 => $"D8430: 网口ADPRW事务完成后的保持/间隔时间；当前值={value}ms。",
            8431 => $"D8431: 网口/扩展通道站号；虚拟PLC上电默认K1，网口Modbus使用；模式4 CMP帧本身不含站号；当前值={value}。",
            8439 => $"D8439: 串口2/网口ADPRW动作模式；执行ADPRW时写入K9；当前值={value}。",
            _ => "",
        };
    }

    /// <summary>
    /// Reached only for D7100..D7107, the eight mode 17 raw ASCII TCP parameters. Each number gets
    /// its own label inside one shared sentence.
    /// </summary>
    private static string DescribeD7100Default(int number, ushort value)
    {
        var meaning = number switch
        {
            7100 => "mode17 RAW ASCII TCP配置位",
            7101 => "mode17空闲提交时间",
            7102 => "mode17接收保持时间",
            7103 => "mode17接收缓冲基址",
            7104 => "mode17接收字数",
            7105 => "mode17发送缓冲基址",
            7106 => "mode17发送字数",
            7107 => "mode17发送长度",
            _ => "mode17参数",
        };
        return $"D{number}: {meaning}；ErasurePLC(mode=2)清除初始化写入；当前值={value}。";
    }

    private static string DescribeEthernetAddress(int number, ushort value)
    {
        // rel runs from 0 to 15. The role changes every four registers, and the octet is rel % 4 +
        // 1, so D7009 gives rel 7: subnet mask, octet 4.
        int rel = number - 7002;
        // The last arm needs no bound because Describe only passes rel 12..15 to it.
        string role = rel is >= 0 and < 4 ? "本机IP"
            : rel is >= 4 and < 8 ? "子网掩码"
            : rel is >= 8 and < 12 ? "默认网关" : "DNS服务器";
        int octet = rel % 4 + 1;
        return $"D{number}: 网口{role}第{octet}字节；有效值0..255，上电/全清后实例IP为127.0.0.1/8，网关和DNS为127.0.0.1；当前值={value}。";
    }

    /// <summary>
    /// Each of six pulse axes owns a block of ten registers: Y0..Y3 start at D8340, D8350, D8360
    /// and D8370, and Y4..Y5 start at D8440 and D8450. The axis is the block index and the offset
    /// is the position within the block. For example, D8453 gives axis 5, offset 3, the maximum
    /// pulse frequency low word. Offset 2 has no specific label and uses the generic pulse
    /// parameter text.
    /// </summary>
    private static string DescribePulseDefault(int number, ushort value)
    {
        int axis, offset;
        if (number is >= 8340 and <= 8379) { axis = (number - 8340) / 10; offset = (number - 8340) % 10; }
        else if (number is >= 8440 and <= 8459) { axis = 4 + (number - 8440) / 10; offset = (number - 8440) % 10; }
        else return "";
        var meaning = offset switch
        {
            0 => "当前位置低字", 1 => "当前位置高字", 3 => "脉冲最大频率低字", 4 => "脉冲最大频率高字",
            5 => "DSZR原点爬行频率", 6 => "DSZR原点搜索频率低字", 7 => "DSZR原点搜索频率高字",
            8 => "定位加速时间(ms，固件最小30)", 9 => "定位减速时间(ms，固件最小30)", _ => "定位/脉冲参数",
        };
        return $"D{number}: Y{axis}轴{meaning}；定位指令使用 D8340/D8350/D8360/D8370/D8440/D8450 双字作为当前位置；当前值={value}(H{value:X4})。";
    }

    /// <summary>
    /// Value codes 0..6 match the numeric values of VirtualPlcChannelMode Off through Rs2Slave. Any
    /// other value, including 255, is labelled as an unsupported mode.
    /// </summary>
    private static string DescribeEthernetMode(int number, ushort value)
    {
        int channel = number - 7030;
        string mode = value switch
        {
            0 => "关闭", 1 => "编程口", 2 => "Modbus TCP主站", 3 => "Modbus TCP从站",
            4 => "上位机协议", 5 => "RS2主站", 6 => "RS2从站", _ => "未支持模式",
        };
        return $"D{number}: 网口通道{channel}功能选择；动作值0关闭/1编程口/2 Modbus TCP主站/3 Modbus TCP从站/4上位机协议/5 RS2主站/6 RS2从站；当前={value}({mode})。";
    }

    private static string DescribeEthernetParameter(int number, ushort value)
    {
        // For example, D7049 gives index 7, which is channel 7 / 4 + 1 = 2 and field 7 % 4 = 3,
        // the remote port.
        int index = number - 7042;
        int channel = index / 4 + 1;
        string field = (index % 4) switch { 0 => "本地端口", 1 => "远端IP高字", 2 => "远端IP低字", 3 => "远端端口", _ => "参数" };
        return $"D{number}: 网口通道{channel}{field}；写入后由通道服务重新应用；当前值={value}。";
    }

    /// <summary>
    /// Flag bits are tested before the value table. Bit 0x4000 marks a Modbus RTU word, with 0x8000
    /// choosing master over slave. Only when 0x4000 is clear does 0x1000 mark host protocol/PCLink,
    /// so 0x5000 reads as an RTU slave word. Otherwise the whole value must equal a listed code:
    /// 0xC086 is an RTU master word, 0x0086 is the firmware default word, and 4 falls to the
    /// generic parameter or unsupported label.
    /// </summary>
    private static string DescribeSerialMode(string channelName, string registerName, ushort value)
    {
        string mode = (value & 0x4000) != 0
            ? ((value & 0x8000) != 0 ? "Modbus RTU主站参数字" : "Modbus RTU从站参数字")
            : ((value & 0x1000) != 0 ? "上位机协议/PCLink参数字" : value switch
            {
                0 => "关闭", 1 => "编程口", 2 => "Modbus RTU主站(临时虚拟层值)",
                3 => "Modbus RTU从站(临时虚拟层值)", 5 => "RS2主站(临时虚拟层值)",
                6 => "RS2从站(临时虚拟层值)", 0x0086 => "固件默认通信参数字", _ => "通信参数字/未支持模式"
            });
        return $"{registerName}: {channelName}通信参数字；低字节包含波特率/数据位/校验/停止位，高位包含协议/主从等标志；当前虚拟层仍兼容0关闭/1编程口/2 Modbus主站/3 Modbus从站/5 RS2主站/6 RS2从站；当前={value}(H{value:X4}，{mode})。";
    }

    /// <summary>
    /// Shared by serial port 1, serial port 2 and Ethernet RS2. The caller supplies the register,
    /// channel and field names, so the entries stay identical apart from those names.
    /// </summary>
    private static string DescribeRs2Frame(string registerName, string channelName, string field, ushort value) =>
        $"{registerName}: {channelName} RS2 {field}帧字节；PLC_COM_Ex.c发送/接收RS2帧时使用；当前值={value}(H{value:X4})。";

    private static string DescribeRs2Timeout(string registerName, string channelName, ushort value) =>
        $"{registerName}: {channelName} RS2/通信超时参数；固件低于K5时会按K5保护；当前值={value}。";

    /// <summary>
    /// Pulse-axis relay bits are checked first. The rest go through a switch that mixes relational
    /// ranges with single numbers; the ranges are M8170..M8177 for interrupt flags and M8330..M8334
    /// for DUTY outputs. Anything not listed yields an empty string.
    /// </summary>
    private static string DescribeSpecialRelay(int number, bool value)
    {
        // The ON/OFF word is computed once and used by both the pulse helper and every table
        // entry.
        var state = value ? "ON" : "OFF";
        var pulseRelay = DescribePulseRelay(number, state);
        if (!string.IsNullOrEmpty(pulseRelay)) return pulseRelay;

        return number switch
        {
            >= 8170 and <= 8177 => $"M{number}: 外部中断/高速输入触发标志；固件在对应 X 中断处理里置位；当前={state}。",
            8198 => $"M8198: 高速输入/中断相关辅助标志；固件初始化清零；当前={state}。",
            8199 => $"M8199: 高速输入/中断相关辅助标志；固件初始化清零；当前={state}。",
            >= 8330 and <= 8334 => $"M{number}: DUTY 扫描周期输出位；按设定的 ON 扫描数与 OFF 扫描数循环；当前={state}。",
            8000 => $"M8000: PLC RUN 常 ON 特殊继电器；当前={state}。",
            8002 => $"M8002: 初始脉冲特殊继电器；PLC 从 STOP 到 RUN 的首个扫描周期 ON；当前={state}。",
            8011 => $"M8011: 10ms 时钟脉冲特殊继电器；当前={state}。",
            8012 => $"M8012: 100ms 时钟脉冲特殊继电器；当前={state}。",
            8013 => $"M8013: 1s 时钟脉冲特殊继电器；当前={state}。",
            8015 => $"M8015: RTC寄存器写入请求；ON时按D8018..D8013持续校准虚拟RTC；当前={state}。",
            8017 => $"M8017: RTC年份格式辅助标志；当前固件两条分支都把小于2000的年份加2000；当前={state}。",
            8018 => $"M8018: TWR时钟写入允许标志；清除/上电初始化为ON，OFF时TWR不改RTC；当前={state}。",
            8020 => $"M8020: 零标志/空标志；算术、开方、SUM、FIFO 读空等指令按固件更新；当前={state}。",
            8021 => $"M8021: 借位/下溢/非整数结果标志；当前={state}。",
            8022 => $"M8022: 进位/上溢/满标志；旋转、移位、FIFO 写满等指令按固件更新；当前={state}。",
            8026 => $"M8026: RAMP 单次保持模式；ON 时到达目标后保持计数与目标值，OFF 时循环执行；当前={state}。",
            8029 => $"M8029: 应用指令执行完成标志；固件主要在脉冲、定位、通信、表格控制等异步/多周期指令中清零和置位；当前={state}。",
            8034 => $"M8034: 脉冲/定位输出总禁止；ON 时新的 PLSY/PWM/PLSR 等指令不启动，已由本指令持有的虚拟轴释放；当前={state}。",
            8040 => $"M8040: IST状态转移禁止；ON时STL状态转移保持，步进模式按启动键临时解除；当前={state}。",
            8041 => $"M8041: IST状态转移启动；步进/单周期模式随启动键，连续模式由启动/停止键锁存；当前={state}。",
            8042 => $"M8042: IST启动单扫描脉冲；当前={state}。",
            8043 => $"M8043: IST回零完成；由用户程序在回零终态置位，切入回零模式时复位；当前={state}。",
            8044 => $"M8044: IST零点条件；由用户程序根据设备零点状态驱动；当前={state}。",
            8045 => $"M8045: IST模式切换时全Y输出复位禁止；ON时只复位操作状态、不清Y；当前={state}。",
            8046 => $"M8046: STL状态监视有效；S0..S899至少一个ON时置位；当前={state}。",
            8047 => $"M8047: IST启用STL状态监视；ON时D8040..D8047列出最多8个活动S状态；当前={state}。",
            8048 => $"M8048: ANS报警监视有效标志；M8049开启报警编号扫描后置ON；当前={state}。",
            8049 => $"M8049: ANS报警编号扫描允许；ON时D8049显示S900..S999中最小的活动报警编号；当前={state}。",
            8063 => $"M8063: 串行通信错误汇总标志；RS2校验、帧、噪声或传输错误时ON，并由D8063给出错误码；当前={state}。",
            8065 => $"M8065: 语法/软元件地址类错误标志；当前={state}。",
            8066 => $"M8066: 回路/调用栈类错误标志；当前={state}。",
            8067 => $"M8067: 运算/操作数范围类错误标志；当前={state}。",
            8090 => $"M8090: BKCMP/DBKCMP数据块比较全部成立标志；任一元素不成立时OFF；当前={state}。",
            8091 => $"M8091: BINDA/DBINDA ASCII 结束区控制；OFF 时写入0终止，ON 时保留或写空格；当前={state}。",
            8120 => $"M8120: 串口1 ADPRW正常完成标志；收到并校验应答后ON，下一次事务开始或条件断开时OFF；当前={state}。",
            8121 => $"M8121: 串口1通信忙/RS2发送等待标志；ADPRW事务执行期间ON；当前={state}。",
            8122 => $"M8122: 串口1 RS2发送请求/ADPRW错误标志；RS2置位后触发发送并由运行时清零；当前={state}。",
            8123 => $"M8123: 串口1 RS2接收完成/ADPRW通信错误汇总标志；具体含义取决于当前指令；当前={state}。",
            8128 => $"M8128: 串口1 ADPRW重试标志；发生重发后ON；当前={state}。",
            8129 => $"M8129: 串口1 RS2/ADPRW通信超时标志；当前={state}。",
            8161 => $"M8161: ASCI/HEX/CCD/CRC 字节模式，同时用于RS2；OFF 时每 word 按低/高字节连续处理，ON 时每 word 只使用低 8 位；STOP 时清零；当前={state}。",
            8167 => $"M8167: HKY/DHKY十六进制扩展；OFF时0..9录入十进制且A..F作为功能键，ON时0..F全部按十六进制录入；当前={state}。",
            8168 => $"M8168: SMOV 扩展模式标志；OFF 时按十进制位传送，ON 时按 4-bit 半字节传送；当前={state}。",
            8304 => $"M8304: 乘除运算零结果标志；MUL/DMUL/DIV/DDIV 按固件更新；当前={state}。",
            8306 => $"M8306: DIV/DDIV 商溢出标志；当前={state}。",
            8336 => $"M8336: DVIT/DDVIT 的Y0轴触发输入改选使能；ON时由D8336的H0400..H0405选择X0..X5；当前={state}。",
            8337 => $"M8337: DVIT/DDVIT 的Y1轴触发输入改选使能；ON时由D8337的H0400..H0405选择X0..X5；当前={state}。",
            8338 => $"M8338: 脉冲输出加减速/减速停止处理辅助标志；固件 PULSE 路径读取；当前={state}。",
            8400 => $"M8400: 串口2 ADPRW正常完成标志；收到并校验应答后ON，下一次事务开始或条件断开时OFF；当前={state}。",
            8401 => $"M8401: 串口2通信忙/RS2发送等待标志；ADPRW事务执行期间ON；当前={state}。",
            8402 => $"M8402: 串口2 RS2发送请求/ADPRW错误标志；RS2置位后触发发送并由运行时清零；当前={state}。",
            8403 => $"M8403: 串口2 RS2接收完成/ADPRW通信错误汇总标志；具体含义取决于当前指令；当前={state}。",
            8408 => $"M8408: 串口2 ADPRW重试标志；发生重发后ON；当前={state}。",
            8409 => $"M8409: 串口2 RS2/ADPRW通信超时标志；当前={state}。",
            8420 => $"M8420: 网口ADPRW正常完成标志；完整应答校验通过后ON；当前={state}。",
            8421 => $"M8421: 网口ADPRW忙/RS2发送等待标志；当前={state}。",
            8422 => $"M8422: 网口RS2发送请求/ADPRW错误标志；当前={state}。",
            8423 => $"M8423: 网口RS2接收完成/ADPRW链路错误汇总标志；当前={state}。",
            8428 => $"M8428: 网口ADPRW重试标志；发生重发后ON；当前={state}。",
            8429 => $"M8429: 网口RS2/ADPRW超时标志；当前={state}。",
            8461 => $"M8461: 网口RS2字节模式；OFF时每word按低/高字节处理，ON时每word只使用低8位；当前={state}。",
            8500 => $"M8500: PWM 参数模式；OFF=S1脉宽(ms)、S2周期(ms)，ON=S1占空比(‰)、S2频率(Hz)；当前={state}。",
            _ => "",
        };
    }

    /// <summary>
    /// Uses the same ten-per-axis layout as DescribePulseDefault, but for M bits, and every offset
    /// 0..9 has its own label. For example, M8358 reads as axis Y1, offset 8, the positioning
    /// instruction running flag.
    /// </summary>
    private static string DescribePulseRelay(int number, string state)
    {
        int axis, offset;
        if (number is >= 8340 and <= 8379) { axis = (number - 8340) / 10; offset = (number - 8340) % 10; }
        else if (number is >= 8440 and <= 8459) { axis = 4 + (number - 8440) / 10; offset = (number - 8440) % 10; }
        else return "";

        var meaning = offset switch
        {
            0 => "脉冲输出 busy 状态", 1 => "脉冲输出方向/状态辅助位",
            2 => "DSZR原点方向（OFF反向、ON正向）", 3 => "正向限位/减速停止输入状态",
            4 => "反向限位/减速停止输入状态", 5 => "DSZR近点DOG输入反相标志",
            6 => "DSZR零点输入反相标志", 7 => "DVIT/DDVIT触发边沿反相标志",
            8 => "定位指令运行标志", 9 => "停止请求标志", _ => "脉冲输出状态位",
        };
        return $"M{number}: Y{axis}轴{meaning}；固件以 M8340/M8350/... 为各轴状态组基址；当前={state}。";
    }
}
