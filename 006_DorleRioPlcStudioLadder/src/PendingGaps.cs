// TEMPORARY compile placeholders while the gaps are written; each is replaced by its real file.
namespace DorleRio.PlcStudio.Ladder;

public sealed record Fx3uInstructionDescriptor(string Category, bool RequiresModule);

public static class Fx3uExtendedInstructionCatalog
{
    public static IReadOnlyList<string> Names { get; } = [];
    public static bool TryGetOperandCount(string mnemonic, out int count) { count = 0; return false; }
    public static bool Contains(string mnemonic) => false;
    public static bool TryGetDescriptor(string mnemonic, out Fx3uInstructionDescriptor descriptor) { descriptor = null!; return false; }
}

public static class StDirectDevices
{
    public static IEnumerable<string> Scan(string text) => throw new NotImplementedException();
}
