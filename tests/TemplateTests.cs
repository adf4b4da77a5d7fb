/*
 * Tests the enemy template apart from any real enemy: a minimal subclass counts active updates
 * before and after Initialize under the engine loop, and Vec3 is checked for zero-safe normalizing
 * and flattening onto the floor.
 */
using RallaNix.Game;
using RallaNix.Template;
using RallaNix.Template.Logic;
using UnityEngine;
using Xunit;

namespace RallaNix.Tests;

public class TemplateTests
{
    private sealed class CountingEnemy : EnemyTemplateBehaviour
    {
        public int ActiveUpdates;
        protected override void OnActiveUpdate() => ActiveUpdates++;
    }

    /// <summary>
    /// Fixed values are enough here; only the count of active updates is checked.
    /// </summary>
    private sealed class Parameters : IEnemyParameters
    {
        public int MaxHealth => 100;
        public int ImpactLightDamage => 1;
        public int ImpactMediumDamage => 2;
        public int ImpactHeavyDamage => 3;
        public float DetectionRadius => 5f;
    }

    [Fact]
    public void ActiveUpdatesRunEveryFrameOnlyAfterInitialize()
    {
        // Resetting the loop keeps frames left from other tests from adding to the count.
        EngineLoop.Reset();
        var enemy = new GameObject("Enemy").AddComponent<CountingEnemy>();
        EngineLoop.RunSeconds(0.5f);
        Assert.Equal(0, enemy.ActiveUpdates);

        enemy.Initialize(new Parameters(), new RepoGameBridge());
        EngineLoop.RunSeconds(0.5f);
        // Half a second gives 30 active updates, one per frame, so the loop runs 60 frames a
        // second; before Initialize none ran at all.
        Assert.Equal(30, enemy.ActiveUpdates);
    }

    [Fact]
    public void Vec3NormalizesZeroToZeroAndProjectsOntoTheFloor()
    {
        // The zero vector normalizes to itself, while (0, 0, 3) gives length 1 to four decimals.
        Assert.Equal(Vec3.Zero, Vec3.Zero.Normalized());
        Assert.Equal(1f, new Vec3(0, 0, 3).Normalized().Magnitude, 4);
        // Horizontal keeps x and z and sets y to 0, so (1, 5, -2) becomes (1, 0, -2).
        var flat = new Vec3(1, 5, -2).Horizontal();
        Assert.Equal((1f, 0f, -2f), (flat.X, flat.Y, flat.Z));
    }
}
