/*
 * Lists the item drops near a point that the drop rules allow to be removed, each tagged with a
 * SHA-256 fingerprint of its saved item data, and later destroys only the drops whose id and
 * fingerprint appear in an approved list. Loaded builds Target values, and their Approval strings
 * ("id|fingerprint") are the entries that RemoveOwned parses back. Both methods filter through
 * Eligible, which classifies each drop with Kind and leaves the distance decision to
 * DropRules.Removes.
 */
namespace ZalraRia.Thing.Runtime;
using System.Collections.Generic;using System.Linq;using System.Security.Cryptography;using ZalraRia.Thing.WorldAdmin;

public static class ThingDrops
{
 public readonly struct Target{public Target(string id,long owner,string fingerprint){Id=id;Owner=owner;Fingerprint=fingerprint;}
  /// <summary>
  /// Approval joins the id and the hash with '|', and RemoveOwned splits it again at the last '|'.
  /// </summary>
  public string Id{get;}public long Owner{get;}public string Fingerprint{get;}public string Approval=>Id+"|"+Fingerprint;}
 public static IReadOnlyList<Target> Loaded(UnityEngine.Vector3 center,int radius)
 {var result=new List<Target>();
  foreach(var drop in ItemDrop.s_instances.ToArray())if(Eligible(drop,center,radius)){
   // Drops whose ZDO has owner 0, or whose fingerprint cannot be computed, are left out of the
   // list.
   var view=drop.GetComponent<ZNetView>();if(!view||!view.IsValid()||view.GetZDO().GetOwner()==0||!TryFingerprint(drop,out var fingerprint))continue;
   result.Add(new Target(view.GetZDO().m_uid.ToString(),view.GetZDO().GetOwner(),fingerprint));}
  return result;}
 public static bool RemoveOwned(UnityEngine.Vector3 center,int radius,IReadOnlyList<string> approved,out int removed)
 {removed=0;var claims=new Dictionary<string,string>(System.StringComparer.Ordinal);
  // Any malformed entry or repeated id rejects the whole list before anything is looked up. The
  // hash must be exactly 64 characters of 0-9 or A-F, which matches TryFingerprint's uppercase
  // "X2" output. Because of that, lowercase hashes fail.
  foreach(var entry in approved){var cut=entry.LastIndexOf('|');if(cut<=0)return false;var hash=entry.Substring(cut+1);if(hash.Length!=64||hash.Any(c=>c is<'0'or>'9' and<'A'or>'F'))return false;var id=entry.Substring(0,cut);if(claims.ContainsKey(id))return false;claims[id]=hash;}
  var resolved=new Dictionary<string,ItemDrop>(System.StringComparer.Ordinal);
  foreach(var drop in ItemDrop.s_instances.ToArray())if(Eligible(drop,center,radius)){var view=drop.GetComponent<ZNetView>();if(!view||!view.IsValid())continue;var id=view.GetZDO().m_uid.ToString();if(claims.TryGetValue(id,out var expected)&&TryFingerprint(drop,out var actual)&&actual==expected)resolved[id]=drop;}
  // Ownership is checked for every matched drop before any of them is destroyed.
  foreach(var candidate in resolved.Values)if(!candidate.GetComponent<ZNetView>().IsOwner())return false;
  // Eligibility and ownership are checked again during removal. Returning false here leaves
  // removed at the count already destroyed.
  foreach(var drop in resolved.Values)if(Eligible(drop,center,radius)){var view=drop.GetComponent<ZNetView>();if(!view||!view.IsValid()||!view.IsOwner())return false;
   // The fingerprint is recomputed, so a drop whose item data changed after resolution is not
   // destroyed.
   if(TryFingerprint(drop,out var actual)&&actual==claims[view.GetZDO().m_uid.ToString()]){view.Destroy();removed++;}}
  return true;}
 /// <summary>
 /// The item data is serialized into a ZPackage and hashed, giving a 64-character uppercase hex
 /// string. Any exception yields false, and callers then skip that drop.
 /// </summary>
 private static bool TryFingerprint(ItemDrop item,out string fingerprint){fingerprint="";try{var package=new ZPackage();item.m_itemData.Save(package);using var sha=SHA256.Create();fingerprint=sha.ComputeHash(package.GetArray()).Select(b=>b.ToString("X2")).Aggregate((a,b)=>a+b);return true;}catch{return false;}}
 private static bool Eligible(ItemDrop item,UnityEngine.Vector3 center,int radius)
  {if(!item||item.m_itemData is null||item.m_itemData.m_pickedUp||item.m_pickupRequester||item.transform.parent)return false;return DropRules.Removes(Kind(item),UnityEngine.Vector3.Distance(center,item.transform.position),radius);}
 /// <summary>
 /// The checks run in order: tombstone, container, fish, then stand or piece. The first match
 /// decides the kind, so a drop under both a TombStone and a Container counts as Tombstone.
 /// </summary>
 private static DropKind Kind(ItemDrop item)
 {if(item.GetComponentInParent<TombStone>())return DropKind.Tombstone;if(item.GetComponentInParent<Container>())return DropKind.Container;if(item.GetComponentInParent<Fish>())return DropKind.SwimmingFish;if(item.GetComponentInParent<ItemStand>()||item.IsPiece())return DropKind.PlacedItem;
  // A drop with no Rigidbody, or a kinematic one, is treated as placed. Only a dynamic body makes
  // it a loose item.
  var body=item.GetComponent<UnityEngine.Rigidbody>();return !body||body.isKinematic?DropKind.PlacedItem:DropKind.LooseItem;}
}
