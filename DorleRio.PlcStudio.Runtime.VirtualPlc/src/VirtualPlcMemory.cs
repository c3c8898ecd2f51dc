/*
 * Holds a virtual PLC's memory as one flat array of 16-bit words, with separate bool and ushort
 * arrays kept as mirrors of parts of it. Every write goes through SetPlcWordLocked or
 * SetFirmwareBitLocked, which update the word and then call SyncWordCachesLocked so the X, Y, M,
 * timer, counter and R mirrors follow. Reads, writes and Modbus calls all map an index to a word
 * or bit address, then work under one shared lock. Writes that change something call
 * MarkChangedLocked, which either defers the Changed event during a BeginUpdate/EndUpdate batch or
 * raises it on a thread-pool thread.
 */
using System;

// 文件说明：提供虚拟PLC内存的存储与读写访问。

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// 表示虚拟PLC内存。
/// </summary>
public sealed class VirtualPlcMemory
{
    /// <summary>
    /// Element counts of the mirror arrays; each array is sized from these, and bounds checks in
    /// the sync code drop any bits or words past them.
    /// </summary>
    public const int XCount = 192;

    public const int YCount = 192;

    public const int MCount = 8512;

    /// <summary>
    /// Also sets the size of _plcWords, the whole word space, including the region at and above
    /// PlcBaseWords that mirrors _r.
    /// </summary>
    public const int DCount = 43840;

    public const int TCount = 512;

    public const int CCount = 512;

    public const int RCount = 32768;

    /// <summary>
    /// Lock for every read and write; it may be a caller-supplied object, so other code can hold
    /// the same lock through SyncRoot.
    /// </summary>
    private readonly object _sync;

    /// <summary>
    /// Nesting count of BeginUpdate calls; while it is above zero, change notifications are only
    /// recorded.
    /// </summary>
    private int _updateDepth;

    /// <summary>
    /// Set when a change happened inside a batch, so that the outermost EndUpdate raises one
    /// Changed event.
    /// </summary>
    private bool _pendingChanged;

    internal object SyncRoot => _sync;

    private readonly bool[] _x = new bool[XCount];

    private readonly bool[] _y = new bool[YCount];

    private readonly bool[] _m = new bool[MCount];

    /// <summary>
    /// Main store. Firmware bit addresses and all mapped word indexes point into this array; the
    /// other arrays are copies that are derived from it.
    /// </summary>
    private readonly ushort[] _plcWords = new ushort[DCount];

    private readonly ushort[] _t = new ushort[TCount];

    private readonly ushort[] _c = new ushort[CCount];

    /// <summary>
    /// Mirror of the words starting at PlcBaseWords; GetR and Modbus R reads use it, while writes
    /// go to _plcWords first.
    /// </summary>
    private readonly ushort[] _r = new ushort[RCount];

    /// <summary>
    /// 初始化虚拟PLC内存对象。
    /// </summary>
    public VirtualPlcMemory(object? synchronization = null) => _sync = synchronization ?? new object();

    /// <summary>
    /// 在内存内容发生变化时触发。
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// 开始批量更新。
    /// </summary>
    public void BeginUpdate()
    {
        // Calls may nest; only the matching outermost EndUpdate can flush the deferred
        // notification.
        lock (_sync)
        {
            _updateDepth++;
        }
    }

    /// <summary>
    /// 结束批量更新。
    /// </summary>
    public void EndUpdate()
    {
        var shouldNotify = false;
        lock (_sync)
        {
            // A surplus EndUpdate is clamped at zero instead of making the depth negative.
            if (_updateDepth > 0)
            {
                _updateDepth--;
            }

            // Notification is decided under the lock but raised after leaving it, so handlers run
            // on the caller's thread without holding _sync.
            if (_updateDepth == 0 && _pendingChanged)
            {
                _pendingChanged = false;
                shouldNotify = true;
            }
        }

        if (shouldNotify)
        {
            OnChanged();
        }
    }

    /// <summary>
    /// Returns clones taken under one lock, so the image is a consistent snapshot that later writes
    /// do not change.
    /// </summary>
    public VirtualPlcMemoryImage Capture()
    {
        lock (_sync)
        {
            return new VirtualPlcMemoryImage(
                (bool[])_x.Clone(),
                (bool[])_y.Clone(),
                (bool[])_m.Clone(),
                (ushort[])_plcWords.Clone(),
                (ushort[])_t.Clone(),
                (ushort[])_c.Clone(),
                (ushort[])_r.Clone());
        }
    }

