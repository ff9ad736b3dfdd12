/*
 * A Regex built from a shell-style pattern in which * matches any run of characters and ? exactly
 * one, and the whole input must match.
 */
using System.Text.RegularExpressions;

namespace CoreData.Desktop.Engine
{
    public class Wildcard : Regex
    {
        public Wildcard(string pattern)
            : base(WildcardToRegex(pattern))
        {
        }

        public Wildcard(string pattern, RegexOptions options)
            : base(WildcardToRegex(pattern), options)
        {
        }

        public static string WildcardToRegex(string pattern)
        {
            var escaped = Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".");
            return "^" + escaped + "$";
        }
    }
}
