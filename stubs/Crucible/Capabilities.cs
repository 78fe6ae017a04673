// Replacement of the maker's Crucible kit: capabilities products publish to each other, and the contracts that read them (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class CapabilityRegistry
    {
        readonly List<Capability> items = new List<Capability>();

        public bool Any(string id) => items.Any(c => c.Id == id && c.Owner.IsActive);

        internal IDisposable Add(ProductRegistration owner, string id, Version version, object surface)
        {
            var capability = new Capability(owner, id, version, surface);
            items.Add(capability);
            return new Removal(() => items.Remove(capability));
        }

        /// <summary>The newest active capability with this id, the same major version and a surface of the wanted shape.</summary>
        internal bool TryGet<T>(string id, Version version, [MaybeNullWhen(false)] out T surface) where T : class
        {
            surface = items.Where(c => c.Id == id && c.Owner.IsActive && c.Version.Major == version.Major && c.Version >= version)
                .OrderByDescending(c => c.Version).Select(c => c.Surface as T).FirstOrDefault(s => s != null);
            return surface != null;
        }

        sealed class Capability
        {
            internal Capability(ProductRegistration owner, string id, Version version, object surface)
            {
                Owner = owner;
                Id = id;
                Version = version;
                Surface = surface;
            }

            internal ProductRegistration Owner { get; }
            internal string Id { get; }
            internal Version Version { get; }
            internal object Surface { get; }
        }
    }

    /// <summary>A consumer's handle on another product's capability, named by id and contract version.</summary>
    public sealed class CapabilityLink<T> where T : class
    {
        public CapabilityLink(string id, Version version)
        {
            Id = id;
            Version = version;
        }

        public string Id { get; }
        public Version Version { get; }

        public bool TryGet(CapabilityRegistry capabilities, [MaybeNullWhen(false)] out T surface) =>
            capabilities.TryGet(Id, Version, out surface);
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    /// <summary>The "cyribex.admin.command" capability: a Func&lt;string[], bool&gt; that runs an admin console line.</summary>
    public static class AdminCommandContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>
    /// The "cyribex.delve.admin" capability: a function from an operation name and its arguments to
    /// (success, result lines).
    /// </summary>
    public static class DelveAdminContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        public static bool TryRun(Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>> surface, string operation,
            IReadOnlyList<string> arguments, out IReadOnlyList<string> lines)
        {
            Tuple<bool, IReadOnlyList<string>>? answer = surface(operation, arguments);
            lines = answer?.Item2 ?? Array.Empty<string>();
            return answer != null && answer.Item1;
        }
    }
}
