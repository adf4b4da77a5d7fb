/*
 * Drives the Shifter enemy through the example host's text commands and checks the log text and
 * game state they leave behind. Each test boots a fresh host with verbose logging and a Shifter
 * config section, then feeds commands such as spawn, player, hit, noise and tick through Host.Log,
 * which returns the log written meanwhile. Branches chosen by UnityEngine.Random are reached by
 * retrying seeds in Until, and InOrder checks that log fragments occur in sequence. Body and
 * InFront read the enemy's rigidbody and eye transforms to place players or measure where the
 * Shifter went.
 */
using System.Linq;
using RallaNix.Example;
using UnityEngine;
using Xunit;

namespace RallaNix.Tests;

/// <summary>The Shifter's jobs (semibot, transform, drone attacks, footsteps), each through the example host.</summary>
public class ShifterTests
{
    /// <summary>
    /// Put in front of every config, so each boot logs the detailed state-change lines the
    /// assertions search for.
    /// </summary>
    private const string Verbose = "[Debug]\nVerboseLogging = true\n";

    private static Host Boot(string shifter, int seed = 1)
    {
        var host = Harness.Boot(Verbose + "[Shifter]\n" + shifter);
        // Seeding after Harness.Boot makes the seed govern the random picks of the commands that
        // follow, so one seed replays one run.
        UnityEngine.Random.InitState(seed);
        return host;
    }

    // Random picks (attack kind, shot pattern) use UnityEngine.Random: the first seed whose run shows the branch.
    // The first attack of the fight is the one wanted.
    private static (Host host, string log) Until(string shifter, string wanted, params string[] commands) =>
        Until(shifter, wanted, true, commands);

    /// <summary>
    /// Boots a fresh host for each seed from 1 to 30 and runs the same commands. With firstAttack
    /// false any occurrence of wanted is enough; otherwise wanted must appear after the first "]
    /// engage " and before any "engage 2/10". For example, engage at 100, wanted at 150 and engage
    /// 2/10 at 300 passes, while engage 2/10 at 120 moves on to the next seed. Throws when no seed
    /// fits.
    /// </summary>
    private static (Host host, string log) Until(string shifter, string wanted, bool firstAttack, string[] commands)
    {
        for (int seed = 1; seed <= 30; seed++)
        {
            var host = Boot(shifter, seed);
            string log = host.Log(commands);
            int first = log.IndexOf("] engage ", System.StringComparison.Ordinal);
            if (!firstAttack && log.Contains(wanted)) return (host, log);
            // The is-int pattern always matches; it only names the index of the second engagement,
            // which is -1 when there is none.
            if (first >= 0 && log.IndexOf(wanted, first, System.StringComparison.Ordinal) >= 0
                && log.IndexOf("engage 2/10", first, System.StringComparison.Ordinal) is int second
                && (second < 0 || second > log.IndexOf(wanted, first, System.StringComparison.Ordinal)))
                return (host, log);
        }
        throw new Xunit.Sdk.XunitException($"no seed showed: {wanted}");
    }

    /// <summary>
    /// Places P at z 10, spawns the Shifter six metres away at z 4 and runs ten seconds of ticks.
    /// </summary>
    private static readonly string[] DroneSeesP = { "player P 0 0 10", "spawn Shifter 0 0 4", "tick 10" };

    // Puts the player in front of the enemy's eyes.
    private static string InFront(Host host, float metres)
    {
        var eye = host.Enemy!.Enemy.transform;
        var at = eye.position + eye.forward * metres;
        // Only x and z of the target point are used; the command always puts the player at height
        // 0.
        return $"player P {at.x} 0 {at.z}";
    }

    private static Vector3 Body(Host host) => host.Enemy!.Enemy.Rigidbody.transform.position;

    /// <summary>
    /// Each search starts just past the end of the previous match, so the parts must occur in the
    /// given order without overlapping; a failure message carries the whole log.
    /// </summary>
    private static void InOrder(string log, params string[] parts)
    {
        int at = 0;
        foreach (string part in parts)
        {
            int next = log.IndexOf(part, at, System.StringComparison.Ordinal);
            Assert.True(next >= 0, $"missing (in order): {part}\n{log}");
            at = next + part.Length;
        }
    }

