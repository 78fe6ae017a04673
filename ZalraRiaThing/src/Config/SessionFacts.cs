/*
 * Immutable snapshot of session kind, server kind and admin flag, read by SettingAccess.Decide.
 */
namespace ZalraRia.Thing.Config
{
    public readonly struct SessionFacts
    {
        public SessionFacts(SessionKind kind, ServerKind server, bool admin)
        {
            Kind = kind;
            Server = server;
            Admin = admin;
        }

        public SessionKind Kind { get; }
        public ServerKind Server { get; }
        public bool Admin { get; }

        /// <summary>
        /// Every session kind except RemoteClient counts as authority.
        /// </summary>
        public bool IsAuthority => Kind != SessionKind.RemoteClient;
    }
}
