// TEMPORARY compile placeholders while the gaps are written; each is replaced by its real file.
namespace DorleRio.PlcStudio.Ladder;

public static partial class LadderCsvImporter
{
    public static LadderCsvImportResult ImportText(string text, int columns = 12, bool continueOnError = false, bool autoExpand = false, IProgress<LadderImportProgress>? progress = null, CancellationToken token = default, bool trimStructuralWire = false) => throw new NotImplementedException();
}
