using System.Buffers.Binary;
using System.Text.Json;

namespace DorleRio.PlcStudio.Communication;

/// <summary>
/// Message framing between the studio and the virtual CPU host: a 4-byte little-endian length
/// followed by that many bytes of UTF-8 JSON. A stream that ends inside or before a message throws
/// IOException.
/// </summary>
public static class VirtualPlcWire
{
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0) throw new IOException("虚拟 CPU 消息长度无效。");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body) ?? throw new IOException("虚拟 CPU 消息为空。");
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
}
