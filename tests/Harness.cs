using System;
using System.IO;
using RallaNix.Example;

namespace RallaNix.Tests;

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
