/*
 * Collects diagnostics for a ladder document instead of stopping at the first problem. Validate
 * walks every network in order, checking each element's address, that outputs sit last and that
 * required parameters exist. It then checks the network's parallel branches the same way. One
 * owner map is shared across all networks, so an output operand written in a second network is
 * flagged. The returned list mixes errors and warnings.
 */
using System.Linq;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// 校验梯形图结构是否满足执行和工业验收约束。
/// </summary>
public static class LadderValidator
{
    /// <summary>
    /// 对整个文档执行顺序、地址、输出唯一性和参数校验。
    /// </summary>
    /// <param name="document">待校验的梯形图文档。</param>
    /// <returns>校验诊断列表；列表为空表示未发现校验问题。</returns>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> 为空。</exception>
    public static IReadOnlyList<LadderDiagnostic> Validate(LadderDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var errors = new List<LadderDiagnostic>();
        // Maps an output operand to the first network that wrote it; letter case is ignored, but
        // the text is otherwise compared as written.
        var outputOwners = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        if (document.Networks.Count == 0)
        {
            errors.Add(new LadderDiagnostic("LD1000", LadderDiagnosticSeverity.Error, "程序至少需要一个梯形图网络。"));
            // With no networks there is nothing else to check, so only LD1000 is reported.
            return errors;
        }

        foreach (var network in document.Networks)
        {
            ValidateNetwork(network, outputOwners, errors);
        }

        return errors;
    }

    private static void ValidateNetwork(
        LadderNetwork network,
        IDictionary<string, Guid> outputOwners,
        ICollection<LadderDiagnostic> diagnostics)
    {
        if (network.Elements.Count == 0)
        {
            diagnostics.Add(new LadderDiagnostic(
                "LD1001",
                LadderDiagnosticSeverity.Warning,
                "空网络不会生成可执行逻辑。",
                network.NetworkId));
            // An empty network skips all later checks, including those on its parallel branches.
            return;
        }

        for (var index = 0; index < network.Elements.Count; index++)
        {
            var element = network.Elements[index];
            if (!IsAddress(element.Operand))
            {
                diagnostics.Add(new LadderDiagnostic(
                    "LD2001",
                    LadderDiagnosticSeverity.Error,
                    $"操作数“{element.Operand}”不是受支持的 PLC 地址。",
                    network.NetworkId,
                    element.ElementId));
            }

            if (IsOutput(element.Kind))
            {
                // A misplaced output is reported but still registered, so the ownership check runs
                // on it too.
                if (index != network.Elements.Count - 1)
                {
                    diagnostics.Add(new LadderDiagnostic(
                        "LD2002",
                        LadderDiagnosticSeverity.Error,
                        "输出、定时器或计数器必须位于网络末端。",
                        network.NetworkId,
                        element.ElementId));
                }

                RegisterOutput(element, network.NetworkId, outputOwners, diagnostics);
            }

            ValidateParameter(element, network.NetworkId, diagnostics);
        }

        // Elements is non-empty here, so index ^1 is valid.
        if (!IsOutput(network.Elements[^1].Kind))
        {
            diagnostics.Add(new LadderDiagnostic(
                "LD1002",
                LadderDiagnosticSeverity.Warning,
                "网络末端没有输出、定时器或计数器指令。",
                network.NetworkId,
                network.Elements[^1].ElementId));
        }

        // Branches are checked separately from the main element list, and their elements are never
        // registered as output owners.
        foreach (var branch in network.ParallelBranches)
            ValidateParallelBranch(network.NetworkId, branch, diagnostics);
    }

    private static void ValidateParallelBranch(Guid networkId, LadderParallelBranch branch, ICollection<LadderDiagnostic> diagnostics)
    {
        if (branch.Elements.Count == 0)
        {
            diagnostics.Add(new LadderDiagnostic("LD1003", LadderDiagnosticSeverity.Warning, "空并联支路不会改变网络逻辑。", networkId));
            return;
        }

        foreach (var element in branch.Elements)
        {
            // Branches are conditions only, so whatever IsTerminal accepts is an error here; the
            // address and parameter checks still run for that element.
            if (LadderInstructionSemantics.IsTerminal(element.Kind))
            {
                diagnostics.Add(new LadderDiagnostic("LD2005", LadderDiagnosticSeverity.Error, "并联条件支路不能包含末端输出指令。", networkId, element.ElementId));
            }

            if (!IsAddress(element.Operand))
            {
                diagnostics.Add(new LadderDiagnostic("LD2001", LadderDiagnosticSeverity.Error, $"操作数“{element.Operand}”不是受支持的 PLC 地址。", networkId, element.ElementId));
            }

            ValidateParameter(element, networkId, diagnostics);
        }
    }

    private static void RegisterOutput(
        LadderElement element,
        Guid networkId,
        IDictionary<string, Guid> outputOwners,
        ICollection<LadderDiagnostic> diagnostics)
    {
        // Writing the same operand again within one network raises nothing. A different network
        // gets LD2003, and the first network stays the owner because the return skips the update.
        if (outputOwners.TryGetValue(element.Operand, out var ownerNetwork) && ownerNetwork != networkId)
        {
            diagnostics.Add(new LadderDiagnostic(
                "LD2003",
                LadderDiagnosticSeverity.Warning,
                $"输出“{element.Operand}”在多个网络中被写入。",
                networkId,
                element.ElementId));
            return;
        }

        outputOwners[element.Operand] = networkId;
    }

    private static void ValidateParameter(
        LadderElement element,
        Guid networkId,
        ICollection<LadderDiagnostic> diagnostics)
    {
        // Comparison needs a parameter even though IsOutput does not count it as an output.
        if (element.Kind is LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp
                               or LadderElementKind.Comparison or LadderElementKind.Move)
        {
            if (string.IsNullOrWhiteSpace(element.Parameter))
            {
                diagnostics.Add(new LadderDiagnostic(
                    "LD2004",
                    LadderDiagnosticSeverity.Error,
                    "该指令需要设定值或第二操作数。",
                    networkId,
                    element.ElementId));
            }
        }
    }

    private static bool IsAddress(string operand)
    {
        // Requires a prefix letter plus at least one more character: "x12" passes, while "X" and "
        // X1" fail, and "Y1A" fails on the digit check.
        if (string.IsNullOrWhiteSpace(operand) || operand.Length < 2)
        {
            return false;
        }

        var prefix = char.ToUpperInvariant(operand[0]);
        if (prefix is not ('X' or 'Y' or 'M' or 'S' or 'T' or 'C' or 'D' or 'R'))
        {
            return false;
        }

        return operand[1..].All(char.IsDigit);
    }

    /// <summary>
    /// Timer, counter and move count as outputs here, so they must end a network and take part in
    /// the ownership check.
    /// </summary>
    private static bool IsOutput(LadderElementKind kind)
        => kind is LadderElementKind.Coil or LadderElementKind.SetCoil or LadderElementKind.ResetCoil
            or LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp or LadderElementKind.Move;
}
