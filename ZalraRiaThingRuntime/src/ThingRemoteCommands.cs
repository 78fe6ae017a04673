/*
 * Carries thing commands between clients and the server over a Crucible remote operation.
 * Initialize registers the operation with Apply as its handler and a Codec that defers to
 * RemoteAdmin, and Available reports whether that registration exists. On a client, Send starts an
 * async request and stores its task in a shared pending list, and Tick, called each frame, prints
 * finished replies on the main thread. On the server, Apply names the caller, works out its
 * access, refuses and possibly audits, or otherwise runs ThingCommand.Execute. Shutdown disposes
 * the registration and drops pending replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Moderation;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime
{
    /// <summary>
    /// Registers Thing's remote console operation and relays an ordinary client's
    /// <c>thing</c> prose through it. Kept apart from <see cref="ThingCommand"/>
    /// so the console's own meaning stays free of any transport.
    /// </summary>
    public static class ThingRemoteCommands
    {
        /// <summary>
        /// Tasks started by Send that Tick has not yet printed; Shutdown empties it, so replies
        /// still in flight are then never printed.
        /// </summary>
        private static readonly List<Task<OperationResult<IReadOnlyList<string>>>>
            pending = new List<Task<OperationResult<IReadOnlyList<string>>>>();

        private static IDisposable operation;
        private static CyribexLog log;

        /// <summary>True once registered; clients read it before offering to relay.</summary>
        public static bool Available => operation != null;

        /// <summary>Registers the remote console operation.</summary>
        public static void Initialize(ProductRegistration registration, CyribexLog logger)
        {
            log = logger;
            // The operation name must match the one Send invokes, and the returned handle is what
            // Available and Shutdown test.
            operation = CruciblePlugin.Services.Operations.Register(registration,
                new OperationDescriptor("cyribex.thing.admin_command", RemoteAdmin.OperationVersion),
                new Codec(),
                Apply,
                null);
        }

        /// <summary>Client side: put the typed arguments to the server by intent.</summary>
        public static void Send(string[] args)
        {
            // Blank or whitespace arguments are dropped before sending, and no cancellation token
            // is used, so a request stays pending until it completes or Shutdown clears it.
            pending.Add(CruciblePlugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(
                "cyribex.thing.admin_command",
                args.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray(),
                CancellationToken.None));
        }

        /// <summary>Called every frame so a late reply still prints on the main
        /// thread, where the game's console is safe to touch.</summary>
        public static void Tick()
        {
            if (pending.Count == 0)
            {
                return;
            }

            // Iterating a copy lets finished tasks be removed from the list inside the loop.
            foreach (Task<OperationResult<IReadOnlyList<string>>> task in pending.ToArray())
            {
                if (!task.IsCompleted)
                {
                    continue;
                }

                pending.Remove(task);
                IEnumerable<string> lines;
                // A faulted or cancelled task prints the same Faulted failure line.
                if (task.Status != TaskStatus.RanToCompletion)
                {
                    lines = new[] { ThingText.Format("cmd_remote_failed", "Faulted") };
                }
                else
                {
                    OperationResult<IReadOnlyList<string>> result = task.Result;
                    if (result.State == OperationState.Succeeded)
                    {
                        lines = result.Reply;
                    }
                    else
                    {
                        // A failed reply is mapped to a text key by its code, and only the generic
                        // remote-failure key has the code formatted into it.
                        string key = RemoteAdmin.TextKey(result.Code);
                        lines = new[]
                        {
                            key == "cmd_remote_failed"
                                ? ThingText.Format(key, result.Code)
                                : ThingText.Text(key)
                        };
                    }
                }

                foreach (string line in lines)
                {
                    // Printing is skipped when no game console exists.
                    Console.instance?.Print(line);
                }
            }
        }

        /// <summary>Drops the registration and any replies still pending.</summary>
        public static void Shutdown()
        {
            operation?.Dispose();
            operation = null;
            pending.Clear();
            log = null;
        }

        private static OperationExecution<IReadOnlyList<string>> Apply(
            AuthorityContext context, IReadOnlyList<string> args)
        {
            ZNet net = ZNet.instance;
            // server is true only when settings exist, this instance is a server, ThingServer is
            // active and the product is on.
            bool server = Plugin.Settings != null && net != null && net.IsServer() &&
                ThingServer.Active &&
                ThingModules.ProductActive(out ConfigBlockReason blocked);
            Actor caller = Caller(context, out string hostName);

            // A remote sender gets full access only when the context marks it admin and the game
            // also lists its host name as admin, so an empty host name never qualifies.
            bool fullAccess = context.IsLocal ||
                              (context.IsAdmin && hostName.Length > 0 && net != null &&
                               net.IsAdmin(hostName));
            ParsedCommand parsed = CommandParser.Parse(args);
            // Callers without full access are judged by the rights recorded under their host name.
            AdminRight right = fullAccess ? AdminRight.None : ThingAccess.Of(hostName);
            // open, held and players are the three ways a caller without full access can pass:
            // asking for its own rights, holding the right for the requested action, or reading
            // the player list with the ListPlayers right. They match the early paths in Execute.
            bool open = parsed.Kind == CommandKind.Action &&
                        parsed.Action == ThingAction.GrantEdit &&
                        parsed.Text == "self";
            bool held = parsed.Kind == CommandKind.Action &&
                        AdminPermissions.Covers(right, parsed.Action);
            bool players = parsed.Kind == CommandKind.Status &&
                args.Count >= 2 &&
                string.Equals(args[0], "ui-read", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(args[1], "players", StringComparison.OrdinalIgnoreCase) &&
                AdminPermissions.Covers(right, ThingAction.ListPlayers);

            // Refusal returns null when the request may proceed and a reason code otherwise; only
            // NotAdmin is audited, and only on a running server.
            string refused = RemoteAdmin.Refusal(server, fullAccess || open || held ||
                players);
            if (refused != null)
            {
                log?.Info("Thing remote command from " + caller.Id + " refused: " + refused + ".");
                if (server && refused == "NotAdmin")
                {
                    ThingServer.Audit(caller, ActionOf(args), default,
                        AuditOutcome.Refused, "remote: not admin");
                }

                return OperationExecution<IReadOnlyList<string>>.Rejected(refused);
            }

            // The decision is marked before Execute runs. ToList forces the lazy Execute to finish
            // inside the handler, with fullAccess passed as the admin flag and the sender id as
            // the connection.
            context.MarkDecisionMade();
            return OperationExecution<IReadOnlyList<string>>.Success(
                ThingCommand.Execute(args, caller, context.IsLocal,
                    fullAccess, context.SenderId).ToList());
        }

        /// <summary>Names the caller: a local host as host/their name, a peer
        /// by its host name and player name.</summary>
        private static Actor Caller(AuthorityContext context, out string hostName)
        {
            // hostName stays empty for local callers and for remote senders that cannot be
            // resolved to a peer, so such senders never reach full access.
            hostName = "";
            if (context.IsLocal)
            {
                return new Actor("host", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "console");
            }

            ZNet net = ZNet.instance;
            // A sender id that is not a signed integer, or a missing network instance, gives a
            // peer: id with no name.
            if (net == null || !long.TryParse(context.SenderId, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out long uid))
            {
                return new Actor("peer:" + context.SenderId, "");
            }

            // A parsed uid with no matching peer also leaves hostName empty and falls back to the
            // peer: id.
            ZNetPeer peer = net.GetPeers().FirstOrDefault(p => p != null && p.m_uid == uid);
            hostName = peer?.m_socket?.GetHostName() ?? "";
            return new Actor(hostName.Length > 0 ? hostName : "peer:" + context.SenderId,
                peer?.m_playerName ?? "");
        }

        /// <summary>The action a refused request asked for, for its audit line.</summary>
        private static ThingAction ActionOf(IReadOnlyList<string> args)
        {
            ParsedCommand parsed = CommandParser.Parse(args);
            // Anything other than an admin command audits as ThingAction.ListPlayers, the parser's default.
            return parsed.Kind == CommandKind.Action ? parsed.Action : ThingAction.ListPlayers;
        }

        /// <summary>
        /// Requests and replies are both string lists, encoded and decoded entirely by RemoteAdmin.
        /// </summary>
        private sealed class Codec : IOperationCodec<IReadOnlyList<string>, IReadOnlyList<string>>
        {
            public byte[] EncodeRequest(IReadOnlyList<string> request) => RemoteAdmin.EncodeRequest(request);
            public IReadOnlyList<string> DecodeRequest(byte[] bytes) => RemoteAdmin.DecodeRequest(bytes);
            public byte[] EncodeReply(IReadOnlyList<string> reply) => RemoteAdmin.EncodeReply(reply);
            public IReadOnlyList<string> DecodeReply(byte[] bytes) => RemoteAdmin.DecodeReply(bytes);
        }
    }
}
