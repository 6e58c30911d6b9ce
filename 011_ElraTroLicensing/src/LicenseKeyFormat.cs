using System;
using System.Linq;

namespace ElraTro.Licensing
{
    /// <summary>
    /// The shape of a licence key, ERPC-XXXXX-XXXXX-XXXXX-XXXXX. Only the shape is checked here;
    /// whether a key is real is for the licence server to say.
    /// </summary>
    public static class LicenseKeyFormat
    {
        private const string Prefix = "ERPC";
        private const int Groups = 4;
        private const int GroupLength = 5;

        /// <summary>
        /// True when the letters and digits typed, case and separators aside, are ERPC followed by
        /// 20 more; so "erpc 12345 abcde…" is accepted too.
        /// </summary>
        public static bool IsAcceptable(string key)
        {
            var chars = Compact(key);
            return chars.Length == Prefix.Length + Groups * GroupLength && chars.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>The key as the server expects it: upper case, dashes between the groups.</summary>
        public static string ForServer(string key)
        {
            var rest = Compact(key).Substring(Prefix.Length);
            return Prefix + string.Concat(Enumerable.Range(0, Groups).Select(g => "-" + rest.Substring(g * GroupLength, GroupLength)));
        }

        private static string Compact(string key) =>
            new string((key ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }
}
