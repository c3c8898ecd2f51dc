/*
 * Builds the grouped, search-filtered list of ST library entries: fixed syntax templates, a few
 * built-in functions, and application instructions from the compiler's instruction catalog. Filter
 * trims the search text and matches each entry on its name plus description, ignoring case. Groups
 * with no matches are dropped. Each instruction's category and description are looked up by name
 * in InstructionLibrary, with fallbacks when no entry exists.
 */
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>
/// ST 库条目数据源。
///
/// 包含语法模板、常用函数与应用指令，并按搜索文本过滤。编译器目录是指令定义的
/// 唯一事实来源；说明文案按 ST 名索引。
/// </summary>
public static class StLibraryItems
{
    public static IReadOnlyList<StLibraryGroup> Filter(string search)
    {
        var query = search.Trim();
        var groups = new List<StLibraryGroup>();
        void Add(string name, IEnumerable<StLibraryItem> items, bool expanded = false)
        {
            var matches = items.Where(item => (item.Name + " " + item.Description).Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            // An empty query matches every item, since Contains("") is true. Any non-empty query
            // forces the group open so the matches are visible.
            if (matches.Length > 0) groups.Add(new StLibraryGroup(name, matches, expanded || query.Length > 0));
        }

        Add("", Syntax, true);
        Add("", Functions);
        // Names differing only in case count as duplicates here and make ToDictionary throw.
        var descriptions = InstructionLibrary.Items.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        // Instructions are grouped by their InstructionLibrary category when one is found,
        // otherwise by the catalog's own category.
        foreach (var category in StInstructionCatalog.All.GroupBy(i => descriptions.GetValueOrDefault(i.Name)?.Category ?? i.Category))
            Add(category.Key, category.Select(i =>
            {
                var description = descriptions.GetValueOrDefault(i.Name)?.Description ?? "应用指令";
                // For example, parameters INT IN and BOOL EN yield "?INT_IN? , ?BOOL_EN?".
                var parameters = string.Join(" , ", i.Parameters.Select(p => "?" + p.Type + "_" + p.Name + "?"));
                return new StLibraryItem(i.Name, description, i.Name + "( " + parameters + " );", i.Callable);
            }));
        return groups;
    }

    private static readonly StLibraryItem[] Syntax =
    {
        new("IF", "条件执行", "IF  THEN\n\nEND_IF;", true),
        new("IF / ELSE", "条件与否则分支", "IF  THEN\n\nELSE\n\nEND_IF;", true),
        new("IF / ELSIF", "多条件分支", "IF  THEN\n\nELSIF  THEN\n\nEND_IF;", true),
        new("IF / ELSIF / ELSE", "多条件与否则分支", "IF  THEN\n\nELSIF  THEN\n\nELSE\n\nEND_IF;", true),
        new("CASE", "按数值选择分支", "CASE  OF\n    0:\n\n    1:\n\nELSE\n\nEND_CASE;", true),
        new(":=", "变量赋值", " := ;", true),
        new("(* *)", "块注释", "(*  *)", true),
        new("//", "行注释", "// ", true)
    };

    private static readonly StLibraryItem[] Functions =
    {
        new("ABS", "绝对值", "ABS( ?ANY_INT_value? )", true),
        new("INT_TO_DINT", "16位转32位整数", "INT_TO_DINT( ?INT_value? )", true),
        new("DINT_TO_INT", "32位转16位整数", "DINT_TO_INT( ?DINT_value? )", true)
    };
}