    /// <summary>
    /// 复位全部内存区域。
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            Array.Clear(_x);
            Array.Clear(_y);
            Array.Clear(_m);
            Array.Clear(_plcWords);
            Array.Clear(_t);
            Array.Clear(_c);
            Array.Clear(_r);
        }

        // Raised synchronously on the caller's thread, even while a batch is open, and not through
        // MarkChangedLocked.
        OnChanged();
    }

    /// <summary>
    /// 获取输入。
    /// </summary>
    public bool GetInput(int index)
    {
        lock (_sync)
        {
            // An unmapped index reads as false instead of failing; the value comes from the packed
            // word, not from the _x mirror.
            return VirtualPlcFirmwareMap.TryGetXBitAddress(index, out var bitAddress)
                && ReadFirmwareBitLocked(bitAddress);
        }
    }

    /// <summary>
    /// 获取输出。
    /// </summary>
    public bool GetOutput(int index)
    {
        lock (_sync)
        {
            return VirtualPlcFirmwareMap.TryGetYBitAddress(index, out var bitAddress)
                && ReadFirmwareBitLocked(bitAddress);
        }
    }

    /// <summary>
    /// 获取中间继电器。
    /// </summary>
    public bool GetM(int index)
    {
        lock (_sync)
        {
            return VirtualPlcFirmwareMap.TryGetMBitAddress(index, out var bitAddress)
                && ReadFirmwareBitLocked(bitAddress);
        }
    }

    /// <summary>
    /// 获取DRegister。
    /// </summary>
    public ushort GetD(int index) => GetRawWord(index);

    /// <summary>
    /// 获取定时器。
    /// </summary>
    public ushort GetTimer(int index)
    {
        lock (_sync)
        {
            // The timer value comes from its mapped word; an unmapped index gives 0.
            return VirtualPlcFirmwareMap.TryGetTimerValueWordIndex(index, out var wordIndex)
                ? GetPlcWordLocked(wordIndex)
                : (ushort)0;
        }
    }

    /// <summary>
    /// 获取定时器触点。
    /// </summary>
    public bool GetTimerContact(int index)
    {
        lock (_sync)
        {
            return VirtualPlcFirmwareMap.TryGetTimerBitAddress(index, out var bitAddress)
                && ReadFirmwareBitLocked(bitAddress);
        }
    }

    /// <summary>
    /// 获取计数器。
    /// </summary>
    public ushort GetCounter(int index)
    {
        lock (_sync)
        {
            return VirtualPlcFirmwareMap.TryGetCounterValueWordIndex(index, out var wordIndex)
                ? GetPlcWordLocked(wordIndex)
                : (ushort)0;
        }
    }

    /// <summary>
    /// 获取计数器32。
    /// </summary>
    public int GetCounter32(int index)
    {
        lock (_sync)
        {
            // Only counters from 200 up are treated as 32-bit; lower indexes and unmapped ones
            // return 0.
            if (index < 200
                || !VirtualPlcFirmwareMap.TryGetCounterValueWordIndex(index, out var wordIndex))
            {
                return 0;
            }

            var low = GetPlcWordLocked(wordIndex);
            var high = GetPlcWordLocked(wordIndex + 1);
            // The low word comes first. Example: low 0x0001 and high 0xFFFF combine to 0xFFFF0001,
            // which is -65535 as an int.
            return low | ((int)high << 16);
        }
    }

    /// <summary>
    /// 获取计数器触点。
    /// </summary>
    public bool GetCounterContact(int index)
    {
        lock (_sync)
        {
            return VirtualPlcFirmwareMap.TryGetCounterBitAddress(index, out var bitAddress)
                && ReadFirmwareBitLocked(bitAddress);
        }
    }

    public bool GetCounterCoil(int index)
    {
        lock (_sync)
        {
            return VirtualPlcFirmwareMap.TryGetCounterCoilBitAddress(index, out var bitAddress)
                && ReadFirmwareBitLocked(bitAddress);
        }
    }

    /// <summary>
    /// 获取FileRegister。
    /// </summary>
    public ushort GetR(int index)
    {
        lock (_sync)
        {
            // Reads the _r mirror directly; out-of-range indexes give 0.
            return index >= 0 && index < _r.Length ? _r[index] : (ushort)0;
        }
    }

    /// <summary>
    /// Unlike GetD, which uses its index as a raw word index, this converts a D number to a word
    /// index first.
    /// </summary>
    public ushort GetDRegister(int dNumber)
        => GetRawWord(VirtualPlcConstants.DRegisterToWordIndex(dNumber));

    /// <summary>
    /// 获取Raw Word。
    /// </summary>
    public ushort GetRawWord(int wordIndex)
    {
        lock (_sync)
        {
            return GetPlcWordLocked(wordIndex);
        }
    }

    /// <summary>
    /// 获取Raw Byte。
    /// </summary>
    public byte GetRawByte(int byteOffset)
    {
        lock (_sync)
        {
            // Byte offsets are limited by TotalBytes; anything outside reads as 0.
            if (byteOffset < 0 || byteOffset >= VirtualPlcConstants.TotalBytes)
            {
                return 0;
            }

            // Little-endian within a word: even offsets take the low byte. Example: offset 5 is
            // word 2, high byte.
            var word = GetPlcWordLocked(byteOffset >> 1);
            return (byteOffset & 1) == 0
                ? unchecked((byte)(word & 0xFF))
                : unchecked((byte)(word >> 8));
        }
    }

    public bool GetFirmwareBit(int bitAddress)
    {
        lock (_sync)
        {
            return ReadFirmwareBitLocked(bitAddress);
        }
    }

    /// <summary>
    /// 设置输入。
    /// </summary>
    public void SetInput(int index, bool value)
    {
        lock (_sync)
        {
            // MarkChangedLocked runs only if the bit was mapped and its value actually changed, so
            // rewriting the same value raises no event.
            if (VirtualPlcFirmwareMap.TryGetXBitAddress(index, out var bitAddress)
                && SetFirmwareBitLocked(bitAddress, value))
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 设置输出。
    /// </summary>
    public void SetOutput(int index, bool value)
    {
        lock (_sync)
        {
            if (VirtualPlcFirmwareMap.TryGetYBitAddress(index, out var bitAddress)
                && SetFirmwareBitLocked(bitAddress, value))
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 设置中间继电器。
    /// </summary>
    public void SetM(int index, bool value)
    {
        lock (_sync)
        {
            if (VirtualPlcFirmwareMap.TryGetMBitAddress(index, out var bitAddress)
                && SetFirmwareBitLocked(bitAddress, value))
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 设置DRegister。
    /// </summary>
    public void SetD(int index, ushort value) => SetRawWord(index, value);

    public void SetDRegister(int dNumber, ushort value)
        => SetRawWord(VirtualPlcConstants.DRegisterToWordIndex(dNumber), value);

    public void SetRawWord(int wordIndex, ushort value)
    {
        lock (_sync)
        {
            if (SetPlcWordLocked(wordIndex, value))
            {
                MarkChangedLocked();
            }
        }
    }

    public void SetRawByte(int byteOffset, byte value)
    {
        lock (_sync)
        {
            if (byteOffset < 0 || byteOffset >= VirtualPlcConstants.TotalBytes)
            {
                return;
            }

            var wordIndex = byteOffset >> 1;
            var word = GetPlcWordLocked(wordIndex);
            // Replaces one byte and keeps the other. Example: word 0x1234 with value 0xAB at an
            // even offset becomes 0x12AB.
            var nextWord = (byteOffset & 1) == 0
                ? unchecked((ushort)((word & 0xFF00) | value))
                : unchecked((ushort)((word & 0x00FF) | (value << 8)));
            if (SetPlcWordLocked(wordIndex, nextWord))
            {
                MarkChangedLocked();
            }
        }
    }

    public void SetFirmwareBit(int bitAddress, bool value)
    {
        lock (_sync)
        {
            if (SetFirmwareBitLocked(bitAddress, value))
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 设置定时器。
    /// </summary>
    public void SetTimer(int index, ushort value)
    {
        lock (_sync)
        {
            if (!VirtualPlcFirmwareMap.TryGetTimerValueWordIndex(index, out var wordIndex))
            {
                return;
            }

            // The word write already updates _t for word ranges that SyncWordCachesLocked knows;
            // the direct update below also covers timer indexes whose word falls outside those
            // ranges.
            var changed = SetPlcWordLocked(wordIndex, value);
            // Either update counts as a change, so one event is raised if the word or the mirror
            // differed.
            if (index >= 0 && index < _t.Length && _t[index] != value)
            {
                _t[index] = value;
                changed = true;
            }

            if (changed)
            {
                MarkChangedLocked();
            }
        }
    }

    public void SetCounter32(int index, int value)
    {
        lock (_sync)
        {
            // Stores the value across two words: the low half goes to the counter's word and the
            // high half to the next word, the same layout GetCounter32 reads.
            if (index < 200
                || !VirtualPlcFirmwareMap.TryGetCounterValueWordIndex(index, out var wordIndex))
            {
                return;
            }

            // Both writes always run because of |=, so a change in either half is reported.
            var changed = SetPlcWordLocked(wordIndex, unchecked((ushort)value));
            changed |= SetPlcWordLocked(wordIndex + 1, unchecked((ushort)(value >> 16)));
            if (changed)
            {
                MarkChangedLocked();
            }
        }
    }

    public void SetCounterCoil(int index, bool value)
    {
        lock (_sync)
        {
            if (VirtualPlcFirmwareMap.TryGetCounterCoilBitAddress(index, out var bitAddress)
                && SetFirmwareBitLocked(bitAddress, value))
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 设置计数器。
    /// </summary>
    public void SetCounter(int index, ushort value)
    {
        lock (_sync)
        {
            if (!VirtualPlcFirmwareMap.TryGetCounterValueWordIndex(index, out var wordIndex))
            {
                return;
            }

            var changed = SetPlcWordLocked(wordIndex, value);
            if (index >= 0 && index < _c.Length && _c[index] != value)
            {
                _c[index] = value;
                changed = true;
            }

            if (changed)
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 设置FileRegister。
    /// </summary>
    public void SetR(int index, ushort value)
    {
        lock (_sync)
        {
            if (index < 0 || index >= _r.Length)
            {
                return;
            }

            // R writes go to the word space at PlcBaseWords plus the index; SyncWordCachesLocked
            // then copies the value into _r.
            if (SetPlcWordLocked(VirtualPlcConstants.PlcBaseWords + index, value))
            {
                MarkChangedLocked();
            }
        }
    }

    /// <summary>
    /// 尝试读取ModbusBit。
    /// </summary>
    public bool TryReadModbusBit(ushort address, out bool value)
    {
        lock (_sync)
        {
            if (VirtualPlcFirmwareMap.TryMapModbusBit(address, out var mapped))
            {
                // Modbus bit addresses are turned into firmware bit addresses by the map and read
                // from the packed words.
                value = ReadFirmwareBitLocked(mapped.BitAddress);
                return true;
            }
        }

        value = false;
        return false;
    }

    /// <summary>
    /// 尝试写入ModbusBit。
    /// </summary>
    public bool TryWriteModbusBit(ushort address, bool value)
    {
        lock (_sync)
        {
            if (!VirtualPlcFirmwareMap.TryMapModbusBit(address, out var mapped))
            {
                return false;
            }

            if (SetFirmwareBitLocked(mapped.BitAddress, value))
            {
                MarkChangedLocked();
            }

            // Returns true for any mapped address, even when the value was already set and nothing
            // changed.
            return true;
        }
    }

    /// <summary>
    /// 尝试读取ModbusWord。
    /// </summary>
    public bool TryReadModbusWord(ushort address, out ushort value)
    {
        lock (_sync)
        {
            if (VirtualPlcFirmwareMap.TryMapModbusWord(address, out var mapped))
            {
                // R-area reads come from the _r mirror; every other area is indexed straight into
                // _plcWords.
                value = mapped.Area == VirtualPlcWordArea.R
                    ? GetRLocked(mapped.Index)
                    : GetPlcWordLocked(mapped.Index);
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// 尝试写入ModbusWord。
    /// </summary>
    public bool TryWriteModbusWord(ushort address, ushort value)
    {
        lock (_sync)
        {
            if (!VirtualPlcFirmwareMap.TryMapModbusWord(address, out var mapped))
            {
                return false;
            }

            // R-area writes are moved up by PlcBaseWords into the shared word space so the _r
            // mirror is updated there too.
            var changed = mapped.Area == VirtualPlcWordArea.R
                ? SetPlcWordLocked(
                    VirtualPlcConstants.PlcBaseWords + mapped.Index,
                    value)
                : SetPlcWordLocked(mapped.Index, value);
            if (changed)
            {
                MarkChangedLocked();
            }

            return true;
        }
    }

    /// <summary>
    /// 读取Coil。
    /// </summary>
    public bool ReadCoil(ushort address)
        => TryReadModbusBit(address, out var value) && value;

    /// <summary>
    /// 写入Coil。
    /// </summary>
    public void WriteCoil(ushort address, bool value)
        => TryWriteModbusBit(address, value);

    /// <summary>
    /// 读取DiscreteInput。
    /// </summary>
    public bool ReadDiscreteInput(ushort address)
        => TryReadModbusBit(address, out var value) && value;

    /// <summary>
    /// 读取Register。
    /// </summary>
    public ushort ReadRegister(ushort address)
        => TryReadModbusWord(address, out var value) ? value : (ushort)0;

    /// <summary>
    /// 写入Register。
    /// </summary>
    public void WriteRegister(ushort address, ushort value)
        => TryWriteModbusWord(address, value);

    /// <summary>
    /// Bounds-checked read used by all word getters; out-of-range indexes read as 0 instead of
    /// throwing.
    /// </summary>
    private ushort GetPlcWordLocked(int wordIndex)
    {
        if (wordIndex < 0 || wordIndex >= _plcWords.Length)
        {
            return 0;
        }

        return _plcWords[wordIndex];
    }

    private ushort GetRLocked(int index)
    {
        if (index < 0 || index >= _r.Length)
        {
            return 0;
        }

        return _r[index];
    }

    private bool ReadFirmwareBitLocked(int bitAddress)
    {
        if (bitAddress < 0)
        {
            return false;
        }

        // Sixteen bits per word. Example: bit address 1029 is word 64, bit 5, mask 0x0020.
        var wordIndex = bitAddress >> 4;
        // Bit addresses are limited to words below PlcBaseWords, so they can never reach the R
        // region.
        if (wordIndex < 0 || wordIndex >= VirtualPlcConstants.PlcBaseWords)
        {
            return false;
        }

        var mask = (ushort)(1 << (bitAddress & 15));
        return (_plcWords[wordIndex] & mask) != 0;
    }

    private bool SetFirmwareBitLocked(int bitAddress, bool value)
    {
        if (bitAddress < 0)
        {
            return false;
        }

        var wordIndex = bitAddress >> 4;
        if (wordIndex < 0 || wordIndex >= VirtualPlcConstants.PlcBaseWords)
        {
            return false;
        }

        var mask = (ushort)(1 << (bitAddress & 15));
        var word = _plcWords[wordIndex];
        var nextWord = value ? (ushort)(word | mask) : (ushort)(word & ~mask);
        // If the bit already has the requested value, the method returns false, which lets callers
        // skip the change notification.
        if (word == nextWord)
        {
            return false;
        }

        _plcWords[wordIndex] = nextWord;
        // The mirrors are refreshed from the whole new word, so every bool that maps to this word
        // is set again, not only the bit that changed.
        SyncWordCachesLocked(wordIndex, nextWord);
        return true;
    }

    private bool SetPlcWordLocked(int wordIndex, ushort value)
    {
        // Out-of-range indexes and equal values both return false, so nothing is written and no
        // event is raised.
        if (wordIndex < 0 || wordIndex >= _plcWords.Length || _plcWords[wordIndex] == value)
        {
            return false;
        }

        _plcWords[wordIndex] = value;
        SyncWordCachesLocked(wordIndex, value);
        return true;
    }

    private void SyncWordCachesLocked(int wordIndex, ushort value)
    {
        // Words at or above PlcBaseWords belong only to the R mirror; the early return skips the
        // timer, counter and bit mirrors.
        if (wordIndex >= VirtualPlcConstants.PlcBaseWords)
        {
            var rIndex = wordIndex - VirtualPlcConstants.PlcBaseWords;
            if (rIndex >= 0 && rIndex < _r.Length)
            {
                _r[rIndex] = value;
            }
            return;
        }

        // Words 1024–1279 hold timers 0–255.
        if (wordIndex >= 1024
            && wordIndex <= 1279)
        {
            var timerIndex = wordIndex - 1024;
            if (timerIndex < _t.Length)
            {
                _t[timerIndex] = value;
            }
        }
        else if (wordIndex >= 10304
            && wordIndex <= 10559)
        {
            // Words 10304–10559 hold timers 256–511. Example: word 10310 maps to timer 262.
            var timerIndex = 256
                + wordIndex
                - 10304;
            if (timerIndex >= 0 && timerIndex < _t.Length)
            {
                _t[timerIndex] = value;
            }
        }
        else if (wordIndex >= 1280
            && wordIndex < 1480)
        {
            var counterIndex = wordIndex - 1280;
            if (counterIndex < _c.Length)
            {
                _c[counterIndex] = value;
            }
        }
        else if (wordIndex >= 1536
            && wordIndex < 1648)
        {
            // Words 1536–1647 hold counters 200–255, two words each. Example: word 1539 maps to
            // counter 201.
            var counterIndex = 200
                + ((wordIndex - 1536) / 2);
            if (counterIndex < _c.Length)
            {
                // The mirror always takes the counter's first (low) word, so a write to the high
                // word still leaves the low half in _c.
                _c[counterIndex] = _plcWords[
                    1536
                    + ((counterIndex - 200) * 2)];
            }
        }

        // Reached for every word below PlcBaseWords; words outside the packed-bit ranges leave the
        // bool mirrors unchanged.
        SyncPackedBitsFromWordLocked(wordIndex, value);
    }

    private void SyncPackedBitsFromWordLocked(int wordIndex, ushort value)
    {
        // Words 64–79 unpack into X bits 0–255; bits beyond the 192 X entries are dropped by the
        // bounds check.
        if (wordIndex >= 64
            && wordIndex <= 79)
        {
            SyncPackedBitsToArrayLocked(
                _x,
                (wordIndex - 64)
                * 16,
                value);
            return;
        }

        if (wordIndex >= 80
            && wordIndex <= 95)
        {
            SyncPackedBitsToArrayLocked(
                _y,
                (wordIndex - 80)
                * 16,
                value);
            return;
        }

        // Words 128–223 give M 0–1535.
        if (wordIndex >= 128
            && wordIndex <= 223)
        {
            SyncPackedBitsToArrayLocked(
                _m,
                (wordIndex - 128)
                * 16,
                value);
            return;
        }

        // Words 240–271 give M 8000–8511.
        if (wordIndex >= 240
            && wordIndex <= 271)
        {
            SyncPackedBitsToArrayLocked(
                _m,
                8000
                + ((wordIndex - 240)
                    * 16),
                value);
            return;
        }

        // Words 640–1023 give M 1536–7679.
        if (wordIndex >= 640
            && wordIndex <= 1023)
        {
            SyncPackedBitsToArrayLocked(
                _m,
                1536
                + ((wordIndex - 640)
                    * 16),
                value);
        }
    }

    /// <summary>
    /// Bit 0 of the word goes to firstIndex, bit 15 to firstIndex + 15; each in-range entry is
    /// overwritten, whether true or false.
    /// </summary>
    private static void SyncPackedBitsToArrayLocked(bool[] area, int firstIndex, ushort value)
    {
        for (var bit = 0; bit < 16; bit++)
        {
            var index = firstIndex + bit;
            // The bounds check drops indexes that fall outside the array.
            if (index >= 0 && index < area.Length)
            {
                area[index] = (value & (1 << bit)) != 0;
            }
        }
    }

    private void MarkChangedLocked()
    {
        // Inside a batch, only the pending flag is set; EndUpdate raises the event later.
        if (_updateDepth > 0)
        {
            _pendingChanged = true;
            return;
        }

        // 批量值写入会在解释器线程大量触发变更事件，使用线程池避免内存查看器
        // 在运行循环内进入 WinForms 消息泵并重入调度 VM 代码。
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            // Outside a batch, each change queues its own callback, so handlers run on thread-pool
            // threads and may be called many times, in no fixed order.
            Changed?.Invoke(
                this,
                EventArgs.Empty);
        });
    }

    /// <summary>
    /// Raises the event directly on the current thread; it is used by EndUpdate and Reset.
    /// </summary>
    private void OnChanged()
        => Changed?.Invoke(this, EventArgs.Empty);
}
