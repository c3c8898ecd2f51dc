using System.Security.Cryptography;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 工程的掉电保持存储：程序块、参数块和 KEEP 区各存一个文件。
/// Each file is one kind byte, the SHA-256 of the payload and the payload; a missing, foreign or
/// damaged file loads as nothing. Files are replaced atomically through a temporary file.
/// </summary>
internal sealed class VirtualPlcPersistenceStore(string folder)
{
    // KEEP 区从参数给出的起点保持到各软元件区末尾：M7679、S4095、D7999。
    private const int MEnd = 7679;
    private const int SEnd = 4095;
    private const int DEnd = 7999;

    public bool TryLoadProgram(out byte[] program) => TryLoad(VirtualPlcPersistentDataKind.Program, out program);

    public bool TryLoadParameters(out byte[] parameters) => TryLoad(VirtualPlcPersistentDataKind.Parameters, out parameters);

    public void SaveProgram(byte[] program) => Save(VirtualPlcPersistentDataKind.Program, program);

    public void SaveParameters(byte[] parameters) => Save(VirtualPlcPersistentDataKind.Parameters, parameters);

    /// <summary>
    /// Saves M, S and D from the keep parameters' start numbers to the end of each area.
    /// </summary>
    public void SaveKeep(VirtualPlcMemory memory, VirtualPlcKeepParameters keep)
    {
        var (m, s, d) = Starts(keep);
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer))
        {
            lock (memory.SyncRoot)
            {
                writer.Write(m);
                for (var i = m; i <= MEnd; i++) writer.Write(memory.GetM(i));
                writer.Write(s);
                for (var i = s; i <= SEnd; i++) writer.Write(memory.GetFirmwareBit(VirtualPlcFirmwareMap.SBitAddress(i)));
                writer.Write(d);
                for (var i = d; i <= DEnd; i++) writer.Write(memory.GetDRegister(i));
            }
        }
        Save(VirtualPlcPersistentDataKind.Keep, buffer.ToArray());
    }

    /// <summary>
    /// Restores the saved elements that lie inside the current keep areas; an element saved under
    /// a lower start that the current parameters no longer keep is skipped.
    /// </summary>
    public bool TryRestoreKeep(VirtualPlcMemory memory, VirtualPlcKeepParameters keep)
    {
        if (!TryLoad(VirtualPlcPersistentDataKind.Keep, out var data)) return false;
        var (mKeep, sKeep, dKeep) = Starts(keep);
        try
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            lock (memory.SyncRoot)
            {
                for (int i = reader.ReadInt32(); i <= MEnd; i++) { var v = reader.ReadBoolean(); if (i >= mKeep) memory.SetM(i, v); }
                for (int i = reader.ReadInt32(); i <= SEnd; i++) { var v = reader.ReadBoolean(); if (i >= sKeep) memory.SetFirmwareBit(VirtualPlcFirmwareMap.SBitAddress(i), v); }
                for (int i = reader.ReadInt32(); i <= DEnd; i++) { var v = reader.ReadUInt16(); if (i >= dKeep) memory.SetDRegister(i, v); }
            }
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// The parameters hold firmware addresses: M as a bit address from 2048 (2548 is M500), S as
    /// its own number, D as a byte offset (400 is D200).
    /// </summary>
    private static (int M, int S, int D) Starts(VirtualPlcKeepParameters keep) =>
        (Math.Clamp(keep.MBitStart - VirtualPlcFirmwareMap.M0BitBase, 0, MEnd + 1), Math.Min((int)keep.SBitStart, SEnd + 1), Math.Min(keep.DByteStart / 2, DEnd + 1));

    private string PathOf(VirtualPlcPersistentDataKind kind) => Path.Combine(folder, kind.ToString().ToLowerInvariant() + ".bin");

    private bool TryLoad(VirtualPlcPersistentDataKind kind, out byte[] payload)
    {
        payload = [];
        var path = PathOf(kind);
        if (!File.Exists(path)) return false;
        var file = File.ReadAllBytes(path);
        if (file.Length < 33 || file[0] != (byte)kind || !SHA256.HashData(file.AsSpan(33)).AsSpan().SequenceEqual(file.AsSpan(1, 32)))
            return false;
        payload = file[33..];
        return true;
    }

    private void Save(VirtualPlcPersistentDataKind kind, byte[] payload)
    {
        Directory.CreateDirectory(folder);
        var path = PathOf(kind);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, [(byte)kind, .. SHA256.HashData(payload), .. payload]);
        File.Move(temporary, path, true);
    }
}
