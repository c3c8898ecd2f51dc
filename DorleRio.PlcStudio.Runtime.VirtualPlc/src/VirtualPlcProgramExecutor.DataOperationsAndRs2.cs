/*
 * Executes a group of data instructions on VirtualPlcMemory: BCD-to-binary, decode/encode, bit
 * counting, averaging, summing, table search, index-register stack push/pop, hex/ASCII conversion,
 * checksums, and serial RS2 send/receive plus IV reads and writes routed through ExecuteAdprw. The
 * byte-oriented operations share one layout rule: when M8161 is on, each word carries one byte in
 * its low half; otherwise two bytes are packed, low byte first. Most failures either set M8067 or
 * call SetOperationRangeError, and they resolve all operands before writing, so a bad operand
 * leaves targets unchanged. RS2 keeps per-instruction serial state across scans in _rs2States,
 * keyed by the instruction's OffsetBytes.
 */
using System.Runtime.CompilerServices;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc
{
    internal sealed partial class VirtualPlcProgramExecutor
    {
        /// <summary>
        /// Converts packed BCD in Left to binary in Right, weighting each nibble by a power of ten
        /// from the lowest nibble up. The 16-bit path rejects a nibble above 9 by setting M8067 and
        /// returning before Right is written, while the 32-bit path adds every nibble as it stands.
        /// </summary>
        private static void ExecuteBin(VirtualPlcMemory memory, Instruction instruction)
        {
            if (instruction.IsDouble)
            {
                // Reading as uint makes the right shifts logical, so the top nibble of a
                // negative-looking value is taken as 0..15 rather than being sign-extended.
                var source = unchecked((uint)ReadInt32(memory, instruction.Left));
                var value = 0;
                var multiplier = 1;
                for (var digit = 0; digit < 8; digit++)
                {
                    // Example: 0x00001234 gives 4*1 + 3*10 + 2*100 + 1*1000 = 1234.
                    value += (int)((source >> digit * 4) & 0x0f) * multiplier;
                    multiplier *= 10;
                }

                WriteInt32(memory, instruction.Right, value);
                return;
            }

            var sourceValue = ReadInt16(memory, instruction.Left);
            var result = 0;
            var decimalMultiplier = 1;
            for (var digit = 0; digit < 4; digit++)
            {
                var nibble = (sourceValue >> digit * 4) & 0x0f;
                // Example: 0x12A4 fails at digit 1 (nibble 0xA), so no partial result is written.
                if (nibble > 9)
                {
                    memory.SetM(8067, true);
                    return;
                }

                result += nibble * decimalMultiplier;
                decimalMultiplier *= 10;
            }

            WriteInt16(memory, instruction.Right, unchecked((ushort)result));
        }

        /// <summary>
        /// Decodes a value into a single on bit. The width 2^n comes from Third, with n limited to
        /// 0..8. With a target bit operand, the whole width is cleared and then the bit at offset
        /// value is set. Without one, 1 &lt;&lt; value is written as a word, but only when the
        /// width fits in 16 bits (n at most 4). Example: after masking, a value of 3 writes 0x0008.
        /// </summary>
        private static void ExecuteDecode(VirtualPlcMemory memory, Instruction instruction)
        {
            var signedN = unchecked((short)ReadInt16(memory, instruction.Third));
            // The count is read as signed, so 0xFFFF is -1; negative and above-8 values both
            // return without a write or a flag.
            if (signedN is < 0 or > 8)
            {
                return;
            }

            var width = 1 << signedN;
            var mask = DecodeMask(signedN);
            // A valid source bit selects a bit-group read starting at ResolveSourceBit, with
            // SourceStep as its width argument; otherwise the whole Left word is used.
            var value = instruction.Bit.IsValid
                ? ReadBitGroup(memory, ResolveSourceBit(memory, instruction), 0, instruction.SourceStep)
                : ReadInt16(memory, instruction.Left);
            value &= mask;

            if (instruction.EndBit.IsValid)
            {
                var target = ResolveTargetBit(memory, instruction);
                // Every bit in the width is cleared before the one bit is set, so only the
                // position chosen on this scan is left on within that range.
                for (var i = 0; i < width; i++)
                {
                    WriteBitOffset(memory, target, i, false);
                }

                WriteBitOffset(memory, target, value, true);
                return;
            }

            // For n of 5 to 8 the width is 32 to 256, which a single word cannot hold, so the word
            // form writes nothing.
            if (width > 16)
            {
                return;
            }

            WriteInt16(memory, instruction.Right, unchecked((ushort)(1 << value)));
        }

        /// <summary>
        /// Writes to Right the position of the highest on bit within a 2^n-bit source, with n taken
        /// from Third and limited to 0..8. When TryFindHighestSetBit reports failure, Right is left
        /// unchanged.
        /// </summary>
        private static void ExecuteEncode(VirtualPlcMemory memory, Instruction instruction)
        {
            var signedN = unchecked((short)ReadInt16(memory, instruction.Third));
            if (signedN is < 0 or > 8)
            {
                return;
            }

            var width = 1 << signedN;
            if (!TryFindHighestSetBit(memory, instruction, width, out var highest))
            {
                return;
            }

            WriteInt16(memory, instruction.Right, unchecked((ushort)highest));
        }

        /// <summary>
        /// Counts the on bits in Left and writes the count to Right at the same width. M8020 is set
        /// exactly when the count is zero and cleared otherwise. Example: 0x00F0 writes 4 and
        /// clears M8020.
        /// </summary>
        private static void ExecuteSumBits(VirtualPlcMemory memory, Instruction instruction)
        {
            var onBits = instruction.IsDouble
                ? CountSetBits(unchecked((uint)ReadInt32(memory, instruction.Left)))
                : CountSetBits(ReadInt16(memory, instruction.Left));
            memory.SetM(8020, onBits == 0);
            if (instruction.IsDouble)
            {
                WriteInt32(memory, instruction.Right, onBits);
            }
            else
            {
                WriteInt16(memory, instruction.Right, unchecked((ushort)onBits));
            }
        }

        /// <summary>
        /// Copies one bit of Left to the source bit, with the bit number read from Right. A bit
        /// number that is negative after the signed cast, or that is at least the operand width,
        /// yields false rather than an error.
        /// </summary>
        private static void ExecuteBitOn(VirtualPlcMemory memory, Instruction instruction)
        {
            // The 16-bit bit number is cast to short, so 0xFFFF becomes -1 and falls into the
            // false case instead of being treated as 65535.
            var value = (long)(instruction.IsDouble ? ReadInt32(memory, instruction.Right) : unchecked((short)ReadInt16(memory, instruction.Right)));
            var width = instruction.IsDouble ? 32 : 16;
            var bit = false;
            if (value >= 0 && value < width)
            {
                bit = instruction.IsDouble
                    ? ((ReadInt32(memory, instruction.Left) >>> (int)value) & 1) != 0
                    : ((ReadInt16(memory, instruction.Left) >> (int)value) & 1) != 0;
            }

            WriteBit(memory, ResolveSourceBit(memory, instruction), bit);
        }

        /// <summary>
        /// Averages count consecutive values starting at Left into Right, with count taken from
        /// Third. A count below 1 sets M8067. Counts above MaxBulkElements are clamped to it.
        /// Division truncates toward zero, so 1 and 2 average to 1.
        /// </summary>
        private static void ExecuteMean(VirtualPlcMemory memory, Instruction instruction)
        {
            var signedCount = instruction.IsDouble
                ? ReadInt32(memory, instruction.Third)
                : unchecked((short)ReadInt16(memory, instruction.Third));
            if (signedCount < 1)
            {
                memory.SetM(8067, true);
                return;
            }

            // The clamp happens after the sign check, so a large count averages only the first
            // MaxBulkElements values instead of failing.
            var count = signedCount > MaxBulkElements ? MaxBulkElements : (int)signedCount;
            if (instruction.IsDouble)
            {
                // A long accumulator keeps a sum of many 32-bit values from wrapping before the
                // division.
                long sum = 0;
                for (var i = 0; i < count; i++)
                {
                    // 32-bit elements are two words apart, so element i starts at word offset i *
                    // 2.
                    if (!TryReadInt32Offset(memory, instruction.Left, i * 2, out var value))
                    {
                        memory.SetM(8067, true);
                        return;
                    }

                    sum += value;
                }

                WriteInt32(memory, instruction.Right, unchecked((int)(sum / count)));
                return;
            }

            var wordSum = 0;
            for (var i = 0; i < count; i++)
            {
                if (!TryReadInt16Offset(memory, instruction.Left, i, out var value))
                {
                    memory.SetM(8067, true);
                    return;
                }

                // The 16-bit path adds signed words, like the 32-bit path; e.g. -1 and 1 average to 0.
                wordSum += unchecked((short)value);
            }

            // The signed quotient goes through short before ushort, so a negative average keeps
            // its two's-complement pattern; for example, -3 is stored as 0xFFFD.
            WriteInt16(memory, instruction.Right, unchecked((ushort)(short)(wordSum / count)));
        }

        /// <summary>
        /// Sums count consecutive values from Left into Third at double width, with count read from
        /// Right as an unsigned count. A zero count returns without a flag. The 32-bit path stores
        /// a 64-bit sum. The 16-bit path adds words as ReadInt16 returns them, without the short
        /// cast used in ExecuteMean, and stores a 32-bit sum.
        /// </summary>
        private static void ExecuteWordSum(VirtualPlcMemory memory, Instruction instruction)
        {
            var count = instruction.IsDouble
                ? ReadUnsignedCount32(memory, instruction.Right)
                : ReadUnsignedCount16(memory, instruction.Right);
            if (count <= 0)
            {
                return;
            }

            // Counts above MaxBulkElements are clamped rather than rejected.
            count = Math.Min(count, MaxBulkElements);
            if (instruction.IsDouble)
            {
                long sum = 0;
                for (var i = 0; i < count; i++)
                {
                    if (!TryReadInt32Offset(memory, instruction.Left, i * 2, out var value))
                    {
                        memory.SetM(8067, true);
                        return;
                    }

                    sum += value;
                }

                WriteInt64(memory, instruction.Third, sum);
                return;
            }

            var byteSum = 0;
            for (var i = 0; i < count; i++)
            {
                if (!TryReadInt16Offset(memory, instruction.Left, i, out var value))
                {
                    memory.SetM(8067, true);
                    return;
                }

                byteSum += value;
            }

            WriteInt32(memory, instruction.Third, byteSum);
        }

        /// <summary>
        /// Searches a table of count values at Left for the comparison value in Right, with count
        /// taken from Fourth (1..256 words or 1..128 doubles). Five results go to consecutive
        /// elements at Third, in this order: match count, first match index, last match index,
        /// minimum index, maximum index. All source values and all five destinations are resolved
        /// before anything is written.
        /// </summary>
        private static void ExecuteDataSearch(VirtualPlcMemory memory, Instruction instruction)
        {
            var signedCount = instruction.IsDouble
                ? ReadInt32(memory, instruction.Fourth)
                : unchecked((short)ReadInt16(memory, instruction.Fourth));
            var maxCount = instruction.IsDouble ? 128 : 256;
            if (signedCount < 1 || signedCount > maxCount)
            {
                SetOperationRangeError(memory);
                return;
            }

            var count = signedCount;
            var source = ResolveValueOperand(memory, instruction.Left, instruction.IsDouble);
            var outputs = ResolveValueOperand(memory, instruction.Third, instruction.IsDouble);
            // Values are copied into an array first, so the search sees a consistent snapshot even
            // if a destination overlaps the source table.
            var values = new int[count];
            for (var index = 0; index < count; index++)
            {
                if (!TryResolveDataSearchOperand(memory, source, index, instruction.IsDouble, writable: false, out var operand))
                {
                    SetOperationRangeError(memory);
                    return;
                }

                values[index] = instruction.IsDouble
                    ? ReadInt32(memory, operand)
                    : unchecked((short)ReadInt16(memory, operand));
            }

            var destinations = new ValueOperand[5];
            for (var index = 0; index < destinations.Length; index++)
            {
                if (!TryResolveDataSearchOperand(memory, outputs, index, instruction.IsDouble, writable: true, out destinations[index]))
                {
                    SetOperationRangeError(memory);
                    return;
                }
            }

            var comparison = instruction.IsDouble
                ? ReadInt32(memory, instruction.Right)
                : unchecked((short)ReadInt16(memory, instruction.Right));
            var matches = 0;
            var firstIndex = 0;
            var lastIndex = 0;
            var minimumIndex = 0;
            var maximumIndex = 0;
            // Seeding minimum and maximum with element 0 is valid because the count check
            // guarantees at least one element.
            var minimum = values[0];
            var maximum = values[0];
            for (var index = 0; index < values.Length; index++)
            {
                var value = values[index];
                if (value == comparison)
                {
                    if (matches == 0)
                    {
                        firstIndex = index;
                    }

                    // With no match, the count stays 0 and both the first and last indexes stay 0.
                    matches++;
                    lastIndex = index;
                }

                // Using <= and >= makes ties move the index to the later element. Example: with
                // values {5,2,7,2,7} and comparison 7, the results are 2, 2, 4, 3, 4.
                if (value <= minimum)
                {
                    minimum = value;
                    minimumIndex = index;
                }

                if (value >= maximum)
                {
                    maximum = value;
                    maximumIndex = index;
                }
            }

            var results = new[] { matches, firstIndex, lastIndex, minimumIndex, maximumIndex };
            for (var index = 0; index < results.Length; index++)
            {
                if (instruction.IsDouble)
                {
                    WriteInt32(memory, destinations[index], results[index]);
                }
                else
                {
                    WriteInt16(memory, destinations[index], unchecked((ushort)(short)results[index]));
                }
            }
        }

        /// <summary>
        /// Resolves element elementIndex of a word or bit-group table. Bit groups advance by
        /// BitWidth bits per element, while words advance by 1 word, or by 2 for doubles. A
        /// resolved bit group must be at least 16 or 32 bits wide, and a writable one may not be in
        /// the X area. A double word also needs its following word to be addressable.
        /// </summary>
        private static bool TryResolveDataSearchOperand(
            VirtualPlcMemory memory,
            ValueOperand operand,
            int elementIndex,
            bool isDouble,
            bool writable,
            out ValueOperand resolved)
        {
            var offsetUnits = operand.Area == ValueArea.BitGroup
                ? operand.BitWidth * elementIndex
                : (isDouble ? 2 : 1) * elementIndex;
            // Element 0 skips OffsetTransferOperand and resolves the operand as it was given.
            var indexed = offsetUnits == 0 ? operand : OffsetTransferOperand(operand, offsetUnits);
            resolved = ResolveValueOperand(memory, indexed, isDouble);
            if (resolved.Area == ValueArea.BitGroup)
            {
                var requiredWidth = isDouble ? 32 : 16;
                if (resolved.Bit.IsValid && resolved.BitWidth >= requiredWidth)
                {
                    return !writable || resolved.Bit.Area != BitArea.X;
                }

                return false;
            }

            if (!IsAddressableWordOperand(resolved))
            {
                return false;
            }

            if (!isDouble)
            {
                return true;
            }

            return IsAddressableWordOperand(ResolveValueOperand(memory, OffsetOperand(resolved, 1), isDouble: false));
        }

        /// <summary>
        /// Pushes the IndexRegisterDNumbers registers onto a stack in D memory, or pops them back.
        /// The base D register holds the entry count. Entry k occupies the L words starting at base
        /// + 1 + k * L, where L is IndexRegisterDNumbers.Length. Every error sets M8067 and stores
        /// 6706, or 6707 for a negative count on push, in D8067; the stack is left unchanged.
        /// </summary>
        private static void ExecuteIndexRegisterStack(VirtualPlcMemory memory, Instruction instruction, bool pop)
        {
            if (!TryResolveIndexRegisterStackBase(memory, instruction.Left, out var stackOperand, out var baseD))
            {
                SetIndexRegisterStackError(memory, 6706);
                return;
            }

            var signedCount = unchecked((short)ReadInt16(memory, stackOperand));
            if (!pop && signedCount < 0)
            {
                SetIndexRegisterStackError(memory, 6707);
                return;
            }

            // Popping needs at least one entry; the entry read is count - 1, the most recently
            // pushed one.
            if (pop && signedCount <= 0)
            {
                SetIndexRegisterStackError(memory, 6706);
                return;
            }

            var count = pop ? signedCount - 1 : signedCount;
            // The arithmetic is done in long so that a large count cannot wrap around before the
            // D7999 bound check. Example: base 100 with count 2 puts the entry at D(101 + 2L).
            var entryBase = (long)baseD + 1L + (IndexRegisterDNumbers.Length * (long)count);
            var entryEnd = entryBase + IndexRegisterDNumbers.Length - 1L;
            if (entryBase < 0 || entryEnd >= 8000L)
            {
                SetIndexRegisterStackError(memory, 6706);
                return;
            }

            var entries = new ValueOperand[IndexRegisterDNumbers.Length];
            // Every word of the entry is checked for addressability before any register or stack
            // word changes, so a push or pop either completes or does nothing.
            for (var i = 0; i < entries.Length; i++)
            {
                var offset = ValueOperand.DRegister((int)entryBase + i, BitIndexKind.None, 0);
                entries[i] = ResolveValueOperand(memory, offset, isDouble: false);
                if (!IsAddressableWordOperand(entries[i]))
                {
                    SetIndexRegisterStackError(memory, 6706);
                    return;
                }
            }

            if (!pop)
            {
                // The register values are all captured before any entry word is written, so no
                // value is read after an entry write could have changed it.
                var currentValues = new ushort[IndexRegisterDNumbers.Length];
                for (var i = 0; i < currentValues.Length; i++)
                {
                    currentValues[i] = memory.GetDRegister(IndexRegisterDNumbers[i]);
                }

                for (var i = 0; i < currentValues.Length; i++)
                {
                    WriteInt16(memory, entries[i], currentValues[i]);
                }

                // The count is updated last, after the entry is complete.
                WriteInt16(memory, stackOperand, unchecked((ushort)(short)(signedCount + 1)));
                return;
            }

            // On a pop, all entry words are read before any index register is written back, for
            // the same snapshot reason as on push.
            var restoredValues = new ushort[IndexRegisterDNumbers.Length];
            for (var i = 0; i < restoredValues.Length; i++)
            {
                restoredValues[i] = ReadInt16(memory, entries[i]);
            }

            for (var i = 0; i < restoredValues.Length; i++)
            {
                memory.SetDRegister(IndexRegisterDNumbers[i], restoredValues[i]);
            }

            WriteInt16(memory, stackOperand, unchecked((ushort)(short)(signedCount - 1)));
        }

        /// <summary>
        /// Accepts a base operand only in D-register form, D0..D7999, with no index modifier. On
        /// success, it returns the resolved count word, which must be addressable. The returned D
        /// number is the one the entry layout is computed from.
        /// </summary>
        private static bool TryResolveIndexRegisterStackBase(
            VirtualPlcMemory memory,
            ValueOperand operand,
            out ValueOperand stackOperand,
            out int baseD)
        {
            // The decoder gives a plain D0..D7999 as its data word; the stack base is its D number.
            if (operand.Area == ValueArea.PlcWord && operand.AddressKind == ValueAddressKind.Direct &&
                VirtualPlcFirmwareMap.TryMapDRegisterToWordIndex(0, out var d0Word) && operand.Index - d0Word is >= 0 and < 8000)
            {
                // A direct word that falls within the D range is rewritten as the equivalent D
                // register, so both encodings pass the checks that follow.
                operand = ValueOperand.DRegister(operand.Index - d0Word, operand.IndexKind, operand.IndexNumber);
            }

            baseD = operand.Index;
            stackOperand = default;
            if (operand.Area != ValueArea.PlcWord ||
                operand.AddressKind != ValueAddressKind.DRegister ||
                operand.IndexKind != BitIndexKind.None ||
                baseD < 0 ||
                baseD >= 8000)
            {
                return false;
            }

            stackOperand = ResolveValueOperand(memory, operand, isDouble: false);
            return IsAddressableWordOperand(stackOperand);
        }

        /// <summary>
        /// Reports a stack failure by setting M8067 and writing the given code to D8067.
        /// </summary>
        private static void SetIndexRegisterStackError(VirtualPlcMemory memory, ushort errorCode)
        {
            memory.SetM(8067, true);
            memory.SetDRegister(8067, errorCode);
        }

        /// <summary>
        /// Converts count nibbles from Left into uppercase hex characters at Right, with count
        /// taken from Third (1..256). In byte mode each character fills one word. In packed mode
        /// two characters share a word, the first in the low byte. All source words and targets are
        /// resolved before any target is written.
        /// </summary>
        private static void ExecuteHexToAscii(VirtualPlcMemory memory, Instruction instruction)
        {
            var count = ReadInt16(memory, instruction.Third);
            if (count is < 1 or > 256)
            {
                SetOperationRangeError(memory);
                return;
            }

            var output = new byte[count];
            for (var i = 0; i < count; i++)
            {
                // Four characters come from each source word, so character i reads word i / 4.
                if (!TryResolveByteWordOperand(memory, instruction.Left, i / 4, writable: false, out var source))
                {
                    SetOperationRangeError(memory);
                    return;
                }

                // Nibbles are taken from the highest first, four per word, so 0x1234 gives "1234".
                var nibble = (ReadInt16(memory, source) >> ((3 - (i & 3)) * 4)) & 0x0F;
                output[i] = (byte)(nibble < 10 ? '0' + nibble : 'A' + nibble - 10);
            }

            var byteMode = memory.GetM(8161);
            // Packed output needs (count + 1) / 2 words; for example, 3 characters need 2 words.
            var targetCount = byteMode ? count : (count + 1) / 2;
            if (!TryResolveByteWordTargets(memory, instruction.Right, targetCount, out var targets))
            {
                SetOperationRangeError(memory);
                return;
            }

            for (var targetIndex = 0; targetIndex < targets.Length; targetIndex++)
            {
                if (byteMode)
                {
                    // The whole word is written, so its high byte becomes zero.
                    WriteInt16(memory, targets[targetIndex], output[targetIndex]);
                    continue;
                }

                var outputIndex = targetIndex * 2;
                // The target's old high byte is kept, and it is replaced only when a second
                // character exists. Example: count 3 from 0x1234 writes 0x3231, then keeps the
                // high byte of the next word and puts 0x33 in its low byte.
                var value = unchecked((ushort)((ReadInt16(memory, targets[targetIndex]) & 0xff00) | output[outputIndex]));
                if (outputIndex + 1 < output.Length)
                {
                    value = unchecked((ushort)((value & 0x00ff) | (output[outputIndex + 1] << 8)));
                }

                WriteInt16(memory, targets[targetIndex], value);
            }
        }

        /// <summary>
        /// Parses count ASCII hex characters from Left into words at Right, four characters per
        /// word. Only '0'..'9' and uppercase 'A'..'F' are accepted; any other byte, lowercase
        /// included, raises a range error before anything is written.
        /// </summary>
        private static void ExecuteAsciiToHex(VirtualPlcMemory memory, Instruction instruction)
        {
            if (!TryReadByteModeSource(memory, instruction.Left, instruction.Third, out var bytes))
            {
                SetOperationRangeError(memory);
                return;
            }

            var output = new ushort[(bytes.Length + 3) / 4];
            for (var byteIndex = 0; byteIndex < bytes.Length; byteIndex++)
            {
                if (!TryParseHexAscii(bytes[byteIndex], out var nibble))
                {
                    SetOperationRangeError(memory);
                    return;
                }

                var targetIndex = byteIndex / 4;
                // Each digit shifts in from the right, so a full word holds its first character in
                // the top nibble. A partial last word stays right-aligned: "12345" gives 0x1234
                // and then 0x0005.
                output[targetIndex] = unchecked((ushort)((output[targetIndex] << 4) | nibble));
            }

            if (!TryResolveByteWordTargets(memory, instruction.Right, output.Length, out var targets))
            {
                SetOperationRangeError(memory);
                return;
            }

            for (var i = 0; i < targets.Length; i++)
            {
                WriteInt16(memory, targets[i], output[i]);
            }
        }

        /// <summary>
        /// Writes two check values for count bytes from Left: the byte sum truncated to 16 bits at
        /// the first target word and the XOR of all bytes at the second. Example: 0x01, 0x02, 0x03
        /// give 6 and 0.
        /// </summary>
        private static void ExecuteCheckCode(VirtualPlcMemory memory, Instruction instruction)
        {
            if (!TryReadByteModeSource(memory, instruction.Left, instruction.Third, out var bytes) ||
                !TryResolveByteWordTargets(memory, instruction.Right, 2, out var targets))
            {
                SetOperationRangeError(memory);
                return;
            }

            var sum = 0;
            var lrc = 0;
            foreach (var value in bytes)
            {
                sum += value;
                lrc ^= value;
            }

            WriteInt16(memory, targets[0], unchecked((ushort)sum));
            WriteInt16(memory, targets[1], unchecked((ushort)lrc));
        }

        private static void ExecuteCrc16(VirtualPlcMemory memory, Instruction instruction)
        {
            if (!TryReadByteModeSource(memory, instruction.Left, instruction.Third, out var bytes))
            {
                SetOperationRangeError(memory);
                return;
            }

            // A reflected CRC-16 that starts at 0xFFFF: each byte is XORed into the low end, then
            // eight one-bit right shifts apply 0xA001 whenever a 1 is shifted out.
            ushort crc = 0xffff;
            foreach (var value in bytes)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x0001) != 0
                        ? unchecked((ushort)((crc >> 1) ^ 0xa001))
                        : unchecked((ushort)(crc >> 1));
                }
            }

            var byteMode = memory.GetM(8161);
            var targetCount = byteMode ? 2 : 1;
            if (!TryResolveByteWordTargets(memory, instruction.Right, targetCount, out var targets))
            {
                SetOperationRangeError(memory);
                return;
            }

            // In byte mode the CRC is split across two words, low byte first, while packed mode
            // stores it whole in one word.
            if (byteMode)
            {
                WriteInt16(memory, targets[0], unchecked((ushort)(crc & 0x00ff)));
                WriteInt16(memory, targets[1], unchecked((ushort)(crc >> 8)));
                return;
            }

            WriteInt16(memory, targets[0], crc);
        }

        /// <summary>
        /// Extracts count bytes (1..256, read from countOperand) starting at source, following the
        /// M8161 layout. In byte mode each word gives its low byte. In packed mode, even byte
        /// indexes take the low byte and odd ones the high byte of word index / 2. On failure,
        /// bytes is an empty array.
        /// </summary>
        private static bool TryReadByteModeSource(
            VirtualPlcMemory memory,
            ValueOperand source,
            ValueOperand countOperand,
            out byte[] bytes)
        {
            var count = ReadInt16(memory, countOperand);
            bytes = [];
            if (count is < 1 or > 256)
            {
                return false;
            }

            var byteMode = memory.GetM(8161);
            bytes = new byte[count];
            for (var byteIndex = 0; byteIndex < count; byteIndex++)
            {
                var wordIndex = byteMode ? byteIndex : byteIndex / 2;
                if (!TryResolveByteWordOperand(memory, source, wordIndex, writable: false, out var sourceOperand))
                {
                    bytes = [];
                    return false;
                }

                var value = ReadInt16(memory, sourceOperand);
                // Example: in packed mode, the word 0x4241 yields 0x41 then 0x42.
                bytes[byteIndex] = byteMode || (byteIndex & 1) == 0
                    ? unchecked((byte)value)
                    : unchecked((byte)(value >> 8));
            }

            return true;
        }

        /// <summary>
        /// Resolves count consecutive writable word targets before the caller writes any of them,
        /// so a bad target fails the whole operation with no partial output. On failure, targets is
        /// an empty array.
        /// </summary>
        private static bool TryResolveByteWordTargets(
            VirtualPlcMemory memory,
            ValueOperand target,
            int count,
            out ValueOperand[] targets)
        {
            targets = new ValueOperand[count];
            for (var index = 0; index < count; index++)
            {
                if (!TryResolveByteWordOperand(memory, target, index, writable: true, out targets[index]))
                {
                    targets = [];
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves word wordIndex relative to operand through TryResolveTransferOperand, passing
        /// the writable flag on. A bit-group operand advances by its own bit width per word and
        /// must resolve to exactly 16 bits, so narrower or wider bit groups are rejected.
        /// </summary>
        private static bool TryResolveByteWordOperand(
            VirtualPlcMemory memory,
            ValueOperand operand,
            int wordIndex,
            bool writable,
            out ValueOperand resolved)
        {
            var offsetUnits = operand.Area == ValueArea.BitGroup
                ? operand.BitWidth * wordIndex
                : wordIndex;
            if (!TryResolveTransferOperand(memory, operand, offsetUnits, writable, out resolved))
            {
                return false;
            }

            return resolved.Area != ValueArea.BitGroup || resolved.BitWidth == 16;
        }

        /// <summary>
        /// Maps only '0'..'9' and uppercase 'A'..'F' to 0..15; any other byte returns false with
        /// digit set to 0.
        /// </summary>
        private static bool TryParseHexAscii(byte value, out int digit)
        {
            if (value is >= (byte)'0' and <= (byte)'9')
            {
                digit = value - (byte)'0';
                return true;
            }

            if (value is >= (byte)'A' and <= (byte)'F')
            {
                digit = value - (byte)'A' + 10;
                return true;
            }

            digit = 0;
            return false;
        }

        /// <summary>
        /// Runs one scan of RS2 serial communication for this instruction. The state in _rs2States
        /// holds the channel claim, the owner name and a receive buffer between scans. Each scan
        /// claims or keeps the port, sends when the channel's send-request bit is on, then reads
        /// incoming bytes. It completes a frame into Third, or raises a timeout once partial data
        /// has been idle too long.
        /// </summary>
        private void ExecuteRs2(
            VirtualPlcMemory memory,
            Instruction instruction,
            bool enabled,
            double elapsedMs,
            IVirtualPlcCommunicationRuntime? communicationRuntime)
        {
            // The channel is read even when the instruction is disabled, so flags can still be
            // reset when no state was ever created.
            var requestedChannel = (int)ReadInt16(memory, instruction.Fifth);
            if (!enabled)
            {
                // Disabling releases the port held under this instruction's offset and resets the
                // flags of the channel it held, which may differ from the channel currently
                // requested.
                if (_rs2States.Remove(instruction.OffsetBytes, out var state))
                {
                    communicationRuntime?.ReleaseSerial(state.Channel, state.Owner);
                    ResetRs2Flags(memory, state.Channel);
                }
                else if (IsSupportedCommunicationChannel(requestedChannel))
                {
                    ResetRs2Flags(memory, requestedChannel);
                }

                return;
            }

            if (!IsSupportedCommunicationChannel(requestedChannel) || communicationRuntime is null)
            {
                // An unsupported channel reports its error on channel 2's flags.
                SetRs2CommunicationError(memory, IsSupportedCommunicationChannel(requestedChannel) ? requestedChannel : 2, timeout: false);
                return;
            }

            // A channel change releases the old port and resets its flags before the new channel
            // is claimed.
            if (_rs2States.TryGetValue(instruction.OffsetBytes, out var existing) && existing.Channel != requestedChannel)
            {
                communicationRuntime.ReleaseSerial(existing.Channel, existing.Owner);
                ResetRs2Flags(memory, existing.Channel);
                _rs2States.Remove(instruction.OffsetBytes);
                existing = null;
            }

            if (existing is null)
            {
                var owner = $"RS2:{instruction.OffsetBytes}";
                var acquire = communicationRuntime.TryAcquireSerial(requestedChannel, owner);
                // Busy is not an error: nothing is stored, so the claim is simply tried again on
                // the next scan.
                if (acquire == VirtualPlcSerialAcquireResult.Busy)
                {
                    return;
                }

                if (acquire != VirtualPlcSerialAcquireResult.Succeeded)
                {
                    SetRs2CommunicationError(memory, requestedChannel, timeout: false);
                    return;
                }

                existing = new Rs2RuntimeState(requestedChannel, owner);
                _rs2States[instruction.OffsetBytes] = existing;
                var newRegisters = GetSerialChannelRegisters(requestedChannel);
                // Fresh ownership starts with the receive-complete and timeout bits cleared.
                memory.SetM(newRegisters.ReceiveCompleteBit, false);
                memory.SetM(newRegisters.TimeoutBit, false);
            }
            else
            {
                // A port held from an earlier scan is claimed again: the same owner keeps it as it
                // is, and a transport that a channel reconfiguration put in its place is taken over.
                communicationRuntime.TryAcquireSerial(existing.Channel, existing.Owner);
            }

            var channel = GetSerialChannelRegisters(existing.Channel);
            var mode = memory.GetDRegister(channel.ModeRegister);
            // Channels 4 and above take their byte-mode flag from M8461; lower channels use M8161.
            var byteMode = memory.GetM(existing.Channel >= 4 ? 8461 : 8161);
            // Send and receive sizes are capped at 500 words each.
            var sendWords = Math.Min(500, (int)ReadInt16(memory, instruction.Right));
            var maxReceiveWords = Math.Min(500, (int)ReadInt16(memory, instruction.Fourth));
            if (memory.GetM(channel.SendRequestBit))
            {
                // Both building and sending must succeed. Only then are the send-wait and
                // send-request bits cleared.
                var frame = TryBuildRs2Frame(memory, instruction.Left, sendWords, byteMode, mode, existing.Channel, channel, out var sendFrame)
                    && communicationRuntime.TrySendSerial(existing.Channel, existing.Owner, sendFrame, out _);
                if (!frame)
                {
                    SetRs2CommunicationError(memory, existing.Channel, timeout: false);
                }
                else
                {
                    memory.SetM(channel.SendWaitBit, false);
                    memory.SetM(channel.SendRequestBit, false);
                }
            }

            // Bytes are read before the receive-complete check, so anything arriving while that
            // bit is still on is discarded along with the buffer.
            var incoming = communicationRuntime.ReadSerial(existing.Channel, existing.Owner, 2048);
            if (memory.GetM(channel.ReceiveCompleteBit))
            {
                existing.ReceiveBuffer.Clear();
                existing.IdleElapsedMs = 0;
                return;
            }

            if (incoming.Length > 0)
            {
                // Received bytes are kept at 8 bits on channels 4 and above or when mode bit 0 is
                // set; otherwise they are masked to 7 bits, so 0xC1 becomes 0x41.
                var receiveMask = existing.Channel >= 4 || (mode & 0x0001) != 0 ? (byte)0xff : (byte)0x7f;
                foreach (var value in incoming)
                {
                    existing.ReceiveBuffer.Add((byte)(value & receiveMask));
                }

                existing.IdleElapsedMs = 0;
            }
            else if (existing.ReceiveBuffer.Count > 0)
            {
                // Idle time only accumulates while partial data waits, and a negative elapsed time
                // counts as 0.
                existing.IdleElapsedMs += Math.Max(0, elapsedMs);
            }

            // In byte mode the receive size counts one byte per word; in packed mode it counts
            // two.
            var expectedBytes = byteMode ? maxReceiveWords : maxReceiveWords * 2;
            if (expectedBytes > 0
                && TryTakeRs2Payload(existing.ReceiveBuffer, mode, existing.Channel, channel, memory, expectedBytes, out var payload))
            {
                if (!TryWriteRs2Payload(memory, instruction.Third, payload, byteMode))
                {
                    SetRs2CommunicationError(memory, existing.Channel, timeout: false);
                    return;
                }

                memory.SetDRegister(channel.ReceiveMonitorRegister, unchecked((ushort)payload.Length));
                memory.SetM(channel.ReceiveCompleteBit, true);
                memory.SetM(channel.TimeoutBit, false);
                existing.ReceiveBuffer.Clear();
                existing.IdleElapsedMs = 0;
                return;
            }

            // Idle time is compared against the channel's timeout register, with a floor of 5; a
            // register value of 0 gives a timeout of 5.
            var timeout = Math.Max(5, (int)memory.GetDRegister(channel.TimeoutRegister));
            if (existing.ReceiveBuffer.Count > 0 && existing.IdleElapsedMs >= timeout)
            {
                SetRs2CommunicationError(memory, existing.Channel, timeout: true);
                existing.ReceiveBuffer.Clear();
                existing.IdleElapsedMs = 0;
            }
        }

        /// <summary>
        /// Builds a send frame: an optional STX byte, count words from source (one or two bytes
        /// each depending on byteMode), then an optional ETX byte. Channels 4 and above take STX
        /// and ETX from mode bits 0 and 1, and lower channels from bits 10 and 11. The frame must
        /// be 1..500 bytes long, so 300 packed words (600 bytes) fail.
        /// </summary>
        private static bool TryBuildRs2Frame(
            VirtualPlcMemory memory,
            ValueOperand source,
            int count,
            bool byteMode,
            ushort mode,
            int channel,
            SerialChannelRegisters registers,
            out byte[] frame)
        {
            var bytes = new List<byte>(count * (byteMode ? 1 : 2) + 2);
            var useStx = channel >= 4 ? (mode & 0x0001) != 0 : (mode & 0x0400) != 0;
            var useEtx = channel >= 4 ? (mode & 0x0002) != 0 : (mode & 0x0800) != 0;
            if (useStx)
            {
                bytes.Add(unchecked((byte)memory.GetDRegister(registers.StxRegister)));
            }

            for (var index = 0; index < count; index++)
            {
                if (!TryResolveByteWordOperand(memory, source, index, writable: false, out var sourceOperand))
                {
                    frame = [];
                    return false;
                }

                var value = ReadInt16(memory, sourceOperand);
                bytes.Add(unchecked((byte)value));
                if (!byteMode)
                {
                    // Packed words are sent low byte first; with STX, the words 0x4241 and 0x0043
                    // give [STX, 0x41, 0x42, 0x43, 0x00].
                    bytes.Add(unchecked((byte)(value >> 8)));
                }
            }

            if (useEtx)
            {
                bytes.Add(unchecked((byte)memory.GetDRegister(registers.EtxRegister)));
            }

            frame = bytes.ToArray();
            return frame.Length > 0 && frame.Length <= 500;
        }

        /// <summary>
        /// Extracts one received frame from buffer, using the same mode-bit rules for STX and ETX
        /// as TryBuildRs2Frame. When no frame is complete it returns false, and the buffer is kept
        /// except after an STX mismatch. On success, the frame's bytes are removed from the front
        /// of the buffer.
        /// </summary>
        private static bool TryTakeRs2Payload(
            List<byte> buffer,
            ushort mode,
            int channel,
            SerialChannelRegisters registers,
            VirtualPlcMemory memory,
            int expectedBytes,
            out byte[] payload)
        {
            payload = [];
            var requireStx = channel >= 4 ? (mode & 0x0001) != 0 : (mode & 0x0400) != 0;
            var requireEtx = channel >= 4 ? (mode & 0x0002) != 0 : (mode & 0x0800) != 0;
            var offset = 0;
            if (requireStx)
            {
                if (buffer.Count == 0)
                {
                    return false;
                }

                var stx = unchecked((byte)memory.GetDRegister(registers.StxRegister));
                // A first byte that is not STX discards the whole buffer, so reception restarts
                // with the next bytes to arrive.
                if (buffer[0] != stx)
                {
                    buffer.Clear();
                    return false;
                }

                offset = 1;
            }

            var available = buffer.Count - offset;
            int payloadCount, consumeCount;
            if (requireEtx)
            {
                var etx = unchecked((byte)memory.GetDRegister(registers.EtxRegister));
                var etxIndex = buffer.FindIndex(offset, value => value == etx);
                if (etxIndex < 0)
                {
                    return false;
                }

                // With ETX, bytes before the ETX beyond expectedBytes are dropped, but everything
                // through the ETX is consumed. Example: with STX 0x02, ETX 0x03 and 4 expected,
                // [02 41 42 43 03 44] yields 41 42 43 and leaves [44].
                payloadCount = Math.Min(expectedBytes, etxIndex - offset);
                consumeCount = etxIndex + 1;
            }
            else
            {
                // Without ETX, the method waits for exactly expectedBytes after any STX, and extra
                // bytes stay in the buffer for the next frame.
                if (available < expectedBytes)
                {
                    return false;
                }

                payloadCount = expectedBytes;
                consumeCount = offset + expectedBytes;
            }

            // An empty payload, such as an ETX right after the STX, returns false without removing
            // anything.
            if (payloadCount <= 0)
            {
                return false;
            }

            payload = buffer.GetRange(offset, payloadCount).ToArray();
            buffer.RemoveRange(0, Math.Min(consumeCount, buffer.Count));

            return true;
        }

        /// <summary>
        /// Writes the received bytes to words starting at target. In byte mode each byte fills a
        /// whole word. In packed mode two bytes share a word, low byte first. All targets are
        /// resolved first, so a bad target writes nothing.
        /// </summary>
        private static bool TryWriteRs2Payload(VirtualPlcMemory memory, ValueOperand target, byte[] payload, bool byteMode)
        {
            var wordCount = byteMode ? payload.Length : (payload.Length + 1) / 2;
            if (!TryResolveByteWordTargets(memory, target, wordCount, out var targets))
            {
                return false;
            }

            for (var index = 0; index < targets.Length; index++)
            {
                if (byteMode)
                {
                    WriteInt16(memory, targets[index], payload[index]);
                    continue;
                }

                var byteOffset = index * 2;
                // An odd final byte replaces only the low byte and keeps the target's old high
                // byte; a full pair replaces the whole word.
                var value = unchecked((ushort)((ReadInt16(memory, targets[index]) & 0xff00) | payload[byteOffset]));
                if (byteOffset + 1 < payload.Length)
                {
                    value = unchecked((ushort)(payload[byteOffset] | (payload[byteOffset + 1] << 8)));
                }

                WriteInt16(memory, targets[index], value);
            }

            return true;
        }

        /// <summary>
        /// Runs an IV read or write by building an Adprw instruction and passing it to ExecuteAdprw
        /// with the same offset, enable flag and elapsed time. Only channels 1 and 2 are accepted;
        /// any other channel drops the Adprw state stored under this offset and clears M8029, and
        /// an enabled instruction also records configuration error (2, 217).
        /// </summary>
        private void ExecuteIvCommunication(
            VirtualPlcMemory memory,
            Instruction instruction,
            bool enabled,
            double elapsedMs,
            IVirtualPlcCommunicationRuntime? communicationRuntime)
        {
            var channel = (int)ReadInt16(memory, instruction.Fourth);
            if (channel is not (1 or 2))
            {
                if (_adprwStates.Remove(instruction.OffsetBytes, out var state))
                {
                    communicationRuntime?.ReleaseSerial(state.Channel, state.Owner);
                    ResetAdprwFlags(memory, state.Channel);
                }

                memory.SetM(8029, false);
                if (enabled)
                {
                    SetAdprwConfigurationError(memory, 2, 217);
                }

                return;
            }

            var dataValue = ReadInt16(memory, instruction.Third);
            // Ivrd always uses function 3. Other instructions use 16 when the value at Third is
            // above 1, and 6 for a single word.
            var functionCode = instruction.Code == RuntimeOp.Ivrd
                ? (byte)3
                : dataValue > 1 ? (byte)16 : (byte)6;
            // For function 6 the count is the constant 0; otherwise Third is the count. In both
            // cases the data starts at the word after Third.
            var countOperand = functionCode == 6 ? ValueOperand.FromConstant(0) : instruction.Third;
            var dataOperand = OffsetOperand(instruction.Third, 1);
            // The station word carries the channel in its high byte and the low byte of Left; for
            // example, channel 1 and station 5 give 0x0105.
            var stationValue = unchecked((ushort)((channel << 8) | (ReadInt16(memory, instruction.Left) & 0xff)));
            var adprwInstruction = new Instruction(
                RuntimeOp.Adprw,
                instruction.OffsetBytes,
                default(BitOperand),
                0,
                -1,
                -1,
                CompareKind.Unsupported,
                ValueOperand.FromConstant(stationValue),
                ValueOperand.FromConstant(functionCode),
                false,
                instruction.Right,
                default(BitOperand),
                countOperand,
                dataOperand,
                -1,
                -1,
                1,
                1,
                BitIndexKind.None,
                0,
                BitIndexKind.None,
                0,
                false,
                null,
                null,
                default(BitOperand),
                default(BitOperand));
            ExecuteAdprw(memory, adprwInstruction, enabled, elapsedMs, communicationRuntime);
            // After the Adprw scan, channel 1 copies M8122 into M8063 and sets M8123 only while
            // M8120 is on and M8122 is off.
            if (channel == 1)
            {
                var channelState = memory.GetM(8122);
                memory.SetM(8063, channelState);
                memory.SetM(8123, memory.GetM(8120) && !channelState);
            }
        }
    }
}
