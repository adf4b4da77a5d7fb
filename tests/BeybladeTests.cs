/*
 * Each test boots the example host with verbose logging and an optional per-kind config section.
 * It then drives the host with text commands (player, spawn, tick, hit, noise, grab, impact,
 * despawn) and asserts on the returned log text and on transforms, health and components in the
 * scene. Assertions match log substrings, so the exact wording of the state-change, sound and
 * damage lines is part of what these tests pin down. Some tests write static game state, such as
 * SemiFunc.Locale and the PhotonNetwork flags, which every test shares.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using RallaNix.Enemies.Beyblade;
using RallaNix.Example;
using UnityEngine;
using Xunit;

namespace RallaNix.Tests;

/// <summary>Beigoma and Raigoma, each behaviour run from the plug-in's start through the example host.</summary>
public class BeybladeTests
{
    /// <summary>
    /// Prepended to every config so the tests always run with the [Debug] VerboseLogging switch on.
    /// </summary>
    private const string Verbose = "[Debug]\nVerboseLogging = true\n";

    /// <summary>
    /// The caller's text is appended after the debug section, so a passed "[Beigoma]\n..." opens a
    /// new section rather than adding keys to [Debug].
    /// </summary>
    private static Host Boot(string config = "") => Harness.Boot(Verbose + config);

    /// <summary>
    /// Positions asserted below are read from the enemy rigidbody's transform.
    /// </summary>
    private static Transform Body(Host host) => host.Enemy!.Enemy.Rigidbody.transform;

    /// <summary>
    /// The true argument includes inactive children, so hidden parts such as a retracted orb or
    /// idle particle systems are still found; First throws if no child has exactly that name.
    /// </summary>
    private static T Part<T>(Host host, string name) where T : Component =>
        host.Enemy!.GetComponentsInChildren<T>(true).First(c => c.name == name);

    /// <summary>
    /// This reads a player's health, not the enemy's; the damage messages below show players
    /// starting at 100.
    /// </summary>
    private static int Health(Host host, string player = "P") => host.Players[player].playerHealth.health;

    [Fact]
    public void SpawnRisesOutOfTheFloorWithDigParticleSpawnSoundAndSpinHum()
    {
        var host = Boot();
        // After only 0.1 s the rise has just begun, so the mesh parent's y scale is still below
        // 0.2.
        string log = host.Log("spawn Beigoma 0 0 0", "tick 0.1");
        var mesh = host.Enemy!.Enemy.Health.meshParent;
        Assert.True(mesh.localScale.y < 0.2f, "still sunk in the floor");
        var visual = Part<Transform>(host, "BeybladeVisual");
        // The rotation is captured now so the later inequality proves the visual spins during the
        // next 0.2 s.
        var turned = visual.localRotation;

        log += host.Log("tick 0.2");
        Assert.Contains("Sound.Play 'beigoma spawn'", log);
        Assert.Contains("Sound.PlayLoop 'beigoma spin loop' starts", log);
        Assert.True(Part<ParticleSystem>(host, "Dig").isPlaying);
        Assert.NotEqual(turned, visual.localRotation);

        // By 0.9 s in total the rise has finished, and the y scale reaches 1 to two decimals.
        host.Log("tick 0.6");
        Assert.Equal(1f, mesh.localScale.y, 2);
    }

    [Fact]
    public void SearchRoamsToLevelPointsInvestigatesANoiseAndLeavesWhenForced()
    {
        var host = Boot();
        // Nine seconds covers the idle wait and part of the walk; being over 6 m from the origin
        // shows it headed out to the level points.
        string log = host.Log("spawn Beigoma 0 0 0", "tick 9");
        Assert.Contains("Idle -> Roam (idle done)", log);
        Assert.True(Body(host).position.magnitude > 6f, "walked out towards the ring of level points");

        // The noise is placed 60% of the way from the origin to the body.
        // FormattableString.Invariant keeps a dot as the decimal separator whatever the culture.
        var noise = Body(host).position * 0.6f;
        log = host.Log(FormattableString.Invariant($"noise {noise.x} 0 {noise.z}"), "tick 6");
        Assert.Contains("-> Investigate (heard noise)", log);
        Assert.Contains("Investigate -> Idle (investigate arrived/timeout)", log);
        // Being within 3 m of the noise shows the top actually travelled there before Investigate
        // ended.
        Assert.True(Vector3.Distance(Body(host).position, noise) < 3f);

        // ForceLeave is set directly on the enemy; the next ticks must take it into Leave.
        host.Enemy!.Enemy.ForceLeave = true;
        log = host.Log("tick 7");
        Assert.Contains("-> Leave (force leave)", log);
        Assert.Equal(EnemyState.Leave, host.Enemy.Enemy.CurrentState);
    }

    [Fact]
    public void SeesAPlayerChargesAtTwelveAndHitsWithConfiguredDamageAndKnockback()
    {
        // ChargeDamage 40 and KnockbackStrength 30 replace the defaults, so the numbers in the log
        // below come from this config.
        var host = Boot("[Beigoma]\nChargeDamage = 40\nKnockbackStrength = 30\n");
        // The player stands 4 m straight ahead on +z; 1.9 s covers the windup, so the charge is
        // running at the sampled frame.
        string log = host.Log("player P 0 0 4", "spawn Beigoma 0 0 0", "tick 1.9");
        Assert.Contains("Idle -> Windup (saw player at 4.0m)", log);
        Assert.Contains("Windup -> Charge", log);
        // The charge runs at 12 along +z toward the player, checked to zero decimals.
        Assert.Equal(12f, host.Enemy!.Enemy.Rigidbody.rb.linearVelocity.z, 0);

        log = host.Log("tick 1");
        // 100 - 40 = 60, and the knockback is the full strength of 30 along the charge's +z.
        Assert.Contains("Player 'P' took 40 damage (health 60)", log);
        Assert.Contains("Player 'P' knocked back (0.0, 0.0, 30.0)", log);
        Assert.True(host.Players["P"].transform.position.z > 6f);
        Assert.Contains("Charge -> Recover", log);

        // Outside a charge a touch deals ContactDamage with half the knockback.
        host = Boot("[Beigoma]\nContactDamage = 7\nKnockbackStrength = 30\n");
        // The player appears 0.9 m behind the top after it has settled, so the touch happens
        // without a charge: 100 - 7 = 93, and the knockback is 30 / 2 = 15.
        log = host.Log("spawn Beigoma 0 0 0", "tick 1", "player P 0 0 -0.9", "tick 0.2");
        Assert.Contains("Player 'P' took 7 damage (health 93)", log);
        Assert.Contains("strength=15.0, damage=7)", log);
    }

    [Fact]
    public void AfterTwoMissedChargesItGivesUpAndIgnoresThatPlayer()
    {
        // The player stands on the step; each charge stops at its riser and misses.
        var host = Boot("[Beigoma]\nDetectionRadius = 10\nImpactHurtEnabled = false\n");
        // The player stands on the 0.3 m step, 6 m ahead in z of the spawn at -18.
        string log = host.Log("player P 12 0.3 -12", "spawn Beigoma 12 0 -18", "tick 7");
        Assert.Contains("Recover -> Windup (target still visible (missed 1))", log);
        Assert.Contains("Give up target, ignore for 8s (missed 2 charges in a row)", log);
        // The log is cut to the part after giving up, then two more seconds are appended with the
        // player moved to (0, 0, 3). No sighting and untouched health show the ignore holds.
        log = log.Substring(log.IndexOf("Give up target", StringComparison.Ordinal)) + host.Log("player P 0 0 3", "tick 2");
        Assert.DoesNotContain("saw player", log);
        Assert.Equal(100, Health(host));
    }

    [Fact]
    public void AChargeIntoAWallBouncesItBack()
    {
        var host = Boot("[Beigoma]\nDetectionRadius = 10\nImpactHurtEnabled = false\n");
        // This uses the same layout as the missed-charge test; 2.2 s is enough for the first
        // charge to reach the riser.
        string log = host.Log("player P 12 0.3 -12", "spawn Beigoma 12 0 -18", "tick 2.2");
        Assert.Contains("Charge -> Recover (hit wall after", log);
        float atWall = Body(host).position.z;
        // It started at z -18, so being past -15 shows it charged toward the step.
        Assert.True(atWall > -15f);
        host.Log("tick 0.3");
        // Being at least 0.5 m lower in z 0.3 s later shows it rebounds off the riser.
        Assert.True(Body(host).position.z < atWall - 0.5f, "coasts back from the riser");
    }

    [Fact]
    public void GrabbingItProvokesAnAttackOnTheGrabber()
    {
        var host = Boot();
        // The player is 5 m behind on -z, outside its sight.
        string log = host.Log("player P 0 0 -5", "spawn Beigoma 0 0 0", "tick 1");
        Assert.DoesNotContain("saw player", log); // behind it and out of reach of its sight
        log = host.Log("grab P", "tick 0.1");
        Assert.Contains("Grabbed by player -> provoked", log);
        Assert.Contains("Idle -> Windup (saw player at 5.0m (provoked))", log);
        host.Log("tick 2");
        // The provoked charge lands with the default charge damage: 100 - 20 = 80.
        Assert.Equal(80, Health(host));
    }

    [Fact]
    public void AWeaponHitKnocksItBackAndStunsItWithTheHitSound()
    {
        // The player is 8 m behind, so the sword hit pushes the top along +z.
        var host = Boot();
        host.Log("player P 0 0 -8", "spawn Beigoma 0 0 0", "tick 1");
        string log = host.Log("hit P \"Item Melee Sword\" 10", "tick 0.2");
        Assert.Contains("Sound.Play 'beigoma hit'", log);
        // The pushback direction is +z, away from the player, at speed 12.
        Assert.Contains("Knocked back by 'Item Melee Sword' dir=(0.00,1.00) speed=12", log);
        Assert.Contains("Enemy 'Beigoma' stunned for 1.8 s", log);
        Assert.Contains("Stunned (mode was Idle)", log);
        Assert.True(Body(host).position.z > 1.5f);
        Assert.Equal(EnemyState.Stunned, host.Enemy!.Enemy.CurrentState);
        // healthCurrent stays at 150; the death test below has to whitelist the sword before a hit
        // does damage.
        Assert.Equal(150, host.Enemy.Enemy.Health.healthCurrent);
    }

    [Fact]
    public void StunSpinsDownImpactsReachTheAbilitiesAndRecoveryKeepsAGrace()
    {
        // The wall-impact charge area is set to always trigger, and heavy impacts deal 30.
        var host = Boot("[Raigoma]\nChargeAreaOnWallImpactChance = 100\nImpactHeavyDamage = 30\n");
        // The sword hit stuns Raigoma while the player is 12 m away.
        host.Log("player P 0 0 -12", "spawn Raigoma 0 0 0", "tick 1", "hit P \"Item Melee Sword\" 10");
        // A heavy impact during the stun brings the wall-impact sound, a charge area, 30 damage
        // (300 to 270) and the end of the spin loop.
        string log = host.Log("tick 0.2", "impact heavy", "tick 1");
        Assert.Contains("Sound.Play 'raigoma wall impact'", log);
        Assert.Contains("Charge area start (wall impact (level 3)", log);
        Assert.Contains("Enemy 'Raigoma' took 30 damage (health 270/300)", log);
        Assert.Contains("Sound.PlayLoop 'raigoma spin loop' stops", log);

        // By now the stun is over and it is roaming again. The player 2.5 m away is not seen
        // during the grace, but is seen one second later.
        log = host.Log("tick 0.7", "player P 0 0 2.5", "tick 1.2");
        Assert.Equal(EnemyState.Roaming, host.Enemy!.Enemy.CurrentState);
        Assert.DoesNotContain("saw player", log);
        Assert.Contains("saw player", host.Log("tick 1"));
    }

    [Theory]
    [InlineData("Beigoma", 122, 125, 98)]
    [InlineData("Raigoma", 192, 98, 63)]
    public void AtZeroHealthDeathEffectsPlayDebrisIsTintedAndItDespawns(string kind, byte r, byte g, byte b)
    {
        // Whitelisting the sword lets the 1000-damage hit kill in one blow.
        var host = Boot($"[{kind}]\nWeaponWhitelist = Item Melee Sword\n");
        host.Log("player P 0 0 -8", $"spawn {kind} 0 0 0", "tick 1");
        string log = host.Log("hit P \"Item Melee Sword\" 1000", "tick 0.1");
        Assert.Contains($"Enemy '{kind}' died", log);
        // The death sound name uses the kind in lower case.
        Assert.Contains($"Sound.Play '{kind.ToLowerInvariant()} death'", log);
        Assert.Contains($"Enemy '{kind}' despawned", log);
        Assert.False(host.Enemy!.Spawned);
        // Both debris systems' start colour must equal the per-kind tint given by the InlineData
        // bytes.
        Color tint = new Color32(r, g, b, 255);
        foreach (var bits in new[] { "Bits", "Directional Bits" })
            Assert.Equal(tint, Part<ParticleSystem>(host, bits).main.startColor.color);
    }

    [Fact]
    public void TheGamesDespawnSinksAndSpinsItAway()
    {
        var host = Boot();
        host.Log("spawn Beigoma 0 0 0", "tick 1");
        // This is the game's despawn request, not a death.
        string log = host.Log("despawn", "tick 0.5");
        Assert.Contains("Despawn requested by game (mode was Idle", log);
        Assert.Contains("Sound.Play 'enemy animal despawn'", log);
        // Half a second in, the mesh has sunk below 0.8 y scale but is still counted as spawned;
        // it despawns within the next 0.6 s.
        Assert.True(host.Enemy!.Enemy.Health.meshParent.localScale.y < 0.8f, "sinking");
        Assert.True(host.Enemy.Spawned);
        Assert.Contains("Enemy 'Beigoma' despawned", host.Log("tick 0.6"));
    }

    [Fact]
    public void WalkingItClimbsOntoALowStep()
    {
        var host = Boot();
        // The top spawns at x 7 beside the step and is lured by a noise at x 12 on top of it.
        host.Log("spawn Beigoma 7 0 -12", "tick 0.5", "noise 12 0 -12", "tick 3");
        Assert.True(Body(host).position.x > 10f, "on the step");
        Assert.Equal(0.75f, Body(host).position.y, 1); // 0.3 m step + the body's half height
    }

    [Theory]
    [InlineData("Beigoma", "貝独楽")]
    [InlineData("Raigoma", "雷独楽")]
    public void ItsDisplayNameFollowsTheGamesLanguage(string kind, string japanese)
    {
        var host = Boot();
        try
        {
            // Locale is static and shared by all tests, so the finally resets it to en even when
            // an assertion fails.
            SemiFunc.Locale = "ja";
            host.Log($"spawn {kind} 0 0 0", "tick 0.1");
            Assert.Equal(japanese, host.Enemy!.enemyName);
            SemiFunc.Locale = "en";
            // A tick after switching back shows the name is re-read while the enemy lives, not
            // fixed at spawn.
            host.Log("tick 1.1");
            Assert.Equal(kind, host.Enemy.enemyName);
        }
        finally { SemiFunc.Locale = "en"; }
    }

    [Fact]
    public void RaigomasOrbDeploysOnEngageCirclesHurtsOncePerSecondAndRetractsOnStun()
    {
        // ContactDamage 0 means any 7-damage line can only come from the orb.
        var host = Boot("[Raigoma]\nOrbDamage = 7\nContactDamage = 0\n");
        // The player is 1.6 m away on x, inside the orb's sweep.
        string log = host.Log("player P 1.6 0 0", "spawn Raigoma 0 0 0", "tick 0.5");
        Assert.Contains("Sound.Play 'raigoma orb deploy'", log);
        var orb = Part<Transform>(host, "PlasmaOrb");
        Assert.True(orb.gameObject.activeSelf);
        Vector3 first = orb.position - Body(host).position;
        // The orb swept past the player: one hit of OrbDamage, however many frames it touched.
        Assert.Single(Regex.Matches(log, "Player 'P' took 7 damage"));
        host.Log("tick 0.2");
        Vector3 second = orb.position - Body(host).position;
        // The orb circles 1.3 m from the body, measured in the horizontal plane.
        Assert.Equal(1.3f, new Vector3(second.x, 0f, second.z).magnitude, 1);
        Assert.True(Vector3.Angle(new Vector3(first.x, 0f, first.z), new Vector3(second.x, 0f, second.z)) > 30f, "circles");

        // After the stun, health is still 93 (100 - 7): only the one orb hit has landed, and the
        // orb is now inactive.
        host.Log("hit P \"Item Melee Sword\" 10", "tick 0.4");
        Assert.Equal(93, Health(host));
        Assert.False(orb.gameObject.activeSelf, "retracted when stunned");
    }

    [Theory]
    [InlineData(100, true)]
    [InlineData(0, false)]
    public void RaigomasDefeatLeavesAChargeAreaByItsChance(int chance, bool charges)
    {
        var host = Boot($"[Raigoma]\nWeaponWhitelist = Item Melee Sword\nChargeAreaOnDefeatChance = {chance}\n");
        // One battery is 2 m from the spawn and another 8 m away; the far one's unchanged 50 shows
        // where both start.
        host.Log("player P 0 0 -8", "item Battery 0 0 2", "item \"Far Battery\" 0 0 8", "spawn Raigoma 0 0 0", "tick 1");
        string log = host.Log("hit P \"Item Melee Sword\" 1000", "tick 1");
        Assert.Equal(charges, log.Contains("Charge area start (defeated"));
        // The near battery rises above 60 only when the area fires; the far one stays at 50 in
        // both cases, so the area reaches 2 m but not 8 m.
        Assert.Equal(charges, host.Items["Battery"].GetComponent<ItemBattery>().batteryLife > 60f);
        Assert.Equal(50f, host.Items["Far Battery"].GetComponent<ItemBattery>().batteryLife);
    }

    [Fact]
    public void TheHostsRpcsReachTheirHandlersAndAClientAppliesThem()
    {
        var host = Boot();
        // In a room as master, RPC calls are recorded in PhotonView.Sent, which is cleared so only
        // this run's calls remain.
        PhotonNetwork.InRoom = true; // the master of a room
        PhotonView.Sent.Clear();
        host.Log("player P 0 0 3", "spawn Raigoma 0 0 0", "tick 1", "hit P \"Item Melee Sword\" 10");
        var sent = PhotonView.Sent.Select(s => s.Method).ToList();
        Assert.Contains(nameof(BeybladeEnemyBehaviour.DalvirenModeRPC), sent);
        Assert.Contains(nameof(BeybladeEnemyBehaviour.DalvirenEngageRPC), sent);
        Assert.Contains(nameof(BeybladeEnemyBehaviour.DalvirenHitSoundRPC), sent);

        // The same messages received by a non-master member run its handlers.
        host = Boot();
        host.Log("spawn Raigoma 0 0 0", "tick 1");
        // The flags are set only after the spawn and first tick, so only the received messages
        // take the non-master path.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        var view = host.Enemy!.Enemy.GetComponent<PhotonView>();
        var master = PhotonNetwork.MasterClient;
        // Output from the received handlers arrives outside host.Log, so Console.Out is redirected
        // and restored in finally.
        var output = new System.IO.StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            view.Receive(nameof(BeybladeEnemyBehaviour.DalvirenEngageRPC), master, true);
            view.Receive(nameof(BeybladeEnemyBehaviour.DalvirenHitSoundRPC), master);
            view.Receive(nameof(BeybladeEnemyBehaviour.DalvirenModeRPC), master, 6); // Charge
            // 99 is not a valid mode, so it must be logged and ignored rather than applied.
            view.Receive(nameof(BeybladeEnemyBehaviour.DalvirenModeRPC), master, 99);
        }
        finally { Console.SetOut(previous); }
        string log = output + host.Log("tick 0.5");
        Assert.Contains("Sound.Play 'raigoma orb deploy'", log);
        Assert.Contains("Sound.Play 'raigoma hit'", log);
        Assert.Contains("ignored invalid mode from host: 99", log);
        // A hum pitch above 1.3 after the mode-6 message shows the client took on charge-speed
        // spin.
        var hum = Body(host).GetComponentsInChildren<AudioSource>(true).First(a => a.name == "Audio Source");
        Assert.True(hum.pitch > 1.3f, "the client spins at charge speed");
    }
}
