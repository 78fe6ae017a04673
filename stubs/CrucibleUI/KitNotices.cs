// Replacement for the Crucible kit's on-screen notices (ZalraRia.Cyribex.Crucible.UI.KitNotices), not the kit: a notice is kept and shown on the screen of the side that shows it.
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public enum KitNoticeKind { Status }

    /// <summary>A notice. The callers pass only positional values; the meaning of the last three flags is not known from them, only Text is used here.</summary>
    public sealed class KitNotice
    {
        public KitNotice(string text, KitNoticeKind kind, string key, int priority, Sprite? icon, bool centre, bool sticky, bool replace) => Text = text;

        public string Text { get; }
    }

    public static class KitNotices
    {
        static readonly List<(string Side, KitNotice Notice)> shown = new();

        /// <summary>Stand-in: the notices shown so far, with the side that showed them ("host" or a player's name).</summary>
        public static IReadOnlyList<(string Side, KitNotice Notice)> Shown => shown;

        public static void Show(ProductRegistration registration, KitNotice notice)
        {
            string side = StandIn.Side == null ? "host" : StandIn.Side.m_playerName;
            shown.Add((side, notice));
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, notice.Text);
        }
    }
}
