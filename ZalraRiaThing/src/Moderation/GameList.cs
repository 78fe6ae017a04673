using ZalraRia.Thing.Config;

namespace ZalraRia.Thing.Moderation;

/// <summary>The unit of a timed ban.</summary>
public enum DurationUnit
{
    /// <summary>
    /// A timed ban's length is counted in one of these units.
    /// </summary>
    Minutes,
    Hours
}

/// <summary>One added/updated/removed row of a ledger summary.</summary>
public enum LedgerChange
{
    /// <summary>
    /// Each summary row shows how that entry changed.
    /// </summary>
    Unchanged,
    Added,
    Updated,
    Removed
}
