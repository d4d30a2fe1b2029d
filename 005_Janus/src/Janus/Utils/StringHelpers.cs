/*
 * Expands text such as "1,3-5" into a list of integers, and adds an extension method that calls
 * string.Format with the string as its format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;

namespace Janus.Utils {
    /// <summary>
    /// Various System.String helper methods
    /// </summary>
    public class StringHelpers {
        /// <summary>
        /// Splits the text on commas. A part with a dash becomes every integer from its lower end
        /// to its upper end, so "1,3-5" gives 1, 3, 4, 5.
        /// </summary>
        public static List<int> RangeToList(string text) {
            List<int> result = new List<int>();
            // check for null or empty text
            if (!string.IsNullOrEmpty(text)) {
                // check for commas or dashes and split accordingly
                if (text.Contains(",") || text.Contains("-")) {
                    string[] values = text.Split(',');
                    if (values != null) {
                        foreach (string value in values) {
                            // check for null or empty text
                            if (!string.IsNullOrEmpty(value)) {
                                // check for dashes and add accordingly
                                if (value.Contains("-")) {
                                    string[] range = value.Split('-');
                                    // A part is expanded only if it has exactly one dash and text
                                    // on both sides. Parts like "-5" or "1-2-3" are skipped, and a
                                    // reversed range like "5-3" adds nothing.
                                    if (range.Length == 2 && !string.IsNullOrEmpty(range[0]) && !string.IsNullOrEmpty(range[1])) {
                                        // Non-numeric text makes int.Parse throw, and the
                                        // exception is not caught here.
                                        int min = int.Parse(range[0]);
                                        int max = int.Parse(range[1]);
                                        if (min <= max) {
                                            int count = (max - min) + 1;
                                            IEnumerable<int> numbers = Enumerable.Range(min, count);
                                            result.AddRange(numbers);
                                        }
                                    }
                                } else {
                                    result.Add(int.Parse(value));
                                }
                            }
                        }
                    }
                    // a lone number
                } else if (!text.Contains("-")) {
                    // Text with no comma and no dash is parsed as a single number.
                    result.Add(int.Parse(text));
                }
            }
            // Duplicates are removed, keeping first-seen order, only when more than two values
            // were collected, so "2,2" still returns 2, 2.
            if (result.Count > 2) {
                result = result.Distinct().ToList();
            }
            return result;
        }
    }

    public static class StringFormatExtensions {
        /// <summary>
        /// string.Format with this string as the format.
        /// </summary>
        public static string Fmt(this string format, params object[] args) {
            return string.Format(format, args);
        }
    }
}
