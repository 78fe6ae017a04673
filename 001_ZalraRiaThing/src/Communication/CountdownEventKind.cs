namespace ZalraRia.Thing.Communication;

/// <summary>Events raised along a countdown.</summary>
public enum CountdownEventKind
{
    /// <summary>
    /// The stages a shutdown countdown raises.
    /// </summary>
    Start,
    Warn,
    Save
}
