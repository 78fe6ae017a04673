/*
 * Holds product identity and version strings as constants; because they are const, their values
 * are copied into each assembly compiled against them.
 */
namespace ZalraRia.Thing;

/// <summary>Stable names and fixed constants. No runtime behavior.</summary>
public static class ThingCore
{
    public const string PluginGuid = "com.cyribex.thing";
    public const string ProductName = "Thing";
    public const string ProductVersion = "0.1.14";
    public const string Family = "Runestone";
    public const string TokenNamespace = "thing";
    public const string TokenPrefix = "cyribex_thing_";
    public const string DataFolder = "Cyribex/thing";
    public const string SupportedGameVersion = "1.0.17";
}
