using System;
using System.Collections.Generic;

namespace ZalraRia.Thing.Config
{
    // The lock for one setting, from whether the server's locks bind this player, the server's lock list and the server's values.
    public static class PlayerLocks
    {
        /// <summary>
        /// The lock applies only when all three hold: the server binds this player, the list names
        /// the id, and the server sent a value for it.
        /// </summary>
        public static PlayerLock Evaluate(string id, bool serverBinds, LockList list, IReadOnlyDictionary<string, string> values)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            // The id is trimmed for the lookup because Decode stores trimmed keys. A null id is
            // not guarded here.
            if (!serverBinds || !list.IsLocked(id) || !values.TryGetValue(id.Trim(), out var serverText))
            {
                return new PlayerLock(false, null);
            }
            return new PlayerLock(true, serverText);
        }
    }
}
