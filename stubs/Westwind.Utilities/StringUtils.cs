// Stand-in for West Wind's Westwind.Utilities package: StringUtils, written from Westwind.Licensing's calls.
using System;

namespace Westwind.Utilities
{
    public static class StringUtils
    {
        /// <summary>
        /// Upper-case hex of the bytes.
        /// </summary>
        public static string BinaryToBinHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static string[] GetLines(string text)
        {
            return NormalizeLineFeeds(text).Split('\n');
        }

        public static string NormalizeLineFeeds(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// The text between the first beginDelim and the endDelim after it, or null where either is missing.
        /// </summary>
        public static string ExtractString(string source, string beginDelim, string endDelim, bool caseSensitive = false)
        {
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int start = source.IndexOf(beginDelim, comparison);
            if (start < 0)
                return null;

            start += beginDelim.Length;
            int end = source.IndexOf(endDelim, start, comparison);
            return end < 0 ? null : source.Substring(start, end - start);
        }
    }
}
