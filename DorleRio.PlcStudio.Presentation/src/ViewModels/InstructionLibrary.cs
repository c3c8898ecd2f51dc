/*
 * Builds a fixed, searchable catalogue of ladder instructions for the presentation layer and
 * answers search queries against it. A hand-written reference table is merged with every name from
 * Fx3uInstructionCatalog, generated 32-bit comparison contacts and two timer/counter aliases, and
 * the hand-written entries win on any name clash. Each merged record is then turned into an
 * InstructionLibraryEntry whose input mode, input flag, operand text and tooltip-style summary are
 * derived from a few name checks and catalog lookups. The list is built once during type
 * initialization, and Filter only reads it, narrowing by substring and regrouping by category on
 * every call.
 */
using System.Collections.ObjectModel;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// All state is static and read-only after the type initializer runs, so concurrent calls to Filter
/// share one prebuilt list and never rebuild it.
/// </summary>
public static class InstructionLibrary
{
    /// <summary>
    /// Hand-written name, category and description triples; CreateItems keys them by exact name, so
    /// each Name must appear only once here, because a repeated name makes ToDictionary throw and
    /// the type initializer fail. This field must stay declared above Items, since static
    /// initializers run in textual order and CreateItems reads it while Items is being initialized.
    /// </summary>
    private static readonly InstructionReference[] ReferenceEntries =
    [
        new("LD", "基本顺控指令", "取常开触点，逻辑运算开始"), new("LDI", "基本顺控指令", "取反常闭触点，逻辑运算开始"), new("LDP", "基本顺控指令", "取上升沿脉冲"), new("LDF", "基本顺控指令", "取下降沿脉冲"),
        new("AND", "基本顺控指令", "常开触点串联"), new("ANI", "基本顺控指令", "常闭触点串联"), new("ANDP", "基本顺控指令", "上升沿触点串联"), new("ANDF", "基本顺控指令", "下降沿触点串联"),
        new("OR", "基本顺控指令", "常开触点并联"), new("ORI", "基本顺控指令", "常闭触点并联"), new("ORP", "基本顺控指令", "上升沿触点并联"), new("ORF", "基本顺控指令", "下降沿触点并联"),
        new("ANB", "基本顺控指令", "回路块串联"), new("ORB", "基本顺控指令", "回路块并联"), new("MPS", "基本顺控指令", "运算结果入栈"), new("MRD", "基本顺控指令", "读取栈顶运算结果"), new("MPP", "基本顺控指令", "运算结果出栈"),
        new("INV", "基本顺控指令", "运算结果取反"), new("MEP", "基本顺控指令", "运算结果上升沿脉冲化"), new("MEF", "基本顺控指令", "运算结果下降沿脉冲化"),
        new("OUT", "输出、复位和控制指令", "输出线圈或数据"), new("SET", "输出、复位和控制指令", "置位并保持"), new("RST", "输出、复位和控制指令", "复位、解除保持或清除当前值"), new("PLS", "输出、复位和控制指令", "上升沿微分输出"), new("PLF", "输出、复位和控制指令", "下降沿微分输出"),
        new("MC", "输出、复位和控制指令", "主控开始"), new("MCR", "输出、复位和控制指令", "主控复位"), new("NOP", "输出、复位和控制指令", "空操作"), new("END", "输出、复位和控制指令", "程序结束，并进行输入输出处理"),
        new("STL", "步进梯形图和 SFC 指令", "步进梯形图状态开始"), new("RET", "步进梯形图和 SFC 指令", "步进梯形图状态返回"),
        new("CJ", "程序流程", "条件跳转"), new("CJP", "程序流程", "条件跳转"), new("CALL", "程序流程", "子程序调用"), new("CALLP", "程序流程", "子程序调用"), new("SRET", "程序流程", "子程序返回"), new("IRET", "程序流程", "中断返回"), new("EI", "程序流程", "允许中断"), new("DI", "程序流程", "禁止中断"), new("FEND", "程序流程", "主程序结束"), new("WDT", "程序流程", "看门狗定时器复位"), new("WDTP", "程序流程", "看门狗定时器复位"), new("FOR", "程序流程", "循环范围开始"), new("NEXT", "程序流程", "循环范围结束"),
        new("CMP", "传送与比较", "比较"), new("DCMP", "传送与比较", "比较"), new("CMPP", "传送与比较", "比较"), new("DCMPP", "传送与比较", "比较"), new("ZCP", "传送与比较", "区间比较"), new("DZCP", "传送与比较", "区间比较"), new("ZCPP", "传送与比较", "区间比较"), new("DZCPP", "传送与比较", "区间比较"),
        new("MOV", "传送与比较", "数据传送"), new("DMOV", "传送与比较", "数据传送"), new("MOVP", "传送与比较", "数据传送"), new("DMOVP", "传送与比较", "数据传送"), new("SMOV", "传送与比较", "位移动"), new("SMOVP", "传送与比较", "位移动"), new("CML", "传送与比较", "反转传送"), new("DCML", "传送与比较", "反转传送"), new("CMLP", "传送与比较", "反转传送"), new("DCMLP", "传送与比较", "反转传送"), new("BMOV", "传送与比较", "成批传送"), new("BMOVP", "传送与比较", "成批传送"), new("FMOV", "传送与比较", "多点传送"), new("DFMOV", "传送与比较", "多点传送"), new("FMOVP", "传送与比较", "多点传送"), new("DFMOVP", "传送与比较", "多点传送"), new("XCH", "传送与比较", "交换"), new("DXCH", "传送与比较", "交换"), new("XCHP", "传送与比较", "交换"), new("DXCHP", "传送与比较", "交换"), new("BCD", "传送与比较", "BCD 转换"), new("DBCD", "传送与比较", "BCD 转换"), new("BCDP", "传送与比较", "BCD 转换"), new("DBCDP", "传送与比较", "BCD 转换"), new("BIN", "传送与比较", "BIN 转换"), new("DBIN", "传送与比较", "BIN 转换"), new("BINP", "传送与比较", "BIN 转换"), new("DBINP", "传送与比较", "BIN 转换"),
        new("ADD", "四则与逻辑运算", "BIN 加法"), new("DADD", "四则与逻辑运算", "BIN 加法"), new("ADDP", "四则与逻辑运算", "BIN 加法"), new("DADDP", "四则与逻辑运算", "BIN 加法"), new("SUB", "四则与逻辑运算", "BIN 减法"), new("DSUB", "四则与逻辑运算", "BIN 减法"), new("SUBP", "四则与逻辑运算", "BIN 减法"), new("DSUBP", "四则与逻辑运算", "BIN 减法"), new("MUL", "四则与逻辑运算", "BIN 乘法"), new("DMUL", "四则与逻辑运算", "BIN 乘法"), new("MULP", "四则与逻辑运算", "BIN 乘法"), new("DMULP", "四则与逻辑运算", "BIN 乘法"), new("DIV", "四则与逻辑运算", "BIN 除法"), new("DDIV", "四则与逻辑运算", "BIN 除法"), new("DIVP", "四则与逻辑运算", "BIN 除法"), new("DDIVP", "四则与逻辑运算", "BIN 除法"), new("INC", "四则与逻辑运算", "BIN 加一"), new("DINC", "四则与逻辑运算", "BIN 加一"), new("INCP", "四则与逻辑运算", "BIN 加一"), new("DINCP", "四则与逻辑运算", "BIN 加一"), new("DEC", "四则与逻辑运算", "BIN 减一"), new("DDEC", "四则与逻辑运算", "BIN 减一"), new("DECP", "四则与逻辑运算", "BIN 减一"), new("DDECP", "四则与逻辑运算", "BIN 减一"), new("WAND", "四则与逻辑运算", "逻辑与"), new("DWAND", "四则与逻辑运算", "逻辑与"), new("WANDP", "四则与逻辑运算", "逻辑与"), new("DWANDP", "四则与逻辑运算", "逻辑与"), new("WOR", "四则与逻辑运算", "逻辑或"), new("DWOR", "四则与逻辑运算", "逻辑或"), new("WORP", "四则与逻辑运算", "逻辑或"), new("DWORP", "四则与逻辑运算", "逻辑或"), new("WXOR", "四则与逻辑运算", "逻辑异或"), new("DWXOR", "四则与逻辑运算", "逻辑异或"), new("WXORP", "四则与逻辑运算", "逻辑异或"), new("DWXORP", "四则与逻辑运算", "逻辑异或"), new("NEG", "四则与逻辑运算", "补码"), new("DNEG", "四则与逻辑运算", "补码"), new("NEGP", "四则与逻辑运算", "补码"), new("DNEGP", "四则与逻辑运算", "补码"),
        new("ROR", "循环与移位", "循环右移"), new("DROR", "循环与移位", "循环右移"), new("RORP", "循环与移位", "循环右移"), new("DRORP", "循环与移位", "循环右移"), new("ROL", "循环与移位", "循环左移"), new("DROL", "循环与移位", "循环左移"), new("ROLP", "循环与移位", "循环左移"), new("DROLP", "循环与移位", "循环左移"), new("RCR", "循环与移位", "带进位循环右移"), new("DRCR", "循环与移位", "带进位循环右移"), new("RCRP", "循环与移位", "带进位循环右移"), new("DRCRP", "循环与移位", "带进位循环右移"), new("RCL", "循环与移位", "带进位循环左移"), new("DRCL", "循环与移位", "带进位循环左移"), new("RCLP", "循环与移位", "带进位循环左移"), new("DRCLP", "循环与移位", "带进位循环左移"), new("SFTR", "循环与移位", "位右移"), new("SFTRP", "循环与移位", "位右移"), new("SFTL", "循环与移位", "位左移"), new("SFTLP", "循环与移位", "位左移"), new("WSFR", "循环与移位", "字右移"), new("WSFRP", "循环与移位", "字右移"), new("WSFL", "循环与移位", "字左移"), new("WSFLP", "循环与移位", "字左移"), new("SFWR", "循环与移位", "移位写入"), new("SFWRP", "循环与移位", "移位写入"), new("SFRD", "循环与移位", "移位读出"), new("SFRDP", "循环与移位", "移位读出"),
        new("ZRST", "数据处理", "成批复位"), new("ZRSTP", "数据处理", "成批复位"), new("DECO", "数据处理", "译码"), new("DECOP", "数据处理", "译码"), new("ENCO", "数据处理", "编码"), new("ENCOP", "数据处理", "编码"), new("SUM", "数据处理", "ON 位数"), new("DSUM", "数据处理", "ON 位数"), new("SUMP", "数据处理", "ON 位数"), new("DSUMP", "数据处理", "ON 位数"), new("BON", "数据处理", "ON 位判定"), new("DBON", "数据处理", "ON 位判定"), new("BONP", "数据处理", "ON 位判定"), new("DBONP", "数据处理", "ON 位判定"), new("MEAN", "数据处理", "平均值"), new("DMEAN", "数据处理", "平均值"), new("MEANP", "数据处理", "平均值"), new("DMEANP", "数据处理", "平均值"), new("ANS", "数据处理", "信号报警器置位"), new("ANR", "数据处理", "信号报警器复位"), new("ANRP", "数据处理", "信号报警器复位"), new("SQR", "数据处理", "BIN 开方"), new("DSQR", "数据处理", "BIN 开方"), new("SQRP", "数据处理", "BIN 开方"), new("DSQRP", "数据处理", "BIN 开方"), new("FLT", "数据处理", "BIN 整数转二进制浮点数"), new("DFLT", "数据处理", "BIN 整数转二进制浮点数"), new("FLTP", "数据处理", "BIN 整数转二进制浮点数"), new("DFLTP", "数据处理", "BIN 整数转二进制浮点数"),
        new("REF", "高速处理", "输入输出刷新"), new("REFP", "高速处理", "输入输出刷新"), new("REFF", "高速处理", "输入刷新并设定滤波器"), new("REFFP", "高速处理", "输入刷新并设定滤波器"), new("MTR", "高速处理", "矩阵输入"), new("HSCS", "高速处理", "高速计数器比较置位"), new("HSCR", "高速处理", "高速计数器比较复位"), new("HSZ", "高速处理", "高速计数器区间比较"), new("SPD", "高速处理", "脉冲密度"), new("PLSY", "高速处理", "脉冲输出"), new("PWM", "高速处理", "脉宽调制"), new("PLSR", "高速处理", "带加减速的脉冲输出"),
        new("IST", "方便指令", "初始化状态"), new("SER", "方便指令", "数据检索"), new("SERP", "方便指令", "数据检索"), new("DSERP", "方便指令", "数据检索"), new("ABSD", "方便指令", "凸轮控制绝对方式"), new("INCD", "方便指令", "凸轮控制相对方式"), new("TTMR", "方便指令", "示教定时器"), new("DTTMR", "方便指令", "示教定时器"), new("STMR", "方便指令", "特殊定时器"), new("ALT", "方便指令", "交替输出"), new("DALT", "方便指令", "交替输出"), new("ALTP", "方便指令", "交替输出"), new("RAMP", "方便指令", "斜坡信号"), new("ROTC", "方便指令", "旋转工作台控制"), new("DROT", "方便指令", "旋转工作台控制"), new("SORT", "方便指令", "数据排序"),
        new("TKY", "外部设备 I/O", "数字键输入"), new("DTKY", "外部设备 I/O", "数字键输入"), new("HKY", "外部设备 I/O", "16 进制数字键输入"), new("DHKY", "外部设备 I/O", "16 进制数字键输入"), new("DSW", "外部设备 I/O", "数字开关"), new("SEGD", "外部设备 I/O", "7 段解码器"), new("SEGDP", "外部设备 I/O", "7 段解码器"), new("SEGL", "外部设备 I/O", "7SEG 时分显示"), new("ARWS", "外部设备 I/O", "箭头开关"), new("ASC", "外部设备 I/O", "ASCII 数据输入"), new("PR", "外部设备 I/O", "ASCII 码打印"), new("FROM", "外部设备 I/O", "读出 BFM"), new("DFROM", "外部设备 I/O", "读出 BFM"), new("FROMP", "外部设备 I/O", "读出 BFM"), new("DFROMP", "外部设备 I/O", "读出 BFM"), new("TO", "外部设备 I/O", "写入 BFM"), new("DTO", "外部设备 I/O", "写入 BFM"), new("TOP", "外部设备 I/O", "写入 BFM"), new("DTOP", "外部设备 I/O", "写入 BFM"),
        new("RS", "外部设备通信", "串行数据传送"), new("PRUN", "外部设备通信", "8 进制位传送"), new("DPRUN", "外部设备通信", "8 进制位传送"), new("PRUNP", "外部设备通信", "8 进制位传送"), new("DPRUNP", "外部设备通信", "8 进制位传送"), new("ASCI", "外部设备通信", "HEX 转 ASCII"), new("ASCIP", "外部设备通信", "HEX 转 ASCII"), new("HEX", "外部设备通信", "ASCII 转 HEX"), new("HEXP", "外部设备通信", "ASCII 转 HEX"), new("CCD", "外部设备通信", "校验码"), new("CCDP", "外部设备通信", "校验码"), new("VRRD", "外部设备通信", "电位器读出"), new("VRRDP", "外部设备通信", "电位器读出"), new("VRSC", "外部设备通信", "电位器刻度"), new("VRSCP", "外部设备通信", "电位器刻度"), new("RS2", "外部设备通信", "串行数据传送 2"), new("PID", "外部设备通信", "PID 运算"), new("DPID", "外部设备通信", "PID 运算"),
        new("ZPUSH", "数据传送 2", "变址寄存器成批保存"), new("ZPUSHP", "数据传送 2", "变址寄存器成批保存"), new("ZPOP", "数据传送 2", "变址寄存器恢复"), new("ZPOPP", "数据传送 2", "变址寄存器恢复"),
        new("ECMP", "浮点数运算", "二进制浮点数比较"), new("DECMP", "浮点数运算", "二进制浮点数比较"), new("DECMPP", "浮点数运算", "二进制浮点数比较"), new("EZCP", "浮点数运算", "二进制浮点数区间比较"), new("DEZCP", "浮点数运算", "二进制浮点数区间比较"), new("DEZCPP", "浮点数运算", "二进制浮点数区间比较"), new("EMOV", "浮点数运算", "二进制浮点数传送"), new("DEMOV", "浮点数运算", "二进制浮点数传送"), new("DEMOVP", "浮点数运算", "二进制浮点数传送"), new("ESTR", "浮点数运算", "二进制浮点数转字符串"), new("DESTR", "浮点数运算", "二进制浮点数转字符串"), new("DESTRP", "浮点数运算", "二进制浮点数转字符串"), new("EVAL", "浮点数运算", "字符串转二进制浮点数"), new("DEVAL", "浮点数运算", "字符串转二进制浮点数"), new("DEVALP", "浮点数运算", "字符串转二进制浮点数"), new("EBCD", "浮点数运算", "二进制浮点数转十进制浮点数"), new("DEBCD", "浮点数运算", "二进制浮点数转十进制浮点数"), new("DEBCDP", "浮点数运算", "二进制浮点数转十进制浮点数"), new("EBIN", "浮点数运算", "十进制浮点数转二进制浮点数"), new("DEBIN", "浮点数运算", "十进制浮点数转二进制浮点数"), new("DEBINP", "浮点数运算", "十进制浮点数转二进制浮点数"), new("EADD", "浮点数运算", "二进制浮点数加法"), new("DEADD", "浮点数运算", "二进制浮点数加法"), new("DEADDP", "浮点数运算", "二进制浮点数加法"), new("ESUB", "浮点数运算", "二进制浮点数减法"), new("DESUB", "浮点数运算", "二进制浮点数减法"), new("DESUBP", "浮点数运算", "二进制浮点数减法"), new("EMUL", "浮点数运算", "二进制浮点数乘法"), new("DEMUL", "浮点数运算", "二进制浮点数乘法"), new("DEMULP", "浮点数运算", "二进制浮点数乘法"), new("EDIV", "浮点数运算", "二进制浮点数除法"), new("DEDIV", "浮点数运算", "二进制浮点数除法"), new("DEDIVP", "浮点数运算", "二进制浮点数除法"), new("EXP", "浮点数运算", "二进制浮点数指数"), new("DEXP", "浮点数运算", "二进制浮点数指数"), new("DEXPP", "浮点数运算", "二进制浮点数指数"), new("LOGE", "浮点数运算", "二进制浮点数自然对数"), new("DLOGE", "浮点数运算", "二进制浮点数自然对数"), new("DLOGEP", "浮点数运算", "二进制浮点数自然对数"), new("LOG10", "浮点数运算", "二进制浮点数常用对数"), new("DLOG10", "浮点数运算", "二进制浮点数常用对数"), new("DLOG10P", "浮点数运算", "二进制浮点数常用对数"), new("ESQR", "浮点数运算", "二进制浮点数开方"), new("DESQR", "浮点数运算", "二进制浮点数开方"), new("DESQRP", "浮点数运算", "二进制浮点数开方"), new("ENEG", "浮点数运算", "二进制浮点数符号翻转"), new("DENEG", "浮点数运算", "二进制浮点数符号翻转"), new("DENEGP", "浮点数运算", "二进制浮点数符号翻转"), new("INT", "浮点数运算", "二进制浮点数转 BIN 整数"), new("DINT", "浮点数运算", "二进制浮点数转 BIN 整数"), new("INTP", "浮点数运算", "二进制浮点数转 BIN 整数"), new("DINTP", "浮点数运算", "二进制浮点数转 BIN 整数"), new("SIN", "浮点数运算", "二进制浮点数 SIN"), new("DSIN", "浮点数运算", "二进制浮点数 SIN"), new("DSINP", "浮点数运算", "二进制浮点数 SIN"), new("COS", "浮点数运算", "二进制浮点数 COS"), new("DCOS", "浮点数运算", "二进制浮点数 COS"), new("DCOSP", "浮点数运算", "二进制浮点数 COS"), new("TAN", "浮点数运算", "二进制浮点数 TAN"), new("DTAN", "浮点数运算", "二进制浮点数 TAN"), new("DTANP", "浮点数运算", "二进制浮点数 TAN"), new("ASIN", "浮点数运算", "二进制浮点数反 SIN"), new("DASIN", "浮点数运算", "二进制浮点数反 SIN"), new("DASINP", "浮点数运算", "二进制浮点数反 SIN"), new("ACOS", "浮点数运算", "二进制浮点数反 COS"), new("DACOS", "浮点数运算", "二进制浮点数反 COS"), new("DACOSP", "浮点数运算", "二进制浮点数反 COS"), new("ATAN", "浮点数运算", "二进制浮点数反 TAN"), new("DATAN", "浮点数运算", "二进制浮点数反 TAN"), new("DATANP", "浮点数运算", "二进制浮点数反 TAN"), new("RAD", "浮点数运算", "角度转弧度"), new("DRAD", "浮点数运算", "角度转弧度"), new("DRADP", "浮点数运算", "角度转弧度"), new("DEG", "浮点数运算", "弧度转角度"), new("DDEG", "浮点数运算", "弧度转角度"), new("DDEGP", "浮点数运算", "弧度转角度"),
        new("WSUM", "数据处理 2", "数据合计值"), new("DWSUM", "数据处理 2", "数据合计值"), new("WSUMP", "数据处理 2", "数据合计值"), new("DWSUMP", "数据处理 2", "数据合计值"), new("WTOB", "数据处理 2", "字节单位数据分离"), new("WTOBP", "数据处理 2", "字节单位数据分离"), new("BTOW", "数据处理 2", "字节单位数据结合"), new("BTOWP", "数据处理 2", "字节单位数据结合"), new("UNI", "数据处理 2", "16 位数据 4 位结合"), new("UNIP", "数据处理 2", "16 位数据 4 位结合"), new("DIS", "数据处理 2", "16 位数据 4 位分离"), new("DISP", "数据处理 2", "16 位数据 4 位分离"), new("SWAP", "数据处理 2", "高低字节互换"), new("DSWAP", "数据处理 2", "高低字节互换"), new("SWAPP", "数据处理 2", "高低字节互换"), new("DSWAPP", "数据处理 2", "高低字节互换"), new("SORT2", "数据处理 2", "数据排序 2"), new("DSORT2", "数据处理 2", "数据排序 2"),
        new("DSZR", "定位控制", "带 DOG 搜索的原点回归"), new("DVIT", "定位控制", "中断定位"), new("DDVIT", "定位控制", "中断定位"), new("TBL", "定位控制", "表格设定定位"), new("ABS", "定位控制", "读出 ABS 当前值"), new("DABS", "定位控制", "读出 ABS 当前值"), new("ZRN", "定位控制", "原点回归"), new("DZRN", "定位控制", "原点回归"), new("PLSV", "定位控制", "可变速脉冲输出"), new("DPLSV", "定位控制", "可变速脉冲输出"), new("DRVI", "定位控制", "相对定位"), new("DDRVI", "定位控制", "相对定位"), new("DRVA", "定位控制", "绝对定位"), new("DDRVA", "定位控制", "绝对定位"),
        new("TCMP", "时钟运算", "时钟数据比较"), new("TCMPP", "时钟运算", "时钟数据比较"), new("TZCP", "时钟运算", "时钟数据区间比较"), new("TZCPP", "时钟运算", "时钟数据区间比较"), new("TADD", "时钟运算", "时钟数据加法"), new("DTADD", "时钟运算", "时钟数据加法"), new("TADDP", "时钟运算", "时钟数据加法"), new("TSUB", "时钟运算", "时钟数据减法"), new("DTSUB", "时钟运算", "时钟数据减法"), new("TSUBP", "时钟运算", "时钟数据减法"), new("HTOS", "时钟运算", "时分秒转秒"), new("DHTOS", "时钟运算", "时分秒转秒"), new("HTOSP", "时钟运算", "时分秒转秒"), new("DHTOSP", "时钟运算", "时分秒转秒"), new("STOH", "时钟运算", "秒转时分秒"), new("DSTOH", "时钟运算", "秒转时分秒"), new("STOHP", "时钟运算", "秒转时分秒"), new("DSTOHP", "时钟运算", "秒转时分秒"), new("TRD", "时钟运算", "读出时钟数据"), new("DTRD", "时钟运算", "读出时钟数据"), new("TRDP", "时钟运算", "读出时钟数据"), new("TWR", "时钟运算", "写入时钟数据"), new("DTWR", "时钟运算", "写入时钟数据"), new("TWRP", "时钟运算", "写入时钟数据"), new("HOUR", "时钟运算", "计时表"), new("DHOUR", "时钟运算", "计时表"),
        new("GRY", "外部设备", "BIN 转格雷码"), new("DGRY", "外部设备", "BIN 转格雷码"), new("GRYP", "外部设备", "BIN 转格雷码"), new("DGRYP", "外部设备", "BIN 转格雷码"), new("GBIN", "外部设备", "格雷码转 BIN"), new("DGBIN", "外部设备", "格雷码转 BIN"), new("GBINP", "外部设备", "格雷码转 BIN"), new("DGBINP", "外部设备", "格雷码转 BIN"), new("RD3A", "外部设备", "读模拟量模块"), new("RD3AP", "外部设备", "读模拟量模块"), new("WR3A", "外部设备", "写模拟量模块"), new("WR3AP", "外部设备", "写模拟量模块"), new("EXTR", "外部设备", "FX2N / FX2NC 扩展 ROM 功能，FX3 系列使用替代指令"), new("COMRD", "外部设备", "读出软元件注释数据"), new("COMRDP", "外部设备", "读出软元件注释数据"), new("RND", "外部设备", "产生随机数"), new("RNDP", "外部设备", "产生随机数"), new("DUTY", "外部设备", "产生定时脉冲"), new("CRC", "外部设备", "CRC 运算"), new("CRCP", "外部设备", "CRC 运算"), new("HCMOV", "外部设备", "高速计数器传送"), new("DHCMOV", "外部设备", "高速计数器传送"),
        new("BK+", "数据块处理", "数据块加法"), new("DBK+", "数据块处理", "数据块加法"), new("BK+P", "数据块处理", "数据块加法"), new("DBK+P", "数据块处理", "数据块加法"), new("BK-", "数据块处理", "数据块减法"), new("DBK-", "数据块处理", "数据块减法"), new("BK-P", "数据块处理", "数据块减法"), new("DBK-P", "数据块处理", "数据块减法"), new("BKCMP=", "数据块处理", "数据块等于比较"), new("DBKCMP=", "数据块处理", "数据块等于比较"), new("BKCMP=P", "数据块处理", "数据块等于比较"), new("DBKCMP=P", "数据块处理", "数据块等于比较"), new("BKCMP>", "数据块处理", "数据块大于比较"), new("DBKCMP>", "数据块处理", "数据块大于比较"), new("BKCMP>P", "数据块处理", "数据块大于比较"), new("DBKCMP>P", "数据块处理", "数据块大于比较"), new("BKCMP<", "数据块处理", "数据块小于比较"), new("DBKCMP<", "数据块处理", "数据块小于比较"), new("BKCMP<P", "数据块处理", "数据块小于比较"), new("DBKCMP<P", "数据块处理", "数据块小于比较"), new("BKCMP<>", "数据块处理", "数据块不等于比较"), new("DBKCMP<>", "数据块处理", "数据块不等于比较"), new("BKCMP<>P", "数据块处理", "数据块不等于比较"), new("DBKCMP<>P", "数据块处理", "数据块不等于比较"), new("BKCMP<=", "数据块处理", "数据块小于等于比较"), new("DBKCMP<=", "数据块处理", "数据块小于等于比较"), new("BKCMP<=P", "数据块处理", "数据块小于等于比较"), new("DBKCMP<=P", "数据块处理", "数据块小于等于比较"), new("BKCMP>=", "数据块处理", "数据块大于等于比较"), new("DBKCMP>=", "数据块处理", "数据块大于等于比较"), new("BKCMP>=P", "数据块处理", "数据块大于等于比较"), new("DBKCMP>=P", "数据块处理", "数据块大于等于比较"),
        new("STR", "字符串控制", "BIN 转字符串"), new("DSTR", "字符串控制", "BIN 转字符串"), new("STRP", "字符串控制", "BIN 转字符串"), new("DSTRP", "字符串控制", "BIN 转字符串"), new("VAL", "字符串控制", "字符串转 BIN"), new("DVAL", "字符串控制", "字符串转 BIN"), new("VALP", "字符串控制", "字符串转 BIN"), new("DVALP", "字符串控制", "字符串转 BIN"), new("$+", "字符串控制", "字符串结合"), new("$+P", "字符串控制", "字符串结合"), new("LEN", "字符串控制", "字符串长度"), new("LENP", "字符串控制", "字符串长度"), new("RIGHT", "字符串控制", "从右侧取出字符串"), new("RIGHTP", "字符串控制", "从右侧取出字符串"), new("LEFT", "字符串控制", "从左侧取出字符串"), new("LEFTP", "字符串控制", "从左侧取出字符串"), new("MIDR", "字符串控制", "任意位置取出字符串"), new("MIDRP", "字符串控制", "任意位置取出字符串"), new("MIDW", "字符串控制", "任意位置替换字符串"), new("MIDWP", "字符串控制", "任意位置替换字符串"), new("INSTR", "字符串控制", "字符串检索"), new("INSTRP", "字符串控制", "字符串检索"), new("$MOV", "字符串控制", "字符串传送"), new("$MOVP", "字符串控制", "字符串传送"),
        new("FDEL", "数据处理 3", "删除数据表数据"), new("FDELP", "数据处理 3", "删除数据表数据"), new("FINS", "数据处理 3", "插入数据表数据"), new("FINSP", "数据处理 3", "插入数据表数据"), new("POP", "数据处理 3", "读取后入数据"), new("POPP", "数据处理 3", "读取后入数据"), new("SFR", "数据处理 3", "16 位数据右移并带进位"), new("SFRP", "数据处理 3", "16 位数据右移并带进位"), new("SFL", "数据处理 3", "16 位数据左移并带进位"), new("SFLP", "数据处理 3", "16 位数据左移并带进位"),
        new("LD=", "触点比较指令", "以比较结果开始一个逻辑回路"), new("LD>", "触点比较指令", "以比较结果开始一个逻辑回路"), new("LD<", "触点比较指令", "以比较结果开始一个逻辑回路"), new("LD<>", "触点比较指令", "以比较结果开始一个逻辑回路"), new("LD<=", "触点比较指令", "以比较结果开始一个逻辑回路"), new("LD>=", "触点比较指令", "以比较结果开始一个逻辑回路"), new("AND=", "触点比较指令", "将比较结果串联到逻辑回路"), new("AND>", "触点比较指令", "将比较结果串联到逻辑回路"), new("AND<", "触点比较指令", "将比较结果串联到逻辑回路"), new("AND<>", "触点比较指令", "将比较结果串联到逻辑回路"), new("AND<=", "触点比较指令", "将比较结果串联到逻辑回路"), new("AND>=", "触点比较指令", "将比较结果串联到逻辑回路"), new("OR=", "触点比较指令", "将比较结果并联到逻辑回路"), new("OR>", "触点比较指令", "将比较结果并联到逻辑回路"), new("OR<", "触点比较指令", "将比较结果并联到逻辑回路"), new("OR<>", "触点比较指令", "将比较结果并联到逻辑回路"), new("OR<=", "触点比较指令", "将比较结果并联到逻辑回路"), new("OR>=", "触点比较指令", "将比较结果并联到逻辑回路"),
        new("LIMIT", "数据表处理", "上下限限位控制"), new("DLIMIT", "数据表处理", "上下限限位控制"), new("LIMITP", "数据表处理", "上下限限位控制"), new("DLIMITP", "数据表处理", "上下限限位控制"), new("BAND", "数据表处理", "死区控制"), new("DBAND", "数据表处理", "死区控制"), new("BANDP", "数据表处理", "死区控制"), new("DBANDP", "数据表处理", "死区控制"), new("ZONE", "数据表处理", "区域控制"), new("DZONE", "数据表处理", "区域控制"), new("ZONEP", "数据表处理", "区域控制"), new("DZONEP", "数据表处理", "区域控制"), new("SCL", "数据表处理", "定坐标"), new("DSCL", "数据表处理", "定坐标"), new("SCLP", "数据表处理", "定坐标"), new("DSCLP", "数据表处理", "定坐标"), new("DABIN", "数据表处理", "十进制 ASCII 转 BIN"), new("DDABIN", "数据表处理", "十进制 ASCII 转 BIN"), new("DABINP", "数据表处理", "十进制 ASCII 转 BIN"), new("DDABINP", "数据表处理", "十进制 ASCII 转 BIN"), new("BINDA", "数据表处理", "BIN 转十进制 ASCII"), new("DBINDA", "数据表处理", "BIN 转十进制 ASCII"), new("BINDAP", "数据表处理", "BIN 转十进制 ASCII"), new("DBINDAP", "数据表处理", "BIN 转十进制 ASCII"), new("SCL2", "数据表处理", "定坐标 2"), new("DSCL2", "数据表处理", "定坐标 2"), new("SCL2P", "数据表处理", "定坐标 2"), new("DSCL2P", "数据表处理", "定坐标 2"),
        new("IVCK", "外部设备通信", "变频器运行监视"), new("IVDR", "外部设备通信", "变频器运行控制"), new("IVRD", "外部设备通信", "读取变频器参数"), new("IVWR", "外部设备通信", "写入变频器参数"), new("IVBWR", "外部设备通信", "成批写入变频器参数"), new("IVMC", "外部设备通信", "变频器多个命令"), new("ADPRW", "外部设备通信", "MODBUS 读出、写入"),
        new("RBFM", "数据传送 3", "BFM 分割读出"), new("WBFM", "数据传送 3", "BFM 分割写入"), new("HSCT", "高速处理 2", "高速计数器表比较"), new("LOADR", "扩展文件寄存器控制", "读出扩展文件寄存器"), new("LOADRP", "扩展文件寄存器控制", "读出扩展文件寄存器"), new("SAVER", "扩展文件寄存器控制", "成批写入扩展文件寄存器"), new("INITR", "扩展文件寄存器控制", "扩展寄存器初始化"), new("INITRP", "扩展文件寄存器控制", "扩展寄存器初始化"), new("LOGR", "扩展文件寄存器控制", "登录到扩展寄存器"), new("LOGRP", "扩展文件寄存器控制", "登录到扩展寄存器"), new("RWER", "扩展文件寄存器控制", "扩展文件寄存器删除、写入"), new("RWERP", "扩展文件寄存器控制", "扩展文件寄存器删除、写入"), new("INITER", "扩展文件寄存器控制", "扩展文件寄存器初始化"), new("INITERP", "扩展文件寄存器控制", "扩展文件寄存器初始化"),
        new("FLCRT", "FX3U-CF-ADP 应用指令", "文件制作、确认"), new("FLDEL", "FX3U-CF-ADP 应用指令", "文件删除、CF 卡格式化"), new("FLWR", "FX3U-CF-ADP 应用指令", "写入数据"), new("FLRD", "FX3U-CF-ADP 应用指令", "读出数据"), new("FLCMD", "FX3U-CF-ADP 应用指令", "对 FX3U-CF-ADP 发出动作指示"), new("FLSTRD", "FX3U-CF-ADP 应用指令", "读出 FX3U-CF-ADP 状态")
    ];

