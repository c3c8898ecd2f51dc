using System.Globalization;
using System.Text;

namespace DorleRio.PlcStudio.Communication;

/// <summary>
/// Client side of the FX programming-port protocol over any byte stream (a serial port or TCP):
/// ENQ/ACK handshake; frames STX, command, ASCII hex, ETX and a two-character sum over everything
/// after STX. Device memory is read and written with commands '0'/'1' at raw byte addresses
/// (X 0x0080, Y 0x00A0, M 0x0100, D 0x1000 …), or the R file registers with E06/E16 at byte
/// address 2 × number; the program with E01/E11 at 0x8000 upward.
/// </summary>
internal sealed class FxProgrammingLink(Stream stream, int timeoutMilliseconds, IDisposable? owner = null) : IDisposable
{
    private const byte Stx = 0x02, Etx = 0x03, Enq = 0x05, Ack = 0x06, Nak = 0x15;

    public async Task EnquireAsync(CancellationToken token)
    {
        byte[] reply = await ExchangeAsync([Enq], token).ConfigureAwait(false);
        if (reply.Length != 0) throw new IOException("PLC 握手应答无效。");
    }

    public async Task<byte[]> ReadBytesAsync(int address, int length, CancellationToken token, bool fileRegisters = false)
    {
        var result = new List<byte>(length);
        // One frame carries at most 64 bytes, as the programming port allows.
        for (int done = 0; done < length; done += 64)
        {
            int count = Math.Min(64, length - done);
            string payload = Hex((ushort)(address + done)) + Hex((byte)count);
            result.AddRange(await ReadDataAsync(fileRegisters ? Command('E', "06" + payload) : Command('0', payload), count, token).ConfigureAwait(false));
        }
        return [.. result];
    }

    public async Task WriteBytesAsync(int address, byte[] data, CancellationToken token, bool fileRegisters = false)
    {
        for (int done = 0; done < data.Length; done += 64)
        {
            byte[] part = data[done..Math.Min(data.Length, done + 64)];
            string payload = Hex((ushort)(address + done)) + Hex((byte)part.Length) + Convert.ToHexString(part);
            await ExpectAckAsync(fileRegisters ? Command('E', "16" + payload) : Command('1', payload), token).ConfigureAwait(false);
        }
    }

    /// <summary>Force ON the remote RUN (0x6024) or remote STOP (0x6025) operation bit; the address goes low byte first.</summary>
    public Task SetRunAsync(bool run, CancellationToken token)
    {
        ushort address = run ? (ushort)0x6024 : (ushort)0x6025;
        return ExpectAckAsync(Command('7', Hex((byte)address) + Hex((byte)(address >> 8))), token);
    }

    public Task<byte[]> ReadProgramAsync(int address, int length, CancellationToken token)
        => ReadDataAsync(Command('E', "01" + Hex((ushort)address) + Hex((byte)length)), length, token);

    public Task WriteProgramAsync(int address, byte[] data, CancellationToken token)
        => ExpectAckAsync(Command('E', "11" + Hex((ushort)address) + Hex((byte)data.Length) + Convert.ToHexString(data)), token);

    /// <summary>E77 unlocks a program download, E87 ends and commits it.</summary>
    public Task ProgramControlAsync(bool begin, CancellationToken token) => ExpectAckAsync(Command('E', begin ? "77" : "87"), token);

    /// <summary>E41: the address of the first program word equal to value from start on, or null when there is none.</summary>
    public async Task<int?> FindProgramWordAsync(int start, ushort value, CancellationToken token)
    {
        byte[] reply = await ExchangeAsync(Command('E', "41" + Hex((ushort)start) + Hex((byte)value) + Hex((byte)(value >> 8))), token).ConfigureAwait(false);
        if (reply.Length != 5) throw new IOException("PLC 查找应答无效。");
        return reply[0] == '1' ? int.Parse(Encoding.ASCII.GetString(reply, 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null;
    }

    private async Task<byte[]> ReadDataAsync(byte[] frame, int length, CancellationToken token)
    {
        byte[] reply = await ExchangeAsync(frame, token).ConfigureAwait(false);
        if (reply.Length != length * 2) throw new IOException("PLC 应答长度不符。");
        return Convert.FromHexString(Encoding.ASCII.GetString(reply));
    }

    private async Task ExpectAckAsync(byte[] frame, CancellationToken token)
    {
        if ((await ExchangeAsync(frame, token).ConfigureAwait(false)).Length != 0) throw new IOException("PLC 应答无效。");
    }

    /// <summary>
    /// Sends one request and returns the payload of the framed reply, or an empty array for ACK.
    /// NAK throws InvalidOperationException; a timeout, a bad sum or a closed link throws IOException.
    /// </summary>
    private async Task<byte[]> ExchangeAsync(byte[] request, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(timeoutMilliseconds);
        try
        {
            await stream.WriteAsync(request, timeout.Token).ConfigureAwait(false);
            await stream.FlushAsync(timeout.Token).ConfigureAwait(false);
            byte first = await ReadByteAsync(timeout.Token).ConfigureAwait(false);
            if (first == Ack) return [];
            if (first == Nak) throw new InvalidOperationException("PLC 拒绝了请求（NAK）。");
            if (first != Stx) throw new IOException("PLC 应答格式无效。");
            var body = new List<byte>();
            for (byte value; (value = await ReadByteAsync(timeout.Token).ConfigureAwait(false)) != Etx;) body.Add(value);
            byte[] sum = [await ReadByteAsync(timeout.Token).ConfigureAwait(false), await ReadByteAsync(timeout.Token).ConfigureAwait(false)];
            if (Encoding.ASCII.GetString(sum) != Hex(Sum(body, Etx))) throw new IOException("PLC 应答校验和错误。");
            return [.. body];
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new IOException("PLC 应答超时。");
        }
    }

    private async Task<byte> ReadByteAsync(CancellationToken token)
    {
        var one = new byte[1];
        if (await stream.ReadAsync(one, token).ConfigureAwait(false) == 0) throw new IOException("PLC 连接已断开。");
        // Serial 7E1 links may leave the parity bit set.
        return (byte)(one[0] & 0x7F);
    }

    private static byte[] Command(char command, string hexPayload)
    {
        List<byte> frame = [Stx, (byte)command, .. Encoding.ASCII.GetBytes(hexPayload), Etx];
        return [.. frame, .. Encoding.ASCII.GetBytes(Hex(Sum(frame.Skip(1), 0)))];
    }

    private static byte Sum(IEnumerable<byte> bytes, byte start) => bytes.Aggregate(start, (sum, value) => unchecked((byte)(sum + value)));
    private static string Hex(byte value) => value.ToString("X2", CultureInfo.InvariantCulture);
    private static string Hex(ushort value) => value.ToString("X4", CultureInfo.InvariantCulture);

    public void Dispose()
    {
        stream.Dispose();
        owner?.Dispose();
    }
}
