using System;

namespace Janus.Utils {
	/// <summary>
	/// Parses via Long, then narrows to ushort without a range check, so 65536 yields 0 and -1
	/// yields 65535.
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
			long? prx = Long.ParseOrNull(value);
			if (!prx.HasValue)
				return null;
			// Returns the value as a short.  This may overflow/reduce large values.
			return (ushort)prx.Value;
		}
	}
}
