namespace ZalraRia.Thing.Integration;

/// <summary>Product modules. World Tools is a member.</summary>
public enum ThingModule
{
    /// <summary>
    /// Adding a member creates a new module switch.
    /// </summary>
    WorldTools
}
