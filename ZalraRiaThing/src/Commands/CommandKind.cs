namespace ZalraRia.Thing.Commands;

/// <summary>What a console command line resolves to.</summary>
public enum CommandKind
{
    /// <summary>
    /// Unknown is for lines that match no command.
    /// </summary>
    Help,
    Status,
    Action,
    Usage,
    Unknown
}
