using System;
using System.IO;
using ZalraRia.Thing.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRia.Thing.Tests;

/// <summary>The one started world of this process: Thing keeps one set of statics, as in the game.</summary>
internal static class World
{
    internal static readonly ThingHost Host =
        new(Path.Combine(Path.GetTempPath(), "thing-tests-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Starts the world when the test assembly loads, so a test that first reads the plug-in list
    /// or Thing's settings finds Thing loaded, whichever test runs first.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start() => _ = Host;
}
