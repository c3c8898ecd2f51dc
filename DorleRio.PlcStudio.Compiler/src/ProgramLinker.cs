/*
 * Merges several ladder instruction lists into one program and exports it as a seven-column CSV.
 * Each input is checked to have exactly one trailing END, and its P labels are renumbered so they
 * do not collide across programs. Its rows are then sorted into a main section or a subroutine
 * section, split at its FEND. The sections are joined as main rows, then one FEND and the
 * subroutine rows, then a single END. Steps are renumbered, and each new step is mapped back to
 * its source document and original step.
 */
using System.Globalization;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Compiler;

public static class ProgramLinker
{
    public static ProgramLinkResult Link(IReadOnlyList<ProgramLinkInput> programs,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(programs);
        if (programs.Count == 0) throw new FormatException("执行列表为空，请至少选择一个程序。");
        // Distinctness is checked by DocumentId alone, so two inputs with the same id but
        // different names still count as duplicates.
        if (programs.Select(p => p.DocumentId).Distinct().Count() != programs.Count)
            throw new FormatException("执行列表包含重复程序。");
        var mainRows = new List<(ProgramLinkInput Source, MitsubishiCsvInstructionRow Row)>();
        var subRows = new List<(ProgramLinkInput Source, MitsubishiCsvInstructionRow Row)>();
        // Shared across all programs, so a label number claimed by an earlier program is
        // unavailable to later ones.
        var usedPointers = new HashSet<int>();
        foreach (var program in programs)
        {
            token.ThrowIfCancellationRequested();
            var rows = program.Instructions;
            if (rows.Count == 0 || rows[^1].Mnemonic != "END" ||
                rows.Count(r => r.Mnemonic == "END") != 1)
                throw new FormatException($"程序 {program.Name} 必须有且只有一个末尾 END。");
            var pointerMap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in rows.Where(r => IsPointer(r.Mnemonic)))
            {
                var original = int.Parse(row.Mnemonic.AsSpan(1), CultureInfo.InvariantCulture);
                // Renumbering happens only when linking more than one program; the first program
                // to use a number keeps it. For example, if the first program uses P0 and P1, a
                // later P0 becomes P2. The number 63 is never handed out.
                if (programs.Count > 1 && usedPointers.Contains(original))
                {
                    original = Enumerable.Range(0, 4096).FirstOrDefault(n =>
                        n != 63 && !usedPointers.Contains(n), -1);
                    if (original < 0) throw new FormatException("合并程序的 P 标签超过 4096 个。");
                }
                usedPointers.Add(original);
                // A label repeated inside one program collides with its own earlier entry and is
                // renumbered first. TryAdd then rejects it on the original text.
                if (!pointerMap.TryAdd(row.Mnemonic, $"P{original.ToString(CultureInfo.InvariantCulture)}"))
                    throw new FormatException($"程序 {program.Name} 包含重复标签 {row.Mnemonic}。");
            }
            var subSection = false;
            var forDepth = 0;
            var openMc = new HashSet<string>(StringComparer.Ordinal);
            var openStl = false;
            // The final END is left out here; a single END is appended after all sections are
            // joined.
            foreach (var row in rows.Take(rows.Count - 1))
            {
                token.ThrowIfCancellationRequested();
                var source = row.Mnemonic;
                if (programs.Count > 1)
                {
                    if (source == "FOR") forDepth++;
                    if (source == "NEXT" && --forDepth < 0) throw new FormatException($"程序 {program.Name} 的 NEXT 没有对应 FOR。");
                    if (source == "MC" && row.Operands.Count > 0) openMc.Add(row.Operands[0]);
                    // MCR closes the named nesting level and every open level whose name sorts
                    // ordinally at or after it.
                    if (source == "MCR" && row.Operands.Count > 0) openMc.RemoveWhere(n => string.CompareOrdinal(n, row.Operands[0]) >= 0);
                    if (source == "STL") openStl = true;
                    if (source == "RET") openStl = false;
                    // Each program's own FEND is dropped and replaced by one shared FEND. The
                    // control blocks must be closed before it. With a single program none of these
                    // checks run, and FEND is copied as an ordinary main row.
                    if (source == "FEND") { if (subSection || forDepth != 0 || openMc.Count != 0 || openStl) throw new FormatException($"程序 {program.Name} 的 FEND 或控制块边界无效，不能合并。"); subSection = true; continue; }
                    if (!subSection && source is "SRET" or "IRET")
                        throw new FormatException($"程序 {program.Name} 的返回指令必须位于 FEND 后的子程序区。");
                }
                // Label rows take their renumbered name; every other mnemonic passes through
                // unchanged.
                var mapped = pointerMap.GetValueOrDefault(source, source);
                var operands = row.Operands.ToArray();
                // Jump and call targets must name a label from the same program, so renumbering
                // keeps them pointing at the right row.
                if (source is "CJ" or "CJP" or "CALL" or "CALLP")
                {
                    if (operands.Length != 1 || !pointerMap.TryGetValue(operands[0], out var target))
                        throw new FormatException($"程序 {program.Name} 的 {source} 目标未在本程序定义。");
                    operands[0] = target;
                }
                var copied = row with { Mnemonic = mapped, Operands = operands };
                (subSection ? subRows : mainRows).Add((program, copied));
            }
            if (programs.Count > 1 && (forDepth != 0 || openMc.Count != 0 || openStl))
                throw new FormatException($"程序 {program.Name} 存在跨程序边界的 FOR、MC 或 STL 控制块，请在本程序闭合。");
            // When FEND is the last row before END, the subroutine section is empty and is
            // accepted.
            if (programs.Count > 1 && subSection && rows[^2].Mnemonic is not ("SRET" or "IRET" or "FEND"))
                throw new FormatException($"程序 {program.Name} 的子程序区必须以 SRET 或 IRET 结束。");
        }
        var linked = new List<MitsubishiCsvInstructionRow>();
        var sources = new List<LinkedInstructionSource>();
        var step = 0;
        // Gives each row the running step count, then advances it by the row's step length. For
        // example, lengths 1 and 3 give steps 0 and 1, and the next row lands on 4. An unknown
        // length throws, and overflow throws OverflowException.
        void Add(ProgramLinkInput program, MitsubishiCsvInstructionRow row)
        {
            var length = FxProgramStepRules.GetLength(row.Mnemonic, row.Operands)
                         ?? throw new FormatException($"程序 {program.Name}：指令 {row.Mnemonic} 步长未确认。");
            sources.Add(new LinkedInstructionSource(step, program.DocumentId, program.Name, row.Step));
            linked.Add(row with { Step = step });
            step = checked(step + length);
        }
        foreach (var item in mainRows) Add(item.Source, item.Row);
        if (subRows.Count > 0)
        {
            // Synthetic FEND attributed to the last program, with source step -1 since it has no
            // original row.
            Add(programs[^1], new MitsubishiCsvInstructionRow(-1, "子程序区", "FEND", Array.Empty<string>(), ""));
            foreach (var item in subRows) Add(item.Source, item.Row);
        }
        // The END of the last program closes the whole linked result.
        Add(programs[^1], programs[^1].Instructions[^1]);
        var export = new MitsubishiCsvExportResult(
            MitsubishiSevenColumnCsvExporter.WriteRows(linked, "执行程序"), linked.AsReadOnly());
        return new ProgramLinkResult(export, sources.AsReadOnly());
    }

    private static bool IsPointer(string text)
    {
        if (text.Length is < 2 or > 5 || text[0] != 'P') return false;
        return text.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0 &&
            int.TryParse(text.AsSpan(1), CultureInfo.InvariantCulture, out var n) && n <= 4095;
    }
}
