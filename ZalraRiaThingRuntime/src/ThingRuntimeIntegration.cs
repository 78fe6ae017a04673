/*
 * Two static helpers that act on the local peer. ThingTeleportOwner answers three request shapes:
 * a consent prompt whose button submits a yes/no response, a cancel that closes it, and a move
 * that teleports the local player. Tick then checks where the player landed and either settles
 * them on clear ground or sends them back to where they started. The teleport state sits in static
 * fields bound to one session generation and one server peer, so Tick must keep being called for
 * moves to finish or time out. ThingTerrain checks a circular area, then clears terrain modifiers
 * and edited height and paint cells inside it.
 */
namespace ZalraRia.Thing.Runtime;
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Reflection;using ZalraRia.Cyribex.Crucible.UI;using HarmonyLib;
using ZalraRia.Thing.Integration;
using UnityEngine;
using Crucible=ZalraRia.Cyribex.Crucible;
/// <summary>Sole representative executing (server) or applying owner-authored state.</summary>
internal static class ThingTeleportOwner {
 /// <summary>
 /// Prompt state: the open window, the request token, the target character's ZDO id string, and
 /// real-time deadlines for the prompt and the move.
 /// </summary>
 static KitWindow? prompt;static string token="";static string character="";static float promptExpires,moveExpires;
 /// <summary>
 /// A generation of -1 means no session is bound. The server peer captured with each request is
 /// compared against the current one in SameSession.
 /// </summary>
 static long generation=-1;static ZNetPeer? server;static Player? actor;
 /// <summary>
 /// Read by reflection. If the field cannot be found, CooledDown is always false, so every move is
 /// refused.
 /// </summary>
 static readonly System.Reflection.FieldInfo? cooldown=AccessTools.Field(typeof(Player),"m_teleportCooldown");
 /// <summary>
 /// moving covers the wait for arrival, and recovering covers the wait before returning to
 /// departure. Tick clears both when it finishes.
 /// </summary>
 static Vector3 destination,departure;static bool moving,recovering;
 static bool Active=>Plugin.Ready&&Plugin.AllowsUi&&Crucible.Plugin.IsReady&&Crucible.Plugin.Session.AuthorityReady&&ThingModules.Active(ThingModule.WorldTools);
 /// <summary>
 /// The authority only needs a matching generation. A client also needs the captured server peer to
 /// still be the current one and still be connected.
 /// </summary>
 static bool SameSession=>Active&&generation==Crucible.Plugin.Session.Generation&&(Crucible.Plugin.Session.IsAuthority?true:server==ZNet.instance?.GetServerPeer()&&server?.m_rpc?.IsConnected()==true);
 /// <summary>
 /// Succeeds only for a live local player whose view is valid and owned and whose ZDO uid text
 /// equals expected.
 /// </summary>
 static bool Local(string expected,out Player? player){player=Player.m_localPlayer;if(player==null||player.IsDead())return false;ZNetView view=player.GetComponent<ZNetView>();return view!=null&&view.IsValid()&&view.IsOwner()&&player.GetZDO()?.m_uid.ToString()==expected;}
 /// <summary>
 /// Every reply is a successful operation carrying one string, so a refusal is reported as the
 /// value "unavailable" and not as a failure.
 /// </summary>
 internal static Crucible.OperationExecution<IReadOnlyList<string>> Apply(Crucible.PeerCommandContext context,IReadOnlyList<string> request){
   // The context must be local or a verified server connection from the current generation.
   // Anything shorter than two elements is refused.
   if(!Active||(!context.IsLocal&&!context.ServerConnectionVerified)||context.Session.Generation!=Crucible.Plugin.Session.Generation||request.Count<2)return Reply("unavailable");
   // Replies "canceled" even when the token does not match. ClosePrompt(false) without decline
   // never submits a response.
   if(request[0]=="cancel"&&request.Count==2){if(SameSession&&token==request[1])ClosePrompt(false);return Reply("canceled");}
   // Refused while a prompt is open or a move is underway. The token must be exactly 32 characters
   // and the mode must be goto or bring. The prompt lives for 30 seconds of real time.
   if(request[0]=="prompt"&&request.Count==5){if(prompt!=null||moving||recovering||request[1].Length!=32||request[2] is not("goto" or "bring")||request[3].Length>Moderation.Reasons.MaxLength||!Local(request[4],out Player? _))return Reply("unavailable");KitWindow? w=KitWindow.Create("Thing_TeleportConsent",new Vector2(620,270));if(w==null)return Reply("unavailable");prompt=w;generation=context.Session.Generation;server=ZNet.instance?.GetServerPeer();token=request[1];character=request[4];promptExpires=Time.realtimeSinceStartup+30;
    TMPro.TMP_Text t=KitAlmanacDialog.Label(w.Panel,"Title",ThingText.Text("teleport_prompt_title"),new(20,-16),new(580,35),22);if(KitCanvas.Heading!=null)t.font=KitCanvas.Heading;KitCanvas.Fit(t);
    // Rich text is turned off so the reason string is shown literally.
    KitAlmanacDialog.Label(w.Panel,"Request",ThingText.Format(request[2]=="goto"?"teleport_prompt_goto":"teleport_prompt_bring",request[3]),new(20,-65),new(580,100),17).richText=false;
    // Accept submits yes. Decline and closing the window submit no. ClosePrompt detaches Closed
    // before closing the window, so the handler does not run twice.
    var accept=KitButton.Create(w.Panel,"Accept",ThingText.Text("teleport_accept"),()=>ClosePrompt(true),new(20,-210),new(270,40));var decline=KitButton.Create(w.Panel,"Decline",ThingText.Text("teleport_decline"),()=>ClosePrompt(false,true),new(330,-210),new(270,40));w.Focusable(accept,0);w.Focusable(decline,1);w.Closed+=Closed;w.Open();return Reply("shown");}
   // Coordinates are parsed with the invariant culture and Float style, so "12.5" parses and
   // "12,5" does not. The player must not be teleporting already and must pass the cooldown check.
   if(request[0]!="move"||request.Count!=5||moving||recovering||!Local(request[1],out Player? p)||p.IsTeleporting()||!CooledDown(p)||!float.TryParse(request[2],NumberStyles.Float,CultureInfo.InvariantCulture,out float x)||!float.TryParse(request[3],NumberStyles.Float,CultureInfo.InvariantCulture,out float y)||!float.TryParse(request[4],NumberStyles.Float,CultureInfo.InvariantCulture,out float z))return Reply("unavailable");
   // Both the target and the current position must pass Valid. Any open prompt is closed without a
   // response, and the decision is marked before the teleport is attempted.
   Vector3 target=new(x,y,z);if(!ThingTeleportCommands.Valid(target)||!ThingTeleportCommands.Valid(p.transform.position))return Reply("unavailable");ClosePrompt(false);generation=context.Session.Generation;server=ZNet.instance?.GetServerPeer();character=request[1];actor=p;departure=p.transform.position;destination=target;context.MarkDecisionMade();
   // If TeleportTo refuses, moving stays false, so Tick does nothing further.
   if(!p.TeleportTo(target,p.transform.rotation,true)){actor=null;return Reply("unavailable");}
   moving=true;moveExpires=Time.realtimeSinceStartup+30;return Reply("accepted");
 }
 static Crucible.OperationExecution<IReadOnlyList<string>> Reply(string value)=>Crucible.OperationExecution<IReadOnlyList<string>>.Success([value]);
 /// <summary>
 /// The reflected value must be at least 2. For example, 1.5 fails and the move is refused.
 /// </summary>
 static bool CooledDown(Player player)=>cooldown?.GetValue(player) is float value&&value>=2;
 static void Closed()=>ClosePrompt(false,true);
 /// <summary>
 /// The window and token are captured before the fields are cleared. A response is sent only if the
 /// session, character and deadline all still hold and the close was an explicit accept or decline,
 /// so timeouts and resets close the prompt silently.
 /// </summary>
 static void ClosePrompt(bool accepted,bool decline=false){KitWindow? window=prompt;string decided=token;bool submit=window!=null&&SameSession&&Local(character,out _)&&Time.realtimeSinceStartup<promptExpires;prompt=null;token="";if(window!=null){window.Closed-=Closed;window.Close();window.Destroy();}if(submit&&(accepted||decline))ThingTeleportCommands.Submit(["respond",decided,accepted?"yes":"no"]);}
 /// <summary>
 /// Leaving the session resets everything. An expired prompt, or a character that changed or died,
 /// is closed without a response. A move whose character or actor changed is dropped without a
 /// message.
 /// </summary>
 internal static void Tick(){if(!SameSession){Reset();return;}if(prompt!=null&&(Time.realtimeSinceStartup>=promptExpires||!Local(character,out _)))ClosePrompt(false);if(!moving&&!recovering)return;if(!Local(character,out Player? p)||p!=actor){moving=recovering=false;actor=null;return;}
  // The 30-second deadline covers the whole move, and recovery refreshes it. While the game is
  // still teleporting, Tick waits.
  if(Time.realtimeSinceStartup>=moveExpires){moving=recovering=false;actor=null;Report("teleport_unknown");return;}if(p.IsTeleporting())return;
  // Recovery waits for the cooldown, then teleports back to the departure point once and reports
  // the spot as unsafe, without checking that return.
  if(recovering){if(!CooledDown(p))return;recovering=false;actor=null;p.TeleportTo(departure,p.transform.rotation,true);Report("teleport_unsafe");return;}
  // Checks only horizontal distance. For example, a destination of (100, 100) and a landing at
  // (101, 102) give about 2.24, which is over 2 and so starts recovery.
  if(Vector2.Distance(new(destination.x,destination.z),new(p.transform.position.x,p.transform.position.z))>2){Recover();return;}
  if(ZNetScene.instance==null||!ZNetScene.instance.IsAreaReady(destination))return;Vector3 target=destination;int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");
  // Casts first from 2 m above the target, then from 1000 m above. A hit from the second cast
  // overwrites hit.
  if(!Physics.Raycast(target+Vector3.up*2,Vector3.down,out RaycastHit hit,2000,mask,QueryTriggerInteraction.Ignore)&&!Physics.Raycast(target+Vector3.up*1000,Vector3.down,out hit,2000,mask,QueryTriggerInteraction.Ignore)){Recover();return;}
  // The ground height is floored at 30, then raised by 0.6. For example, a hit at y=12 gives
  // y=30.6. If that spot is blocked, a nearby spot is tried.
  target.y=Mathf.Max(hit.point.y,30f)+.6f;if(!Clear(target,hit.normal.y)&&!TryResolve(target,out target)){Recover();return;}
  // Places the transform and rigidbody directly with zero velocity, and sets the reflected
  // air-altitude field to the landing height.
  moving=false;actor=null;p.transform.position=target;Rigidbody? body=p.GetComponent<Rigidbody>();if(body){body.position=target;body.linearVelocity=Vector3.zero;}AccessTools.Field(typeof(Character),"m_maxAirAltitude")?.SetValue(p,target.y);Report("teleport_arrived");}
 static void Recover(){moving=false;recovering=true;moveExpires=Time.realtimeSinceStartup+30;Report("teleport_recovering");}
 /// <summary>
 /// Builds the player's capsule from its collider and scale, or uses radius 0.4 and height 1.8 when
 /// there is no capsule. Any overlapping collider not under the player fails the check. The slope
 /// must have a normal y of at least 0.65 unless the position sits at the floored height of 30.6 or
 /// below.
 /// </summary>
 static bool Clear(Vector3 position,float normalY){Player? player=Player.m_localPlayer;CapsuleCollider? capsule=player?player.GetComponent<CapsuleCollider>():null;Vector3 scale=player?player.transform.lossyScale:Vector3.one;float radius=capsule?capsule.radius*Mathf.Max(scale.x,scale.z):.4f;float height=capsule?Mathf.Max(capsule.height*scale.y,radius*2):1.8f;Vector3 center=position+(capsule?Vector3.Scale(capsule.center,scale):Vector3.up*.9f);Vector3 span=Vector3.up*(height*.5f-radius);int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","character","character_net","character_ghost");foreach(Collider c in Physics.OverlapCapsule(center-span,center+span,radius,mask,QueryTriggerInteraction.Ignore))if(player==null||!c.transform.IsChildOf(player.transform))return false;return ZNetScene.instance!=null&&ZNetScene.instance.IsAreaReady(position)&&(normalY>=.65f||position.y<=30.61f);}
 /// <summary>
 /// Tries 16 candidates at 5 m and 8 m from the target in 45° steps. Each casts down 180 m from 80
 /// m above and skips hits on a Ship. The first clear candidate wins.
 /// </summary>
 static bool TryResolve(Vector3 target,out Vector3 landing){landing=target;int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain");foreach(float ring in new[]{5f,8f})for(int i=0;i<8;i++){Vector3 candidate=target+new Vector3(Mathf.Cos(i*Mathf.PI/4)*ring,0,Mathf.Sin(i*Mathf.PI/4)*ring);if(!Physics.Raycast(candidate+Vector3.up*80,Vector3.down,out RaycastHit hit,180,mask,QueryTriggerInteraction.Ignore)||hit.collider.GetComponentInParent<global::Ship>())continue;candidate.y=Mathf.Max(hit.point.y,30f)+.6f;if(!Clear(candidate,hit.normal.y))continue;landing=candidate;return true;}return false;}
 static void Report(string key)=>MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,ThingText.Text(key));
 internal static void Reset(){ClosePrompt(false);moving=recovering=false;actor=null;character="";server=null;generation=-1;}
}
/// <summary>Shared, terrain-only query and reset helpers.</summary>
public static class ThingTerrain {
 /// <summary>The only player-facing reason for an incomplete terrain scan.</summary>
 public const string Incomplete="terrain_incomplete";

