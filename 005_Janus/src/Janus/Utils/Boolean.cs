/*
 * Parses text as a boolean strictly, giving null rather than false when the input is null or is
 * anything other than true or false in any letter case.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Janus.Debug;

namespace Janus.Utils
{
    class Boolean
    {
        public static bool? ParseOrNull(string value)
        {
            if (value != null)
            {
                // The lowercased input must match the whole pattern, so values such as "1", "yes"
                // or " true" give null.
                var regex = new Regex("^(false|true)$");
                var matches = regex.Matches(value.ToLower());
                if (matches.Count == 1)
                {
                    try
                    {
                        bool parsed;
                        bool.TryParse(value, out parsed);
                        return parsed;
                    }
                    catch (Exception e)
                    {
                        Janus.Debug.Debug.LogException(e);
                    }
                }

            }
            return null;
        }
    }
}
