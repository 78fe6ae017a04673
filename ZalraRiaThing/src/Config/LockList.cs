using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Config
{
    /// <summary>
    /// The lock list, parsed: comma-separated setting ids that can no longer be changed.
    /// Unknown ids and ids of settings that cannot be locked are recorded rather than fatal,
    /// so a stray character does not halt the plugin.
    /// </summary>
    public sealed class LockList
    {
        private readonly HashSet<string> locked;

        private LockList(IReadOnlyList<string> lockedIds, IReadOnlyList<string> unknown, IReadOnlyList<string> notLockable)
        {
            Locked = lockedIds;
            Unknown = unknown;
            NotLockable = notLockable;
            locked = new HashSet<string>(lockedIds, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Resolved ids, canonical case, in the order given.</summary>
        public IReadOnlyList<string> Locked { get; }

        /// <summary>Ids that name no Thing setting, kept as the admin wrote them.</summary>
        public IReadOnlyList<string> Unknown { get; }

        /// <summary>Ids that are settings but are Lockable false, so naming one is a no-op the admin should see.</summary>
        public IReadOnlyList<string> NotLockable { get; }

        public static LockList Parse(string text)
        {
            var lockedIds = new List<string>();
            var unknown = new List<string>();
            var notLockable = new List<string>();
            foreach (var raw in (text ?? "").Split(','))
            {
                var id = raw.Trim();
                if (id.Length == 0)
                {
                    continue;
                }

                // Lookup resolves the admin's spelling to the setting, so the canonical Id is
                // stored for known settings and the raw text only for unknown ones.
                var setting = ThingSettings.Find(id);
                var bucket = setting == null ? unknown : setting.Lockable ? lockedIds : notLockable;
                var name = setting?.Id ?? id;
                // Duplicates are dropped ignoring case within each bucket, so "a, A" records one
                // id.
                if (!bucket.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    bucket.Add(name);
                }
            }

            // A list that names nothing shares the single Empty instance; "" and ", ," both give
            // Empty.
            return lockedIds.Count + unknown.Count + notLockable.Count == 0
                ? Empty
                : new LockList(lockedIds, unknown, notLockable);
        }

        public static LockList Empty { get; } = new LockList(
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

        /// <summary>Whether the id names a setting that is locked.</summary>
        public bool IsLocked(string id)
        {
            // Lookup ignores case and surrounding spaces, matching how Parse read ids; a null id
            // is never locked.
            return id != null && locked.Contains(id.Trim());
        }

        /// <summary>One line describing the list.</summary>
        public string Describe()
        {
            var text = Locked.Count + " locked";
            if (Unknown.Count > 0)
            {
                text += "; unknown: " + string.Join(", ", Unknown);
            }

            if (NotLockable.Count > 0)
            {
                text += "; not lockable: " + string.Join(", ", NotLockable);
            }

            return text;
        }
    }
}
