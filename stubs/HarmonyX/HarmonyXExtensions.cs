// Stand-in for the one member of HarmonyX (the Harmony build that BepInEx ships) that Thing calls
// and Lib.Harmony lacks.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Removes every patch this Harmony instance applied.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
