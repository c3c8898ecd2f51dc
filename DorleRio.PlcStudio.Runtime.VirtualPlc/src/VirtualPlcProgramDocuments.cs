/*
 * Immutable records carry a loaded virtual PLC program: its raw bytes, source, load time and
 * optional saved path, plus an analysis of them.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public sealed record VirtualPlcProgramImage(
    byte[] Bytes,
    string Source,
    DateTime LoadedAt,
    VirtualPlcProgramAnalysis Analysis,
    string? SavedPath);

public sealed record VirtualPlcProgramAnalysis(
    int ByteLength,
    int WordLength,
    ushort AdditiveChecksum,
    int LogicStartOffset,
    int LogicEndOffset,
    int LogicByteLength,
    bool HasEndInstruction,
    IReadOnlyList<VirtualPlcProgramWord> PreviewWords);

/// <summary>
/// One previewed program word, with its offset and its display text.
/// </summary>
public sealed record VirtualPlcProgramWord(int Offset, ushort Word, string Text);
