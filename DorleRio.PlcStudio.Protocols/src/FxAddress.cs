/*
 * Defines two immutable records with value equality: a description of an FX address and the
 * generic result of decoding a frame.
 */
using System.Buffers.Binary;

namespace DorleRio.PlcStudio.Protocols;

public sealed record FxAddress(string Name, ushort ByteAddress, int BitOffset, ushort ForceAddress, int NativeBytes, bool RArea, bool Writable);

/// <summary>
/// Frame and ErrorCode are both nullable, so a result can carry neither, either or both alongside
/// its Status.
/// </summary>
public sealed record DecodeResult<TFrame>(DecodeStatus Status, int ConsumedBytes, TFrame? Frame, string? ErrorCode);
