/*
 * Turns one line of text into a parse result. The text after the first ';' is kept as a comment,
 * and the rest is split into tokens. Parse tries the cases in a fixed order: a bare bit device,
 * the OR family, rejected branch and stack mnemonics, comparisons, catalog application
 * instructions, and finally the fixed mnemonic switch. The shared helpers check operand counts and
 * device addresses, and every rejection comes back as a Failure with a user-facing message instead
 * of an exception. ParseWithLabels replaces symbolic names through a bindings dictionary,
 * validates with Parse, and then puts the caller's upper-cased names back into the result.
 */
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Ladder;

/// <summary>Parses the supported Mitsubishi FX3U mnemonic subset into a ladder element.</summary>
public static class LadderMnemonicParser
{
    /// <summary>
    /// Parses a mnemonic after resolving symbolic operands with the caller-owned
    /// registry for validation. The returned operands keep the caller's original
    /// tokens in upper case.
    /// </summary>
    public static LadderMnemonicParseResult ParseWithLabels(
        string input,
        IReadOnlyDictionary<string, string> bindings)
    {
        // Blank input goes straight to Parse so it gets the same failure message.
        if (string.IsNullOrWhiteSpace(input)) return Parse(input);
        var parts = input.Split(';', 2);
        // A null separator array splits on any whitespace, tabs included.
        var tokens = parts[0].Replace(',', ' ').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A bare LAD/FUN edit may omit the assembler LD prefix even though every
        // contact becomes LD/LDI on the next mnemonic round trip. Apply the
        // symbolic address registry before syntax validation.
        if (tokens.Length == 1 && bindings.ContainsKey(tokens[0])) tokens = ["LD", tokens[0]];
        // Index 0 is the mnemonic and is never substituted. An unbound token passes through
        // unchanged. For example, bindings {START → X0} turn "LD START" into "LD X0".
        var resolved = tokens.Select((token, index) => index == 0 ? token : bindings.GetValueOrDefault(token, token)).ToArray();
        // The comment is added back after ';' so that Parse splits and trims it the same way as
        // for direct input.
        var result = Parse(string.Join(' ', resolved) + (parts.Length == 2 ? ";" + parts[1] : ""));
        // Validation ran on the resolved addresses, but the result keeps the names the user typed.
        // "LD START" succeeds on X0 and still carries Operand "START". Tokens from the fourth
        // onward replace AdditionalOperands, so that list is empty for two- or three-token input.
        return !result.Succeeded || tokens.Length < 2
            ? result
            : result with {
                Operand = tokens[1].ToUpperInvariant(),
                Parameter = tokens.Length > 2 ? tokens[2].ToUpperInvariant() : result.Parameter,
                AdditionalOperands = tokens.Skip(3).Select(token => token.ToUpperInvariant()).ToArray()
            };
    }

