namespace ZalraRia.Thing.Config;

/// <summary>How one editable setting's meaning is scoped.</summary>
public enum SettingScope
{
    /// <summary>
    /// Local settings affect only this instance; server-authoritative ones are decided by the
    /// server.
    /// </summary>
    Local,
    ServerAuthoritative
}
