/*
 * Records carry ladder monitor snapshots, values and operands, and MonitorAddress parses, names
 * and steps device addresses. X and Y numbers are read and written in octal, other areas in
 * decimal, and D-register bit addresses go through DRegisterBitAddress.
 */
using System.Globalization;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Domain.Engineering;
namespace DorleRio.PlcStudio.Presentation.ViewModels;
public sealed record LadderMonitorValue(int OperandIndex,string Text,string Detail,MonitorQuality Quality,double?Number);
public sealed record LadderMonitorSnapshot(bool?Condition,IReadOnlyList<LadderMonitorValue>Values,string Detail,DateTimeOffset SampledAt);
public sealed record LadderMonitorOperand(int Index,string Token,PlcValueFormat?Format);
public sealed record MonitorAddress(char Area,int Number){public int?BitIndex{get;init;}public string Name=>BitIndex is{}bit?DRegisterBitAddress.Format(Number,bit):Area+(Area is 'X'or'Y'?Convert.ToString(Number,8):Number.ToString(CultureInfo.InvariantCulture));public bool NativeDouble=>Area=='C'&&Number>=200;
 /// <summary>
 /// With a bit index the offset carries into Number every 16 bits: bit 14 plus 3 gives 17, so
 /// Number rises by 1 and BitIndex becomes 1; checked throws OverflowException on overflow.
 /// </summary>
 public MonitorAddress Next(int amount){if(BitIndex is not{}bit)return this with{Number=checked(Number+amount)};return this with{Number=checked(Number+(bit+amount)/16),BitIndex=(bit+amount)%16};}
 /// <summary>
 /// The bit form is tried first. The digit check rejects signs, so Convert fails only on an 8 or 9
 /// in octal X/Y text or on overflow, and both return false.
 /// </summary>
 public static bool TryParse(string value,out MonitorAddress? address){address=null;if(DRegisterBitAddress.TryParse(value,out int reg,out int bit)){address=new('D',reg){BitIndex=bit};return true;}if(value.Length<2||!"XYMSTCDRVZ".Contains(value[0],StringComparison.Ordinal)||value.AsSpan(1).ContainsAnyExceptInRange('0','9'))return false;try{char area=value[0];string digits=value[1..];address=new(area,Convert.ToInt32(digits,area is 'X'or'Y'?8:10));return true;}catch(Exception ex) when(ex is FormatException or OverflowException or ArgumentException){return false;}}}
