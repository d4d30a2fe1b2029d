namespace Janus.Utils {
	/// <summary>
	/// Parses via Long, then narrows to int; values outside the int range, such as 4294967296, yield null.
	/// </summary>
	internal class Int {
		/// <summary>
		/// Invokes int parse and returns the value if the text represents a signed integer.  Returns null if the value is
		/// not a valid integer within the int bounds.
		/// </summary>
		/// <param name="value"> The value to parse.  May be null.</param>
		/// <returns>The parsed value or null if the input is invalid or exceeds the values bounds</returns>
		public static int? ParseOrNull(string value) {
			// Input is a signed int
			long? parsed = Long.ParseOrNull(value);
			// Non-numeric, null or out-of-range-for-int text gives null.
			if (!parsed.HasValue || parsed.Value < int.MinValue || parsed.Value > int.MaxValue)
				return null;
			// Returns the value as an int.
			return (int)parsed.Value;
		}
	}
}
