using System.IO;

namespace ZalraRia.Thing.Runtime;

/// <summary>Files in Thing's data folder under the BepInEx config path.</summary>
public static class ThingPaths {
  /// <summary>
  /// All Thing data files live in one folder, which is also scanned for announcement backups.
  /// </summary>
  public static string DataFolder => Path.Combine(BepInEx.Paths.ConfigPath, "Cyribex", "thing");
  public static string LedgerFile => Path.Combine(DataFolder, "ledger.txt");
  public static string AnnouncementsFile => Path.Combine(DataFolder, "Thing.Announcements.yml");
  public static string PermissionsFile => Path.Combine(DataFolder, "permissions.txt");
}
