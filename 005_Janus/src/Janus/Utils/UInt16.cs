using System;

namespace Janus.Utils {
	/// <summary>
	/// Parses via Long, then narrows to ushort; values outside the ushort range, such as 65536 and
	/// -1, yield null.
	/// </summary>
	internal class UInt16 {
		/// <summary>
		/// Invokes ushort parse and returns the value if the text represents an unsigned short.  Returns null if the value is
		/// not a valid ushort within the ushort bounds.
		/// </summary>
		/// <param name="value"> The value to parse.  May be null.</param>
		/// <returns>The parsed value or null if the input is invalid or exceeds the values bounds</returns>
		public static ushort? ParseOrNull(string value) {
			// Input is parsed as a long
			long? parsed = Long.ParseOrNull(value);
			if (!parsed.HasValue || parsed.Value < ushort.MinValue || parsed.Value > ushort.MaxValue)
				return null;
			// Returns the value as a short.
			return (ushort)parsed.Value;
		}
	}
}
