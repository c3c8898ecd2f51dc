/*
 * Holds the current ladder document and applies every edit by building a new copy with record
 * `with` expressions, so the old document is not mutated. Each successful edit reaches Commit,
 * either directly or through ReplaceNetwork, which pushes the previous document onto a bounded
 * undo list and clears redo; Undo and Redo then swap whole document snapshots. Networks, parallel
 * branches and elements are found by Guid through IndexOfNetwork and FindBranch, which scan the
 * current document, so an index is valid only until the next commit. Main-element edits insert
 * non-terminal kinds ahead of the first terminal kind as judged by LadderInstructionSemantics, and
 * branch edits reject terminal kinds.
 */
namespace DorleRio.PlcStudio.Ladder;

public sealed class LadderEditorSession
{
    /// <summary>
    /// Caps the undo list, so the 101st snapshot pushed evicts the oldest one.
    /// </summary>
    private const int MaximumHistoryDepth = 100;
    /// <summary>
    /// This is the only reference to the current document, and Commit, Undo and Redo each replace
    /// it wholesale.
    /// </summary>
    private LadderDocument document;
    /// <summary>
    /// Both history lists act as stacks with the newest snapshot at the end, and TakeLast pops from
    /// that end.
    /// </summary>
    private readonly List<LadderDocument> redoHistory = [];
    private readonly List<LadderDocument> undoHistory = [];

    public LadderEditorSession (LadderDocument document)
    {
        // Rejecting null lets every member dereference the document without checks; the initial
        // document is not recorded in history, so CanUndo starts false.
        this.document = document ?? throw new ArgumentNullException (nameof (document));
    }

    public LadderDocument Document => document;

    public bool CanUndo => undoHistory.Count > 0;

    public bool CanRedo => redoHistory.Count > 0;

    public LadderNetwork AddNetwork (string? comment = null)
    {
        // The default comment number comes from the current count, so with two networks the new
        // one ends in 3; after a removal a later number can repeat an existing one.
        var network = LadderNetwork.Create (comment ?? $"网络 {document.Networks.Count + 1}");
        var next = document with
        {
            Networks = [.. document.Networks, network]
        };
        // The new network is returned so the caller gets its NetworkId for later edits.
        Commit (next);
        return network;
    }

    public bool RemoveNetwork (Guid networkId)
    {
        // When no network has the id, the filtered length equals the original, and nothing is
        // committed, so no undo entry is recorded.
        var networks = document.Networks.Where (item => item.NetworkId != networkId).ToArray ();
        if (networks.Length == document.Networks.Count)
        {
            return false;
        }

        Commit (document with { Networks = networks });
        return true;
    }

    public bool MoveNetwork (Guid networkId, int offset)
    {
        var index = IndexOfNetwork (networkId);
        // The offset is relative, so index 2 with offset -1 gives target 1, and any target outside
        // the list returns false without committing.
        var target = index + offset;
        if (index < 0 || target < 0 || target >= document.Networks.Count)
        {
            return false;
        }

        var networks = document.Networks.ToList ();
        var network = networks[index];
        networks.RemoveAt (index);
        // Remove-then-insert places the item at its target in the shortened list: moving A by +2
        // in [A, B, C] removes it to give [B, C], then inserts at 2 to give [B, C, A].
        networks.Insert (target, network);
        Commit (document with { Networks = networks.ToArray () });
        return true;
    }

    public bool UpdateNetworkComment (Guid networkId, string comment)
    {
        var index = IndexOfNetwork (networkId);
        if (index < 0)
        {
            return false;
        }

        // ReplaceNetwork returns false when the rebuilt network compares equal to the current one,
        // for example when the trimmed comment is unchanged.
        var network = document.Networks[index] with { Comment = comment.Trim () };
        return ReplaceNetwork (index, network);
    }

