/*
 * Records the server connection and client session seen at a configuration sync. CurrentGeneration
 * returns that session's generation only while the same network instance, server RPC and session
 * still hold, and -1 otherwise; ThingConfig.ServerBinds compares the result with the live
 * generation.
 */
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime {

    internal sealed class ThingSyncReceipt {
        private ZNet network;
        private ZRpc server;
        private string epoch = "";
        private long world;

        internal void Observe() {
            network = ZNet.instance;
            // On a host, or with no network, the server stays null, so CurrentGeneration returns
            // -1.
            server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
            // The identity is cleared first so an observe with no usable session drops what an
            // earlier sync recorded.
            epoch = "";
            world = 0L;
            if (server != null && server.IsConnected() && CruciblePlugin.IsReady) {
                SessionSnapshot session = CruciblePlugin.Session;
                if (session.Role == SessionRole.Client && !string.IsNullOrEmpty(session.SessionId)) {
                    epoch = session.SessionId;
                    world = session.WorldId;
                }
            }
        }

        internal long CurrentGeneration {
            get {
                // After a reconnect the objects differ by reference, so the result stays -1 until
                // the next Observe.
                if (!CruciblePlugin.IsReady || network == null || server == null || !server.IsConnected()
                    || !ReferenceEquals(network, ZNet.instance) || network.IsServer()
                    || !ReferenceEquals(server, network.GetServerRPC())) { return -1L; }
                SessionSnapshot session = CruciblePlugin.Session;
                if (session.Role != SessionRole.Client || !session.AuthorityReady || session.WorldId == 0L
                    || string.IsNullOrEmpty(session.SessionId)) { return -1L; }
                // A sync seen before the session id or world id was known adopts the first valid
                // session (with that session id, when one was seen) here.
                if (world == 0L && (epoch.Length == 0 || epoch == session.SessionId)) { epoch = session.SessionId; world = session.WorldId; }
                // Example: observed session "a" with the live session now "b" gives -1.
                if (epoch != session.SessionId || world != session.WorldId) { return -1L; }
                return session.Generation;
            }
        }
    }
}
