/*
 * Runs the Shifter, mostly as a drone and as a semibot where a test needs one, through seeded
 * encounters. Each attack, movement, damage reaction and network message is checked through the
 * log and the players' health. The seed given to Boot decides which attack the drone picks, so
 * changing the number or order of random draws in the behaviour can change which branch a test
 * exercises. Box adds plain colliders for roofs and walls.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RallaNix.Tests;

/// <summary>The Shifter's drone: wind, cable, whip, flight, hurt/stun/death/despawn, and its RPCs.</summary>
public class ShifterCombatTests
{
    /// <summary>
    /// SpawnForm AlwaysDrone skips the semibot phase, and tests append further [Shifter] keys after
    /// it.
    /// </summary>
    private const string Drone = "[Debug]\nVerboseLogging = true\n[Shifter]\nSpawnForm = AlwaysDrone\n";

    // A fresh scene whose random rolls start from the seed (the seed picks the attack).
    private static RallaNix.Example.Host Boot(string config, int seed)
    {
        var host = Harness.Boot(config);
        // Seeding happens after Harness.Boot, so the encounter's rolls start from this seed.
        UnityEngine.Random.InitState(seed);
        return host;
    }

    /// <summary>
    /// A static box collider with no rigidbody, placed by its centre and full size.
    /// </summary>
    private static void Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name);
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
    }

    [Fact]
    public void WindGustUnderTheDroneDealsWindDamageAndTumblesThePlayer()
    {
        // Seed 7 gives the short-range Wind attack: 100 - 33 = 67.
        var host = Boot(Drone + "WindDamage = 33\n", 7);
        string log = host.Log("player P 0 0 6", "spawn Shifter 0 0 4", "tick 4");

        Assert.Contains("engage Short/Wind", log);
        Assert.Contains("[Shifter] wind blast (damage 33)", log);
        Assert.Contains("[Game] Player 'P' tumbles", log);
        Assert.Equal(67, host.Players["P"].playerHealth.health);
    }

    [Theory]
    [InlineData(2.2f)]  // underside 0.5 m above the eyes
    [InlineData(2.95f)] // underside 1.25 m above the eyes: past the 1.2 m cover ray
    public void CableStrikesAPlayerHidingUnderCover(float roofY)
    {
        var host = Boot(Drone + "CableSwingDamage = 12\n", 1);
        // The roof is 0.4 m thick, so its underside is at roofY - 0.2, either 2.0 or 2.75 m.
        Box("Roof", new Vector3(0f, roofY, 8f), new Vector3(2.5f, 0.4f, 2.5f));
        host.Log("player P 0 0 8");
        // Crouching is set after the player is placed, before the Shifter spawns.
        host.Players["P"].isCrouching = true;
        string log = host.Log("spawn Shifter 0 0 2", "tick 6");

        // Only the 2.2 m roof counts as cover; for the higher one the drone never switches to the
        // cable.
        if (roofY > 2.5f)
        {
            Assert.DoesNotContain("DroneCable", log);
            return;
        }
        Assert.Contains("DroneEngage -> DroneCable (target hiding under Roof", log);
        // Logged hit checks are counted, so the health check holds however many swings land: 100
        // less 12 per hit.
        int hits = log.Split('\n').Count(l => l.Contains("cable hit check") && l.Contains(": hit"));
        Assert.True(hits >= 1, log);
        Assert.Equal(100 - 12 * hits, host.Players["P"].playerHealth.health);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WhipCatchesThePlayerOrTheItemInHand(bool holdsItem)
    {
        var host = Boot(Drone + "WhipThrowDamage = 44\n", 2);
        // The crate is at y 1, 0.7 m from the player on the drone's side.
        host.Log("player P 0 0 9", "item Crate 0 1 8.3");
        var player = host.Players["P"];
        var crate = host.Items["Crate"];
        // Holding the crate makes the whip take the crate instead of the player.
        if (holdsItem) player.physGrabber.GrabStart(crate.GetComponent<PhysGrabObject>());
        string log = host.Log("spawn Shifter 0 0 4", "tick 9");

        Assert.Contains("attack Whip", log);
        if (holdsItem)
        {
            Assert.Contains("whip tell (target held item Crate)", log);
            Assert.Contains("whip threw object Crate", log);
            // The player has let go of the thrown crate and takes no damage.
            Assert.False(player.physGrabber.grabbed);
            Assert.Equal(100, player.playerHealth.health);
        }
        else
        {
            Assert.Contains("whip caught player P", log);
            Assert.Contains("whip flung player (impact damage 44)", log);
            Assert.Contains("Sound.Play 'shifter whip throw'", log);
            Assert.Contains("[Game] Player 'P' took 44 damage (health 56)", log);
            Assert.True(Mathf.Abs(player.transform.position.x) < 20f && Mathf.Abs(player.transform.position.z) < 20f, log); // still in the level
        }
    }

    [Fact]
    public void DroneRisesForALookAroundBlinksBackToItsPathAndFliesOverAWall()
    {
        var host = Boot(Drone, 1);
        string log = host.Log("spawn Shifter 0 0 4", "tick 3.5");
        var body = host.Enemy!.Enemy.Rigidbody.transform;
        // It rises straight up above its spawn to y 3.05.
        Assert.Contains("[Shifter] lookout -> (0.00, 3.05, 4.00)", log);
        Assert.Contains("Sound.PlayLoop 'shifter drone loop' starts", log);
        Assert.InRange(body.position.y, 2.5f, 3.5f);
        log += host.Log("tick 3");
        Assert.Contains("lookout done", log);
        Assert.Contains("blink to path (back to path", log);
        // After the blink it is back at path height, between 0.4 and 1.2.
        Assert.InRange(body.position.y, 0.4f, 1.2f);

        // A low wall between the drone and the player: it flies over it to get over the player.
        host = Boot(Drone, 7);
        // The wall is 6 m wide and 1.2 m tall, at z 6.5, between the drone at 4 and the player at
        // 9.
        Box("Low wall", new Vector3(0f, 0.6f, 6.5f), new Vector3(6f, 1.2f, 0.5f));
        log = host.Log("player P 0 0 9", "spawn Shifter 0 0 4", "tick 3");
        Assert.Contains("attack Wind after over the target", log);
        // It ends between z 7.5 and 10.5, over the player, after crossing the wall.
        Assert.InRange(host.Enemy!.Enemy.Rigidbody.transform.position.z, 7.5f, 10.5f);
    }

    [Fact]
    public void HurtFlashesAndSoundsStunTumblesDeathPlaysEffectsAndDespawnWarpsOut()
    {
        var host = Boot("[Debug]\nVerboseLogging = true\n[Shifter]\nSpawnForm = AlwaysSemibot\n", 1);
        host.Log("player P 0 0 -6", "spawn Shifter 0 0 4", "tick 0.5");
        var shifter = host.Enemy!.GetComponentInChildren<RallaNix.Enemies.Shifter.ShifterEnemyBehaviour>();
        // The game's stun is set directly, and the semibot must start tumbling.
        host.Enemy.Enemy.StateStunned.Set(2f);
        string log = host.Log("tick 0.3");
        Assert.Contains("[Shifter] stunned (mode was Idle)", log);
        Assert.True(shifter.semibotVisual.IsTumbling);

        // MaxHealth 90 means a 30 hit only hurts, while a further 60 kills.
        host = Boot(Drone + "MaxHealth = 90\n", 1);
        host.Log("player P 0 0 -6", "spawn Shifter 0 0 4", "tick 0.5");
        log = host.Log("hit P Sword 30", "tick 0.1");
        Assert.Contains("Sound.Play 'shifter hurt'", log);
        var flash = new MaterialPropertyBlock();
        // The hurt flash shows as a positive _OverlayAmount in at least one renderer's property
        // block.
        Assert.Contains(host.Enemy!.GetComponentsInChildren<MeshRenderer>(true), r => { r.GetPropertyBlock(flash); return flash.GetFloat("_OverlayAmount") > 0f; });
        log = host.Log("hit P Sword 60", "tick 0.1");
        Assert.Contains("Sound.Play 'shifter death'", log);
        // The killing hit plays the death sound instead of the hurt sound.
        Assert.DoesNotContain("'shifter hurt'", log);
        var dissolve = host.Enemy.GetComponentsInChildren<ParticleSystem>(true).First(p => p.name == "PFX_ShifterDroneDissolve");
        Assert.True(dissolve.isPlaying);
        Assert.False(host.Enemy.Spawned);

        // A new Shifter is spawned, and the game's despawn request makes it warp out.
        log = host.Log("spawn Shifter 5 0 5", "tick 1", "despawn", "tick 1");
        Assert.Contains("warp out (despawn requested by game", log);
        Assert.Contains("Sound.Play 'shifter warp out'", log);
        Assert.False(host.Enemy.Spawned);
    }

    [Fact]
    public void HostRpcsReachTheHandlersAndAClientAppliesFormAndColour()
    {
        var host = Boot(Drone, 7);
        PhotonNetwork.InRoom = true; // the host of a room: its RPCs go to the others
        PhotonView.Sent.Clear();
        host.Log("player P 0 0 6", "spawn Shifter 0 0 4", "tick 4");
        // Each record holds the view, method and parameters, so the calls can be replayed below.
        var sent = PhotonView.Sent.ToList();
        Assert.Contains(sent, r => r.Method == "DalvirenShifterColorRPC");
        Assert.Contains(sent, r => r.Method == "DalvirenShifterFormRPC");
        Assert.Contains(sent, r => r.Method == "DalvirenShifterWindRPC");

        // The same messages, received by a client from the master, find their handlers.
        PhotonNetwork.IsMasterClient = false;
        // Every recorded call is replayed as received from the master, and an error line in the
        // captured output fails the test.
        string log = Capture(() => { foreach (var r in sent) r.View.Receive(r.Method, PhotonNetwork.MasterClient, r.Parameters); });
        Assert.DoesNotContain("[Error", log);

        // A client that spawned a semibot turns into the drone and takes the host's colour.
        host = Boot("[Debug]\nVerboseLogging = true\n[Shifter]\nSpawnForm = AlwaysSemibot\n", 1);
        host.Log("spawn Shifter 0 0 4", "tick 0.2");
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        // The PhotonView is taken from the Shifter behaviour's object, not from the enemy root.
        var view = host.Enemy!.GetComponentInChildren<RallaNix.Enemies.Shifter.ShifterEnemyBehaviour>().GetComponent<PhotonView>();
        log = Capture(() =>
        {
            // Colour 4 then form 1; after a tick the client logs that colour and has an active
            // drone visual.
            view.Receive("DalvirenShifterColorRPC", PhotonNetwork.MasterClient, 4);
            view.Receive("DalvirenShifterFormRPC", PhotonNetwork.MasterClient, 1);
            host.Log("tick 0.2");
        });
        Assert.Contains("semibot color = 4", log);
        Assert.True(host.Enemy.GetComponentInChildren<RallaNix.Enemies.Shifter.ShifterDroneVisual>(false) != null, log);
        // The static Photon flags are put back so later tests run offline as master.
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
    }

    /// <summary>
    /// The action runs with Console.Out redirected to a buffer, which is restored in finally even
    /// if the action throws.
    /// </summary>
    private static string Capture(System.Action action)
    {
        var output = new System.IO.StringWriter();
        var previous = System.Console.Out;
        System.Console.SetOut(output);
        try { action(); } finally { System.Console.SetOut(previous); }
        return output.ToString();
    }
}