    public LadderParallelBranch AddParallelBranch (Guid networkId, string? comment = null)
    {
        var index = IndexOfNetwork (networkId);
        if (index < 0)
        {
            // This throws rather than returning false because the method must return the created
            // branch.
            throw new ArgumentException ("The target ladder network does not exist.", nameof (networkId));
        }

        var network = document.Networks[index];
        // Default branch comments are numbered from the network's current branch count, just as
        // network comments are.
        var branch = LadderParallelBranch.Create (comment ?? $"并联支路 {network.ParallelBranches.Count + 1}");
        ReplaceNetwork (index, network with { ParallelBranches = [.. network.ParallelBranches, branch] });
        return branch;
    }

    public bool RemoveParallelBranch (Guid networkId, Guid branchId)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var branches = network.ParallelBranches.Where (item => item.BranchId != branchId).ToArray ();
        // Short-circuit evaluation means ReplaceNetwork runs only when a branch was actually
        // removed.
        return branches.Length != network.ParallelBranches.Count
            && ReplaceNetwork (networkIndex, network with { ParallelBranches = branches });
    }

    public bool MoveParallelBranch (Guid networkId, Guid branchId, int offset)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        // FindIndex gives -1 for a missing id, which the index check below rejects before any
        // offset is applied.
        var index = network.ParallelBranches.ToList ().FindIndex (item => item.BranchId == branchId);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= network.ParallelBranches.Count)
        {
            return false;
        }

        var branches = network.ParallelBranches.ToList ();
        var branch = branches[index];
        branches.RemoveAt (index);
        branches.Insert (target, branch);
        return ReplaceNetwork (networkIndex, network with { ParallelBranches = branches.ToArray () });
    }

    public bool UpdateParallelBranchComment (Guid networkId, Guid branchId, string comment)
    {
        var (networkIndex, branchIndex) = FindBranch (networkId, branchId);
        if (networkIndex < 0 || branchIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var branches = network.ParallelBranches.ToList ();
        branches[branchIndex] = branches[branchIndex] with { Comment = comment.Trim () };
        return ReplaceNetwork (networkIndex, network with { ParallelBranches = branches.ToArray () });
    }

    public LadderElement InsertBranchElement (
        Guid networkId,
        Guid branchId,
        LadderElementKind kind,
        string? operand = null,
        string? parameter = null,
        string? comment = null)
    {
        // Terminal kinds are refused before any lookup, so this throws even when both ids exist,
        // and a parallel branch holds only non-terminal kinds.
        if (LadderInstructionSemantics.IsTerminal (kind))
        {
            throw new ArgumentException (
                "A parallel condition path cannot own the terminal output.",
                nameof (kind));
        }

        var (networkIndex, branchIndex) = FindBranch (networkId, branchId);
        if (networkIndex < 0 || branchIndex < 0)
        {
            throw new ArgumentException ("The target parallel branch does not exist.", nameof (branchId));
        }

        // Defaults replace only null arguments, so an empty string passed by the caller is kept;
        // For throws for kinds it does not list, before any element is built.
        var (defaultOperand, defaultParameter) = LadderInstructionDefaults.For (kind);
        var element = LadderElement.Create (
            kind,
            operand ?? defaultOperand,
            parameter ?? defaultParameter,
            comment);
        var network = document.Networks[networkIndex];
        var branches = network.ParallelBranches.ToList ();
        var branch = branches[branchIndex];
        // Branch elements are appended at the end without terminal ordering, since a branch cannot
        // hold a terminal kind.
        branches[branchIndex] = branch with { Elements = [.. branch.Elements, element] };
        ReplaceNetwork (networkIndex, network with { ParallelBranches = branches.ToArray () });
        return element;
    }

    public bool UpdateBranchElement (
        Guid networkId,
        Guid branchId,
        Guid elementId,
        string operand,
        string parameter,
        string comment)
    {
        var (networkIndex, branchIndex) = FindBranch (networkId, branchId);
        if (networkIndex < 0 || branchIndex < 0)
        {
            return false;
        }

        // The element is looked up here only to read its current Kind; the delegated call repeats
        // the same lookups before editing.
        var branch = document.Networks[networkIndex].ParallelBranches.ToList ()[branchIndex];
        var index = branch.Elements.ToList ().FindIndex (item => item.ElementId == elementId);
        if (index < 0)
        {
            return false;
        }

        var element = branch.Elements[index];
        // Passing the existing kind turns this into an operand, parameter and comment edit that
        // keeps the instruction type.
        return UpdateBranchElementInstruction (
            networkId,
            branchId,
            elementId,
            element.Kind,
            operand,
            parameter,
            comment);
    }

    public bool UpdateBranchElementInstruction (
        Guid networkId,
        Guid branchId,
        Guid elementId,
        LadderElementKind kind,
        string operand,
        string parameter,
        string comment)
    {
        // Changing a branch element to a terminal kind returns false quietly, whereas
        // InsertBranchElement throws for the same kind.
        if (LadderInstructionSemantics.IsTerminal (kind))
        {
            return false;
        }

        var (networkIndex, branchIndex) = FindBranch (networkId, branchId);
        if (networkIndex < 0 || branchIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var branches = network.ParallelBranches.ToList ();
        var branch = branches[branchIndex];
        var index = branch.Elements.ToList ().FindIndex (item => item.ElementId == elementId);
        if (index < 0)
        {
            return false;
        }

        var elements = branch.Elements.ToList ();
        // The operand is trimmed and upper-cased with the invariant culture, so " x1 " becomes
        // "X1", while the parameter and comment are only trimmed.
        elements[index] = elements[index] with
        {
            Kind = kind,
            Operand = operand.Trim ().ToUpperInvariant (),
            Parameter = parameter.Trim (),
            Comment = comment.Trim ()
        };
        branches[branchIndex] = branch with { Elements = elements.ToArray () };
        return ReplaceNetwork (networkIndex, network with { ParallelBranches = branches.ToArray () });
    }

    public bool RemoveBranchElement (Guid networkId, Guid branchId, Guid elementId)
    {
        var (networkIndex, branchIndex) = FindBranch (networkId, branchId);
        if (networkIndex < 0 || branchIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var branches = network.ParallelBranches.ToList ();
        var branch = branches[branchIndex];
        var elements = branch.Elements.Where (item => item.ElementId != elementId).ToArray ();
        // An unchanged length means the element id was not in this branch, so nothing is
        // committed.
        if (elements.Length == branch.Elements.Count)
        {
            return false;
        }

        branches[branchIndex] = branch with { Elements = elements };
        return ReplaceNetwork (networkIndex, network with { ParallelBranches = branches.ToArray () });
    }

    public bool MoveBranchElement (Guid networkId, Guid branchId, Guid elementId, int offset)
    {
        var (networkIndex, branchIndex) = FindBranch (networkId, branchId);
        if (networkIndex < 0 || branchIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var branches = network.ParallelBranches.ToList ();
        var branch = branches[branchIndex];
        var elementIndex = branch.Elements.ToList ().FindIndex (item => item.ElementId == elementId);
        // Movement follows the same relative-offset and remove-then-insert rules as network moves,
        // bounded by this branch's element count.
        var target = elementIndex + offset;
        if (elementIndex < 0 || target < 0 || target >= branch.Elements.Count)
        {
            return false;
        }

        var elements = branch.Elements.ToList ();
        var element = elements[elementIndex];
        elements.RemoveAt (elementIndex);
        elements.Insert (target, element);
        branches[branchIndex] = branch with { Elements = elements.ToArray () };
        return ReplaceNetwork (networkIndex, network with { ParallelBranches = branches.ToArray () });
    }

    public LadderElement InsertElement (
        Guid networkId,
        LadderElementKind kind,
        string? operand = null,
        string? parameter = null,
        string? comment = null)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            throw new ArgumentException ("The target ladder network does not exist.", nameof (networkId));
        }

        var (defaultOperand, defaultParameter) = LadderInstructionDefaults.For (kind);
        var element = LadderElement.Create (kind, operand ?? defaultOperand, parameter ?? defaultParameter, comment);
        var network = document.Networks[networkIndex];
        var elements = network.Elements.ToList ();
        // This is the position of the first terminal element, or -1 when the network has none.
        var terminalIndex = elements.FindIndex (item => LadderInstructionSemantics.IsTerminal (item.Kind));
        // A terminal insert replaces the first terminal in place and drops every other terminal,
        // so [A, Coil] plus a SetCoil gives [A, SetCoil]; with no terminal it is appended.
        if (LadderInstructionSemantics.IsTerminal (kind))
        {
            if (terminalIndex >= 0)
            {
                elements[terminalIndex] = element;
                elements.RemoveAll (item => item.ElementId != element.ElementId
                    && LadderInstructionSemantics.IsTerminal (item.Kind));
            }
            else
            {
                elements.Add (element);
            }
        }
        else
        {
            // A non-terminal goes just before the first terminal, or at the end when there is
            // none, so [A, Coil] plus contact B gives [A, B, Coil].
            elements.Insert (terminalIndex >= 0 ? terminalIndex : elements.Count, element);
        }
        ReplaceNetwork (networkIndex, network with { Elements = elements.ToArray () });
        return element;
    }

    public bool UpdateElement (Guid networkId, Guid elementId, string operand, string parameter, string comment)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var currentIndex = network.Elements.ToList ().FindIndex (item => item.ElementId == elementId);
        if (currentIndex < 0)
        {
            return false;
        }

        var current = network.Elements[currentIndex];
        // Reusing the current kind keeps the instruction type, so the ordering rules below leave
        // the element where it is.
        return UpdateElementInstruction (
            networkId,
            elementId,
            current.Kind,
            operand,
            parameter,
            comment);
    }

    public bool UpdateElementInstruction (
        Guid networkId,
        Guid elementId,
        LadderElementKind kind,
        string operand,
        string parameter,
        string comment)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var currentIndex = network.Elements.ToList ().FindIndex (item => item.ElementId == elementId);
        if (currentIndex < 0)
        {
            return false;
        }

        var elements = network.Elements.ToList ();
        var updated = elements[currentIndex] with
        {
            Kind = kind,
            Operand = operand.Trim ().ToUpperInvariant (),
            Parameter = parameter.Trim (),
            Comment = comment.Trim ()
        };
        // The edited element is removed first, so the terminal search below does not find the
        // element itself.
        elements.RemoveAt (currentIndex);
        // Setting a terminal kind drops every remaining terminal and appends the edit: changing A
        // to SetCoil in [A, B, Coil] gives [B, A'], so the old Coil is replaced.
        if (LadderInstructionSemantics.IsTerminal (kind))
        {
            elements.RemoveAll (item => LadderInstructionSemantics.IsTerminal (item.Kind));
            elements.Add (updated);
        }
        else
        {
            var terminalIndex = elements.FindIndex (item => LadderInstructionSemantics.IsTerminal (item.Kind));
            // A non-terminal keeps its old position unless that would be past a terminal: editing
            // B in [A, B, Coil] gives [A, Coil], then target min(1, 1) = 1, so [A, B', Coil];
            // turning the Coil into a contact in [A, B, Coil] gives target min(2, 2) = 2, so [A,
            // B, Coil'].
            var target = terminalIndex >= 0
                ? Math.Min (currentIndex, terminalIndex)
                : Math.Min (currentIndex, elements.Count);
            elements.Insert (target, updated);
        }
        return ReplaceNetwork (networkIndex, network with { Elements = elements.ToArray () });
    }

    public bool RemoveElement (Guid networkId, Guid elementId)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        // An unchanged length means the id was absent, and false is returned without an undo
        // entry.
        var elements = network.Elements.Where (item => item.ElementId != elementId).ToArray ();
        if (elements.Length == network.Elements.Count)
        {
            return false;
        }

        return ReplaceNetwork (networkIndex, network with { Elements = elements });
    }

    public bool MoveElement (Guid networkId, Guid elementId, int offset)
    {
        var networkIndex = IndexOfNetwork (networkId);
        if (networkIndex < 0)
        {
            return false;
        }

        var network = document.Networks[networkIndex];
        var index = network.Elements.ToList ().FindIndex (item => item.ElementId == elementId);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= network.Elements.Count)
        {
            return false;
        }

        var element = network.Elements[index];
        var terminalIndex = network.Elements.ToList ().FindIndex (item =>
            LadderInstructionSemantics.IsTerminal (item.Kind));
        // Terminal elements cannot move, and no element may land on or past the first terminal: in
        // [A, B, Coil], moving B by +1 gives target 2, which is at least 2 and fails, while moving
        // A by +1 gives [B, A, Coil].
        if (LadderInstructionSemantics.IsTerminal (element.Kind)
            || (terminalIndex >= 0 && target >= terminalIndex))
        {
            return false;
        }

        var elements = network.Elements.ToList ();
        elements.RemoveAt (index);
        elements.Insert (target, element);
        return ReplaceNetwork (networkIndex, network with { Elements = elements.ToArray () });
    }

    public bool Undo ()
    {
        if (!CanUndo)
        {
            return false;
        }

        // The current document becomes the newest redo entry, then the newest undo snapshot
        // becomes current.
        redoHistory.Add (document);
        document = TakeLast (undoHistory);
        return true;
    }

    public bool Redo ()
    {
        if (!CanRedo)
        {
            return false;
        }

        // Redo pushes through PushBounded, so at full depth it can evict the oldest undo snapshot.
        PushBounded (undoHistory, document);
        document = TakeLast (redoHistory);
        return true;
    }

    /// <summary>
    /// The list must be non-empty, since an empty list gives index -1 and throws; Undo and Redo
    /// check CanUndo and CanRedo first.
    /// </summary>
    private static LadderDocument TakeLast (List<LadderDocument> history)
    {
        var last = history.Count - 1;
        var value = history[last];
        history.RemoveAt (last);
        return value;
    }

    /// <summary>
    /// 向历史栈追加一份文档快照；当超出保留深度时丢弃最旧的快照。
    ///
    /// 长时间编辑可产生数百份完整文档快照，不设上限会持续增长内存；
    /// 深度为 <see cref="MaximumHistoryDepth"/>。
    /// </summary>
    private static void PushBounded (List<LadderDocument> history, LadderDocument snapshot)
    {
        history.Add (snapshot);
        if (history.Count > MaximumHistoryDepth)
        {
            history.RemoveAt (0);
        }
    }

    private int IndexOfNetwork (Guid networkId)
    {
        // A fresh list is built on each call; the result is -1 when the id is absent, and every
        // caller checks for a negative value.
        return document.Networks.ToList ().FindIndex (item => item.NetworkId == networkId);
    }

    private (int NetworkIndex, int BranchIndex) FindBranch (Guid networkId, Guid branchId)
    {
        var networkIndex = IndexOfNetwork (networkId);
        // The branch index is forced to -1 when the network is missing, so callers can reject both
        // failures with one combined test.
        var branchIndex = networkIndex >= 0
            ? document.Networks[networkIndex].ParallelBranches.ToList ()
                .FindIndex (item => item.BranchId == branchId)
            : -1;
        return (networkIndex, branchIndex);
    }

    private bool ReplaceNetwork (int index, LadderNetwork network)
    {
        var next = document.Networks.ToList ();
        // An equal replacement commits nothing, which keeps no-op edits out of undo history; the
        // index must come from a prior lookup on the current document.
        if (next[index] == network)
        {
            return false;
        }

        next[index] = network;
        Commit (document with { Networks = next.ToArray () });
        return true;
    }

    private void Commit (LadderDocument next)
    {
        // Redo is cleared on every new edit, so states undone before the edit can no longer be
        // restored.
        PushBounded (undoHistory, document);
        redoHistory.Clear ();
        document = next;
    }
}
