using System;
using System.Globalization;
using System.Linq;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Thing.Runtime;

/// <summary>Typed Thing notices. A key is the stable string identifying a caption, translated through
/// <see cref="ThingText"/> by the receiving side; its arguments are transmitted alongside it.</summary>
public static class ThingNotices {
  public const string RpcName = "ZalraRia_Thing_Notice";
  /// <summary>
  /// The unit separator joins arguments, so an argument containing it splits into extra arguments
  /// on receipt.
  /// </summary>
  const char Separator = '\u001f';
  static ZRoutedRpc? registered; static CyribexLog? log;
  public static void Initialize(CyribexLog logger) { log = logger; }
  public static void Tick() {
    ZRoutedRpc? rpc = ZRoutedRpc.instance;
    // Registration is redone only when the RPC instance changes, for example after reconnecting.
    if (rpc is null || ReferenceEquals(rpc, registered)) return;
    rpc.Register<string, string>(RpcName, Receive);
    registered = rpc;
  }
  public static void Send(long target, string key, params object[] arguments) {
    ZRoutedRpc? rpc = ZRoutedRpc.instance;
    if (rpc is null) return;
    string joined = string.Join(Separator.ToString(),
      arguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? ""));
    rpc.InvokeRoutedRPC(target, RpcName, key ?? "", joined);
  }
  public static void Broadcast(string key, params object[] arguments) => Send(0, key, arguments);
  static void Receive(long sender, string key, string joined) {
    ZRoutedRpc? dispatcher = ZRoutedRpc.instance; ZNet? net = ZNet.instance;
    if (dispatcher is null || net == null) return;
    // A server only accepts notices from its own loopback; a client only from its current server.
    if (!net.IsServer() && sender != dispatcher.GetServerPeerID()) return;
    if (net.IsServer() && sender != dispatcher.m_id) return;
    var arguments = (joined ?? "").Split(Separator)
      .Cast<object>().ToArray();
    // An empty key shows the joined arguments as raw text instead of a translated caption.
    string message = !string.IsNullOrEmpty(key)
      ? ThingText.Format(key, arguments)
      : joined ?? "";
    if (log is not null) ThingText.Centre(message, log);
  }
  public static void Shutdown() { registered = null; }
}
