/*
 * Parses ARRAY[lower..upper] OF type declarations into a record that derives element count and
 * storage width, counting DINT, DWORD and REAL elements as two units and all others as one. It
 * also defines the result record that pairs labels with per-program string-to-string maps keyed by
 * Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using DorleRio.PlcStudio.Domain.Engineering;
using DorleRio.PlcStudio.Ladder;
namespace DorleRio.PlcStudio.Ladder {
    /// <summary>Describes a one-dimensional ARRAY[lower..upper] OF scalar element type using an independently represented inclusive range.</summary>
    public sealed record LabelArrayType(int Lower, int Upper, string ElementType) {
        /// <summary>
        /// Inclusive count: ARRAY[-2..3] gives 3 - (-2) + 1 = 6.
        /// </summary>
        public int Count => checked(Upper - Lower + 1);
        public int ElementWidth => ElementType is "DINT" or "DWORD" or "REAL" ? 2 : 1;
        /// <summary>
        /// Six DINT elements give a width of 12.
        /// </summary>
        public int StorageWidth => checked(Count * ElementWidth);
        public static bool TryParse(string text, out LabelArrayType? array) {
            array = null;
            var match = Regex.Match(text, @"^\s*ARRAY\s*\[\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\]\s*OF\s+(BOOL|INT|DINT|WORD|DWORD|REAL|TIMER|COUNTER)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!match.Success) return false;
            // Text that does not match returns false, but matching text with bad bounds throws.
            // The long cast keeps the 32768-element check itself from overflowing.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lower) ||
                !int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var upper) || lower > upper || (long)upper - lower + 1 > 32768)
                throw new FormatException("数组范围无效，最多32768个元素。");
            // Upper-casing lets ElementWidth match input like "dint".
            array = new LabelArrayType(lower, upper, match.Groups[3].Value.ToUpperInvariant());
            return true;
        }
    }
    /// <summary>Result of resolving global labels into explicit program-local variable declarations.</summary>
    public sealed record LabelResolution(LabelDefinition[] Labels, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> Programs);
}
