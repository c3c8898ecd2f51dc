/*
 * Defines the immutable ladder document record and its two factory methods. One factory makes an
 * empty document and the other makes a three-network starter program, where coil M0 feeds timer T0
 * and both gate output Y0.
 */
namespace DorleRio.PlcStudio.Ladder;

// 梯形图文档，包含若干网络行。
public sealed record LadderDocument(Guid DocumentId, string Name, IReadOnlyList<LadderNetwork> Networks)
{
    // 创建空白梯形图文档。
    public static LadderDocument Create(string name)
    {
        // A null, empty or whitespace name throws here, so a blank document always has a trimmed,
        // non-blank name and no networks.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new LadderDocument(Guid.NewGuid(), name.Trim(), Array.Empty<LadderNetwork>());
    }

    /// <summary>
    /// Builds a sample program: X0 and normally-closed X1 drive M0; M0 starts on-delay timer T0
    /// with parameter "1000 ms"; M0 and T0 in series drive Y0.
    /// </summary>
    public static LadderDocument CreateStarter(string name)
    {
        var first = LadderNetwork.Create("系统启动条件",
            LadderElement.Create(LadderElementKind.NormallyOpenContact, "X0", comment: "启动按钮"),
            LadderElement.Create(LadderElementKind.NormallyClosedContact, "X1", comment: "急停回路"),
            LadderElement.Create(LadderElementKind.Coil, "M0", comment: "系统允许运行"));
        var second = LadderNetwork.Create("启动延时",
            LadderElement.Create(LadderElementKind.NormallyOpenContact, "M0"),
            LadderElement.Create(LadderElementKind.TimerOnDelay, "T0", "1000 ms", "启动稳定延时"));
        var output = LadderNetwork.Create("主输出",
            LadderElement.Create(LadderElementKind.NormallyOpenContact, "M0"),
            LadderElement.Create(LadderElementKind.NormallyOpenContact, "T0"),
            LadderElement.Create(LadderElementKind.Coil, "Y0", comment: "运行输出"));
        // Each call gets a new Guid, so two starter documents are never equal as records.
        return new LadderDocument(Guid.NewGuid(), name.Trim(), [first, second, output]);
    }
}
