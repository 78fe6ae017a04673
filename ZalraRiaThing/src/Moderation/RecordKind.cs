/*
 * Names the three moderation record kinds: ban, mute and warn.
 */
namespace ZalraRia.Thing.Moderation;

public enum RecordKind
{
    Ban,
    Mute,
    Warn,
}
