// Stand-in world: which side of the one process is running now (not part of the game).
public static class StandIn
{
    /// <summary>null = the host (listen server); otherwise that connected peer's client.</summary>
    public static ZNetPeer? Side { get; private set; }

    /// <summary>Runs on the given side, then switches back (also on exceptions).</summary>
    public static void As(ZNetPeer? side, System.Action run)
    {
        ZNetPeer? previous = Side;
        Side = side;
        try { run(); }
        finally { Side = previous; }
    }

    public static T As<T>(ZNetPeer? side, System.Func<T> run)
    {
        ZNetPeer? previous = Side;
        Side = side;
        try { return run(); }
        finally { Side = previous; }
    }
}
