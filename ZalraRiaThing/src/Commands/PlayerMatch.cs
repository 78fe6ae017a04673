using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Thing.Moderation;

namespace ZalraRia.Thing.Commands
{
    /// <summary>Which connected player a command aims at. A name matches exactly, or by a
    /// unique case-insensitive prefix; a platform id matches exactly. An ambiguous name
    /// matches no one rather than guessing which player was meant; an id outranks a name.</summary>
    public static class PlayerMatch
    {
        /// <summary>
        /// Returns null for an empty query or when no single player is picked out. online is read
        /// only once.
        /// </summary>
        public static Actor? Find(string? query, IEnumerable<Actor> online)
        {
            string q = (query ?? "").Trim();
            if (q.Length == 0) return null;
            List<Actor> players = online.ToList();
            foreach (Actor player in players)
            {
                // An exact, case-sensitive id match wins before any name is considered.
                if (string.Equals(player.Id, q, StringComparison.Ordinal)) return player;
            }
            List<Actor> exact = players.Where(
                p => string.Equals(p.Name, q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Count == 1) return exact[0];
            // Two players whose names are equal ignoring case count as ambiguous, and no prefix
            // fallback is tried.
            if (exact.Count > 1) return null;
            List<Actor> prefixed = players.Where(
                p => p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 ? prefixed[0] : null;
        }
    }
}
