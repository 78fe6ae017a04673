using ZalraRia.Thing.Admin;

namespace ZalraRia.Thing.Runtime
{
    /// <summary>Client-session mirror of THIS player's own held admin mask,
    /// as last received from the server.</summary>
    internal static class ThingSelf
    {
        /// <summary>
        /// -1 marks no session yet, so the first Apply with any real generation resets the mirror;
        /// Clear restores this so the next session resets too.
        /// </summary>
        internal static long Generation = -1;

        internal static bool Known;
        internal static bool FullAdmin;
        internal static AdminRight Held;

        /// <summary>Lands a roster line for this player. A session
        /// change wipes the mirror first (so a stale admin never outlives their join).</summary>
        internal static void Apply(long generation, string line)
        {
            if (Generation != generation)
            {
                Generation = generation;
                Known = false;
                FullAdmin = false;
                Held = AdminRight.None;
            }
            // On a failed parse the mirror keeps its prior state, which after a session change is
            // the wiped, unknown one.
            if (!AdminPermissions.TryWire(line ?? "", out bool full, out AdminRight held))
            {
                return;
            }
            Known = true;
            FullAdmin = full;
            // Full admin overrides the parsed mask.
            Held = full ? AdminRight.All : held;
        }

        internal static void Clear()
        {
            Generation = -1;
            Known = false;
            FullAdmin = false;
            Held = AdminRight.None;
        }
    }
}
