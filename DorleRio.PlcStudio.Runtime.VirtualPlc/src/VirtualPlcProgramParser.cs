/*
 * Checks a program image and summarises it for read-only display. It sums every byte into a 16-bit
 * checksum and requires the logic area at the given offset to decode through the FX3U machine-code
 * decoder. It then reports the decoded span with a labelled preview of at most 96 little-endian
 * words. Decoder failures surface as a FormatException joining the diagnostic messages.
 */
using System.Buffers.Binary;
using System.Globalization;
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 虚拟 PLC 程序镜像分析入口。它把 FX3U 程序存储器字解释出来供运行时
/// 只读检查和 Monitor 显示；不会把语义化 IR、符号表或工程名称带入状态平面。
/// </summary>
public static class VirtualPlcProgramParser
{
    /// <summary>
    /// Default byte offset where the logic area begins; bytes before it count only toward length
    /// and checksum.
    /// </summary>
    private const int DefaultLogicStartOffset = 92;

    public static VirtualPlcProgramAnalysis Analyze(
        byte[] bytes,
        int logicStartOffset = DefaultLogicStartOffset)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The ushort sum wraps modulo 65536, e.g. bytes totalling 65,600 give 64, and it covers
        // the whole image including the header.
        ushort checksum = 0;
        foreach (var value in bytes)
        {
            checksum += value;
        }

        // At least one two-byte word must follow the start offset.
        if (bytes.Length < logicStartOffset + 2)
        {
            throw new FormatException("虚拟 PLC 程序镜像缺少逻辑区或 END。");
        }

        var decoded = Fx3uMachineCodeDecoder.Decode(bytes.AsSpan(logicStartOffset), "MAIN");
        if (!decoded.Succeeded)
        {
            throw new FormatException(string.Join("；", decoded.Diagnostics.Select(d => d.Message)));
        }

        var logicStart = logicStartOffset;
        // The decoder's ActiveByteCount sets the span, and hasEnd is simply true once decoding has
        // succeeded.
        var endOffset = logicStart + decoded.ActiveByteCount;
        var hasEnd = true;
        var remaining = Math.Max(0, endOffset - logicStart);
        // Rounds up to whole words, e.g. 7 active bytes give 4 words.
        var wordCount = (remaining + 1) / 2;
        var preview = new List<VirtualPlcProgramWord>(Math.Min(wordCount, 96));
        for (var i = 0; i < wordCount && i < 96; i++)
        {
            // Preview offsets are absolute within the image, not relative to the logic start.
            var offset = logicStart + i * 2;
            if (offset >= bytes.Length) break;
            // An odd trailing byte is shown alone as the word value.
            var word = bytes.Length > offset + 1
                ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2))
                : bytes[offset];
            preview.Add(new VirtualPlcProgramWord(offset, word, DescribeWord(word)));
        }

        return new VirtualPlcProgramAnalysis(
            bytes.Length,
            wordCount,
            checksum,
            logicStart,
            endOffset,
            remaining,
            hasEnd,
            preview);
    }

    /// <summary>
    /// 0x0FF8–0x0FFD and 0xFFF8–0xFFFD share labels, zero and 0xFFFF get their own, and any other
    /// word is shown as four hex digits.
    /// </summary>
    private static string DescribeWord(ushort word) => word switch
    {
        0 => "空指令/占位",
        0x000F => "END",
        0x001C => "FEND",
        0x0FF8 or 0xFFF8 => "ANB",
        0x0FF9 or 0xFFF9 => "ORB",
        0x0FFA or 0xFFFA => "MPS",
        0x0FFB or 0xFFFB => "MRD",
        0x0FFC or 0xFFFC => "MPP",
        0x0FFD or 0xFFFD => "INV",
        0x0FFF => "NOP",
        0xFFFF => "未使用/擦除态",
        _ => "程序字 0x" + word.ToString("X4", CultureInfo.InvariantCulture)
    };
}
