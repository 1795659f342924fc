using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorbeVex.Client.Library.Core.Backup;

namespace DorbeVex.SAgent
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether the path names a share (\\server\share\...).
        /// </summary>
        public static bool IsUnc(this string path)
        {
            return PathUtils.IsUnc(path);
        }

        public static string F(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The text with its braces doubled, so it can stand in a format string.
        /// </summary>
        public static string EscapeCharsForFormatting(this string value)
        {
            return value == null ? null : value.Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Replaces every occurrence of oldValue, compared as comparison says.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(oldValue))
                return value;
            var result = new StringBuilder();
            var start = 0;
            int found;
            while ((found = value.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(value, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(value, start, value.Length - start).ToString();
        }
    }

    public static class AggregateExceptionExtensions
    {
        public static bool HasInnerException<T>(this AggregateException exception) where T : Exception
        {
            return exception.Flatten().InnerExceptions.Any(e => e is T);
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// Whether the sequence has items; false for null.
        /// </summary>
        public static bool AnySafe<T>(this IEnumerable<T> items)
        {
            return items != null && items.Any();
        }
    }
}