    [Fact]
    public void SpawnsInTheConfiguredFormAndColourNamedShifter()
    {
        var host = Boot("SpawnForm = AlwaysDrone\nColorIndices = 3, 9\n");
        string log = host.Log("spawn Shifter 0 0 4", "tick 0.5");

        Assert.Contains("semibot color = 3", log);
        Assert.Contains("form -> Drone (spawn form AlwaysDrone)", log);
        Assert.Equal("Shifter", host.Enemy!.enemyName);
        Assert.Contains("[Game] Enemy 'Shifter' spawned", log);
    }

    [Fact]
    public void SemibotIdlesRoamsWithTheMapInvestigatesANoiseAndLeaves()
    {
        Host host = null!;
        string log = "";
        // Retries seeds up to 20 until a run plays the map-open sound; if none does, the last host
        // is kept and the assertion below fails.
        for (int seed = 1; seed <= 20 && !log.Contains("'map open'"); seed++)
        {
            host = Boot("", seed);
            log = host.Log("spawn Shifter 0 0 4", "tick 20");
        }
        InOrder(log, "Idle -> Roam (idle done)", "Roam -> Idle (roam arrived/timeout)");
        Assert.Contains("Sound.Play 'map open'", log);

        // The noise sits 3 m along x from the body and 0.6 m lower; the command sends only x and
        // z, while the distance check below still counts that 0.6 m drop.
        var noise = Body(host) + new Vector3(3f, -0.6f, 0f);
        log = host.Log($"noise {noise.x} 0 {noise.z}", "tick 3");
        InOrder(log, "-> Investigate (heard noise)", "Investigate -> Idle (investigate arrived)");
        Assert.InRange(Vector3.Distance(Body(host), noise), 0f, 2.5f);

        log = host.Log("despawn", "tick 1", "state");
        InOrder(log, "warp out (despawn requested by game", "[Game] Enemy 'Shifter' despawned", "(despawned)");
    }

    [Fact]
    public void SemibotNoticesStaresStalksAndChattersThroughTheTtsVoice()
    {
        var host = Boot("TransformSeconds = 60\nChatPhrases = over here\n");
        // No player near at first, so the voice warms up.
        string log = host.Log("player P 0 0 -19", "spawn Shifter 0 0 4", "tick 9");
        // Moving P 5 m in front of the eyes brings the notice and stalk; after 20 s the stalker
        // has to hold 2 to 6 m from P.
        log += host.Log(InFront(host, 5f), "tick 20");

        InOrder(log, "voice warm-up done", "chat: \"over here\"", "[Game] TTS says: \"over here\"");
        InOrder(log, "-> Notice (saw player)", "Notice -> Stalk");
        float gap = Vector3.Distance(Body(host), host.Players["P"].transform.position);
        Assert.InRange(gap, 2f, 6f);
    }

    [Fact]
    public void TransformsAfterTransformSecondsAndTheBodyExplosionHurtsPlayersInReach()
    {
        // P starts 5 m from the spawn, so with a two-second timer the transform begins well inside
        // the four ticked seconds.
        var host = Boot("TransformSeconds = 2\nBodyExplosionDamage = 30\n");
        string log = host.Log("player P 0 0 9", "spawn Shifter 0 0 4", "tick 4");
        Assert.Contains("-> Transform (2s since first seen)", log);
        Assert.Contains("transform begin (timer", log);

        var at = Body(host);
        // Standing 1 m from the body puts P in the explosion's reach; health going from 100 to 70
        // shows the full 30 damage landed once.
        log = host.Log($"player P {at.x} 0 {at.z + 1f}", "tick 12");
        InOrder(log, "Explosion at", "damage 30/30", "Player 'P' took 30 damage", "form -> Drone (transform)");
        Assert.Equal(70, host.Players["P"].playerHealth.health);
    }

