/*
 * Tracks a server-side freeze flag for each online player and a client-side lease that honours it.
 * PlayerFreezeSet keys state by player ID and peer, stamps each change with one increasing
 * revision, and resends entries through Due at most once per second per entry. Retain must be fed
 * the online list so that entries follow reconnects. PlayerFreezeLease keeps the newest revision
 * it has received and reports frozen only for LeaseSeconds after the last accepted message, so a
 * client that stops hearing from the server unfreezes on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Moderation
{
    public readonly struct PlayerFreezeUpdate
    {
        public PlayerFreezeUpdate(string playerId, long peer, long revision, bool frozen)
        {
            PlayerId = playerId; Peer = peer; Revision = revision; Frozen = frozen;
        }
        public string PlayerId { get; }
        public long Peer { get; }
        public long Revision { get; }
        public bool Frozen { get; }
    }

    public sealed class PlayerFreezeSet
    {
        sealed class State
        {
            internal PlayerFreezeUpdate Update;
            internal bool Acknowledged;
            /// <summary>
            /// Negative infinity makes a new or just-changed entry due on the next Due call,
            /// whatever the clock reads.
            /// </summary>
            internal double LastSent = double.NegativeInfinity;
        }
        readonly Dictionary<string, State> players = new Dictionary<string, State>(StringComparer.Ordinal);
        /// <summary>
        /// This is one counter for all players, and ClearAll and Disconnect do not reset it, so
        /// revisions in this set only increase.
        /// </summary>
        long revision;

        public void Retain(IEnumerable<KeyValuePair<string, long>> online)
        {
            var current = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var item in online)
                if (!string.IsNullOrEmpty(item.Key) && item.Value != 0) current[item.Key] = item.Value;
            foreach (var id in players.Keys.ToArray())
                if (!current.TryGetValue(id, out long peer) || peer != players[id].Update.Peer)
                    players.Remove(id);
            foreach (var item in current)
                if (!players.ContainsKey(item.Key))
                    players.Add(item.Key, new State { Update = new PlayerFreezeUpdate(item.Key, item.Value, ++revision, false) });
        }

        public bool TrySet(string playerId, long peer, bool frozen, out PlayerFreezeUpdate update)
        {
            update = default;
            // Refuses unknown players, a zero peer, and peers that do not match, so a command
            // aimed at an earlier connection cannot freeze the new one.
            if (!players.TryGetValue(playerId, out State state) || peer == 0 || state.Update.Peer != peer) return false;
            update = new PlayerFreezeUpdate(playerId, peer, ++revision, frozen);
            state.Update = update;
            state.Acknowledged = false;
            // Resetting LastSent makes the changed state go out on the next Due call instead of
            // waiting out the one-second spacing.
            state.LastSent = double.NegativeInfinity;
            return true;
        }

        public bool IsCurrent(PlayerFreezeUpdate update)
        {
            return players.TryGetValue(update.PlayerId, out State state)
                && state.Update.Peer == update.Peer && state.Update.Revision == update.Revision;
        }

        /// <summary>
        /// Marks the first unacknowledged entry whose peer, revision and flag all match. A stale or
        /// repeated acknowledgement returns false.
        /// </summary>
        public bool Acknowledge(long peer, long receivedRevision, bool frozen)
        {
            foreach (State state in players.Values)
            {
                var update = state.Update;
                if (update.Peer == peer && update.Revision == receivedRevision && update.Frozen == frozen && !state.Acknowledged)
                {
                    state.Acknowledged = true;
                    return true;
                }
            }
            return false;
        }

        public IReadOnlyList<PlayerFreezeUpdate> Due(double now)
        {
            var result = new List<PlayerFreezeUpdate>();
            foreach (var state in players.Values)
            {
                // Every tracked entry, acknowledged or not, is returned again once at least one
                // second has passed since its last send.
                if (now - state.LastSent < 1.0) continue;
                state.LastSent = now;
                result.Add(state.Update);
            }
            return result;
        }

        public void ClearAll() => players.Clear();
        public void Disconnect(string playerId) => players.Remove(playerId);
    }

    public sealed class PlayerFreezeLease
    {
        public const double LeaseSeconds = 4.0;
        long revision;
        bool desired;
        double expires;

        /// <summary>
        /// Example: a message accepted at now = 10 with frozen true keeps IsFrozen true until now
        /// reaches 14.
        /// </summary>
        public bool IsFrozen(double now) => desired && now < expires;

        public bool Receive(long receivedRevision, bool frozen, double now)
        {
            // Refuses revisions of zero or below, older revisions, and a same-revision message
            // that contradicts the stored flag. A same-revision repeat with the same flag is
            // accepted and extends the lease.
            if (receivedRevision <= 0 || receivedRevision < revision ||
                (receivedRevision == revision && frozen != desired)) return false;
            revision = receivedRevision;
            desired = frozen;
            expires = now + LeaseSeconds;
            return true;
        }

        public void Clear()
        {
            // Resetting the revision to zero lets the next server's revisions be accepted, however
            // small they start.
            revision = 0;
            desired = false;
            expires = 0;
        }
    }
}
