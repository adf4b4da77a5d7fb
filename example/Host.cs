// The host's part, standing in for the game and BepInEx: it boots the plug-in as the loader does,
// builds a small level and runs the commands of the example, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using RallaNix;
using UnityEngine;
using UnityEngine.AI;

namespace RallaNix.Example;

public sealed class Host
{
    public const float FrameSeconds = 1f / 60f;

    public Dictionary<string, PlayerAvatar> Players { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ItemAttributes> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
    public EnemyParent? Enemy { get; private set; }
    public string EnemyKind { get; private set; } = "";

    /// <summary>A fresh scene and level, then the plug-in, as BepInEx loads it.</summary>
    public static Host Boot()
    {
        EngineLoop.Reset();
        // A fixed seed, so that a run repeats.
        UnityEngine.Random.InitState(1);
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
        GameResources.EnsureCreated();
        BuildLevel();
        new GameObject("BepInEx_Manager").AddComponent<RallaNixPlugin>();
        EngineLoop.RunFrame(FrameSeconds);
        return new Host();
    }

    // A 40 x 40 m floor closed by 6 m walls and a ceiling, a low step, one room and a ring of level points.
    private static void BuildLevel()
    {
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), walkable: true);
        Box("Step", new Vector3(12f, 0.15f, -12f), new Vector3(4f, 0.3f, 4f), walkable: true);
        for (int i = 0; i < 4; i++)
        {
            var side = Quaternion.Euler(0f, 90f * i, 0f);
            var wall = Box("Wall " + i, side * new Vector3(0f, 3f, 20.5f), new Vector3(42f, 6f, 1f), walkable: false);
            wall.transform.rotation = side;
        }
        Box("Ceiling", new Vector3(0f, 6.5f, 0f), new Vector3(42f, 1f, 42f), walkable: false);
        var room = new GameObject("Room") { layer = LayerMask.NameToLayer("RoomVolume") };
        room.AddComponent<RoomVolume>();
        var volume = room.AddComponent<BoxCollider>();
        volume.size = new Vector3(40f, 6f, 40f);
        volume.center = new Vector3(0f, 3f, 0f);
        volume.isTrigger = true;
        for (int i = 0; i < 8; i++)
        {
            var point = new GameObject("Level Point " + i);
            point.transform.position = Quaternion.Euler(0f, 45f * i, 0f) * new Vector3(0f, 0f, 12f);
            point.AddComponent<LevelPoint>();
        }
    }

    private static GameObject Box(string name, Vector3 center, Vector3 size, bool walkable)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        if (walkable) NavMesh.AddSurface(box);
        return go;
    }

    public void RunScript(TextReader reader)
    {
        for (string? line; (line = reader.ReadLine()) != null;) Run(line);
    }

    /// <summary>Runs one command; a command it cannot read gets one error line.</summary>
    public void Run(string line)
    {
        var args = Split(line);
        if (args.Count == 0) return;
        try
        {
            Execute(args[0].ToLowerInvariant(), args.Skip(1).ToList());
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is KeyNotFoundException)
        {
            Console.WriteLine($"error: {line.Trim()}: {e.Message}");
        }
    }

    private void Execute(string command, List<string> a)
    {
        switch (command)
        {
            case "player":
                Need(a, 4);
                if (Players.TryGetValue(a[0], out var existing)) existing.transform.position = Vec(a, 1);
                else Players[a[0]] = PlayerAvatar.Create(a[0], Vec(a, 1));
                break;
            case "spawn":
                Need(a, 4);
                Spawn(a[0], Vec(a, 1));
                break;
            case "pick":
                Need(a, 0);
                EnemyDirector.instance.PickEnemies(Pools().ToList());
                break;
            case "tick":
                Need(a, 1);
                EngineLoop.RunSeconds(Num(a[0]), FrameSeconds);
                break;
            case "noise":
                Need(a, 3);
                EnemyDirector.instance.SetInvestigate(Vec(a, 0), 15f);
                break;
            case "grab":
                Need(a, 1);
                Player(a[0]).physGrabber.GrabStart(Body().GetComponent<PhysGrabObject>());
                break;
            case "hit":
                Need(a, 3);
                Hit(Player(a[0]), a[1], (int)Num(a[2]));
                break;
            case "shoot":
                Need(a, 2);
                var gun = HeldItem(Player(a[0]), a[1]).GetComponent<ItemGun>()
                    ?? throw new ArgumentException($"'{a[1]}' is not a gun (its name must contain \"Gun\")");
                gun.ShootBulletRPC(Body().transform.position, true);
                break;
            case "explode":
                Need(a, 4);
                var source = Item(a[0], Vec(a, 1));
                var explosion = source.GetComponent<ParticleScriptExplosion>() ?? source.gameObject.AddComponent<ParticleScriptExplosion>();
                explosion.Spawn(Vec(a, 1), 1f, 50, 50);
                break;
            case "impact":
                Need(a, 1);
                float speed = a[0].ToLowerInvariant() switch
                {
                    "light" => 3f, "medium" => 6f, "heavy" => 10f,
                    _ => throw new ArgumentException("impact takes light, medium or heavy"),
                };
                Body().GetComponent<PhysGrabObjectImpactDetector>().ImpactAtSpeed(speed);
                break;
            case "item":
                Need(a, 4);
                Item(a[0], Vec(a, 1));
                break;
            case "despawn":
                Need(a, 0);
                (Enemy?.Enemy ?? throw new InvalidOperationException("no enemy")).CurrentState = EnemyState.Despawn;
                break;
            case "state":
                Need(a, 0);
                Console.Write(State());
                break;
            default:
                throw new ArgumentException("unknown command");
        }
    }

    private static IEnumerable<EnemySetup> Pools()
    {
        var director = EnemyDirector.instance;
        return director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3).Distinct();
    }

    /// <summary>Spawns through the director the setup that the plug-in registered for the kind.</summary>
    public EnemyParent Spawn(string kind, Vector3 position)
    {
        string setupName = kind.ToLowerInvariant() switch
        {
            "beigoma" => "Enemy - Beyblade", "raigoma" => "Enemy - Raiblade", "shifter" => "Enemy - Dronebot",
            _ => throw new ArgumentException("KIND is Beigoma, Raigoma or Shifter"),
        };
        var setup = Pools().FirstOrDefault(s => s.name == setupName)
            ?? throw new InvalidOperationException($"no setup '{setupName}' in the director's pools");
        EnemyKind = char.ToUpperInvariant(kind[0]) + kind.Substring(1).ToLowerInvariant();
        return Enemy = EnemyDirector.instance.SpawnEnemy(setup, position);
    }

    private void Hit(PlayerAvatar player, string itemName, int damage)
    {
        var hurt = HeldItem(player, itemName).GetComponentInChildren<HurtCollider>(true);
        hurt.transform.position = player.transform.position + Vector3.up;
        hurt.enemyDamage = damage;
        hurt.EnemyHurt(Enemy!.Enemy);
    }

    // The item in the player's hands: made (or moved) at the player.
    private ItemAttributes HeldItem(PlayerAvatar player, string itemName) =>
        Item(itemName, player.transform.position + Vector3.up);

    private ItemAttributes Item(string name, Vector3 position)
    {
        if (!Items.TryGetValue(name, out var item) || item == null)
        {
            Items[name] = item = ItemAttributes.Create(name, position);
            // A placed battery is half charged, so charging it shows.
            var battery = item.GetComponent<ItemBattery>();
            if (battery != null) battery.batteryLife = 50f;
        }
        else item.transform.position = position;
        return item;
    }

    private PlayerAvatar Player(string name) =>
        Players.TryGetValue(name, out var p) ? p : throw new KeyNotFoundException($"no player '{name}'");

    private EnemyRigidbody Body() =>
        Enemy?.Enemy?.Rigidbody ?? throw new InvalidOperationException("no enemy");

    public string State()
    {
        var text = new StringBuilder();
        var enemy = Enemy != null ? Enemy.Enemy : null;
        if (enemy == null) text.AppendLine("enemy: none");
        else
        {
            var at = enemy.HasRigidbody ? enemy.Rigidbody.transform.position : enemy.transform.position;
            string health = enemy.HasHealth ? $"{enemy.Health.healthCurrent}/{enemy.Health.health}" : "-";
            text.AppendLine($"enemy: {EnemyKind} at {Pos(at)} health {health} state {enemy.CurrentState}{(Enemy!.Spawned ? "" : " (despawned)")}");
        }
        foreach (var p in Players.Values)
            text.AppendLine($"player {p.playerName}: at {Pos(p.transform.position)} health {p.playerHealth.health}{(p.tumble != null && p.tumble.isTumbling ? " tumbling" : "")}");
        foreach (var i in Items.Values.Where(i => i != null && i.GetComponent<ItemBattery>() != null))
            text.AppendLine($"item {i.name}: battery {i.GetComponent<ItemBattery>().batteryLife:0.#}%");
        return text.ToString();
    }

    private static string Pos(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", v.x, v.y, v.z);

    private static void Need(List<string> a, int count)
    {
        if (a.Count != count) throw new ArgumentException($"takes {count} argument(s)");
    }

    private static float Num(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new FormatException($"'{s}' is not a number");

    private static Vector3 Vec(List<string> a, int from) => new(Num(a[from]), Num(a[from + 1]), Num(a[from + 2]));

    // Words split on blanks; "double quotes" keep spaces; '#' starts a comment.
    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (!quoted && c == '#') break;
            if (!quoted && char.IsWhiteSpace(c))
            {
                if (any) words.Add(word.ToString());
                word.Clear();
                any = false;
                continue;
            }
            word.Append(c);
            any = true;
        }
        if (any) words.Add(word.ToString());
        return words;
    }
}
