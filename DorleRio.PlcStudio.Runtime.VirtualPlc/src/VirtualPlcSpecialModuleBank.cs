/*
 * Simulates eight special-function modules, each holding a buffer of 32,768 16-bit words, under
 * one shared lock. Every access first checks the module number and address range with
 * IsRangeValid. A bad request returns false or an empty array instead of throwing. Block reads and
 * writes copy through spans inside the lock, so no other caller sees a block half-written.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

public sealed class VirtualPlcSpecialModuleBank
{
    public const int ModuleCount = 8;
    public const int BufferWordsPerModule = 32_768;

    private readonly object _sync = new();
    /// <summary>
    /// Eight separate buffers, all allocated up front and zero-filled.
    /// </summary>
    private readonly ushort[][] _modules = Enumerable.Range(0, ModuleCount)
        .Select(_ => new ushort[BufferWordsPerModule]).ToArray();

    public bool TryReadWord(int moduleNumber, int bufferAddress, out ushort value)
    {
        value = 0;
        if (!IsRangeValid(moduleNumber, bufferAddress, 1))
        {
            return false;
        }

        lock (_sync)
        {
            value = _modules[moduleNumber][bufferAddress];
        }

        return true;
    }

    public bool TryWriteWord(int moduleNumber, int bufferAddress, ushort value)
    {
        if (!IsRangeValid(moduleNumber, bufferAddress, 1))
        {
            return false;
        }

        lock (_sync)
        {
            _modules[moduleNumber][bufferAddress] = value;
        }

        return true;
    }

    /// <summary>
    /// The destination length sets the word count. A zero-length read is valid even at address
    /// 32,768 and copies nothing.
    /// </summary>
    public bool TryReadWords(int moduleNumber, int bufferAddress, Span<ushort> destination)
    {
        if (!IsRangeValid(moduleNumber, bufferAddress, destination.Length))
        {
            return false;
        }

        lock (_sync)
        {
            _modules[moduleNumber].AsSpan(bufferAddress, destination.Length).CopyTo(destination);
        }

        return true;
    }

    public bool TryWriteWords(int moduleNumber, int bufferAddress, ReadOnlySpan<ushort> source)
    {
        if (!IsRangeValid(moduleNumber, bufferAddress, source.Length))
        {
            return false;
        }

        lock (_sync)
        {
            source.CopyTo(_modules[moduleNumber].AsSpan(bufferAddress, source.Length));
        }

        return true;
    }

    /// <summary>
    /// Always returns a new array of exactly count words. An invalid range gives an empty array, so
    /// a caller cannot tell it apart from a request with count 0.
    /// </summary>
    public ushort[] CaptureWords(int moduleNumber, int bufferAddress, int count)
    {
        if (!IsRangeValid(moduleNumber, bufferAddress, count))
        {
            return Array.Empty<ushort>();
        }

        var result = new ushort[count];
        // TryReadWords checks the range again and takes the lock itself, so this method holds no
        // lock of its own.
        TryReadWords(moduleNumber, bufferAddress, result);
        return result;
    }

    public void Reset()
    {
        lock (_sync)
        {
            for (var module = 0; module < _modules.Length; module++)
            {
                // Clearing in place keeps the same arrays, so buffer contents go back to zero
                // without reallocating.
                Array.Clear(_modules[module]);
            }
        }
    }

    /// <summary>
    /// The long cast keeps address plus count from overflowing. Address 32,760 with count 8 ends
    /// exactly at 32,768 and passes, while count 9 fails.
    /// </summary>
    public static bool IsRangeValid(int moduleNumber, int bufferAddress, int count) =>
        moduleNumber is >= 0 and < ModuleCount && bufferAddress >= 0 && count >= 0 &&
        bufferAddress + (long)count <= BufferWordsPerModule;
}
