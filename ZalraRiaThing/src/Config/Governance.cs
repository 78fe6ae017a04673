namespace ZalraRia.Thing.Config;

/// <summary>How remote configuration editing is scoped.</summary>
public enum RemoteConfigScope
{
    /// <summary>
    /// Scopes run from the narrowest, this product's own files, to every config file.
    /// </summary>
    CyribexOnly,
    AllowList,
    AllConfigFiles
}

/// <summary>Why a setting cannot be edited.</summary>
public enum BlockReason
{
    None,
    SetByServer,
    VanillaServer,
    ProductDisabled,
    /// <summary>
    /// Editing waits until the session's authority is known.
    /// </summary>
    AuthorityPending
}

/// <summary>What kind of server the session is connected to.</summary>
public enum ServerKind
{
    Unknown,
    Vanilla,
    CrucibleWithoutThing,
    Thing
}

/// <summary>How the current session runs.</summary>
public enum SessionKind
{
    SinglePlayer,
    Host,
    DedicatedServer,
    RemoteClient
}
