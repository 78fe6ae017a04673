namespace ZalraRia.Thing.WorldAdmin;

/// <summary>Kind of a destroyed object.</summary>
public enum DropKind
{
    /// <summary>
    /// LooseItem is the zero value, so an unset DropKind reads as LooseItem.
    /// </summary>
    LooseItem,

    PlacedItem,

    BuildingPiece,

    Container,

    Tombstone,

    SwimmingFish,
}

/// <summary>Outcome of routing an incoming destroy request.</summary>
public enum DropReceiptOutcome
{
    /// <summary>No gating fired; let the request through.</summary>
    Continue,

    /// <summary>The request is dropped.</summary>
    Refused,

    Recovery,
}

/// <summary>What to do with a client's placement request.</summary>
public enum TerrainOutcome
{
    /// <summary>
    /// Proceed is the zero value, so a default TerrainOutcome lets the placement through.
    /// </summary>
    Proceed,

    /// <summary>The admin check failed.</summary>
    RefusedNotAdmin,

    RefusedIncomplete,

    RefusedOtherPieces,
}
