using System;
using System.Text.RegularExpressions;
using Janus.Debug;

namespace Janus.Utils {
	/// <summary>
	/// Parses whole signed integers within long bounds, returning null instead of throwing.
	/// </summary>
	internal class Long {
		/// <summary>
		/// Invokes long parse and returns the value if the text represents a signed integer.  Returns null if the value is
		/// not a valid long within the long bounds.
		/// </summary>
		/// <param name="value"> The value to parse.  May be null.</param>
		/// <returns>The parsed value or null if the input is invalid or exceeds the values bounds</returns>
		public static long? ParseOrNull(string value) {
			// Only an optional '-' and digits pass; "+5", " 5" and "1.0" all give null.
			if(value == null)
				return null;
			// Input is a signed int
			Regex regex = new Regex(@"^-?\d+$");
			// Match must be 1 exactly
			if (regex.Matches(value).Count == 1) {
				// Invoke long.Parse and guard against exceptions for values outside the long bounds.
				try {
					// Digit strings beyond the long range throw OverflowException, which is logged
					// and turned into null.
					return long.Parse(value);
				} catch (Exception e) {
					Debug.Debug.LogException(e);
				}

			}
			// Input is not a long
			return null;
		}
	}
}
