/*
 * Solves one boolean scan of a grid program. The grid is validated and its instructions are
 * checked, then the input bits are copied into a map keyed by normalized addresses. Each topology
 * output is solved in order against that map, so bits written by earlier outputs feed later ones
 * in the same scan.
 */
using System.Collections.ObjectModel;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>
/// 对基础网格执行一次确定性的布尔梯形图扫描。
/// </summary>
public static class LadderBooleanScan
{
    /// <summary>
    /// 执行一次扫描，并返回包括保持属性在内的输出后软元件。
    /// </summary>
    /// <param name="program">待执行的网格。</param>
    /// <param name="before">扫描前的软元件，键使用现有软元件地址编码。</param>
    /// <returns>扫描后的软元件字典。</returns>
    /// <exception cref="InvalidOperationException">存在阻止执行的校验错误。</exception>
    /// <exception cref="NotSupportedException">布尔扫描不支持的梯形图指令。</exception>
    public static IReadOnlyDictionary<string, bool> Execute(LadderGridProgram program, IReadOnlyDictionary<string, bool> before)
    {
        ArgumentNullException.ThrowIfNull(before);
        // Only the first error's message is thrown; warnings never stop the scan.
        var errors = LadderGridValidator.Validate(program).Where(item => item.Severity is LadderDiagnosticSeverity.Error).ToArray();
        if (errors.Length > 0)
            throw new InvalidOperationException(errors[0].Message);

        foreach (var element in program.Rows.SelectMany(row => row.Cells).Where(cell => cell.Element is not null).Select(cell => cell.Element!))
            if (element.Kind is not LadderElementKind.NormallyOpenContact and not LadderElementKind.NormallyClosedContact and not LadderElementKind.Coil and not LadderElementKind.SetCoil and not LadderElementKind.ResetCoil and not LadderElementKind.End
                || element.Kind is LadderElementKind.ResetCoil && !LadderOperand.IsBitDevice(element.Operand))
                throw new NotSupportedException($"本次布尔扫描不支持 {element.Kind}，请单独验收该指令。");

        // Two input keys with the same normalized form share one entry, and the one enumerated
        // later wins.
        var memory = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var item in before) memory[LadderDeviceAddress.Normalize(item.Key)] = item.Value;
        var topology = new LadderTopology(program);
        foreach (var output in topology.Outputs)
        {
            // Power flow is recomputed for every output using the current map. Addresses missing
            // from the map read as false, and a normally closed contact inverts its bit.
            var powered = topology.Reach(topology.Sources, element => { var state = memory.GetValueOrDefault(LadderDeviceAddress.Normalize(element.Operand)); return element.Kind is LadderElementKind.NormallyClosedContact ? !state : state; }, false).Contains(output.Row);
            var target = output.Cell.Element!;
            var address = LadderDeviceAddress.Normalize(target.Operand);
            // A plain coil follows power. Set and reset coils write only when powered, set storing
            // true and reset storing false; otherwise they keep the prior value.
            if (target.Kind is LadderElementKind.Coil) memory[address] = powered;
            else if (powered) memory[address] = target.Kind is LadderElementKind.SetCoil;
        }
        return new ReadOnlyDictionary<string, bool>(memory);
    }
}
