/*
 * Records for linking programs: each input supplies one document's instruction rows, and the
 * result pairs a CSV export with per-step source entries.
 */
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

public sealed record ProgramLinkInput(
    Guid DocumentId,
    string Name,
    IReadOnlyList<MitsubishiCsvInstructionRow> Instructions);

public sealed record LinkedInstructionSource(
    int Step,
    Guid DocumentId,
    string ProgramName,
    int LocalStep);

public sealed record ProgramLinkResult(
    MitsubishiCsvExportResult Csv,
    IReadOnlyList<LinkedInstructionSource> Sources);