    [Fact]
    public void AHitStartsTheTransformDuringWhichItTakesNoDamageOrStun()
    {
        var host = Boot("");
        // The Pipe hit takes the Shifter from 200 to 190 and starts the transform.
        string log = host.Log("player P 0 0 8", "spawn Shifter 0 0 4", "tick 1", "hit P Pipe 10", "tick 0.5");
        InOrder(log, "took 10 damage (health 190/200)", "hurt -> transform", "-> Transform (hurt)");

        var enemy = host.Enemy!.Enemy;
        // Under the default config a second hit and a three-second stun during the transform are
        // both ignored: health stays 190, the stun does not hold and no escape starts, unlike the
        // next test, which turns TransformInvincible off.
        log = host.Log("hit P Pipe 10", "tick 0.1");
        enemy.StateStunned.Set(3f);
        log += host.Log("tick 0.1");
        Assert.Equal(190, enemy.Health.healthCurrent);
        Assert.False(enemy.IsStunned());
        Assert.DoesNotContain("escape transform", log);
    }

    [Fact]
    public void AnInterruptedTransformEscapesLeavesTheBodyAndReturnsAsADroneElsewhere()
    {
        // With TransformInvincible off, the second hit lands (190 to 180) and triggers the escape
        // instead.
        var host = Boot("TransformInvincible = false\nBodyExplosionDamage = 40\n");
        host.Log("player P 0 0 12", "spawn Shifter 0 0 8", "tick 1", "hit P Pipe 10", "tick 2");
        var before = Body(host);
        string log = host.Log("hit P Pipe 10", "tick 4");
        InOrder(log, "took 10 damage (health 180/200)", "escape transform begin (hurt while transforming)",
                "body left behind, explodes in", "form -> Drone (escaped transform)", "escape transform -> ");
        // The drone must reappear more than 10 m from where the body stood.
        Assert.True(Vector3.Distance(Body(host), before) > 10f, $"stayed at {Body(host)}");

        // The body left behind still explodes where it stood.
        log = host.Log($"player P {before.x} 0 {before.z + 1f}", "tick 8");
        // The left body's 40 damage takes P from 100 to 60, while the Shifter's own health stays
        // at 180.
        Assert.Contains("damage 40/40", log);
        Assert.Equal(60, host.Players["P"].playerHealth.health);
        Assert.Equal(180, host.Enemy!.Enemy.Health.healthCurrent);
    }

    [Fact]
    public void DroneEngagesFromOverwatchAndSearchesTheFloorForALostTargetThenIdles()
    {
        // The player flees far away (a corner) once the fight is on; where the drone loses it, it searches the floor.
        var (host, log) = Until("SpawnForm = AlwaysDrone\n", "search failed -> react at once", false,
                                new[] { "player P 0 0 10", "spawn Shifter 0 0 4", "tick 3", "player P 18 0 -18", "tick 25" });
        // Until runs with firstAttack false because the wanted line comes late, after P has moved
        // to the far corner at (18, -18), so any seed that shows it will do.
        InOrder(log, "engage Long", "overwatch point", "lost sight (lost sight) -> floor path search", "floor path search failed",
                "search failed -> react at once (lost 1/2", "DroneEngage -> Idle (search failed)");
        // Whichever attack the seed picked, it has to come from the Long range and Overwatch
        // stage.
        Assert.Matches(@"attack (Blaster|Whip) after n=[\d.]+s \(Long/Overwatch", log);
    }

