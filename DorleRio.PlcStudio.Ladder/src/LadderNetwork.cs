/*
 * Defines the network record, made of a series element list plus parallel branches, and the
 * parallel branch record itself. Both factories trim the comment and assign a new Guid.
 */
namespace DorleRio.PlcStudio.Ladder;

// 梯形图网络行，包含串联元素与并联分支。
public sealed record LadderNetwork(Guid NetworkId, string Comment, IReadOnlyList<LadderElement> Elements)
{
    // 创建网络行。
    public static LadderNetwork Create(string comment, params LadderElement[] elements)
        => new(Guid.NewGuid(), comment.Trim(), elements);

    // 网络行的并联分支集合。
    public IReadOnlyList<LadderParallelBranch> ParallelBranches { get; init; } = Array.Empty<LadderParallelBranch>();
}

// 并联分支，包含一组并联元素。
public sealed record LadderParallelBranch(Guid BranchId, string Comment, IReadOnlyList<LadderElement> Elements)
{
    /// <summary>
    /// A new branch starts with no elements.
    /// </summary>
    public static LadderParallelBranch Create(string comment) => new(Guid.NewGuid(), comment.Trim(), Array.Empty<LadderElement>());
}
