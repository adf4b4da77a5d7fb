// Stand-in for the game's enemy states: investigate (noise), stunned, spawn and despawn.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

// A noise within range (times rangeMultiplier) fires onInvestigateTriggered with its position.
public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;

    private void Awake() => onInvestigateTriggered = new UnityEvent();

    // Called by the director for each noise; returns whether this enemy heard it.
    public bool Set(Vector3 position, float range)
    {
        var enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        if (!isActiveAndEnabled || enemy == null || enemy.CurrentState == EnemyState.Despawn) return false;
        Vector3 from = enemy.HasRigidbody ? enemy.Rigidbody.transform.position : enemy.transform.position;
        if (Vector3.Distance(from, position) > range * rangeMultiplier) return false;
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
        return true;
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    private Enemy _enemy;

    private Enemy Owner => _enemy != null ? _enemy : (_enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time)
    {
        if (Owner == null || time <= 0f || Owner.CurrentState == EnemyState.Despawn) return;
        stunTimer = Mathf.Max(stunTimer, time);
        Owner.CurrentState = EnemyState.Stunned;
        GameLog.Write($"Enemy '{Owner.DisplayName}' stunned for {time:F1} s");
    }

    private void Update()
    {
        if (stunTimer <= 0f) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer <= 0f && Owner != null && Owner.CurrentState == EnemyState.Stunned)
            Owner.CurrentState = EnemyState.Roaming;
    }
}

// Runs when the enemy enters the Spawn state: fires OnSpawn, then the enemy roams.
public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
    private Enemy _enemy;

    private void Awake() => OnSpawn = new UnityEvent();

    private void Update()
    {
        if (_enemy == null) _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        if (_enemy == null || _enemy.CurrentState != EnemyState.Spawn) return;
        _enemy.CurrentState = EnemyState.Roaming;
        OnSpawn.Invoke();
    }
}

// Runs when the enemy enters the Despawn state: fires OnDespawn, and despawns the parent after
// despawnDelay unless the enemy's own code did so first or left the state. A stuck enemy
// (StuckDespawn, StuckCount reaching StuckDespawnCount) is sent here.
public class EnemyStateDespawn : MonoBehaviour
{
    public UnityEvent OnDespawn = new UnityEvent();
    public bool StuckDespawn = true;
    public int StuckDespawnCount = 10;
    public float despawnDelay = 3f;
    private Enemy _enemy;
    private float _timer = -1f;

    private void Awake() => OnDespawn = new UnityEvent();

    private void Update()
    {
        if (_enemy == null) _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        if (_enemy == null) return;
        if (StuckDespawn && _enemy.StuckCount >= StuckDespawnCount && _enemy.CurrentState != EnemyState.Despawn)
        {
            GameLog.Write($"Enemy '{_enemy.DisplayName}' is stuck ({_enemy.StuckCount}): despawn");
            _enemy.CurrentState = EnemyState.Despawn;
        }
        if (_enemy.CurrentState != EnemyState.Despawn) { _timer = -1f; return; }
        if (_timer < 0f)
        {
            _timer = despawnDelay;
            OnDespawn.Invoke();
        }
        _timer -= Time.deltaTime;
        if (_timer <= 0f && _enemy.EnemyParent != null) _enemy.EnemyParent.Despawn();
    }
}
