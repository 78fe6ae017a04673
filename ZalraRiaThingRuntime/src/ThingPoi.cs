/*
 * Serves the world's generated location list over a registered request operation and also exposes
 * it as a capability. Read is the calling side: it checks local availability, sends the request
 * through RequestClient, and returns the reply or throws with the failure code. Apply is the
 * server side. It re-checks product and session state, resolves the sending peer, applies the
 * Information mischief decision, audits the outcome, and returns each location's prefab name, x,
 * y, z position and placed flag. Initialize must run before Read can succeed, and Shutdown
 * disposes the registration.
 */
namespace ZalraRia.Thing.Runtime;
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Threading;using System.Threading.Tasks;using ZalraRia.Cyribex.Crucible;using ZalraRia.Thing.Moderation;using ZalraRia.Thing.Admin;using ZalraRia.Thing.WorldAdmin;
public static class ThingPoi
{
 /// <summary>
 /// The request carries no data beyond the single byte 1. Encoding false, or decoding anything
 /// other than that byte, throws. Replies are handled by PoiData.
 /// </summary>
 private sealed class Codec:IOperationCodec<bool,IReadOnlyList<Tuple<string,float,float,float,bool>>>{public byte[] EncodeRequest(bool request){if(!request)throw new ArgumentException("Invalid POI request.");return new[]{(byte)1};}public bool DecodeRequest(byte[]bytes){if(bytes==null||bytes.Length!=1||bytes[0]!=1)throw new FormatException("Invalid POI request.");return true;}public byte[]EncodeReply(IReadOnlyList<Tuple<string,float,float,float,bool>>reply){return PoiData.Encode(reply);}public IReadOnlyList<Tuple<string,float,float,float,bool>>DecodeReply(byte[]bytes){return PoiData.Decode(bytes);}}
 private static IDisposable? operation;
 /// <summary>
 /// The registration handle stays in operation. Read treats a null handle as unavailable.
 /// </summary>
 internal static void Initialize(ProductRegistration registration){operation=ZalraRia.Cyribex.Crucible.Plugin.Services!.Operations.Register(registration,new OperationDescriptor("cyribex.thing.poi_locations",PoiData.Version),new Codec(),(c,r)=>Apply(c,r));
  registration.AddCapability<Func<CancellationToken,Task<IReadOnlyList<Tuple<string,float,float,float,bool>>>>>("cyribex.thing.poi",PoiData.Version,Read);}
 public static async Task<IReadOnlyList<Tuple<string,float,float,float,bool>>>Read(CancellationToken cancellation){cancellation.ThrowIfCancellationRequested();
  // Every gate raises the same PoiUnavailable error, so callers cannot tell which check failed.
  if(operation==null||!Plugin.Ready||!ThingModules.ProductActive(out var why)||!ActionCatalog.Visible(ThingAction.PoiService,ThingModules.StepAside.AdminToolLoaded)||!CyribexMischief.Allows("com.cyribex.thing",MischiefCategory.Information,ref why))throw new InvalidOperationException("PoiUnavailable");
  var result=await ZalraRia.Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<bool,IReadOnlyList<Tuple<string,float,float,float,bool>>>("cyribex.thing.poi_locations",true,cancellation).ConfigureAwait(false);cancellation.ThrowIfCancellationRequested();
  // A non-succeeded result throws with the server's code, for example PoiUnavailable,
  // MischiefDenied, PoiWorldNotReady or PoiLimit.
  if(result.State!=OperationState.Succeeded)throw new InvalidOperationException(result.Code);return result.Reply!;}
 private static OperationExecution<IReadOnlyList<Tuple<string,float,float,float,bool>>>Apply(AuthorityContext context,bool request){var z=ZNet.instance;ZNetPeer? peer;ZalraRia.Thing.Moderation.Actor actor;
  // The request is refused if the authority session is not ready or belongs to an earlier
  // generation than the current one.
  if(!request||!Plugin.Ready||z==null||!z.IsServer()||!ThingServer.Active||Plugin.Settings==null||!ThingModules.ProductActive(out var why)||!ActionCatalog.Visible(ThingAction.PoiService,ThingModules.StepAside.AdminToolLoaded)||!context.Session.AuthorityReady||context.Session.Generation!=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation)return OperationExecution<IReadOnlyList<Tuple<string,float,float,float,bool>>>.Rejected("PoiUnavailable");
  // SenderId is parsed as the peer's numeric uid. Only a ready peer with a connected RPC matches;
  // otherwise peer stays null, and a remote request is then denied.
  peer=!context.IsLocal&&long.TryParse(context.SenderId,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var uid)?z.GetPeers().FirstOrDefault(p=>p!=null&&p.IsReady()&&p.m_uid==uid&&p.m_rpc!=null&&p.m_rpc.IsConnected()):null;
  bool allowed=context.IsLocal?CyribexMischief.Allows("com.cyribex.thing",MischiefCategory.Information,ref why):peer!=null&&CyribexMischief.DecideForPeer(peer.m_rpc,MischiefCategory.Information).Allowed;
  // The audit actor is "host"/"console" for local calls. Remote calls use the peer's host name, or
  // "peer:" plus the sender id.
  actor=new ZalraRia.Thing.Moderation.Actor(context.IsLocal?"host":peer?.m_socket?.GetHostName()??"peer:"+context.SenderId,context.IsLocal?"console":peer?.m_playerName??"");
  if(!allowed){ThingServer.Audit(actor,ThingAction.PoiService,default(ZalraRia.Thing.Moderation.Actor),AuditOutcome.Refused,"Information category denied");return OperationExecution<IReadOnlyList<Tuple<string,float,float,float,bool>>>.Rejected("MischiefDenied");}
  // The request is refused until zone locations have been generated.
  var zones=ZoneSystem.instance;if(zones==null||!zones.LocationsGenerated||zones.m_locationInstances==null)return OperationExecution<IReadOnlyList<Tuple<string,float,float,float,bool>>>.Rejected("PoiWorldNotReady");
  // An InvalidOperationException raised while selecting the data is reported as PoiLimit instead
  // of propagating.
  try{var data=PoiData.Select(zones.m_locationInstances.Values.Select(location=>Tuple.Create(location.m_location?.m_prefabName??"",location.m_position.x,location.m_position.y,location.m_position.z,location.m_placed)));ThingServer.Audit(actor,ThingAction.PoiService,default(ZalraRia.Thing.Moderation.Actor),AuditOutcome.Done,"native location data requested");return OperationExecution<IReadOnlyList<Tuple<string,float,float,float,bool>>>.Success(data);}
  catch(InvalidOperationException){return OperationExecution<IReadOnlyList<Tuple<string,float,float,float,bool>>>.Rejected("PoiLimit");}}
 /// <summary>
 /// Disposing and nulling the handle makes later Read calls fail as unavailable.
 /// </summary>
 internal static void Shutdown(){operation?.Dispose();operation=null;}
}
