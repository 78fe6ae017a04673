/*
 * Holds the inputs for deciding whether a remote client may touch a file: the request's path, size
 * and link flag, and the policy's scope, allow list and registered YAML names. Both name sets
 * share one ordinal comparer, case-sensitive or not as chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Thing.Config;

namespace ZalraRia.Thing.RemoteConfig
{
    public readonly struct FileRequest
    {
        public FileRequest(string path, long sizeBytes, bool isLink)
        {
            Path = path ?? "";
            SizeBytes = sizeBytes;
            IsLink = isLink;
        }

        public string Path { get;
        }
        public long SizeBytes { get;
        }
        public bool IsLink { get;
        }
    }

    public sealed class FilePolicy
    {
        public FilePolicy(RemoteConfigScope scope, string allowList, IEnumerable<string> registeredYaml, bool caseSensitive)
        {
            Scope = scope;
            CaseSensitive = caseSensitive;
            var comparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            // The allow list arrives as one comma-separated string normalized by ThingSettings;
            // empty names are dropped.
            AllowList = new HashSet<string>((ThingSettings.NormalizeList(allowList ?? "")).Split(',').Where(n => n.Length > 0), comparer);
            RegisteredYaml = new HashSet<string>(registeredYaml ?? Enumerable.Empty<string>(), comparer);
        }

        public RemoteConfigScope Scope { get;
        }
        public bool CaseSensitive { get;
        }
        public ISet<string> AllowList { get;
        }
        public ISet<string> RegisteredYaml { get;
        }
    }
}
