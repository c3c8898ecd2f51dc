/*
 * Builds the keep-area start values by reading three 16-bit words from a program image, falling
 * back to defaults when the image is too short.
 */
using System;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// VirtualPlc 系统参数中需要落到运行时的保持区范围。
/// 对齐 oldCode 矩阵：<c>mBitStart</c>=0x30(2548)、<c>sBitStart</c>=0x34(500)、
/// <c>dByteStart</c>=0x40(400)。
/// </summary>
internal readonly record struct VirtualPlcKeepParameters(
    ushort MBitStart,
    ushort SBitStart,
    ushort DByteStart)
{
    public static VirtualPlcKeepParameters FromProgram(ReadOnlySpan<byte> program)
    {
        return new VirtualPlcKeepParameters(
            ReadWordOrDefault(program, 0x30, 2548),
            ReadWordOrDefault(program, 0x34, 500),
            ReadWordOrDefault(program, 0x40, 400));
    }

    private static ushort ReadWordOrDefault(ReadOnlySpan<byte> data, int offset, ushort defaultValue)
    {
        // Both bytes must lie inside the span, so reading offset 0x40 needs at least 66 bytes.
        if (offset < 0 || offset + 1 >= data.Length)
        {
            return defaultValue;
        }

        // Little-endian: bytes 0xF4, 0x01 yield 500.
        return (ushort)(data[offset] | (data[offset + 1] << 8));
    }
}
