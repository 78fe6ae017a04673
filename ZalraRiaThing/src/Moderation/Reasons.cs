using System.Text;

namespace ZalraRia.Thing.Moderation
{
    public static class Reasons
    {
        public const int MaxLength = 200;

        // Controls cannot reach a ledger line, a log, or a moderation message; runs collapse to one space.
        public static string Normalize(string text)
        {
            var built = new StringBuilder();
            bool pending = false;
            string source = (text ?? "").Trim();
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (char.IsWhiteSpace(c) || char.IsControl(c)) { pending = true; continue; }
                // A space goes in only between kept characters, so leading runs add nothing;
                // "a\t\n b" becomes "a b".
                if (pending && built.Length > 0) built.Append(' ');
                pending = false;
                built.Append(c);
            }
            // Cut after collapsing, so the limit counts the visible text.
            return built.Length <= MaxLength ? built.ToString() : built.ToString(0, MaxLength);
        }

        // A reason is only checked when one is required.
        public static bool Acceptable(string text, bool required) => !required || Normalize(text).Length > 0;
    }
}