    /// <summary>
    /// Built once by CreateItems when the type is first used; Filter works on this list and never
    /// changes it.
    /// </summary>
    public static IReadOnlyList<InstructionLibraryEntry> Items { get; } = CreateItems();

    /// <summary>
    /// Returns the entries whose search text contains the trimmed query, ignoring case, grouped by
    /// category in the order each category is first met in Items. Categories with no matching entry
    /// produce no group at all, so the result can be empty.
    /// </summary>
    public static IReadOnlyList<InstructionLibraryGroup> Filter(string search)
    {
        // A null search is treated as empty, and surrounding blanks are dropped, so "  mov "
        // searches for "mov". An empty query is contained in every string, so a blank search
        // returns every entry.
        var query = search?.Trim() ?? string.Empty;
        // The group's third argument is true for every group when the query is non-empty, and with
        // a blank query only for the "基本顺控指令" group, so a blank search gives that single group a
        // different flag from the rest.
        return Items
            .Where(item => item.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.Category)
            .Select(group => new InstructionLibraryGroup(group.Key, Array.AsReadOnly(group.ToArray()), query.Length > 0 || group.Key == "基本顺控指令"))
            .ToArray();
    }

    /// <summary>
    /// Merges the three name sources into one dictionary and converts each record with CreateEntry.
    /// Because every later step uses TryAdd, a name already present keeps its first record, so
    /// ReferenceEntries overrides the catalog, and both override the generated and alias entries.
    /// </summary>
    private static ReadOnlyCollection<InstructionLibraryEntry> CreateItems()
    {
        // The ordinal comparer makes keys case-sensitive and exact, so "LD" and "ld" would count
        // as different names.
        var references = ReferenceEntries.ToDictionary(item => item.Name, StringComparer.Ordinal);
        // Catalog names not covered by the hand-written table get the catalog's category and only
        // the generic description "应用指令".
        foreach (var name in Fx3uInstructionCatalog.Names)
        {
            // TryAdd returns false instead of throwing on a name that is already present, so
            // overlap between the table and the catalog is allowed here, unlike duplicates inside
            // ReferenceEntries.
            references.TryAdd(name, new InstructionReference(name, Fx3uInstructionCatalog.Category(name), "应用指令"));
        }

        // Generates 3 heads × 6 operators = 18 names, such as "LDD=", "ANDD<>" and "ORD>=", all
        // placed under the "触点比较指令" category.
        foreach (var head in new[] { "LDD", "ANDD", "ORD" })
        {
            // Concatenation puts the operator right after the head, so "ANDD" + "<=" yields
            // "ANDD<=".
            foreach (var suffix in new[] { "=", "<>", ">", "<", ">=", "<=" })
            {
                // Any of these names already supplied by the table or catalog keeps its earlier
                // record and description.
                references.TryAdd(head + suffix, new InstructionReference(head + suffix, "触点比较指令", "32 位触点比较"));
            }
        }

        // Adds an alias entry; CreateEntry lists TON as implemented and gives it two operands.
        references.TryAdd("TON", new InstructionReference("TON", "定时计数输入别名", "定时器（显示为 OUT T）"));
        // Same handling as TON: CreateEntry lists CTU as implemented and gives it two operands.
        references.TryAdd("CTU", new InstructionReference("CTU", "定时计数输入别名", "计数器（显示为 OUT C）"));
        // The entries follow the dictionary's enumeration order, and Filter's group order comes
        // from that same sequence.
        return Array.AsReadOnly(references.Values.Select(CreateEntry).ToArray());
    }

