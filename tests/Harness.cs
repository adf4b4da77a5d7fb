using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RallaNix.Example;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("RallaNix.Tests.CollectionsByName", "RallaNix.Tests")]

namespace RallaNix.Tests;

/// <summary>The scenes share the game's statics, so the test classes run in one fixed order.</summary>
public sealed class CollectionsByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}

/// <summary>Boots the example host in a fresh folder whose config file holds the given lines.</summary>
internal static class Harness
{
    public static Host Boot(string config = "")
    {
        string dir = Path.Combine(Path.GetTempPath(), "RallaNix-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", PluginInfo.GUID + ".cfg"), config);
        Directory.SetCurrentDirectory(dir);
        return Host.Boot();
    }

    /// <summary>Runs the commands (one a line) and returns what they printed.</summary>
    public static string Log(this Host host, params string[] lines)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            foreach (string line in lines) host.Run(line);
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }
}
