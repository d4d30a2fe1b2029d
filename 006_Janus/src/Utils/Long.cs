/*
 * Converts a string to a nullable long, returning null instead of throwing when the text is null,
 * is not an optionally signed run of digits, or cannot be parsed.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    class Long
    {
        public static long? ParseOrNull(string value)
        {
            if (value != null)
            {
                Regex regex = new Regex(@"^-?\d+$");
                MatchCollection matches = regex.Matches(value);
                if (matches.Count == 1)
                {
                    try
                    {
                        // Digit strings past the long range, such as twenty nines, pass the
                        // pattern but throw here; the exception is logged and null is returned.
                        return long.Parse(value);
                    }
                    catch (Exception e)
                    {
                        Debug.Debug.LogException(e);
                    }
                }
            }
            return null;
        }
    }
}