    /// <summary>
    /// Derives every field of one library entry from its name and reference record. The flags are
    /// computed first and the operand text afterwards, because the trailing-space rule at the end
    /// needs both the operand text and the catalog count.
    /// </summary>
    private static InstructionLibraryEntry CreateEntry(InstructionReference entry)
    {
        var name = entry.Name;
        // Only the bool result is used here; the three out values from the comparison parse are
        // discarded.
        var comparison = LadderOperand.TryComparisonMnemonic(name, out _, out _, out _);
        // The four parallel-contact mnemonics; these get their own input mode that creates a
        // parallel branch.
        var branch = name is "OR" or "ORI" or "ORP" or "ORF";
        // Block and stack mnemonics, which take no single-cell input and are always marked as
        // edited through branches.
        var block = name is "ANB" or "ORB" or "MPS" or "MRD" or "MPP";
        // Because && binds tighter than ||, this reads block || (comparison && starts with "OR").
        // So "ORB" is required via block, and a parallel comparison such as "OR=" is required if
        // the comparison check accepts it, while "LD=" is not.
        var required = block || comparison && name.StartsWith("OR", StringComparison.Ordinal);
        // count is meaningful only when operandKnown is true; the operand text and the
        // trailing-space rule both test operandKnown before reading it.
        var operandKnown = Fx3uInstructionCatalog.TryGetOperandCount(name, out var count);
        // The names with built-in single-cell input rules; the OR family is included through
        // branch.
        var implemented = branch || name is "LD" or "LDI" or "LDP" or "LDF" or "AND" or "ANI" or "ANDP" or "ANDF" or "INV" or "MEP" or "MEF" or "OUT" or "SET" or "RST" or "PLS" or "PLF" or "MC" or "MCR" or "NOP" or "RET" or "STL" or "TON" or "CTU";
        // An entry accepts input only if it is not branch-edited, is not END, and has some known
        // rule: a catalog operand count, a built-in rule, or a comparison form. For example "ORB"
        // is false because it is required, and an unknown name with none of the three is false as
        // well.
        var acceptsInput = !required && name != "END" && (operandKnown || implemented || comparison);
        // The checks run in a fixed order: END first, then required, then branch, then
        // acceptsInput. So "ORB" gives "通过分支编辑", "OR" gives "输入后创建并联支路", and a name with no rule
        // gives "待支持".
        var inputMode = name == "END" ? "固定结束指令" : required ? "通过分支编辑" : branch ? "输入后创建并联支路" : acceptsInput ? "可输入" : "待支持";
        // The first matching case sets the operand text, so a catalog operand count overrides
        // every later special case, including those for OUT, MC and END.
        string operands;
        if (operandKnown)
        {
            // For example, a catalog count of 2 yields "2 个操作数", and a count of 0 yields "0 个操作数".
            operands = $"{count} 个操作数";
        }
        else if (comparison)
        {
            // Comparison contacts without a catalog count are shown with two operands, the two
            // compared values.
            operands = "2 个操作数";
        }
        else if (name is "MC" or "TON" or "CTU")
        {
            // MC and the TON/CTU aliases take two operands when the catalog gives no count.
            operands = "2 个操作数";
        }
        else if (name == "OUT")
        {
            // OUT's operand text is descriptive, not a count: a bit address, with a set value
            // added for T/C addresses.
            operands = "位地址；T/C 地址另加设定值";
        }
        else if (name is "RET" or "NOP" or "INV" or "MEP" or "MEF" or "END")
        {
            // These names only reach this case when the catalog has no count for them; this exact
            // text also controls the trailing-space rule below.
            operands = "无操作数";
        }
        else
        {
            // Any remaining implemented name, such as "LD" or "SET" without a catalog count, is
            // given one operand; anything else is marked as having no single-cell input rule yet.
            operands = implemented ? "1 个操作数" : "尚无单格输入规则";
        }

        // Adds a suffix to the summary line only for names the catalog marks as module-specific;
        // for all other names it adds nothing.
        var module = Fx3uInstructionCatalog.IsModuleSpecific(name) ? " · 依赖对应模块" : string.Empty;
        // The sixth argument is the name plus a trailing space unless the entry takes no operands,
        // written as operands == "无操作数" || (operandKnown && count == 0). So a catalog-counted
        // "MOV" yields "MOV ", while "END" with no catalog count yields "END". The last argument
        // is a two-line summary: name and description, then input mode, operand text and the
        // optional module suffix.
        return new InstructionLibraryEntry(
            name,
            entry.Category,
            entry.Description,
            inputMode,
            acceptsInput,
            name + (operands == "无操作数" || operandKnown && count == 0 ? string.Empty : " "),
            $"{name} · {entry.Description}\n{inputMode} · {operands}{module}");
    }

    /// <summary>
    /// Intermediate record used only while building Items; it stays private, and callers see
    /// InstructionLibraryEntry values instead.
    /// </summary>
    private sealed record InstructionReference(string Name, string Category, string Description);
}
