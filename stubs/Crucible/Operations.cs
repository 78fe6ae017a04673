// Replacement of the maker's Crucible kit: networked operations (client -> server) and peer commands (server -> peer), carried
// across the stand-in world's sides through the codecs the callers hand in (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string id, Version version) => Id = id;

        public string Id { get; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply reply);
        TReply DecodeReply(byte[] bytes);
    }

    /// <summary>How a handler answered: a reply, a refusal code, "ask me again later", or "state needs recovery".</summary>
    public sealed class OperationExecution<TReply>
    {
        enum Kind { Success, Rejected, Pending, RecoveryRequired }

        readonly Kind kind;

        OperationExecution(Kind kind, TReply reply, string code, Func<OperationExecution<TReply>>? poll)
        {
            this.kind = kind;
            Reply = reply;
            Code = code;
            Poll = poll;
        }

        public TReply Reply { get; }
        public string Code { get; }
        public Func<OperationExecution<TReply>>? Poll { get; }
        public bool IsPending => kind == Kind.Pending;

        public static OperationExecution<TReply> Success(TReply reply) => new(Kind.Success, reply, "", null);
        public static OperationExecution<TReply> Rejected(string code) => new(Kind.Rejected, default!, code, null);
        public static OperationExecution<TReply> Pending(Func<OperationExecution<TReply>> poll) => new(Kind.Pending, default!, "", poll);
        public static OperationExecution<TReply> RecoveryRequired() => new(Kind.RecoveryRequired, default!, "RecoveryRequired", null);

        internal OperationState State => kind switch
        {
            Kind.Success => OperationState.Succeeded,
            Kind.Rejected => OperationState.Rejected,
            _ => OperationState.RecoveryRequired
        };
    }

    public enum OperationState
    {
        Succeeded,
        Rejected,
        Failed,
        RecoveryRequired
    }

    public sealed class OperationResult<TReply>
    {
        internal OperationResult(OperationState state, TReply? reply, string code)
        {
            State = state;
            Reply = reply;
            Code = code;
        }

        public OperationState State { get; }
        public TReply? Reply { get; }
        /// <summary>Empty on success; otherwise the handler's refusal code or the kit's failure code.</summary>
        public string Code { get; }
    }

    /// <summary>What the server knows about a request's sender.</summary>
    public sealed class AuthorityContext
    {
        internal AuthorityContext(string senderId, bool isLocal, bool isAdmin, SessionSnapshot session)
        {
            SenderId = senderId;
            IsLocal = isLocal;
            IsAdmin = isAdmin;
            Session = session;
        }

        /// <summary>The sender's peer uid as invariant text.</summary>
        public string SenderId { get; }
        /// <summary>The request came from the server's own side.</summary>
        public bool IsLocal { get; }
        /// <summary>The server's admin list names the sender (always true for a local sender).</summary>
        public bool IsAdmin { get; }
        /// <summary>The server's session when the request arrived.</summary>
        public SessionSnapshot Session { get; }
        public void MarkDecisionMade() { }
    }

    /// <summary>What a peer knows about a command the server sent it.</summary>
    public sealed class PeerCommandContext
    {
        internal PeerCommandContext(bool isLocal, bool serverConnectionVerified, SessionSnapshot session)
        {
            IsLocal = isLocal;
            ServerConnectionVerified = serverConnectionVerified;
            Session = session;
        }

        /// <summary>The server sent the command to its own side.</summary>
        public bool IsLocal { get; }
        /// <summary>The command arrived over this peer's connection to its server.</summary>
        public bool ServerConnectionVerified { get; }
        /// <summary>The receiving peer's session when the command arrived.</summary>
        public SessionSnapshot Session { get; }
        public void MarkDecisionMade() { }
    }

    public sealed class OperationRegistry
    {
        internal readonly Dictionary<string, object> Handlers = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>Registers a server-side handler; <paramref name="admit"/>, when given, screens senders before decoding.</summary>
        public IDisposable Register<TRequest, TReply>(ProductRegistration owner, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler,
            Func<AuthorityContext, bool>? admit = null) =>
            Exchange.Add(owner, Handlers, descriptor.Id, new OperationHandler<TRequest, TReply>(codec, handler, admit));
    }

    public sealed class PeerCommandRegistry
    {
        internal readonly Dictionary<string, object> Handlers = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>Registers a peer-side handler for commands the server sends.</summary>
        public IDisposable Register<TRequest, TReply>(ProductRegistration owner, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<PeerCommandContext, TRequest, OperationExecution<TReply>> handler) =>
            Exchange.Add(owner, Handlers, descriptor.Id, new PeerCommandHandler<TRequest, TReply>(codec, handler));
    }

    sealed class OperationHandler<TRequest, TReply>
    {
        internal OperationHandler(IOperationCodec<TRequest, TReply> codec,
            Func<AuthorityContext, TRequest, OperationExecution<TReply>> handle, Func<AuthorityContext, bool>? admit)
        {
            Codec = codec;
            Handle = handle;
            Admit = admit;
        }

        internal IOperationCodec<TRequest, TReply> Codec { get; }
        internal Func<AuthorityContext, TRequest, OperationExecution<TReply>> Handle { get; }
        internal Func<AuthorityContext, bool>? Admit { get; }
    }

    sealed class PeerCommandHandler<TRequest, TReply>
    {
        internal PeerCommandHandler(IOperationCodec<TRequest, TReply> codec,
            Func<PeerCommandContext, TRequest, OperationExecution<TReply>> handle)
        {
            Codec = codec;
            Handle = handle;
        }

        internal IOperationCodec<TRequest, TReply> Codec { get; }
        internal Func<PeerCommandContext, TRequest, OperationExecution<TReply>> Handle { get; }
    }

    /// <summary>Sends operation requests from the current side to the server.</summary>
    public sealed class RequestClient
    {
        internal RequestClient() { }

        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operationId, TRequest request, CancellationToken cancellation)
        {
            if (!Plugin.Services.Operations.Handlers.TryGetValue(operationId, out object found))
                return Exchange.Done<TReply>(OperationState.Rejected, "UnknownOperation");
            if (found is not OperationHandler<TRequest, TReply> operation)
                return Exchange.Done<TReply>(OperationState.Failed, "ContractMismatch");
            ZNetPeer? sender = StandIn.Side;
            long senderUid = sender?.m_uid ?? StandIn.As(null, ZNet.GetUID);
            return Exchange.Carry(operation.Codec, request, null, cancellation, decoded =>
            {
                // Runs on the server's side: the context is what the server knows of the sender.
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return OperationExecution<TReply>.Rejected("NoServer");
                var context = new AuthorityContext(senderUid.ToString(CultureInfo.InvariantCulture), sender == null,
                    sender == null || Sessions.IsAdmin(sender), Sessions.Current());
                if (operation.Admit != null && !operation.Admit(context)) return OperationExecution<TReply>.Rejected("NotAdmitted");
                return operation.Handle(context, decoded);
            });
        }
    }

    /// <summary>Sends commands from the server to one peer (or to its own side, named by its own uid).</summary>
    public sealed class PeerCommandClient
    {
        readonly Dictionary<string, object> sent = new Dictionary<string, object>(StringComparer.Ordinal);
        long sentGeneration = -1;

        internal PeerCommandClient() { }

        /// <summary>A repeated key for the same peer and command gets the first send's result instead of running twice.</summary>
        public Task<OperationResult<TReply>> SendAsync<TRequest, TReply>(string peerId, string commandId, string key, TRequest request,
            CancellationToken cancellation)
        {
            if (StandIn.Side != null || ZNet.instance == null || !ZNet.instance.IsServer())
                return Exchange.Done<TReply>(OperationState.Rejected, "NotServer");
            if (!Plugin.Services.PeerCommands.Handlers.TryGetValue(commandId, out object found))
                return Exchange.Done<TReply>(OperationState.Rejected, "UnknownCommand");
            if (found is not PeerCommandHandler<TRequest, TReply> command)
                return Exchange.Done<TReply>(OperationState.Failed, "ContractMismatch");
            if (!long.TryParse(peerId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long uid))
                return Exchange.Done<TReply>(OperationState.Rejected, "PeerUnavailable");
            bool local = uid == ZNet.GetUID();
            ZNetPeer? peer = local ? null : ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.m_uid == uid);
            if (!local && peer == null) return Exchange.Done<TReply>(OperationState.Rejected, "PeerUnavailable");

            long generation = Sessions.Current().Generation;
            if (generation != sentGeneration) { sent.Clear(); sentGeneration = generation; }
            string sendKey = peerId + "\n" + commandId + "\n" + key;
            if (sent.TryGetValue(sendKey, out object earlier) && earlier is Task<OperationResult<TReply>> again) return again;

            Task<OperationResult<TReply>> task = Exchange.Carry(command.Codec, request, peer, cancellation, decoded =>
                command.Handle(new PeerCommandContext(local, !local, Sessions.Current()), decoded));
            sent[sendKey] = task;
            return task;
        }
    }

    /// <summary>The wire: encode on the sending side, decode and handle on the receiving side, carry the reply back.</summary>
    static class Exchange
    {
        static readonly List<Func<bool>> pending = new List<Func<bool>>();

        internal static IDisposable Add(ProductRegistration owner, Dictionary<string, object> handlers, string id, object handler)
        {
            if (handlers.ContainsKey(id)) throw new InvalidOperationException(id + " is already registered.");
            handlers[id] = handler;
            return owner.Own(new Removal(() => { if (handlers.TryGetValue(id, out object now) && now == handler) handlers.Remove(id); }));
        }

        internal static Task<OperationResult<TReply>> Done<TReply>(OperationState state, string code) =>
            Task.FromResult(new OperationResult<TReply>(state, default, code));

        internal static Task<OperationResult<TReply>> Carry<TRequest, TReply>(IOperationCodec<TRequest, TReply> codec, TRequest request,
            ZNetPeer? receiver, CancellationToken cancellation, Func<TRequest, OperationExecution<TReply>> handle)
        {
            if (cancellation.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(cancellation);
            byte[] sentBytes;
            try { sentBytes = codec.EncodeRequest(request); }
            catch (Exception) { return Done<TReply>(OperationState.Failed, "EncodeFailed"); }

            var done = new TaskCompletionSource<OperationResult<TReply>>();
            OperationExecution<TReply>? current = null;
            bool Step()
            {
                if (cancellation.IsCancellationRequested) { done.TrySetCanceled(); return true; }
                try
                {
                    current = StandIn.As(receiver, () =>
                    {
                        if (current == null)
                        {
                            TRequest decoded;
                            try { decoded = codec.DecodeRequest(sentBytes); }
                            catch (Exception) { return OperationExecution<TReply>.Rejected("DecodeFailed"); }
                            return handle(decoded);
                        }
                        return current.Poll!();
                    });
                }
                catch (Exception e)
                {
                    KitLog.Source.LogError("Handler failed: " + e);
                    done.TrySetResult(new OperationResult<TReply>(OperationState.Failed, default, "HandlerFailed"));
                    return true;
                }
                if (current.IsPending) return false;
                if (current.State != OperationState.Succeeded)
                {
                    done.TrySetResult(new OperationResult<TReply>(current.State, default, current.Code));
                    return true;
                }
                try
                {
                    OperationExecution<TReply> finished = current;
                    byte[] replyBytes = StandIn.As(receiver, () => codec.EncodeReply(finished.Reply));
                    done.TrySetResult(new OperationResult<TReply>(OperationState.Succeeded, codec.DecodeReply(replyBytes), ""));
                }
                catch (Exception) { done.TrySetResult(new OperationResult<TReply>(OperationState.Failed, default, "ReplyCodecFailed")); }
                return true;
            }
            // The first step runs the handler and polls once more at most if it answered pending.
            if (!Step() && !Step()) pending.Add(Step);
            return done.Task;
        }

        internal static void Pump()
        {
            foreach (Func<bool> step in pending.ToArray())
                if (step()) pending.Remove(step);
        }
    }
}
