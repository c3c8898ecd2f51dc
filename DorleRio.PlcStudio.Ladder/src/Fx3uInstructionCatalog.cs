/*
 * Answers questions about FX3U instruction mnemonics by combining a general catalog and an
 * extended catalog. Operand counts and membership check the general catalog first, then the
 * extended one. Module and category data come only from extended descriptors. Names merges both
 * lists once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRio.PlcStudio.Ladder;

public static class Fx3uInstructionCatalog
{
    public static bool TryGetOperandCount(string mnemonic, out int count)
    {
        // The general catalog wins when both catalogs know the mnemonic. The extended catalog is
        // asked only on a miss, and its result is returned as is.
        if (Fx3uGeneralInstructionCatalog.TryGetOperandCount(mnemonic, out count))
        {
            return true;
        }

        return Fx3uExtendedInstructionCatalog.TryGetOperandCount(mnemonic, out count);
    }

    public static bool Contains(string mnemonic)
    {
        return Fx3uGeneralInstructionCatalog.Contains(mnemonic)
            || Fx3uExtendedInstructionCatalog.Contains(mnemonic);
    }

    public static bool IsModuleSpecific(string mnemonic)
    {
        // Mnemonics found only in the general catalog report false.
        return Fx3uExtendedInstructionCatalog.TryGetDescriptor(mnemonic, out Fx3uInstructionDescriptor descriptor)
            && descriptor.RequiresModule;
    }

    public static string Category(string mnemonic)
    {
        // Any mnemonic without an extended descriptor, whether general or unknown, gets this fixed
        // default category.
        if (!Fx3uExtendedInstructionCatalog.TryGetDescriptor(mnemonic, out Fx3uInstructionDescriptor descriptor))
        {
            return "通用应用指令";
        }

        return descriptor.Category;
    }

    public static bool IsOperandToken(string value)
    {
        return Fx3uGeneralInstructionCatalog.IsOperandToken(value);
    }

    /// <summary>
    /// The list is built once, at type initialization. Ordinal comparison treats names that differ
    /// only in case as distinct.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(
        Fx3uGeneralInstructionCatalog.Names
            .Concat(Fx3uExtendedInstructionCatalog.Names)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray());
}