 /// <summary>Owner conflict is only acted upon inside an owned reset RPC.</summary>
 public const string Ownership="terrain_ownership";

 /// <summary>A non-terrain piece touches or is inside the reset area.</summary>
 public const string OtherPieces="terrain_other_pieces";

 /// <summary>Checks every effect source before any terrain mutation starts.</summary>
 /// <param name="center">Terrain reset center.</param>
 /// <param name="radius">Integer world-metre radius.</param>
 /// <param name="verdict">Authority-derived actor verdict.</param>
 /// <param name="requester">Owned report value added to the request.</param>
 /// <param name="requireOwner">Require claims for owner action.</param>
 /// <param name="serverOnly">False only in the one final owned action.</param>
 /// <returns>Translation key, or <c>null</c> if the area is valid.</returns>
 public static string? Check(Vector3 center,int radius,Admin.Verdict verdict,long requester,bool requireOwner=false,bool serverOnly=true){
  // Radius must be between 1 and 50 and the center must be finite. Other values are reported as an
  // incomplete scan.
  if(radius<1||radius>50||!Finite(center.x)||!Finite(center.y)||!Finite(center.z))return Incomplete;
  // The piece footprints from Area are given to the shared decision, which may refuse because of
  // other pieces or because the actor is not an admin.
  WorldAdmin.TerrainOutcome decision=WorldAdmin.TerrainReset.Decide(verdict,requester,center.x,center.z,radius,Area(center,radius));
  if(decision==WorldAdmin.TerrainOutcome.RefusedOtherPieces)return OtherPieces;
  if(decision==WorldAdmin.TerrainOutcome.RefusedNotAdmin)return Admin.AdminCheck.TextKey(Admin.Verdict.NotAdmin);
  if(decision!=WorldAdmin.TerrainOutcome.Proceed)return Incomplete;
  string? failure=Collect(center,radius,out _,out _,requireOwner,serverOnly);
  // Without requireOwner, an area with no single owner (Owner returns 0) is reported as an
  // ownership conflict.
  return failure??(!requireOwner&&Owner(center,radius)==0?Ownership:null);
 }

