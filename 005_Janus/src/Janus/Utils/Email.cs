/*
 * Reports whether a whole string matches one case-insensitive email address pattern.
 */
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    public class Email
    {
       private static string emailRegex=
	  @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z";

        public static bool validateEmail(string address)
        {
             Regex regex = new Regex(emailRegex, RegexOptions.IgnoreCase);

            // A null address makes Match throw ArgumentNullException rather than return false.
            Match match = regex.Match(address);
            return match.Success;
        }
    }
}
