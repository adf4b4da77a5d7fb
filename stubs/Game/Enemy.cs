// Stand-in for the game's enemy core (Enemy, EnemyState, EnemyParent): state, parts lookup, spawn and despawn.
using System;
using UnityEngine;

public enum EnemyState { None, Spawn, Roaming, Investigate, Chase, Stunned, Leave, Despawn }

// The game's log lines: "[Game] ...".
internal static class GameLog
{
    public static void Write(string text) => Console.WriteLine("[Game] " + text);
    public static string Pos(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";
}

// The enemy's controller object. Its parts sit on the same object or anywhere under its EnemyParent.
public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyState CurrentState = EnemyState.Spawn;
    public bool HasRigidbody; public EnemyRigidbody Rigidbody;
    public bool HasVision; public EnemyVision Vision;
    public bool HasHealth; public EnemyHealth Health;
    public bool HasStateInvestigate; public EnemyStateInvestigate StateInvestigate;
    public bool HasStateStunned; public EnemyStateStunned StateStunned;
    public bool HasNavMeshAgent; public EnemyNavMeshAgent NavMeshAgent;
    public bool HasJump; public EnemyJump Jump;
    public bool HasGrounded; public EnemyGrounded Grounded;
    public bool SightingStinger = true;
    public int StuckCount;
    public float FreezeTimer;
    public bool ForceLeave;
    public Transform KillLookAtTransform;

    internal string DisplayName => EnemyParent != null && !string.IsNullOrEmpty(EnemyParent.enemyName) ? EnemyParent.enemyName : gameObject.name;

    private void Awake() => FindParts();
    private void Start() => FindParts();

    // Fields left unset are found on this object, then under the EnemyParent.
    internal void FindParts()
    {
        if (EnemyParent == null) EnemyParent = GetComponentInParent<EnemyParent>();
        HasRigidbody = (Rigidbody = Rigidbody != null ? Rigidbody : Find<EnemyRigidbody>()) != null;
        HasVision = (Vision = Vision != null ? Vision : Find<EnemyVision>()) != null;
        HasHealth = (Health = Health != null ? Health : Find<EnemyHealth>()) != null;
        HasStateInvestigate = (StateInvestigate = StateInvestigate != null ? StateInvestigate : Find<EnemyStateInvestigate>()) != null;
        HasStateStunned = (StateStunned = StateStunned != null ? StateStunned : Find<EnemyStateStunned>()) != null;
        HasNavMeshAgent = (NavMeshAgent = NavMeshAgent != null ? NavMeshAgent : Find<EnemyNavMeshAgent>()) != null;
        HasJump = (Jump = Jump != null ? Jump : Find<EnemyJump>()) != null;
        HasGrounded = (Grounded = Grounded != null ? Grounded : Find<EnemyGrounded>()) != null;
    }

    private T Find<T>() where T : Component
    {
        T own = GetComponent<T>();
        if (own != null) return own;
        return EnemyParent != null ? EnemyParent.GetComponentInChildren<T>(true) : GetComponentInChildren<T>(true);
    }

    private void Update()
    {
        if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime;
    }

    public bool IsStunned() => CurrentState == EnemyState.Stunned;

    public void Freeze(float time)
    {
        FreezeTimer = time;
        if (HasRigidbody && Rigidbody.rb != null && !Rigidbody.rb.isKinematic) Rigidbody.rb.linearVelocity = Vector3.zero;
    }

    // Moves the controller and the body to a point.
    public void EnemyTeleported(Vector3 position)
    {
        if (HasNavMeshAgent) NavMeshAgent.Warp(position, true);
        else transform.position = position;
        if (HasRigidbody) Rigidbody.Teleport();
        GameLog.Write($"Enemy '{DisplayName}' teleported to {GameLog.Pos(position)}");
    }
}

// The root of a spawned enemy: name, spawn/despawn timers and the object that is switched on while spawned.
public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    public object enemyNameLocalized;
    public Enemy Enemy;
    public GameObject EnableObject;
    public bool Spawned;
    public bool firstSpawnPointUsed;
    public bool playerClose;
    public float actionMultiplier = 1f;
    public float SpawnedTimer;
    public float SpawnedTimeDefault = 300f;
    public float DespawnedTimer;
    public float DespawnedTimeDefault = 120f;
    public Vector3 SpawnPosition;

    private void Awake() => FindParts();

    internal void FindParts()
    {
        if (Enemy == null) Enemy = GetComponentInChildren<Enemy>(true);
        if (EnableObject == null && Enemy != null)
            EnableObject = Enemy.transform.parent != null && Enemy.transform.parent != transform ? Enemy.transform.parent.gameObject : Enemy.gameObject;
        if (string.IsNullOrEmpty(enemyName)) enemyName = gameObject.name.Replace("(Clone)", "").Replace("Enemy - ", "").Trim();
    }

    // Switches the enemy on at a point; its spawn state then runs.
    public void Spawn(Vector3 position)
    {
        FindParts();
        SpawnPosition = position;
        Spawned = true;
        firstSpawnPointUsed = true;
        SpawnedTimer = SpawnedTimeDefault;
        if (EnableObject != null) EnableObject.SetActive(true);
        if (Enemy == null) return;
        Enemy.FindParts();
        if (Enemy.HasHealth) Enemy.Health.Revive();
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.EnemyTeleported(position);
        GameLog.Write($"Enemy '{enemyName}' spawned at {GameLog.Pos(position)}");
    }

    public void SpawnedTimerSet(float time) => SpawnedTimer = time;

    // Switches the enemy off; it comes back after DespawnedTimer.
    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        if (DespawnedTimer <= 0f) DespawnedTimer = DespawnedTimeDefault;
        if (Enemy != null) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject != null) EnableObject.SetActive(false);
        GameLog.Write($"Enemy '{enemyName}' despawned (back in {DespawnedTimer:F0} s)");
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (!Spawned)
        {
            if (DespawnedTimer <= 0f) return;
            DespawnedTimer -= dt;
            if (DespawnedTimer <= 0f) Spawn(SpawnPosition);
            return;
        }
        if (Enemy == null) return;
        playerClose = SemiFunc.PlayerNearestDistance(Enemy.transform.position) < 10f;
        SpawnedTimer -= dt * (playerClose ? 0f : 1f);
        if (SpawnedTimer <= 0f && !playerClose && Enemy.CurrentState != EnemyState.Despawn)
            Enemy.CurrentState = EnemyState.Despawn;
    }
}