    [Fact]
    public void DroneDescendsWhenAWallTakesItsOverwatchPoint()
    {
        // P stands on the step box; the drone holds its overwatch 1.6 m above P's eyes.
        var host = Boot("SpawnForm = AlwaysDrone\n");
        string log = host.Log("player P 12 0.3 -12", "spawn Shifter 12 0 -18", "tick 1.5");
        Assert.Contains("overwatch point", log);
        float high = Body(host).y;
        // P steps down behind a wall: no point is left, and the drone is now 1.9 m above P's eyes.
        var wall = new GameObject("Wall");
        // The box spans x 8 to 16, y 0 to 6 and z -9.75 to -9.25, standing between P's new spot at
        // z -8 and the spawn side at z -18.
        wall.transform.position = new Vector3(12f, 3f, -9.5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(8f, 6f, 0.5f);
        log = host.Log("player P 12 0 -8", "tick 1.5");
        InOrder(log, "stage Overwatch -> Descend (lost the overwatch point", "stage Descend -> PathApproach (descended below the target");
        // A drop of more than a metre below the overwatch height proves the descent happened, not
        // only its log line.
        Assert.True(Body(host).y < high - 1f, $"{high} -> {Body(host).y}");
    }

    [Theory]
    [InlineData("Single")]
    [InlineData("Burst")]
    [InlineData("Rapid")]
    public void BlasterBoltsExplodeOnThePlayerForEnergyShotDamage(string pattern)
    {
        // Each pattern needs a seed of its own since the shot pattern is a random pick; 7 damage
        // leaves P at 93 of 100.
        var (host, log) = Until("SpawnForm = AlwaysDrone\nEnergyShotDamage = 7\n", $"cannon charge ({pattern}", DroneSeesP);
        InOrder(log, $"cannon charge ({pattern}", "(size 0.3, damage 7/7)", "attack 1/4 counted (Blaster done)");
        Assert.Contains("Player 'P' took 7 damage (health 93)", log);
    }

    [Fact]
    public void GrenadeDropsATickingBombThatLandsAndExplodesForBombDamage()
    {
        var (host, log) = Until("SpawnForm = AlwaysDrone\nBombDamage = 30\n", "engage Short/Grenade",
                                "player P 0 0 10", "spawn Shifter 0 0 4", "tick 3.5");
        Assert.Contains("DroneEngage -> DroneBomb (over the target)", log);
        // Single also asserts that exactly one bomb exists in the scene.
        var bomb = UnityEngine.Object.FindObjectsOfType<RallaNix.Enemies.Shifter.ShifterBomb>().Single();
        var tick = bomb.GetComponent<AudioSource>();
        Assert.True(tick.isPlaying && tick.clip.name == "grenade tick");

        // Four more seconds let the bomb land and go off; 30 damage leaves P at 70.
        log = host.Log("tick 4");
        InOrder(log, "(size 1.2, damage 30/30)", "Player 'P' took 30 damage");
        Assert.Equal(70, host.Players["P"].playerHealth.health);
        Assert.Matches(@"Explosion at \(-?\d+\.\d, 0\.[0-3],", log); // it came to rest on the floor
    }

    [Fact]
    public void AFootstepEventOnTheAnimatorSendsTheMaterialImpulseAtItsFeet()
    {
        var host = Boot("");
        host.Log("spawn Shifter 0 0 4", "tick 0.5");
        var animator = host.Enemy!.GetComponentInChildren<Animator>(true);
        // The receiver has to sit on the animator's own object, since SendMessage below reaches
        // only the components on that object.
        Assert.NotNull(animator.GetComponent<RallaNix.Enemies.Shifter.ShifterFootstepReceiver>());

        string log = host.Log();
        var output = new System.IO.StringWriter();
        var previous = System.Console.Out;
        // Console output is captured just for the three messages and restored in finally even if
        // one throws, so the footstep lines are read apart from the host log.
        System.Console.SetOut(output);
        try { foreach (var step in new[] { "FootstepLight", "FootstepMedium", "FootstepHeavy" }) animator.gameObject.SendMessage(step); }
        finally { System.Console.SetOut(previous); }
        log = output.ToString();

        // The expected spot is 0.1 m above the animator's transform, rounded to one decimal as in
        // the log text.
        var feet = animator.transform.position + Vector3.up * 0.1f;
        string at = $"({feet.x:F1}, {feet.y:F1}, {feet.z:F1})";
        InOrder(log, $"Footstep Light on the surface at {at}", "Footstep Medium", "Footstep Heavy");
    }
}
