/*
 * Pairs an actor with its network peer as one immutable value.
 */
using ZalraRia.Thing.Moderation;

namespace ZalraRia.Thing.Runtime;

public readonly struct OnlinePlayer {
  public OnlinePlayer(Actor actor, ZNetPeer peer) { Actor = actor; Peer = peer; }
  public Actor Actor { get; }
  public ZNetPeer Peer { get; }
}
