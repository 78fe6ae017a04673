/*
 * Lets an admin override the local player's auto-pickup range through the "pickup" console command
 * and keeps the chosen value in wanted. Tick reapplies it whenever PickupRadius.Reapply asks, and
 * clears it once admin rights are lost. Shutdown restores the prefab default.
 */
namespace ZalraRia.Thing.Runtime;
using ZalraRia.Thing.WorldAdmin;using ZalraRia.Cyribex.Crucible;using System.Globalization;

public static class ThingPickup
{
 private static float? wanted;private static CyribexLog? log;
 public static void Initialize(CyribexLog owner){log=owner;}
 public static float? Wanted=>wanted;
 /// <summary>
 /// Only a command with exactly one argument passes text on. Any other count reaches Apply as null
 /// and gets the usage message.
 /// </summary>
 public static bool Run(string[] args){if(args.Length==0||!string.Equals(args[0],"pickup",System.StringComparison.OrdinalIgnoreCase))return false;Console.instance?.Print(Apply(args.Length==2?args[1]:null));return true;}
 public static string Apply(string? text){if(!ThingModules.Active(Integration.ThingModule.WorldTools))return ThingText.Text("refused_product_off");if(!ThingPanel.CanAdmin)return ThingText.Text("refused_not_admin");
  // A successful parse that yields null means reset. wanted becomes null, and the range returns to
  // Base().
  if(text is null||!PickupRadius.TryParse(text,out var radius))return ThingText.Text("pickup_usage");wanted=radius;var player=Player.m_localPlayer;if(player!=null)player.m_autoPickupRange=radius??Base();
  log?.Info("Thing pickup radius "+(radius is null?"reset to "+Metres(Base())+" m":Metres(radius.Value)+" m")+".");return radius is null?ThingText.Format("pickup_reset",Metres(Base())):ThingText.Format("pickup_set",Metres(radius.Value));}
 /// <summary>
 /// Losing admin rights restores the default and clears wanted, so later ticks do nothing.
 /// </summary>
 public static void Tick(){var player=Player.m_localPlayer;if(wanted is null||player==null)return;if(!ThingPanel.CanAdmin){player.m_autoPickupRange=Base();wanted=null;log?.Info("Thing pickup radius reset: no longer an admin here.");return;}
  if(PickupRadius.Reapply(wanted,player.m_autoPickupRange))player.m_autoPickupRange=wanted.Value;}
 public static void Shutdown(){if(wanted is not null&&Player.m_localPlayer!=null)Player.m_localPlayer.m_autoPickupRange=Base();wanted=null;}
 /// <summary>
 /// The default is read from the player prefab. It falls back to 2 when no game or prefab is
 /// available.
 /// </summary>
 public static float Base(){var prefab=Game.instance!=null?Game.instance.m_playerPrefab:null;var player=prefab!=null?prefab.GetComponent<Player>():null;return player!=null?player.m_autoPickupRange:2f;}
 /// <summary>
 /// Prints up to two decimals with invariant culture, for example 2.5 becomes "2.5" and 3 becomes
 /// "3".
 /// </summary>
 private static string Metres(float value)=>value.ToString("0.##",CultureInfo.InvariantCulture);
}
