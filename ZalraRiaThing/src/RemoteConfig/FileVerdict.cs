namespace ZalraRia.Thing.RemoteConfig;

/// <summary>Whether a client may write a relative path under the base directory.</summary>
public enum FileVerdict
{
    /// <summary>Extension and path look safe and the path isn't an admin-only list file.</summary>
    Allowed,

    /// <summary>The relative path is empty, absolute, or escapes the base via "..".</summary>
    RefusedPath,

    /// <summary>The relative path resolves to a symlink.</summary>
    RefusedLink,

    /// <summary>This file holds moderation or permission lists and is admin-only.</summary>
    RefusedAdminList,

    /// <summary>File extension isn't on the allowlist.</summary>
    RefusedExtension,

    /// <summary>The scope is not one the client may write to.</summary>
    RefusedScope,

    /// <summary>Incoming file exceeds the per-write size cap.</summary>
    RefusedTooLarge,
}
