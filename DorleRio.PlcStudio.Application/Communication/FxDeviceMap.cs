using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Application.Services;

namespace DorleRio.PlcStudio.Communication;

/// <summary>
/// Device addresses (X/Y octal, M, S, T, C, D, index registers Z/V and D bits such as D100.F) mapped
/// onto the raw byte addresses of the FX programming port, R file registers onto the byte addresses of
/// its E06/E16 commands, and register values read and written through them.
/// </summary>
internal static partial class FxDeviceMap
{
    /// <summary>A bit element: the byte holding it and its bit; or a word element of Bytes bytes (2, or 4 for C200–C255).</summary>
    private readonly record struct Element(string Name, int Address, int Bit, int Bytes);

    public static async Task<IReadOnlyList<PlcRegisterValue>> ReadAsync(FxProgrammingLink link, PlcRegisterRequest request, CancellationToken token)
    {
        Element[] elements = [.. Elements(request)];
        var values = new List<PlcRegisterValue>(elements.Length);
        // A run of elements whose bytes follow on without a gap (bits sharing a byte, consecutive
        // words) is read in one request rather than one request per element.
        for (int first = 0, next; first < elements.Length; first = next)
        {
            int start = elements[first].Address, end = start + elements[first].Bytes;
            for (next = first + 1; next < elements.Length && elements[next].Address >= elements[next - 1].Address && elements[next].Address <= end; next++)
                end = Math.Max(end, elements[next].Address + elements[next].Bytes);
            byte[] block = await link.ReadBytesAsync(start, end - start, token, elements[first].Name[0] == 'R').ConfigureAwait(false);
            foreach (Element element in elements[first..next])
            {
                byte[] raw = block[(element.Address - start)..(element.Address - start + element.Bytes)];
                values.Add(element.Bit >= 0
                    ? new PlcRegisterValue(element.Name, (raw[0] >> element.Bit & 1).ToString(CultureInfo.InvariantCulture), Convert.ToHexString(raw))
                    : new PlcRegisterValue(element.Name, Decode(raw, request.Format), Convert.ToHexString(raw)));
            }
        }
        return values;
    }

    public static async Task WriteAsync(FxProgrammingLink link, PlcRegisterRequest request, IReadOnlyList<string> values, CancellationToken token)
    {
        Element[] elements = [.. Elements(request)];
        if (values.Count != elements.Length) throw new ArgumentException("写入值的个数与软元件个数不符。");
        for (int i = 0; i < elements.Length; i++)
        {
            Element element = elements[i];
            if (element.Bit >= 0)
            {
                // A bit is written by rewriting its byte, keeping the other seven bits.
                bool on = PlcValueText.Normalize(values[i], PlcValueFormat.Bit, 10) == "1";
                byte current = (await link.ReadBytesAsync(element.Address, 1, token).ConfigureAwait(false))[0];
                await link.WriteBytesAsync(element.Address, [(byte)(on ? current | 1 << element.Bit : current & ~(1 << element.Bit))], token).ConfigureAwait(false);
                continue;
            }
            string text = PlcValueText.Normalize(values[i], request.Format, 10);
            byte[] raw = new byte[element.Bytes];
            if (request.Format == PlcValueFormat.Float) BinaryPrimitives.WriteSingleLittleEndian(raw, float.Parse(text, CultureInfo.InvariantCulture));
            else for (int b = 0; b < raw.Length; b++) raw[b] = (byte)(long.Parse(text, CultureInfo.InvariantCulture) >> (8 * b));
            await link.WriteBytesAsync(element.Address, raw, token, element.Name[0] == 'R').ConfigureAwait(false);
        }
    }

    private static string Decode(byte[] raw, PlcValueFormat format) => format switch
    {
        PlcValueFormat.SignedWord => BinaryPrimitives.ReadInt16LittleEndian(raw).ToString(CultureInfo.InvariantCulture),
        PlcValueFormat.UnsignedWord => BinaryPrimitives.ReadUInt16LittleEndian(raw).ToString(CultureInfo.InvariantCulture),
        PlcValueFormat.SignedDoubleWord => BinaryPrimitives.ReadInt32LittleEndian(raw).ToString(CultureInfo.InvariantCulture),
        PlcValueFormat.UnsignedDoubleWord => BinaryPrimitives.ReadUInt32LittleEndian(raw).ToString(CultureInfo.InvariantCulture),
        PlcValueFormat.Float => BinaryPrimitives.ReadSingleLittleEndian(raw).ToString("R", CultureInfo.InvariantCulture),
        _ => throw new FormatException("位格式不适用于字软元件。")
    };

