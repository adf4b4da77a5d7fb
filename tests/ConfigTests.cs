/*
 * Round-trips a BeybladeConfig through a real BepInEx config file in a fresh temp folder. The
 * first construction writes the defaults with their range notes, the file is then edited as text,
 * and a second construction reads the edits back, clamping values that are out of range.
 */
using System.IO;
using BepInEx.Configuration;
using RallaNix.Config;
using RallaNix.Enemies.Beyblade.Logic;
using Xunit;

namespace RallaNix.Tests;

public class ConfigTests
{
    [Fact]
    public void EditedValuesAreReadBackAndOutOfRangeOnesClamped()
    {
        // A random directory per run keeps a file left by an earlier run from supplying values.
        string path = Path.Combine(Path.GetTempPath(), "RallaNix-" + Path.GetRandomFileName(), "test.cfg");
        var first = new BeybladeConfig(new ConfigFile(path, true), BeybladeConfig.BeigomaSection, BeybladeDefaults.Values);
        Assert.Equal(BeybladeDefaults.Values.MaxHealth, first.MaxHealth);

        string text = File.ReadAllText(path);
        Assert.Contains("[Beigoma]", text);
        Assert.Contains("## Health (1-10000).", text);
        // The replacements match the default lines exactly, so any change to how a default is
        // written leaves the file untouched and fails the 777 check.
        text = text.Replace($"MaxHealth = {BeybladeDefaults.Values.MaxHealth}", "MaxHealth = 777")
            .Replace($"StunDurationMultiplier = {BeybladeDefaults.Values.StunDurationMultiplier}", "StunDurationMultiplier = 99");
        File.WriteAllText(path, text);

        var second = new BeybladeConfig(new ConfigFile(path, true), BeybladeConfig.BeigomaSection, BeybladeDefaults.Values);
        Assert.Equal(777, second.MaxHealth);
        // The edited 99 is clamped to the multiplier's upper bound of 5.
        Assert.Equal(5f, second.StunDurationMultiplier);
    }
}
