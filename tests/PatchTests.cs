/*
 * Spawns a top or a Shifter near a player and drives hits, impacts, shots and explosions to check
 * how the patched game code treats these enemies. The checks cover which hits reach health, which
 * become knockback, how stuns are scaled and when the spawn director drops the tops. Health here
 * is the enemy's current health; the asserted figures imply a start of 150 for a Beigoma and 200
 * for a Shifter.
 */
using System.Reflection;
using RallaNix.Game;
using UnityEngine;
using Xunit;

namespace RallaNix.Tests;

/// <summary>The Harmony patches (spawn chance, damage gate, weapon source tags, stun) as Apply puts them on the game.</summary>
public class PatchTests
{
    private const string Verbose = "[Debug]\nVerboseLogging = true\n";

    /// <summary>
    /// Player P is placed on the z axis (2 m behind by default), the kind is spawned at the origin,
    /// and one second runs so it has settled; the host and that log are returned.
    /// </summary>
    private static (Example.Host Host, string Log) Top(string config, string kind = "Beigoma", float playerZ = -2f)
    {
        var host = Harness.Boot(Verbose + config);
        return (host, host.Log($"player P 0 0 {playerZ}", $"spawn {kind} 0 0 0", "tick 1"));
    }

    private static int Health(Example.Host host) => host.Enemy!.Enemy.Health.healthCurrent;

    [Fact]
    public void WithTheDamageGateUnavailableTheDirectorDropsBothTopsAndKeepsTheShifter()
    {
        var host = Harness.Boot("[Shifter]\nSpawnChance = 33\n");
        // Apply sets BeigomaDisabled only when a gate patch fails to apply, and every gate target
        // exists here, so its private setter is the smallest honest way into that branch.
        var disabled = typeof(HarmonyPatches).GetProperty("BeigomaDisabled", BindingFlags.Static | BindingFlags.NonPublic)!;
        // The flag is static, so the finally clears it before any other test runs.
        disabled.SetValue(null, true);
        string log;
        try { log = host.Log("pick"); }
        finally { disabled.SetValue(null, false); }

        Assert.Contains("Beigoma/Raigoma removed from the spawn pool (damage gate unavailable)", log);
        Assert.DoesNotContain("Enemy - Beyblade", log);
        Assert.DoesNotContain("Enemy - Raiblade", log);
        // Only the Shifter is left in the pool, at its configured chance of 33.
        Assert.Contains("pool: 'Enemy - Dronebot' chance 33", log);
    }

    [Fact]
    public void OnlyAWhitelistedWeaponHurtsATopAndAnyOtherHitKnocksItBack()
    {
        // The upper-case entry still matches 'Item Melee Sword' because whitelist matching ignores
        // case.
        var (host, _) = Top("[Beigoma]\nWeaponWhitelist = ITEM MELEE SWORD\n");

        string sword = host.Log("hit P \"Item Melee Sword\" 50", "tick 0.6");
        Assert.Contains("[Beigoma] hit by 'Item Melee Sword' (whitelisted=True", sword);
        // 150 - 50 = 100.
        Assert.Equal(100, Health(host));

        string pan = host.Log("hit P \"Item Melee Frying Pan\" 50", "tick 0.3");
        Assert.Contains("[Beigoma] hit by 'Item Melee Frying Pan' (whitelisted=False", pan);
        Assert.Contains("Knocked back by 'Item Melee Frying Pan'", pan);
        // The pan's 50 is dropped; it only pushes the top past z 2, away from the player at -2.
        Assert.Equal(100, Health(host));
        Assert.True(host.Enemy!.Enemy.Rigidbody.transform.position.z > 2f, "pushed away from the player");
    }

    [Fact]
    public void ImpactsHurtOnlyWhenEnabledAnImpactHitBecomesKnockbackADestroyedBodyAndADeathPitKill()
    {
        var (on, _) = Top("[Beigoma]\nImpactHeavyDamage = 40\n");
        on.Log("impact heavy");
        Assert.Equal(150, Health(on)); // the game hurts by impacts only while stunned
        // A one-second stun is forced so the next heavy impact counts: 150 - 40 = 110.
        on.Enemy!.Enemy.StateStunned.Set(1f);
        on.Log("tick 0.3", "impact heavy");
        Assert.Equal(110, Health(on));

        var (off, _) = Top("[Beigoma]\nImpactHeavyDamage = 40\nImpactHurtEnabled = false\n");
        // With impact hurt off, a pan hit first sets the top sliding, so the impact has a
        // direction of travel to oppose.
        off.Log("hit P \"Item Melee Frying Pan\" 50", "tick 0.05");
        var body = off.Enemy!.Enemy.Rigidbody.transform;
        float z = body.position.z; // now sliding away from the player (+z)
        string log = off.Log("impact heavy", "tick 0.3");
        Assert.Contains("Knocked back by 'object hit'", log);
        Assert.True(body.position.z < z, "pushed back against its travel, away from what it struck");
        Assert.Equal(150, Health(off));

        off.Log("item Pit 0 0 -2");
        // The item's hurt collider is marked as a death pit; its 1-damage hit still kills although
        // impact hurt is off and no whitelist is set.
        off.Items["Pit"].GetComponentInChildren<HurtCollider>(true).deathPit = true;
        off.Log("hit P Pit 1");
        Assert.True(off.Enemy.Enemy.Health.dead);

        // The body broken by the game: the destruction's damage passes the gate.
        var (broken, _) = Top("");
        broken.Enemy!.Enemy.Rigidbody.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        Assert.True(broken.Enemy.Enemy.Health.dead);
    }

