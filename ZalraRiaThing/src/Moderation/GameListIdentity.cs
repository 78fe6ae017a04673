/*
 * Accepts IDs of at most 160 characters that are either all ASCII digits, or an ASCII-letter
 * prefix, an underscore, and a non-empty tail of letters, digits, '-', '_', ':' or '.'.
 */
using System.Linq;

namespace ZalraRia.Thing.Moderation
{
    public static class GameListIdentity
    {
        public static bool Valid(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 160) return false;
            if (text.All(c => c >= '0' && c <= '9')) return true;
            int split = text.IndexOf('_');
            return split > 0 && split < text.Length - 1 && text.Substring(0, split).All(c => c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z')
                && text.Substring(split + 1).All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ':' || c == '.');
        }
    }
}
