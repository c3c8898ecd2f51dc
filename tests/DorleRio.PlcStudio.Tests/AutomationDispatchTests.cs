using DorleRio.PlcStudio.Automation;

namespace DorleRio.PlcStudio.Tests;

/// <summary>
/// The studio's dispatcher is WPF code the tests cannot load, so the contract is checked on its
/// source: every tool the MCP server lists must have its own case there.
/// </summary>
public sealed class AutomationDispatchTests
{
    [Fact]
    public void EveryToolDefinitionHasItsDispatcherCase()
    {
        string relative = Path.Combine("DorleRio.PlcStudio.Presentation", "src", "ViewModels", "MainWindowViewModel.Automation.cs");
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, relative))) directory = directory.Parent;
        Assert.NotNull(directory);
        string source = File.ReadAllText(Path.Combine(directory!.FullName, relative));
        Assert.Empty(AutomationTools.Definitions.Where(d => !source.Contains($"case \"{d.Name}\":", StringComparison.Ordinal)).Select(d => d.Name));
    }
}
