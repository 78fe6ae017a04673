namespace ZalraRia.Thing.UI
{
    using System;
    using System.Collections.Generic;
    using ZalraRia.Thing.Admin;

    // A reply is applied only to its still-current selected ID; no malformed or
    // superseded reply can replace a snapshot.
    public static class GrantReply
    {
        public static bool IsCurrent(string requestedId, string selectedId)
        {
            return !string.IsNullOrEmpty(requestedId) &&
                string.Equals(requestedId, selectedId, StringComparison.Ordinal);
        }

        // Ignore any malformed reply instead of treating it as a full rights set.
        public static bool TryRead(string requestedId, string selectedId,
            IReadOnlyList<string> lines, out AdminRight set)
        {
            set = AdminRight.None;
            // A null or empty requested id never counts as current.
            if (!IsCurrent(requestedId, selectedId) || lines == null) return false;
            // Only the first GRANTS line counts; a failed parse of it returns false instead of
            // trying later lines.
            foreach (string value in lines)
                if (value != null && value.StartsWith("GRANTS\t", StringComparison.Ordinal))
                    return AdminPermissions.TryWire(value, out _, out set);
            return false;
        }
    }
}
