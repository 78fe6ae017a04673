// Replacement of the maker's Crucible kit: the kit plugin, product registration and the session view (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The kit's plugin. Ready once the loader has woken it; its Update drives operations and peer
    /// commands that answered "pending" (the example loads it like any other plugin).
    /// </summary>
    [BepInPlugin(Guid, "Crucible", "0.3.33")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.crucible";
        static Plugin? instance;

        public static bool IsReady => instance;
        public static CrucibleServices Services { get; } = new CrucibleServices();
        public static SessionSnapshot Session => Sessions.Current();
        public static RequestClient RequestClient { get; } = new RequestClient();
        public static PeerCommandClient PeerCommandClient { get; } = new PeerCommandClient();

        /// <summary>Polls every pending operation once on its side; Update calls it each frame.</summary>
        public static void Pump() => Exchange.Pump();

        void Awake() => instance = this;
        void Update() { Pump(); CyribexConversion.Assist(); UI.KitMenu.Tick(); }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public enum MultiplayerPolicy
    {
        Optional,
        RequiredSameVersion
    }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string id, string name, Version version, Version contractVersion, Version minimumContractVersion,
            MultiplayerPolicy multiplayer, string family)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    /// <summary>A product's hold on the kit: what it added goes away when it is disposed.</summary>
    public sealed class ProductRegistration : IDisposable
    {
        readonly List<IDisposable> owned = new List<IDisposable>();

        internal ProductRegistration(ProductMetadata metadata) => Metadata = metadata;

        public ProductMetadata Metadata { get; }
        public bool IsActive { get; private set; } = true;

        public IDisposable AddCapability<T>(string id, Version version, T surface) where T : class =>
            Own(Plugin.Services.Capabilities.Add(this, id, version, surface));

        internal IDisposable Own(IDisposable item)
        {
            if (!IsActive) { item.Dispose(); throw new ObjectDisposedException(Metadata.Id); }
            owned.Add(item);
            return item;
        }

        public void Dispose()
        {
            if (!IsActive) return;
            IsActive = false;
            foreach (IDisposable item in owned.ToArray()) item.Dispose();
            owned.Clear();
            Plugin.Services.Products.Remove(this);
        }
    }

    public sealed class CrucibleServices
    {
        internal readonly List<ProductRegistration> Products = new List<ProductRegistration>();

        public OperationRegistry Operations { get; } = new OperationRegistry();
        public PeerCommandRegistry PeerCommands { get; } = new PeerCommandRegistry();
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (Find(metadata.Id) != null) throw new InvalidOperationException("Product " + metadata.Id + " is already registered.");
            var registration = new ProductRegistration(metadata);
            Products.Add(registration);
            return registration;
        }

        internal ProductRegistration? Find(string id) => Products.FirstOrDefault(p => p.Metadata.Id == id && p.IsActive);
    }

    public enum SessionRole
    {
        Undetermined,
        Offline,
        SinglePlayer,
        ListenHost,
        DedicatedServer,
        /// <summary>A connected client.</summary>
        Client,
        /// <summary>A connected client that the server's admin list names.</summary>
        Admin
    }

    public sealed class SessionSnapshot
    {
        internal SessionSnapshot(SessionRole role, string sessionId, long worldId, long generation, bool authorityReady, bool isAuthority, bool isAdmin)
        {
            Role = role;
            SessionId = sessionId;
            WorldId = worldId;
            Generation = generation;
            AuthorityReady = authorityReady;
            IsAuthority = isAuthority;
            IsAdmin = isAdmin;
        }

        public SessionRole Role { get; }
        public string SessionId { get; }
        public long WorldId { get; }
        /// <summary>Grows by one each time the world (the host's network) changes.</summary>
        public long Generation { get; }
        public bool AuthorityReady { get; }
        public bool IsAuthority { get; }
        public bool IsAdmin { get; }
    }

    /// <summary>The session as the current side sees it.</summary>
    static class Sessions
    {
        static ZNet? world;
        static long generation;
        static string sessionId = "";
        static long fallbackWorldId;

        internal static SessionSnapshot Current()
        {
            ZNet? host = StandIn.As(null, () => ZNet.instance);
            if (!ReferenceEquals(host, world))
            {
                world = host;
                generation++;
                sessionId = host != null ? System.Guid.NewGuid().ToString("N") : "";
                fallbackWorldId = host != null ? System.Guid.NewGuid().GetHashCode() | 1L : 0L;
            }
            ZNet? net = ZNet.instance;
            if (net == null || host == null) return new SessionSnapshot(SessionRole.Offline, "", 0, generation, false, false, false);
            long worldId = net.GetWorldUID();
            if (worldId == 0) worldId = fallbackWorldId;
            ZNetPeer? side = StandIn.Side;
            if (side == null)
                return new SessionSnapshot(net.IsDedicated() ? SessionRole.DedicatedServer : SessionRole.ListenHost,
                    sessionId, worldId, generation, true, true, true);
            bool admin = IsAdmin(side);
            return new SessionSnapshot(admin ? SessionRole.Admin : SessionRole.Client, sessionId, worldId, generation, true, false, admin);
        }

        /// <summary>Whether the server's admin list names this peer (by its platform id).</summary>
        internal static bool IsAdmin(ZNetPeer peer)
        {
            string hostName = peer.m_socket?.GetHostName() ?? "";
            return hostName.Length > 0 && StandIn.As(null, () => ZNet.instance != null && ZNet.instance.IsAdmin(hostName));
        }
    }
}
