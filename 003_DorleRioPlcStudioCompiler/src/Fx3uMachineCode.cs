// TEMPORARY signatures: the FX machine-code issue writes the real compiler and decoder.
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

public static class Fx3uMachineCodeCompiler
{
    public static CompilationResult Compile(IReadOnlyList<MitsubishiCsvInstructionRow> rows, CancellationToken token = default) => throw new NotImplementedException();
}

public sealed record Fx3uMachineCodeDecodeResult(
    bool Succeeded,
    IReadOnlyList<CompilerDiagnostic> Diagnostics,
    IReadOnlyList<MitsubishiCsvInstructionRow> Instructions,
    int ActiveByteCount,
    int EndStep,
    ReadOnlyMemory<byte>? CanonicalProgramImage,
    string CsvContent);

public static class Fx3uMachineCodeDecoder
{
    public static Fx3uMachineCodeDecodeResult Decode(ReadOnlySpan<byte> logic, string programName, CancellationToken token = default) => throw new NotImplementedException();
}
