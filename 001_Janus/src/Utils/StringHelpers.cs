/*
 * Parses comma-separated integers and inclusive dash ranges into one list, removing duplicates for
 * longer results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Janus.Utils
{
    public class StringHelpers
    {
        /// <summary>
        /// Converts a string set of values like '1-4' or '1,2,3,4' into a List
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static List<int> RangeToList(string text)
        {
            List<int> list = new List<int>();
            if (!string.IsNullOrEmpty(text))
            {
                // Text containing neither a comma nor a dash is read as a single number. For
                // example, "1,3,5-7" splits into "1", "3" and "5-7" and yields 1, 3, 5, 6, 7.
                if (text.Contains(",") || text.Contains("-"))
                {
                    string[] segments = text.Split(',');
                    if (segments != null)
                    {
                        foreach (var segment in segments)
                        {
                            if (!string.IsNullOrEmpty(segment))
                            {
                                if (segment.Contains("-"))
                                {
                                    string[] subs = segment.Split('-');
                                    // Pieces that do not split into exactly two non-empty parts,
                                    // such as "-3" or "1-2-3", are skipped silently; a reversed
                                    // range such as "5-2" is skipped by the check below.
                                    if (subs.Length == 2 && !string.IsNullOrEmpty(subs[0]) && !string.IsNullOrEmpty(subs[1]))
                                    {
                                        // Non-numeric text makes Int32.Parse throw
                                        // FormatException, and nothing here catches it.
                                        int start = Int32.Parse(subs[0]);
                                        int end = Int32.Parse(subs[1]);
                                        if (start <= end)
                                        {
                                            // The count is inclusive: "3-6" gives 6 - 3 + 1 = 4
                                            // values, namely 3 through 6.
                                            int count = end - start + 1;
                                            IEnumerable<int> set = Enumerable.Range(start, count);
                                            list.AddRange(set);
                                        }
                                    }
                                }
                                else
                                {
                                    list.Add(Int32.Parse(segment));
                                }
                            }
                        }
                    }

                }
                else if (!text.Contains("-"))
                {
                    list.Add(Int32.Parse(text));
                }
            }

            // Duplicates are removed only when more than two values were collected, keeping
            // first-seen order: "2,2" stays [2,2], while "1,2,1" becomes [1,2].
            if (list.Count > 2)
                list = list.Distinct().ToList();

            return list;
        }
    }
}
