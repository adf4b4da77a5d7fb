// Stand-in for the game's SemiFunc helpers: network role, level points, enemy helpers, layers; answers come from the scene.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    // An RPC that only the master may send: true in singleplayer or when the master sent it.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !PhotonNetwork.InRoom || (info.Sender != null && info.Sender.IsMasterClient);

    // The game's language setting ("en", "ja", ...); a test may switch it.
    public static string Locale = "en";

    public static string LocaleGetCode() => Locale;

    public static bool EnemySpawnIdlePause() => false;

    // The level tells an enemy to leave by setting its ForceLeave.
    public static bool EnemyForceLeave(Enemy enemy) => enemy != null && enemy.ForceLeave;

    public static void EnemyLeaveStart(Enemy enemy)
    {
        if (enemy != null && enemy.CurrentState != EnemyState.Despawn) enemy.CurrentState = EnemyState.Leave;
    }

    // Respawn: the enemy goes back to where its parent spawned it.
    public static bool EnemySpawn(Enemy enemy)
    {
        if (enemy == null || enemy.EnemyParent == null) return false;
        enemy.EnemyTeleported(enemy.EnemyParent.SpawnPosition);
        return true;
    }

    public static int EnemyGetIndex(Enemy enemy)
    {
        var director = EnemyDirector.instance;
        if (director == null || enemy == null) return -1;
        for (int i = 0; i < director.enemiesSpawned.Count; i++)
            if (director.enemiesSpawned[i] != null && director.enemiesSpawned[i].Enemy == enemy) return i;
        return -1;
    }

    // A player the enemy could look for under something: crawling or crouched, within range.
    public static bool EnemyLookUnderCondition(Enemy enemy, float stateTimer, float minDistance, PlayerAvatar player)
    {
        if (enemy == null || player == null || player.isDisabled || !(player.isCrawling || player.isCrouching)) return false;
        return Vector3.Distance(enemy.transform.position, player.transform.position) >= minDistance;
    }

    // True when a physics object (not the enemy's own body) would be in the way at checkPosition.
    public static bool EnemyPhysObjectBoundingBoxCheck(Vector3 currentPosition, Vector3 checkPosition, Rigidbody rigidbody, bool checkPlayers = false, float padding = 1f)
        => PhysObjectAt(checkPosition + Vector3.up * padding * 0.5f, padding * 0.5f, rigidbody);

    public static bool EnemyPhysObjectSphereCheck(Vector3 position, float radius) => PhysObjectAt(position + Vector3.up * radius, radius, null);

    private static bool PhysObjectAt(Vector3 center, float radius, Rigidbody self)
    {
        foreach (var c in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Ignore))
            if (c.attachedRigidbody != null && c.attachedRigidbody != self) return true;
        return false;
    }

    internal static float PlayerNearestDistance(Vector3 position)
    {
        float best = float.MaxValue;
        if (GameDirector.instance == null) return best;
        foreach (var player in GameDirector.instance.PlayerList)
            if (player != null && !player.isDisabled) best = Mathf.Min(best, Vector3.Distance(position, player.transform.position));
        return best;
    }

    private static List<LevelPoint> Points()
    {
        var list = new List<LevelPoint>();
        if (LevelGenerator.Instance != null)
            foreach (var p in LevelGenerator.Instance.LevelPathPoints)
                if (p != null && p.gameObject.activeInHierarchy) list.Add(p);
        return list;
    }

    private static LevelPoint PickRandom(List<LevelPoint> points) => points.Count > 0 ? points[Random.Range(0, points.Count)] : null;

    // A random level point between minDistance and maxDistance from position.
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = Points();
        points.RemoveAll(p => { float d = Vector3.Distance(p.transform.position, position); return d < minDistance || d > maxDistance; });
        return PickRandom(points);
    }

    // Level points whose nearest player is between minDistance and maxDistance away.
    public static List<LevelPoint> LevelPointsGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
    {
        var points = Points();
        points.RemoveAll(p =>
        {
            float d = PlayerNearestDistance(p.transform.position);
            return d < minDistance || (d > maxDistance && d != float.MaxValue) || (startRoomOnly && (p.Room == null || !p.Room.Truck));
        });
        return points;
    }

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
        => PickRandom(LevelPointsGetPlayerDistance(position, minDistance, maxDistance, startRoomOnly));

    // The level point furthest from every player, at least minDistance from position.
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        LevelPoint best = null;
        float bestDistance = -1f;
        foreach (var p in Points())
        {
            if (Vector3.Distance(p.transform.position, position) < minDistance) continue;
            float d = PlayerNearestDistance(p.transform.position);
            if (d > bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }

    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float radius, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default, PhysGrabObject ignore = null)
    {
        var found = new List<PhysGrabObject>();
        foreach (var c in Physics.OverlapSphere(position, radius, ~0, QueryTriggerInteraction.Collide))
        {
            var obj = c.GetComponentInParent<PhysGrabObject>();
            if (obj != null && obj != ignore && !found.Contains(obj)) found.Add(obj);
        }
        return found;
    }

    // Percent per second a charger gives a battery at the given charging level.
    public static float BatteryGetChargeRate(int chargeLevel) => 5f * Mathf.Max(1, chargeLevel);

    public static LayerMask LayerMaskGetShouldHits() => LayerMask.GetMask("Default", "PhysGrabObject", "Player", "Enemy", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Player");

    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float deltaTime = -1f)
    {
        float dt = deltaTime < 0f ? Time.deltaTime : deltaTime;
        if (!spring.setup) { spring.lastRotation = target; spring.setup = true; }
        spring.lastRotation = Quaternion.Slerp(spring.lastRotation, target, Mathf.Clamp01(spring.speed * dt));
        return spring.lastRotation;
    }
}
