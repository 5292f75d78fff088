/*
 * Two string helpers: one cuts text longer than MaxLogLength characters down to that length plus
 * "..." for logging, and one replaces every occurrence of a substring under a caller-chosen
 * StringComparison, so matches can ignore case.
 */
using System;
using System.Text;

namespace RennoVan.Extensions
{
    public static class StringExtensions
    {
        // One EventSource event carries at most 64 KB; strings are written as UTF-16.
        private const int MaxLogLength = 30000;

        public static string TruncateStringForLogging(this string value)
        {
            if (value == null || value.Length <= MaxLogLength)
            {
                return value;
            }

            return value.Substring(0, MaxLogLength) + "...";
        }

        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparisonType)
        {
            var sb = new StringBuilder();
            int start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                sb.Append(value, start, index - start).Append(newValue);
                // Searching resumes past the match, so inserted text is never rescanned: replacing
                // "a" with "aa" in "aa" gives "aaaa".
                start = index + oldValue.Length;
            }

            return sb.Append(value, start, value.Length - start).ToString();
        }
    }
}