 /// <summary>Returns the claim required before a local admin may request the area.</summary>
 public static long Owner(Vector3 center,int radius){
  // Collects without requiring ownership or server role. Any collection failure yields 0.
  if(Collect(center,radius,out List<Heightmap> maps,out List<TerrainModifier> modifiers,false,false)!=null)return 0;
  HashSet<long> owners=[];
  foreach(Heightmap map in maps){TerrainComp? c=TerrainComp.FindTerrainCompiler(map.transform.position);if(c)owners.Add(c.m_nview.GetZDO().GetOwner());}
  foreach(TerrainModifier modifier in modifiers)owners.Add(modifier.GetComponent<ZNetView>().GetZDO().GetOwner());
  // If nothing in the area is edited, the local peer is the required owner. Two or more distinct
  // owners yield 0.
  if(owners.Count==0)return ZNet.GetUID();
  return owners.Count==1?owners.First():0;
 }

 /// <summary>Performs the destructive server/local portion after the final RPC claim check.</summary>
 public static string? Reset(Vector3 center,int radius,Admin.Verdict verdict,long requester,out int changes,bool serverOnly=true){
  // Checks again with ownership required, then collects again to get the lists that will be
  // changed.
  changes=0;string? failure=Check(center,radius,verdict,requester,true,serverOnly);if(failure!=null)return failure;
  failure=Collect(center,radius,out List<Heightmap> maps,out List<TerrainModifier> modifiers,true,serverOnly);if(failure!=null)return failure;
  // Each modifier must be owned. Every heightmap it affects is poked before the modifier is
  // destroyed, and each one counts as one change.
  foreach(TerrainModifier modifier in modifiers){ZNetView view=modifier.GetComponent<ZNetView>();if(!Owned(view))return Ownership;foreach(Heightmap map in maps)if(map.TerrainVSModifier(modifier))map.Poke(0,false);view.Destroy();changes++;}
  foreach(Heightmap map in maps){
   TerrainComp? c=TerrainComp.FindTerrainCompiler(map.transform.position);if(!c)continue;
   if(!Owned(c.m_nview))return Ownership;
   // Converts the center to height-cell coordinates. For example, a map at x=0 with scale 1 and
   // width 64 and a center at x=10 gives 42.
   float x=(center.x-map.transform.position.x)/map.m_scale+c.m_width*.5f,z=(center.z-map.transform.position.z)/map.m_scale+c.m_width*.5f;
   bool tainted=false;
   // Height arrays use a (width+1)-wide grid. Each edited cell is cleared and counted.
   foreach(int index in WorldAdmin.TerrainCells.InRadius(c.m_width+1,x,z,radius,map.m_scale))if(c.m_modifiedHeight[index]){c.m_modifiedHeight[index]=false;c.m_levelDelta[index]=0;c.m_smoothDelta[index]=0;tainted=true;changes++;}
   // Paint cells are indexed from the vertex-mask origin, not the map center.
   Vector3 origin=map.VertexMaskToWorld(0,0);x=(center.x-origin.x)/map.m_scale;z=(center.z-origin.z)/map.m_scale;
   foreach(int index in WorldAdmin.TerrainCells.InRadius(c.m_width+1,x,z,radius,map.m_scale))if(c.m_modifiedPaint[index]){c.m_modifiedPaint[index]=false;c.m_paintMask[index]=Color.clear;tainted=true;changes++;}
   // Saves and pokes only compilers that actually changed.
   if(tainted){c.Save(false);map.Poke(0,false);}
  }
  if(changes>0&&ClutterSystem.instance!=null)ClutterSystem.instance.ResetGrass(center,radius);return null;
 }