    /// <summary>
    /// Parses a single volatile instruction. A canonical state bit or D-register
    /// bit is also accepted as a shorthand for its normally-open contact, so no
    /// LD prefix is required.
    /// </summary>
    public static LadderMnemonicParseResult Parse(string input)
    {
        // Missing or blank input fails here before any token work.
        if (string.IsNullOrWhiteSpace(input)) return LadderMnemonicParseResult.Failure("请输入指令，例如 LD X0。 ");

        // Only the first ';' separates, so later semicolons stay in the comment. TrimEntries trims
        // both the code and the comment.
        var parts = input.Split(';', 2, StringSplitOptions.TrimEntries);
        var code = parts[0];
        var comment = parts.Length > 1 ? parts[1] : string.Empty;
        // Commas and tabs act as separators, so "MOV K1,D0" and "MOV K1 D0" give the same tokens.
        var tokens = code.Replace(',', ' ').Replace('\t', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Input such as ";note" has empty code and fails here.
        if (tokens.Length == 0) return LadderMnemonicParseResult.Failure("请输入有效指令。 ");

        // Only the mnemonic is upper-cased here. Each branch below upper-cases its own operands.
        var mnemonic = tokens[0].ToUpperInvariant();
        // Bit contact shortcut: X/Y/M/S/T/C and D registers with a visible bit
        // suffix (for example D0.15) are ordinary boolean contact operands.
        if (tokens.Length == 1 && mnemonic.Length > 1 && ("XYMSTC".Contains(mnemonic[0], StringComparison.Ordinal) || DRegisterBitAddress.TryParse(mnemonic, out _, out _)))
        {
            // Normalizing is used only as a probe. A single-token mnemonic that begins with one of
            // these letters, such as TON or MCR, reaches the later checks only when this throws
            // FormatException.
            try
            {
                _ = LadderOperand.NormalizeDeviceAddress(mnemonic);
                // The text is rebuilt as an LD line so the shortcut goes through the same contact
                // validation as explicit input.
                return ParseSingleOperand(["LD", mnemonic], LadderElementKind.NormallyOpenContact, comment);
            }
            catch (FormatException) { }
        }

        // OR contacts map to the same kinds as LD/AND. Only the recorded Mnemonic tells the
        // parallel form apart.
        if (mnemonic is "OR" or "ORI" or "ORP" or "ORF")
        {
            var kind = mnemonic switch
            {
                "ORI" => LadderElementKind.NormallyClosedContact,
                "ORP" => LadderElementKind.RisingEdgeContact,
                "ORF" => LadderElementKind.FallingEdgeContact,
                _ => LadderElementKind.NormallyOpenContact
            };
            return ParseSingleOperand(tokens, kind, comment) with { Mnemonic = mnemonic };
        }

        // && binds tighter than ||, so the OR prefix test limits only the comparison check, not
        // the branch and stack mnemonics.
        if (mnemonic is "ORB" or "ANB" or "MPS" or "MRD" or "MPP" ||
            mnemonic.StartsWith("OR", StringComparison.Ordinal) && LadderOperand.TryComparisonMnemonic(mnemonic, out _, out _, out _))
        {
            return LadderMnemonicParseResult.Failure("并联与栈指令需要分支拓扑编辑器；请先创建分支，再在支路输入触点或比较指令。");
        }

        // This runs after the OR check, so OR-prefixed comparisons have already been rejected. The
        // bit width and operator come from the mnemonic itself.
        if (LadderOperand.TryComparisonMnemonic(mnemonic, out var comparisonPrefix, out var bitWidth, out var comparisonOperator))
        {
            if (tokens.Length != 3) return LadderMnemonicParseResult.Failure(mnemonic + " 需要两个操作数。");
            if (!LadderOperand.IsWordSource(tokens[1]) || !LadderOperand.IsWordSource(tokens[2]))
                return LadderMnemonicParseResult.Failure("比较操作数必须为字寄存器、带 Z/V 索引地址或 K/H 常数。");
            return LadderMnemonicParseResult.Success(LadderElementKind.Comparison, tokens[1].ToUpperInvariant(), tokens[2].ToUpperInvariant(), comment) with { BitWidth = bitWidth, ComparisonOperator = comparisonOperator };
        }

        // Any mnemonic the catalog lists is handled here and never reaches the switch below.
        if (Fx3uInstructionCatalog.TryGetOperandCount(mnemonic, out var instructionOperandCount))
        {
            var applicationOperands = tokens.Skip(1).Select(item => item.ToUpperInvariant()).ToArray();
            // The count must match exactly; extra operands fail just as missing ones do.
            if (applicationOperands.Length != instructionOperandCount)
                return LadderMnemonicParseResult.Failure(mnemonic + " 需要 " + instructionOperandCount + " 个操作数。 ");
            if (applicationOperands.Any(item => !Fx3uGeneralInstructionCatalog.IsOperandToken(item)))
                return LadderMnemonicParseResult.Failure(mnemonic + " 包含无效操作数。 ");
            // Operands are stored in three places. With operands A B C D, Operand is A, Parameter
            // is B and AdditionalOperands is [C, D]. With no operands, both strings are empty.
            return LadderMnemonicParseResult.Success(LadderElementKind.ApplicationInstruction, applicationOperands.Length > 0 ? applicationOperands[0] : string.Empty, applicationOperands.Length > 1 ? applicationOperands[1] : string.Empty, comment) with { Mnemonic = mnemonic, AdditionalOperands = Array.AsReadOnly(applicationOperands.Skip(2).ToArray()), InstructionCategory = Fx3uInstructionCatalog.Category(mnemonic), RequiresModule = Fx3uInstructionCatalog.IsModuleSpecific(mnemonic) };
        }

        // Every fixed mnemonic gets its count and address rules from the helpers. MEP, MEF, INV,
        // NOP, END and RET succeed only as a lone token.
        return mnemonic switch
        {
            "LD" or "LDI" or "AND" or "ANI" or "ANDP" or "ANDF" or "LDP" or "LDF" => ParseSingleOperand(tokens, mnemonic switch
            {
                "AND" or "LD" => LadderElementKind.NormallyOpenContact,
                "ANI" or "LDI" => LadderElementKind.NormallyClosedContact,
                "ANDP" or "LDP" => LadderElementKind.RisingEdgeContact,
                "ANDF" or "LDF" => LadderElementKind.FallingEdgeContact,
                _ => LadderElementKind.Comparison
            }, comment),
            "LD=" or "AND=" or "CMP=" => ParseTwoOperands(tokens, LadderElementKind.CompareEqual, comment),
            "MEP" or "MEF" when tokens.Length == 1 => LadderMnemonicParseResult.Success(mnemonic == "MEP" ? LadderElementKind.LogicRisingEdge : LadderElementKind.LogicFallingEdge, string.Empty, string.Empty, comment),
            "MEP" or "MEF" => LadderMnemonicParseResult.Failure(mnemonic + " 不接受操作数。"),
            "INV" or "NOP" or "END" or "RET" when tokens.Length == 1 => LadderMnemonicParseResult.Success(mnemonic == "INV" ? LadderElementKind.LogicInvert : mnemonic == "NOP" ? LadderElementKind.NoOperation : mnemonic == "RET" ? LadderElementKind.Return : LadderElementKind.End, string.Empty, string.Empty, comment),
            "INV" or "NOP" or "END" or "RET" => LadderMnemonicParseResult.Failure(mnemonic + " 不接受操作数。"),
            "OUT" => ParseOutput(tokens, comment),
            "SET" or "RST" or "PLS" or "PLF" or "STL" => ParseSingleOperand(tokens, mnemonic switch
            {
                "SET" => LadderElementKind.SetCoil,
                "RST" => LadderElementKind.ResetCoil,
                "PLS" => LadderElementKind.PulseRisingOutput,
                "PLF" => LadderElementKind.PulseFallingOutput,
                _ => LadderElementKind.StepLadder
            }, comment),
            "TON" or "CTU" or "MC" => ParseTwoOperands(tokens, mnemonic == "TON" ? LadderElementKind.TimerOnDelay : mnemonic == "CTU" ? LadderElementKind.CounterUp : LadderElementKind.MasterControl, comment),
            "MOV" => ParseTwoOperands(tokens, LadderElementKind.Move, comment),
            "MCR" => ParseSingleOperand(tokens, LadderElementKind.MasterControlReset, comment),
            _ => LadderMnemonicParseResult.Failure("暂不支持指令“" + mnemonic + "”；请从右侧指令树选择已实现指令。 ")
        };
    }

    /// <summary>
    /// The first letter of the operand picks the kind. "OUT T0 K10" becomes a timer with Parameter
    /// K10, "OUT C0 K5" a counter, and "OUT Y0" a coil. "OUT T0" without a setpoint fails with the
    /// two-operand message.
    /// </summary>
    private static LadderMnemonicParseResult ParseOutput(string[] tokens, string comment)
    {
        if (tokens.Length < 2) return LadderMnemonicParseResult.Failure("OUT 需要一个输出地址，例如 OUT Y0。 ");
        var operand = tokens[1].ToUpperInvariant();
        if (operand.StartsWith('T'))
        {
            return ParseTwoOperands(tokens, LadderElementKind.TimerOnDelay, comment);
        }

        if (operand.StartsWith('C'))
        {
            return ParseTwoOperands(tokens, LadderElementKind.CounterUp, comment);
        }

        return ParseSingleOperand(tokens, LadderElementKind.Coil, comment);
    }

    /// <summary>
    /// The address is checked only when exactly one operand is given. Any other count falls through
    /// to the count messages below.
    /// </summary>
    private static LadderMnemonicParseResult ParseSingleOperand(string[] tokens, LadderElementKind kind, string comment)
    {
        if (tokens.Length == 2)
        {
            var deviceAddress = tokens[1].ToUpperInvariant();
            try
            {
                // Each kind has its own address rule. Contacts accept either a D-register bit such
                // as D0.15 or a normalized address that starts with X, Y, M, S, T or C.
                var operandValid = kind switch
                {
                    LadderElementKind.MasterControlReset => LadderOperand.IsMasterControlNumber(deviceAddress),
                    LadderElementKind.ResetCoil => LadderOperand.IsResetDestination(deviceAddress),
                    LadderElementKind.Coil or LadderElementKind.SetCoil or
                    LadderElementKind.PulseRisingOutput or LadderElementKind.PulseFallingOutput =>
                        LadderOperand.IsBitDevice(deviceAddress),
                    LadderElementKind.StepLadder => LadderOperand.NormalizeDeviceAddress(deviceAddress).StartsWith('S'),
                    _ => DRegisterBitAddress.TryParse(deviceAddress, out _, out _) ||
                        "XYMSTC".Contains(LadderOperand.NormalizeDeviceAddress(deviceAddress)[0], StringComparison.Ordinal)
                };
                // A FormatException from normalizing is caught below and reported with this same
                // message.
                if (!operandValid)
                    return LadderMnemonicParseResult.Failure($"{tokens[0].ToUpperInvariant()} 的软元件地址无效：{deviceAddress}。");
            }
            catch (FormatException)
            {
                return LadderMnemonicParseResult.Failure($"{tokens[0].ToUpperInvariant()} 的软元件地址无效：{deviceAddress}。");
            }
        }

        // With two tokens this always succeeds here, because an invalid address has already
        // returned.
        return tokens.Length switch
        {
            < 2 => LadderMnemonicParseResult.Failure(tokens[0].ToUpperInvariant() + " 缺少操作数。 "),
            > 2 => LadderMnemonicParseResult.Failure(tokens[0].ToUpperInvariant() + " 只接受一个操作数。 "),
            _ => LadderMnemonicParseResult.Success(kind, tokens[1].ToUpperInvariant(), string.Empty, comment)
        };
    }

    /// <summary>
    /// Only timer, counter and master-control operands are checked here. CompareEqual and Move get
    /// the operand count check alone.
    /// </summary>
    private static LadderMnemonicParseResult ParseTwoOperands(string[] tokens, LadderElementKind kind, string comment)
    {
        if (tokens.Length == 3 && kind is LadderElementKind.TimerOnDelay or LadderElementKind.CounterUp or LadderElementKind.MasterControl)
        {
            try
            {
                // MC takes a master-control number and a bit device. A timer or counter needs a T-
                // or C-prefixed address and a setpoint that IsWordSource accepts.
                var addressValid = kind == LadderElementKind.MasterControl
                    ? LadderOperand.IsMasterControlNumber(tokens[1]) && LadderOperand.IsBitDevice(tokens[2])
                    : LadderOperand.NormalizeDeviceAddress(tokens[1]).StartsWith(kind == LadderElementKind.TimerOnDelay ? 'T' : 'C') &&
                      LadderOperand.IsWordSource(tokens[2]);
                if (!addressValid)
                    return LadderMnemonicParseResult.Failure($"{tokens[0].ToUpperInvariant()} 的地址或设定值无效。");
            }
            catch (FormatException)
            {
                return LadderMnemonicParseResult.Failure($"{tokens[0].ToUpperInvariant()} 的地址或设定值无效。");
            }
        }

        // The count is checked last, so a kind with three tokens that passed the address checks
        // always succeeds here.
        return tokens.Length switch
        {
            < 3 => LadderMnemonicParseResult.Failure(tokens[0].ToUpperInvariant() + " 需要两个操作数。 "),
            > 3 => LadderMnemonicParseResult.Failure(tokens[0].ToUpperInvariant() + " 只接受两个操作数。 "),
            _ => LadderMnemonicParseResult.Success(kind, tokens[1].ToUpperInvariant(), tokens[2].ToUpperInvariant(), comment)
        };
    }
}
