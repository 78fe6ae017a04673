/*
 * Decides whether a remote config request may use a file. Check runs its tests in a fixed order
 * and returns the first refusal: unsafe path, link, the admin list, wrong extension or
 * unregistered YAML, out of scope, then size. Protected and RawTextEditable are separate checks
 * that Check does not call.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ZalraRia.Thing.Config;

namespace ZalraRia.Thing.RemoteConfig {
    public static class RemoteFiles {
        public const long MaxBytes = 1024 * 1024;
        public const string CyribexPrefix = "com.cyribex.";
        public const string ThingConfig = "com.cyribex.thing.cfg";
        public const string ThingFolder = "Cyribex/thing/";

        public static FileVerdict Check(FileRequest request, FilePolicy policy) {
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            string path = request.Path;
            if (!SafePath(path)) return FileVerdict.RefusedPath;
            if (request.IsLink) return FileVerdict.RefusedLink;
            // This is an exact match, so it refuses a root adminlist.txt in any letter case but
            // not a file of that name in a subfolder.
            if (string.Equals(path, "adminlist.txt", StringComparison.OrdinalIgnoreCase))
                return FileVerdict.RefusedAdminList;

            bool root = path.IndexOf('/') < 0;
            bool cfg = path.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase);
            bool yaml = path.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase);
            // A YAML path must be registered under the policy's comparer; every other path must
            // end in .cfg.
            if (yaml ? !policy.RegisteredYaml.Contains(path) : !cfg)
                return FileVerdict.RefusedExtension;

            StringComparison comparison = policy.CaseSensitive
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Registered YAML is in scope at any depth, but .cfg files only at the root:
            // "sub/x.cfg" is refused under every scope, while "com.cyribex.x.cfg" passes under
            // every scope.
            bool cyribex = yaml || (root && path.StartsWith(CyribexPrefix, comparison));
            bool inScope = policy.Scope switch {
                RemoteConfigScope.AllowList => cyribex || (root && policy.AllowList.Contains(path)),
                RemoteConfigScope.AllConfigFiles => cyribex || root,
                _ => cyribex,
            };
            if (!inScope) return FileVerdict.RefusedScope;
            // Sizes from 0 to 1 MiB inclusive are accepted.
            if (request.SizeBytes < 0 || request.SizeBytes > MaxBytes)
                return FileVerdict.RefusedTooLarge;
            return FileVerdict.Allowed;
        }

        /// <summary>A config-relative forward-slash path: no backslash, colon, control characters or dot segments.</summary>
        public static bool SafePath(string path) {
            if (string.IsNullOrEmpty(path) || path[0] == '/') return false;
            foreach (char c in path) {
                if (c == '\\' || c == ':' || char.IsControl(c)) return false;
            }
            foreach (string part in path.Split('/')) {
                // Empty segments from a doubled or trailing slash are refused, as are segments
                // with surrounding whitespace or a trailing dot, such as "a/ b" or "a/b.".
                if (part.Length == 0 || part == "." || part == "..") return false;
                if (part.Trim() != part || part.EndsWith(".", StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>True iff the path is a registered YAML file.</summary>
        public static bool RawTextEditable(string path, IEnumerable<string> registeredYaml, bool caseSensitive) =>
            new FilePolicy(RemoteConfigScope.CyribexOnly, "", registeredYaml, caseSensitive)
                .RegisteredYaml.Contains(path ?? "");

        /// <summary>
        /// Always case-insensitive, whatever the policy says: matches the thing's own config file
        /// and anything under its folder.
        /// </summary>
        public static bool Protected(string path) =>
            string.Equals(path, ThingConfig, StringComparison.OrdinalIgnoreCase)
            || (path ?? "").StartsWith(ThingFolder, StringComparison.OrdinalIgnoreCase);
    }
}
