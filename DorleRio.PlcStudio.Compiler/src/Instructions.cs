/*
 * Holds instruction and parameter definitions as records, and derives text from them: a signature
 * that lists each parameter's display form, and a call template with placeholder arguments.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorleRio.PlcStudio.Compiler;

public sealed record StParameter(string Name, string Type, bool AddressOnly = false, bool Writable = false)
{
    public string Display => $"{Name}: {Type}{(AddressOnly ? " 地址" : "")}{(Writable ? " · 写入" : " · 输入")}";
}

public sealed record StInstructionDefinition(string Name, IReadOnlyList<StParameter> Parameters,
                                              string Category, bool Callable, string Note)
{
    public string Signature => $"{Name}({string.Join(", ", Parameters.Select(p => p.Display))});";
    /// <summary>
    /// Each argument becomes ?Type_Name?, so a parameter Count of type INT yields ?INT_Count?.
    /// </summary>
    public string Template => $"{Name}({string.Join(", ", Parameters.Select(p => $"?{p.Type}_{p.Name}?"))});";
}