    /// <summary>The Count consecutive elements from the request's address; a double-word format steps two words.</summary>
    private static IEnumerable<Element> Elements(PlcRegisterRequest request)
    {
        Match match = AddressPattern().Match(request.Address.Trim());
        if (!match.Success) throw new FormatException("不支持的软元件地址：" + request.Address);
        char area = char.ToUpperInvariant(match.Groups[1].Value[0]);
        if (match.Groups[3].Success && area != 'D') throw new FormatException("只有 D 寄存器可按位访问：" + request.Address);
        bool octal = area is 'X' or 'Y';
        int start = Convert.ToInt32(match.Groups[2].Value, octal ? 8 : 10);
        bool wide = PlcValueText.IsDouble(request.Format);
        for (int i = 0; i < request.Count; i++)
        {
            if (match.Groups[3].Success)
            {
                // D bits: D100.F is bit 15 of D100; consecutive bits run on into the next word.
                int bit = Convert.ToInt32(match.Groups[3].Value, 16) + i;
                int word = start + bit / 16;
                yield return new Element($"D{word}.{bit % 16:X}", WordAddress('D', word) + bit % 16 / 8, bit % 8, 1);
                continue;
            }
            bool isBit = area is 'X' or 'Y' or 'M' or 'S' || area is 'T' or 'C' && request.Format == PlcValueFormat.Bit;
            int number = start + (isBit || !wide || area == 'C' && start >= 200 ? i : 2 * i);
            string name = area + (octal ? Convert.ToString(number, 8) : number.ToString(CultureInfo.InvariantCulture));
            if (isBit)
            {
                int bit = BitAddress(area, number);
                yield return new Element(name, bit / 8, bit % 8, 1);
            }
            else yield return new Element(name, WordAddress(area, number), -1, area == 'C' && number >= 200 ? 4 : wide ? 4 : 2);
        }
    }

    private static int BitAddress(char area, int number) => (area, number) switch
    {
        ('X', <= 255) => 0x400 + number,
        ('Y', <= 255) => 0x500 + number,
        ('M', <= 1535) => 0x800 + number,
        ('M', >= 1536 and <= 7679) => 10240 + number - 1536,
        ('M', >= 8000 and <= 8511) => 0xF00 + number - 8000,
        ('S', <= 1023) => number,
        ('S', >= 1024 and <= 4095) => 4096 + number,
        ('T', <= 511) => 0x600 + number,
        ('C', <= 255) => 0xE00 + number,
        _ => throw new FormatException($"软元件 {area}{number} 超出范围。")
    };

    private static int WordAddress(char area, int number) => (area, number) switch
    {
        ('D', <= 7999) => 0x1000 + 2 * number,
        ('D', >= 8000 and <= 8255) => 0xE00 + 2 * (number - 8000),
        ('D', >= 8256 and <= 8511) => 20096 + 2 * (number - 8256),
        ('T', <= 255) => 0x800 + 2 * number,
        ('T', >= 256 and <= 511) => 20608 + 2 * (number - 256),
        ('C', <= 199) => 0xA00 + 2 * number,
        ('C', >= 200 and <= 255) => 0xC00 + 4 * (number - 200),
        ('R', <= 32767) => 2 * number,
        // The CPU keeps Z0/V0 in D8028/D8029 and Zn/Vn (n 1–7) in D8180 + 2n/D8181 + 2n.
        ('Z', <= 7) => WordAddress('D', number == 0 ? 8028 : 8180 + 2 * number),
        ('V', <= 7) => WordAddress('D', number == 0 ? 8029 : 8181 + 2 * number),
        _ => throw new FormatException($"软元件 {area}{number} 不是字软元件或超出范围。")
    };

    [GeneratedRegex(@"^([XYMSTCDRZVxymstcdrzv])(\d+)(?:\.([0-9A-Fa-f]))?$")]
    private static partial Regex AddressPattern();
}
