namespace DorleRio.PlcStudio.Presentation.ViewModels;

/// <summary>ST 编辑器的补全项：插入文本与说明。</summary>
public sealed record StCompletion(string Text, string Detail);

/// <summary>ST 语法模板（StLadderCompiler 接受的语句）；点击即插入 Text。</summary>
public static class StCompletionCatalog
{
    /// <summary>
    /// Text is inserted as is. The placeholders 条件, 表达式 and 变量 must be replaced, and the indented
    /// blank lines are where statements go.
    /// </summary>
    public static IReadOnlyList<StCompletion> Items { get; } =
    [
        new("IF 条件 THEN\n    \nELSIF 条件 THEN\n    \nELSE\n    \nEND_IF;", "条件分支"),
        new("CASE 表达式 OF\n    1:\n        \n    2..5:\n        \nELSE\n    \nEND_CASE;", "多路分支"),
        new("FOR i := 0 TO 10 BY 1 DO\n    \nEND_FOR;", "计数循环"),
        new("WHILE 条件 DO\n    \nEND_WHILE;", "条件循环"),
        new("REPEAT\n    \nUNTIL 条件\nEND_REPEAT;", "先执行后判断的循环"),
        new("EXIT;", "跳出循环"),
        new("RETURN;", "结束本程序本次扫描"),
        new("变量 := 表达式;", "赋值")
    ];
}
