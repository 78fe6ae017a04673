// Stand-in for the other admin tool plug-in that Thing steps aside for (not that plug-in): it is listed by the
// chainloader and keeps its hotkeys in its own .cfg; it does nothing else.
using BepInEx;
using BepInEx.Configuration;

namespace StandIns.AdminTool
{
    [BepInPlugin("com.icecub.valheimadmintool", "Valheim_Admin_Tool", "1.0.0")]
    public sealed class AdminToolPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("Hotkeys", "WardOverride", KeyboardShortcut.Empty, "Turns the ward override on or off.");
            Config.Bind("Hotkeys", "RemoveDrops", KeyboardShortcut.Empty, "Removes the drops around you.");
        }
    }
}
