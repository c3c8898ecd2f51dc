/*
 * Keeps the project's device comments as a dictionary from normalized address to text, with undo
 * and redo history and a list of rows for display. Load and RestoreSnapshot replace the whole
 * dictionary and clear the history. SetComment and Merge save an undo copy before changing
 * anything. Every path that changes comments raises Changed, except Load. RefreshRows rebuilds
 * Rows either from the stored comments or from a whole address range chosen by Address, and each
 * row is handed SetComment.
 */
using System.Collections.ObjectModel;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;
using System.Windows.Input;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class DeviceCommentsViewModel : ObservableObject
{
    /// <summary>
    /// Keys are compared ordinally after NormalizeAddress, so two spellings of one address share an
    /// entry once they normalize alike.
    /// </summary>
    private Dictionary<string, string> values = new(StringComparer.Ordinal);
    /// <summary>
    /// Each entry is a full copy of the dictionary, and SaveUndo caps the stack at 100 entries.
    /// </summary>
    private readonly Stack<Dictionary<string, string>> undo = new();
    private readonly Stack<Dictionary<string, string>> redo = new();
    private string address = "X0";
    private bool onlyCommented = true;
    private string status = "工程全局软元件注释";

    public ObservableCollection<DeviceCommentRowViewModel> Rows { get; } = new();
    public string Address { get => address; set => SetProperty(ref address, value); }
    public bool OnlyCommented { get => onlyCommented; set { if (SetProperty(ref onlyCommented, value)) RefreshRows(); } }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public IReadOnlyDictionary<string, string> Values => values;
    public ICommand RefreshCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public event EventHandler? Changed;

    public DeviceCommentsViewModel()
    {
        RefreshCommand = new RelayCommand(_ => RefreshRows());
        UndoCommand = new RelayCommand(_ => Undo(), _ => undo.Count > 0);
        RedoCommand = new RelayCommand(_ => Redo(), _ => redo.Count > 0);
    }

    public DeviceComment[] Snapshot() => values.Select(p => new DeviceComment(p.Key, p.Value)).ToArray();
    public void Load(IEnumerable<DeviceComment> entries)
    {
        // ToDictionary throws on two entries that normalize to the same address. Unlike
        // RestoreSnapshot, this path neither checks length nor raises Changed.
        values = entries.ToDictionary(p => DeviceCommentCsv.NormalizeAddress(p.Address), p => p.Text, StringComparer.Ordinal);
        undo.Clear(); redo.Clear(); RefreshRows();
    }
    public void RestoreSnapshot(IEnumerable<DeviceComment> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var next = entries.ToDictionary(
            p => DeviceCommentCsv.NormalizeAddress(p.Address),
            p => p.Text,
            StringComparer.Ordinal);
        // Validation runs before assignment, so rejected input leaves the current comments and
        // history untouched.
        if (next.Any(item => item.Value.Length > 4096))
            throw new ArgumentException("注释不能超过 4096 字符。", nameof(entries));
        values = next;
        undo.Clear(); redo.Clear();
        RefreshRows();
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public void SetComment(string target, string text)
    {
        var key = DeviceCommentCsv.NormalizeAddress(target);
        if (text.Length > 4096) { Status = "注释不能超过 4096 字符。"; return; }
        // A missing key compares as empty, so clearing an absent comment returns early without
        // recording an undo step.
        if (values.GetValueOrDefault(key, string.Empty) == text) return;
        SaveUndo();
        // Whitespace-only text deletes the entry instead of storing a blank comment.
        if (string.IsNullOrWhiteSpace(text)) values.Remove(key); else values[key] = text;
        Changed?.Invoke(this, EventArgs.Empty);
        Status = $"已更新 {key} · 共 {values.Count} 条注释";
    }
    public void Merge(IEnumerable<DeviceComment> entries)
    {
        var next = new Dictionary<string, string>(values, StringComparer.Ordinal);
        foreach (var comment in entries)
            if (!string.IsNullOrWhiteSpace(comment.Text)) next[DeviceCommentCsv.NormalizeAddress(comment.Address)] = comment.Text;
        // next only adds or overwrites keys from values. Equal counts with all values equal
        // therefore mean nothing changed, and the merge is skipped so it leaves no empty undo
        // step.
        if (next.Count == values.Count && next.All(p => values.GetValueOrDefault(p.Key) == p.Value)) return;
        SaveUndo(); values = next; RefreshRows(); Changed?.Invoke(this, EventArgs.Empty);
    }
    private void SaveUndo()
    {
        if (undo.Count >= 100)
        {
            // A stack enumerates newest first, so Take(99) keeps the newest 99 and Reverse
            // re-pushes them oldest first. With the push below, the stack holds 100 again.
            var limited = undo.Take(99).Reverse().ToArray();
            undo.Clear();
            foreach (var item in limited)
                undo.Push(item);
        }
        undo.Push(new Dictionary<string, string>(values, StringComparer.Ordinal));
        redo.Clear();
    }
    /// <summary>
    /// The live dictionary itself moves to the other stack and the popped copy becomes live. The
    /// commands only enable when the stack they pop is non-empty.
    /// </summary>
    private void Undo() { redo.Push(values); values = undo.Pop(); RefreshRows(); Changed?.Invoke(this, EventArgs.Empty); }
    private void Redo() { undo.Push(values); values = redo.Pop(); RefreshRows(); Changed?.Invoke(this, EventArgs.Empty); }

    public void RefreshRows()
    {
        // Only FormatException is caught, and its message becomes Status after Rows has already
        // been cleared.
        try
        {
            var target = DeviceCommentCsv.NormalizeAddress(Address);
            Rows.Clear();
            if (OnlyCommented)
            {
                // Rows sort by prefix letter, then by the number before any dot, read as octal for
                // X and Y and decimal otherwise, then by the full key. X10 is 8, so it follows X7.
                foreach (var comment in values.OrderBy(p => p.Key[0]).ThenBy(p => Convert.ToInt32(
                             p.Key.Split('.')[0][1..],
                             p.Key[0] is 'X' or 'Y' ? 8 : 10)).ThenBy(p => p.Key, StringComparer.Ordinal))
                    Rows.Add(new DeviceCommentRowViewModel(comment.Key, comment.Value, SetComment));
            }
            else if (DRegisterBitAddress.TryParse(target, out var registerIndex, out var bitIndex))
            {
                // A D register bit address expands to all 16 bits of that register, with
                // uncommented bits shown empty.
                for (var bit = 0; bit < 16; bit++)
                {
                    var bitTarget = DRegisterBitAddress.Format(registerIndex, bit);
                    Rows.Add(new DeviceCommentRowViewModel(bitTarget, values.GetValueOrDefault(bitTarget, string.Empty), SetComment));
                }
            }
            else
            {
                var prefix = target[0];
                // Prefixes not listed get 32768 rows. For X and Y, 512 octal addresses run from X0
                // to X777.
                var count = prefix switch { _ when prefix is 'X' or 'Y' => 512, 'M' => 8192, 'S' => 4096, 'C' or 'T' => 512, 'V' or 'Z' => 8, _ => 32768 };
                for (var index = 0; index < count; index++)
                {
                    // Index 8 with prefix Y formats as Y10.
                    var item = prefix + Convert.ToString(index, prefix is 'X' or 'Y' ? 8 : 10);
                    Rows.Add(new DeviceCommentRowViewModel(item, values.GetValueOrDefault(item, string.Empty), SetComment));
                }
            }
            Status = $"共 {values.Count} 条注释 · 当前显示 {Rows.Count} 个软元件";
        }
        catch (FormatException exception) { Status = exception.Message; }
    }
}
