/*
 * Turns a search string that contains whitespace into a quoted phrase, unless it uses a spaced
 * and/or.
 */
using Swaf.BizRule;
using Swaf.Container;
using System.Text.RegularExpressions;

namespace Alronia
{
    public class FullTextSearchHelper
    {
        protected static Regex s_white = new Regex(@"\s");
        protected static Regex s_andOr = new Regex(@"\s+(and|or)\s+", RegexOptions.IgnoreCase); 

        public static string checkForProperSearch(string search)
        {
            // Example: red car becomes "red car", but red or car is left unchanged.
            if (s_white.IsMatch(search) && !s_andOr.IsMatch(search))
                return string.Format("\"{0}\"", search);

            return search;
        }
    }
}
