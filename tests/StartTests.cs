/*
 * Boots the example host and checks that the three enemy setups join the spawn pool with their
 * configured chances, and that each enemy spawns through the director, changes mode in its active
 * update and starts at its configured health.
 */
using Xunit;

namespace RallaNix.Tests;

public class StartTests
{
    [Fact]
    public void BootingRegistersTheThreeSetupsWithTheirConfiguredChances()
    {
        var host = Harness.Boot("[Shifter]\nSpawnChance = 33\n");
        string log = host.Log("pick");

        Assert.Contains("pool: 'Enemy - Beyblade' chance 100", log);
        Assert.Contains("pool: 'Enemy - Raiblade' chance 100", log);
        Assert.Contains("pool: 'Enemy - Dronebot' chance 33", log);
    }

    [Theory]
    [InlineData("Beigoma", "[Beigoma]\nMaxHealth = 777\n", 777)]
    [InlineData("Raigoma", "[Raigoma]\nMaxHealth = 333\n", 333)]
    [InlineData("Shifter", "[Shifter]\nMaxHealth = 222\n", 222)]
    public void EachEnemySpawnsThroughTheDirectorAndRunsItsActiveUpdates(string kind, string config, int health)
    {
        var host = Harness.Boot("[Debug]\nVerboseLogging = true\n" + config);
        string log = host.Log($"spawn {kind} 0 0 5", "tick 10");

        Assert.DoesNotContain("[Error", log);
        Assert.Contains(" -> ", log); // a mode change, made by the active update
        var enemy = host.Enemy!.Enemy;
        Assert.Equal(health, enemy.Health.healthCurrent);
        // After ten seconds the body must still be between 0 and 1 m high, so it neither sank
        // below the floor nor floated away.
        Assert.InRange(enemy.Rigidbody.transform.position.y, 0f, 1f);
    }
}
