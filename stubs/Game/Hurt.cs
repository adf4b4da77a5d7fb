// Stand-in for the game's HurtCollider: hurts the enemies and players its collider reaches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each frame Update counts down the per-target cooldowns. Reach then gathers enemies (through
/// EnemyRigidbody) and players found by overlap spheres around its enabled colliders, skipping its
/// own children. It hurts each target not on cooldown and starts a cooldown only when the hurt took
/// effect. EnemyHurt and PlayerHurt apply damage, break impulse, stun, tumble or push. With
/// hasTimer the component disables itself once timer runs out, and OnEnable clears the cooldowns so
/// a re-armed collider can hit again.
/// </summary>
public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None, Light, Medium, Heavy }

    public bool deathPit;
    public Enemy enemyHost;
    public bool enemyLogic = true;
    public int enemyDamage;
    public BreakImpact enemyImpact = BreakImpact.None;
    public float enemyStunTime;
    public float enemyDamageCooldown = 0.5f;
    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage;
    public float playerDamageCooldown = 0.25f;
    public bool playerRayCast;
    public float playerHitForce;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public float playerTumbleTime;
    public float playerTumbleImpactHurtTime;
    public float playerTumbleEnemyHurtDisableTime;
    public bool physLogic;
    public bool hasTimer;
    public float timer = 0.2f;
    private float playerStunTime;
    private PhysGrabObject parentPhysGrabObject;
    private readonly Dictionary<Object, float> _cooldowns = new Dictionary<Object, float>();
    private readonly List<Object> _expired = new List<Object>();

    private void Awake() => parentPhysGrabObject = GetComponentInParent<PhysGrabObject>();

    private void OnEnable() => _cooldowns.Clear();

    private void Update()
    {
        float dt = Time.deltaTime;
        _expired.Clear();
        foreach (var key in new List<Object>(_cooldowns.Keys))
            if ((_cooldowns[key] -= dt) <= 0f) _expired.Add(key);
        foreach (var key in _expired) _cooldowns.Remove(key);
        Reach();
        if (hasTimer && (timer -= dt) <= 0f) enabled = false;
    }

    // Hurts whatever lies inside this object's colliders (a 0.5 m sphere when it has none).
    private void Reach()
    {
        var enemies = new HashSet<Enemy>();
        var players = new HashSet<PlayerAvatar>();
        foreach (var hit in Overlaps())
        {
            if (hit == null || hit.transform.IsChildOf(transform)) continue;
            var body = hit.GetComponentInParent<EnemyRigidbody>();
            if (body != null && body.enemy != null) enemies.Add(body.enemy);
            var player = hit.GetComponentInParent<PlayerAvatar>();
            if (player != null) players.Add(player);
        }
        if (enemyLogic)
            foreach (var enemy in enemies)
                if (!_cooldowns.ContainsKey(enemy) && EnemyHurt(enemy)) _cooldowns[enemy] = enemyDamageCooldown;
        if (playerLogic)
            foreach (var player in players)
                if (!_cooldowns.ContainsKey(player) && PlayerHurt(player)) _cooldowns[player] = playerDamageCooldown;
    }

    private IEnumerable<Collider> Overlaps()
    {
        bool any = false;
        foreach (var own in GetComponents<Collider>())
        {
            if (!own.enabled) continue;
            any = true;
            Bounds b = own.bounds;
            float radius = own is SphereCollider ? b.extents.x : b.extents.magnitude;
            foreach (var c in Physics.OverlapSphere(b.center, radius, ~0, QueryTriggerInteraction.Ignore)) yield return c;
        }
        if (!any)
            foreach (var c in Physics.OverlapSphere(transform.position, 0.5f, ~0, QueryTriggerInteraction.Ignore)) yield return c;
    }

    // Hurts the enemy (damage, break impulse, stun); returns whether it was hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy == enemyHost || !_enemy.HasHealth || _enemy.Health.dead) return false;
        if (_enemy.CurrentState == EnemyState.Despawn) return false;
        if (enemyDamage <= 0 && !deathPit && enemyStunTime <= 0f) return false;
        var grab = _enemy.HasRigidbody ? _enemy.Rigidbody.physGrabObject : null;
        if (grab != null)
        {
            grab.lightBreakImpulse = enemyImpact == BreakImpact.Light;
            grab.mediumBreakImpulse = enemyImpact == BreakImpact.Medium;
            grab.heavyBreakImpulse = enemyImpact == BreakImpact.Heavy;
        }
        Vector3 at = _enemy.HasRigidbody ? _enemy.Rigidbody.transform.position : _enemy.transform.position;
        Vector3 direction = at - transform.position;
        direction.y = 0f;
        GameLog.Write($"'{name}' hits enemy '{_enemy.DisplayName}' for {(deathPit ? _enemy.Health.healthCurrent : enemyDamage)}");
        _enemy.Health.Hurt(deathPit ? _enemy.Health.healthCurrent : enemyDamage, direction.normalized);
        if (enemyStunTime > 0f && _enemy.HasStateStunned) _enemy.StateStunned.Set(enemyStunTime);
        return true;
    }

    private bool PlayerHurt(PlayerAvatar player)
    {
        if (player.isDisabled || player.playerHealth == null) return false;
        if (enemyHost != null && player.tumble != null && player.tumble.enemyHurtDisableTimer > 0f) return false;
        int damage = playerKill ? player.playerHealth.health : playerDamage;
        if (damage <= 0 && playerTumbleForce <= 0f && playerHitForce <= 0f) return false;
        player.playerHealth.Hurt(damage, true, enemyHost != null ? SemiFunc.EnemyGetIndex(enemyHost) : -1);
        Vector3 away = player.transform.position - transform.position;
        away.y = 0f;
        away = away.sqrMagnitude > 1e-4f ? away.normalized : transform.forward;
        if (player.tumble != null && (playerTumbleTime > 0f || playerTumbleForce > 0f))
        {
            player.tumble.TumbleRequest(true, false);
            player.tumble.TumbleOverrideTime(Mathf.Max(playerTumbleTime, 0.5f));
            if (playerTumbleForce > 0f) player.tumble.TumbleForce((away + Vector3.up * 0.3f) * playerTumbleForce);
            if (playerTumbleEnemyHurtDisableTime > 0f) player.tumble.OverrideEnemyHurt(playerTumbleEnemyHurtDisableTime);
        }
        else if (playerHitForce > 0f && player.rb != null && !player.rb.isKinematic)
            player.rb.AddForce(away * playerHitForce, ForceMode.Impulse);
        return true;
    }
}
