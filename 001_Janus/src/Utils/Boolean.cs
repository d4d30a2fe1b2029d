/*
 * Parses "true" or "false", in any letter case, into a bool?, returning null for null input or any
 * other text.
 */
using System;
using System.Text.RegularExpressions;
using Janus.Debug;

namespace Janus.Utils
{
    class Boolean
    {
        public static bool? ParseOrNull(string value)
        {
            if (value != null)
            {
                Regex reg = new Regex("^(false|true)$");

                // The value is lower-cased before matching, so "TRUE" passes, while surrounding
                // spaces make the match fail and give null.
                MatchCollection match = reg.Matches(value.ToLower());
                if (match.Count == 1) {
                    try
                    {
                        return bool.Parse(value);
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