    [Fact]
    public void BulletsStaffShotsAndExplosionsCarryTheirItemNameForTheWhitelist()
    {
        // The whitelist has three entries in mixed case, each matched against the item name the
        // hit carries.
        var (host, _) = Top("[Beigoma]\nWeaponWhitelist = Item Gun Handgun, item grenade explosive, Item Staff Zap\n", playerZ: -6f);

        string shot = host.Log("shoot P \"Item Gun Handgun\"", "tick 0.6");
        Assert.Contains("hit by 'Item Gun Handgun'", shot);
        // The handgun takes 150 - 25 = 125.
        Assert.Equal(125, Health(host));

        Vector3 at = host.Enemy!.Enemy.Rigidbody.transform.position;
        // The grenade explodes centred on the top: 125 - 50 = 75.
        string blast = host.Log($"explode \"Item Grenade Explosive\" {at.x} 0 {at.z}", "tick 0.6");
        Assert.Contains("hit by 'Item Grenade Explosive'", blast);
        Assert.Equal(75, Health(host));
        // A source tag named after the gun exists in the scene after the shot.
        Assert.Contains(Object.FindObjectsOfType<WeaponSourceTag>(), t => t.ItemName == "Item Gun Handgun");

        // A staff's slow shot is its own object, tagged from its spawner item when the game sets it.
        host.Log("item \"Item Staff Zap\" 0 0 -6");
        var projectile = new GameObject("Staff Shot").AddComponent<SlowProjectile>();
        // Zero speed keeps the shot where it is placed, inside the top's body.
        projectile.speed = 0f;
        var hurtObject = new GameObject("Shot Hurt");
        hurtObject.transform.SetParent(projectile.transform, false);
        hurtObject.AddComponent<SphereCollider>().isTrigger = true;
        hurtObject.AddComponent<HurtCollider>().enemyDamage = 30;
        projectile.hurtCollider = hurtObject;
        projectile.transform.position = host.Enemy.Enemy.Rigidbody.transform.position;
        // The tag name comes from the spawner item set here, and the next tick lands the hit: 75 -
        // 30 = 45.
        projectile.SetSpawner(host.Items["Item Staff Zap"].gameObject);
        host.Log("tick 0.1");
        Assert.Equal(45, Health(host));
    }

    [Fact]
    public void ATopsStunIsScaledAndATransformingShifterTakesNoStun()
    {
        var (top, _) = Top("[Beigoma]\nStunDurationMultiplier = 3\n");
        Assert.Contains("Enemy 'Beigoma' stunned for 3.6 s", top.Log("hit P \"Item Melee Frying Pan\" 50", "tick 0.1")); // 1.2 s x 3

        // A Shifter with the player 3 m behind.
        var (shifter, _) = Top("", "Shifter", -3f);
        shifter.Log("hit P \"Item Melee Frying Pan\" 10", "tick 0.5");
        var enemy = shifter.Enemy!.Enemy;
        // The first pan hit has already started its transform, so this stun must not put it into
        // Stunned.
        enemy.StateStunned.Set(2f); // the game's stun, as a stunning hit gives it
        Assert.NotEqual(EnemyState.Stunned, enemy.CurrentState);
    }

    [Fact]
    public void AShifterTakesNoHitWhileItBlocksDamageAndIsNeverHurtByItsOwnExplosion()
    {
        var (blocking, _) = Top("", "Shifter", -3f);
        // The second hit lands while it transforms and is blocked, so only the first 10 counts:
        // 200 - 10 = 190.
        string log = blocking.Log("hit P \"Item Melee Frying Pan\" 10", "tick 0.5", "hit P \"Item Melee Frying Pan\" 10");
        Assert.Contains("Idle -> Transform (hurt)", log);
        Assert.Equal(190, Health(blocking));

        var (open, _) = Top("[Shifter]\nTransformInvincible = false\n", "Shifter", -3f);
        // With invincibility off, twelve seconds lets the transform end in its body's blast, and
        // health still stays at 190.
        log = open.Log("hit P \"Item Melee Frying Pan\" 10", "tick 12");
        Assert.Contains("Explosion at (0.0, 0.6, 0.0)", log); // the body's blast, where the Shifter stands
        Assert.Equal(190, Health(open));
    }
}
