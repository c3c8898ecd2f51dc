/*
 * Describes one ST library entry and the template it inserts.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// ST 指令库中的单个标准函数项。
/// </summary>
public sealed record StLibraryItem(string Name, string Description, string Template, bool CanInsert = true)
{
    /// <summary>
    /// Two spaces separate the name from the description.
    /// </summary>
    public string Label => $"{Name}  {Description}";
}