 /// <summary>
 /// Fails closed: anything unloaded, distant, malformed or unowned stops the scan with a key
 /// instead of a partial list.
 /// </summary>
 static string? Collect(Vector3 center,int radius,out List<Heightmap> maps,out List<TerrainModifier> modifiers,bool requireOwner,bool serverOnly){
  maps=[];modifiers=[];
  if(ZNet.instance==null||serverOnly&&!ZNet.instance.IsServer()||!Loaded(center,radius))return Incomplete;
  Heightmap.FindHeightmap(center,radius,maps);
  if(maps.Count==0)return Incomplete;
  foreach(Heightmap map in maps){
   if(map==null||map.IsDistantLod||!Finite(map.m_scale)||map.m_scale<=0)return Incomplete;
   TerrainComp? compiler=TerrainComp.FindTerrainCompiler(map.transform.position);
   if(compiler){
    // The compiler must be initialized, match the heightmap width, and have arrays shaped for its
    // grid.
    if(!compiler.m_initialized||compiler.m_width!=map.m_width||!WorldAdmin.TerrainCells.Shape(compiler.m_width+1,compiler.m_modifiedHeight?.Length??0,compiler.m_levelDelta?.Length??0,compiler.m_smoothDelta?.Length??0,compiler.m_modifiedPaint?.Length??0,compiler.m_paintMask?.Length??0))return Incomplete;
    if(compiler.m_nview==null||!compiler.m_nview.IsValid())return Incomplete;
    long owner=compiler.m_nview.GetZDO().GetOwner();
    if(owner==0||requireOwner&&!Owned(compiler.m_nview))return Ownership;
   }
  }
  foreach(TerrainModifier modifier in TerrainModifier.GetAllInstances()){
   if(modifier==null)continue;
   float distance=Utils.DistanceXZ(modifier.transform.position,center);
   if(!Finite(distance))return Incomplete;
   // Extent is the modifier radius times √2, covering its corners.
   float extent=modifier.GetRadius()*Mathf.Sqrt(2);
   if(!Finite(extent)||extent<0)return Incomplete;
   if(distance>radius+extent)continue;
   // For example, with radius 10 and extent 4.24, a modifier 15 m away is skipped, while one 7 m
   // away crosses the edge and blocks the reset.
   if(distance+extent>radius)return Incomplete;
   ZNetView? view=modifier.GetComponent<ZNetView>();
   if(view==null||!view.IsValid())return Incomplete;
   long owner=view.GetZDO().GetOwner();
   if(owner==0||requireOwner&&!Owned(view))return Ownership;
   modifiers.Add(modifier);
  }
  return null;
 }
 static bool Owned(ZNetView? view){return view!=null&&view.IsValid()&&view.IsOwner();}
 static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
 /// <summary>
 /// Every zone in the square bounding the circle must be loaded.
 /// </summary>
 static bool Loaded(Vector3 center,int radius){ZoneSystem? zones=ZoneSystem.instance;if(!zones)return false;var min=ZoneSystem.GetZone(center-new Vector3(radius,0,radius));var max=ZoneSystem.GetZone(center+new Vector3(radius,0,radius));for(int y=min.y;y<=max.y;y++)for(int x=min.x;x<=max.x;x++)if(!zones.IsZoneLoaded(new(x,y)))return false;return true;}
 static WorldAdmin.TerrainArea Area(Vector3 center,int radius){
  if(!Loaded(center,radius))return new(false,[]);
  List<WorldAdmin.PieceFootprint> pieces=[];
  foreach(Piece piece in Piece.s_allPieces){
   if(!piece)continue;Collider[] colliders=[.. piece.GetComponentsInChildren<Collider>().Where(c=>c&&c.enabled)];
   // A piece with no enabled colliders within radius+50 m makes the scan incomplete, because its
   // footprint cannot be measured.
   if(colliders.Length==0){if(Utils.DistanceXZ(piece.transform.position,center)<=radius+50)return new(false,pieces);continue;}
   Bounds bounds=colliders[0].bounds;foreach(Collider collider in colliders.Skip(1))bounds.Encapsulate(collider.bounds);
   // Reach is the horizontal half-diagonal of the combined collider bounds.
   float reach=new Vector2(bounds.extents.x,bounds.extents.z).magnitude;
   if(!Finite(bounds.center.x)||!Finite(bounds.center.z)||!Finite(reach))return new(false,pieces);
   pieces.Add(new(bounds.center.x,bounds.center.z,reach,piece.GetCreator()));
  }
  return new(true,pieces);
 }
}
