namespace DorleRio.PlcStudio.Domain.Engineering;

/// <summary>
/// The header of a saved project document; the content it describes follows it in the envelope.
/// </summary>
public sealed record ProjectManifest : ExtensibleProjectData
{
    public string Format { get; init; } = "DorleRio.PlcStudio.Project";
    public int FormatVersion { get; init; } = 1;
}
