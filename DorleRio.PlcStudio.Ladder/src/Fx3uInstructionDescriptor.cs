namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// Category shown for an extended catalog instruction, and whether it depends on CPU or module
/// capabilities that must be confirmed for the target.
/// </summary>
public sealed record Fx3uInstructionDescriptor(string Category, bool RequiresModule);
