// Stand-in for the game's enemy parts: body (EnemyRigidbody), health, vision, nav agent, jump, grounded, floater.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

// The enemy's physical body. It follows followTarget (a child of the controller), fires onTouchPlayer
// when a player comes within reach and onGrabbed when a player grabs it.
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public UnityEvent onGrabbed = new UnityEvent();
    public PlayerAvatar onGrabbedPlayerAvatar;
    public UnityEvent onTouchPlayer = new UnityEvent();
    public PlayerAvatar onTouchPlayerAvatar;
    public UnityEvent onTouchPlayerGrabbedObject = new UnityEvent();
    public bool grabbed;
    public float notMovingTimer;
    public bool gravity = true;
    public float customGravity;
    public float followSpeed = 8f;
    public float touchReach = 0.3f;
    public float warpDistance = 4f;

    private float _followDisableTimer, _followOverrideTimer, _followOverrideSpeed, _rotationOverrideTimer, _rotationOverrideSpeed;
    private float _warpDisableTimer, _stuckTimer;

    private void Awake()
    {
        // Each body has its own events (a clone must not share its prefab's listeners).
        onGrabbed = new UnityEvent();
        onTouchPlayer = new UnityEvent();
        onTouchPlayerGrabbedObject = new UnityEvent();
        FindParts();
    }

    private void Start() => FindParts();

    private void FindParts()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject != null) physGrabObject.isEnemy = true;
        if (enemy == null)
        {
            var parent = GetComponentInParent<EnemyParent>();
            enemy = parent != null ? parent.GetComponentInChildren<Enemy>(true) : GetComponentInParent<Enemy>();
        }
        if (followTarget == null && enemy != null)
        {
            // It starts where the body sits, so the body rests there (a flying body at its height).
            var target = new GameObject("Follow Target");
            target.transform.SetParent(enemy.transform, false);
            target.transform.position = transform.position;
            followTarget = target.transform;
        }
    }

    private void FixedUpdate()
    {
        if (rb == null) return;
        float dt = Time.fixedDeltaTime;
        _followDisableTimer -= dt; _followOverrideTimer -= dt; _rotationOverrideTimer -= dt; _warpDisableTimer -= dt;
        rb.useGravity = gravity;
        if (gravity && customGravity > 0f && !rb.isKinematic) rb.AddForce(Vector3.down * customGravity, ForceMode.Force);
        bool frozen = enemy != null && enemy.FreezeTimer > 0f;
        if (followTarget != null && !grabbed && !frozen && _followDisableTimer <= 0f && !rb.isKinematic)
        {
            // Without gravity (a flying body) it follows the target's height too.
            Vector3 to = followTarget.position - transform.position;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude > warpDistance && _warpDisableTimer <= 0f) Teleport();
            else
            {
                float speed = _followOverrideTimer > 0f ? _followOverrideSpeed : followSpeed;
                Vector3 v = Vector3.ClampMagnitude((gravity ? flat : to) * 10f, speed);
                rb.linearVelocity = new Vector3(v.x, gravity ? rb.linearVelocity.y : v.y, v.z);
            }
            float turn = _rotationOverrideTimer > 0f ? _rotationOverrideSpeed : 10f;
            transform.rotation = Quaternion.Slerp(transform.rotation, followTarget.rotation, Mathf.Clamp01(turn * dt));
        }
        if (rb.linearVelocity.magnitude < 0.1f) notMovingTimer += dt;
        else notMovingTimer = 0f;
        // Stuck: the controller is away but the body does not move.
        bool wantsToMove = followTarget != null && (followTarget.position - transform.position).magnitude > 1f;
        _stuckTimer = wantsToMove && notMovingTimer > 0f ? _stuckTimer + dt : 0f;
        if (_stuckTimer > 5f && enemy != null)
        {
            _stuckTimer = 0f;
            enemy.StuckCount++;
        }
    }

    private void Update()
    {
        if (GameDirector.instance == null) return;
        Bounds body = BodyBounds();
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || player.isDisabled) continue;
            Vector3 feet = player.transform.position;
            Vector3 flat = new Vector3(body.center.x - feet.x, 0f, body.center.z - feet.z);
            float reach = Mathf.Max(body.extents.x, body.extents.z) + PlayerAvatar.Radius + touchReach;
            bool level = feet.y <= body.max.y + touchReach && feet.y + PlayerAvatar.Height >= body.min.y - touchReach;
            if (!level || flat.magnitude > reach) continue;
            onTouchPlayerAvatar = player;
            onTouchPlayer.Invoke();
        }
    }

    internal Bounds BodyBounds()
    {
        bool found = false;
        Bounds bounds = new Bounds(transform.position, Vector3.one * 0.5f);
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger || !c.enabled) continue;
            if (!found) { bounds = c.bounds; found = true; }
            else bounds.Encapsulate(c.bounds);
        }
        return bounds;
    }

    // Called by PhysGrabObject when a player starts grabbing the body.
    internal void GrabbedBy(PlayerAvatar player)
    {
        grabbed = true;
        onGrabbedPlayerAvatar = player;
        GameLog.Write($"Player '{(player != null ? player.playerName : "?")}' grabbed enemy '{(enemy != null ? enemy.DisplayName : name)}'");
        onGrabbed.Invoke();
    }

    public void GrabRelease(bool _effects = true, float _disableTimer = 0.5f)
    {
        if (physGrabObject != null)
            foreach (var grabber in new List<PhysGrabber>(physGrabObject.playerGrabbing))
                if (grabber != null) grabber.ReleaseObject(physGrabObject.photonView != null ? physGrabObject.photonView.ViewID : -1, _disableTimer);
        grabbed = false;
    }

    public void DisableFollowPosition(float time, float resetSpeed) => _followDisableTimer = time;

    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        _followOverrideTimer = time;
        _followOverrideSpeed = speed;
    }

    public void OverrideFollowRotation(float time, float speed)
    {
        _rotationOverrideTimer = time;
        _rotationOverrideSpeed = speed;
    }

    public void WarpDisable(float time) => _warpDisableTimer = time;

    public void StuckReset()
    {
        notMovingTimer = 0f;
        _stuckTimer = 0f;
        if (enemy != null) enemy.StuckCount = 0;
    }

    // Puts the body at its follow target.
    public void Teleport()
    {
        if (followTarget == null) return;
        transform.position = followTarget.position;
        if (rb != null && !rb.isKinematic) rb.linearVelocity = Vector3.zero;
    }
}

// Health: Hurt lowers it and fires onHurt on a hit it survives; at zero onDeath fires instead and the enemy despawns.
public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public int impactLightDamage;
    public int impactMediumDamage;
    public int impactHeavyDamage;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public Transform meshParent;
    public Vector3 hurtDirection;
    public bool dead;
    private Enemy _enemy;

    private void Awake()
    {
        onHurt = new UnityEvent();
        onDeath = new UnityEvent();
    }

    private Enemy Owner => _enemy != null ? _enemy : (_enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        hurtDirection = _hurtDirection;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        GameLog.Write($"Enemy '{(Owner != null ? Owner.DisplayName : name)}' took {_damage} damage (health {healthCurrent}/{health})");
        if (healthCurrent <= 0) Death();
        else onHurt.Invoke();
    }

    private void Death()
    {
        dead = true;
        GameLog.Write($"Enemy '{(Owner != null ? Owner.DisplayName : name)}' died");
        onDeath.Invoke();
        if (Owner != null && Owner.EnemyParent != null) Owner.EnemyParent.Despawn();
    }

    internal void Revive()
    {
        dead = false;
        healthCurrent = health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightImpact() => Impact(impactLightDamage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MediumImpact() => Impact(impactMediumDamage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HeavyImpact() => Impact(impactHeavyDamage);

    // The body's travel direction is the hurt direction of an impact.
    private void Impact(int damage)
    {
        if (damage <= 0) return;
        var body = Owner != null ? Owner.Rigidbody : null;
        Vector3 direction = body != null && body.rb != null ? body.rb.linearVelocity.normalized : Vector3.zero;
        Hurt(damage, direction);
    }
}

// Each frame: every player in range, in front and in sight counts as seen; after VisionsToTrigger
// frames in a row onVisionTriggered fires with onVisionTriggeredPlayer.
public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public Transform VisionTransform;
    public float VisionDistance = 12f;
    public float VisionDistanceClose = 3.5f;
    public float VisionDistanceCloseCrouch = 2f;
    public float VisionDotStanding = 0.4f;
    public float VisionDotCrouch = 0.6f;
    public float VisionDotCrawl = 0.8f;
    public int VisionsToTrigger = 4;
    public int VisionsToTriggerCrouch = 10;
    public int VisionsToTriggerCrawl = 20;
    public float DisableTimer;
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;
    private readonly Dictionary<PlayerAvatar, int> _seen = new Dictionary<PlayerAvatar, int>();

    private void Awake() => onVisionTriggered = new UnityEvent();

    private void Update()
    {
        if (Enemy == null) Enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        if (DisableTimer > 0f) { DisableTimer -= Time.deltaTime; return; }
        if (GameDirector.instance == null || (Enemy != null && Enemy.CurrentState == EnemyState.Despawn)) return;
        Transform eye = VisionTransform != null ? VisionTransform : transform;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null) continue;
            if (player.isDisabled || !Sees(eye, player)) { _seen.Remove(player); continue; }
            _seen.TryGetValue(player, out int frames);
            _seen[player] = ++frames;
            int needed = player.isCrawling ? VisionsToTriggerCrawl : player.isCrouching ? VisionsToTriggerCrouch : VisionsToTrigger;
            if (frames < Mathf.Max(1, needed)) continue;
            onVisionTriggeredPlayer = player;
            onVisionTriggered.Invoke();
        }
    }

    private bool Sees(Transform eye, PlayerAvatar player)
    {
        Vector3 target = player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null
            ? player.PlayerVisionTarget.VisionTransform.position
            : player.transform.position + Vector3.up * 1.5f;
        Vector3 to = target - eye.position;
        float distance = to.magnitude;
        if (distance > VisionDistance) return false;
        float close = player.isCrouching || player.isCrawling ? VisionDistanceCloseCrouch : VisionDistanceClose;
        float dot = player.isCrawling ? VisionDotCrawl : player.isCrouching ? VisionDotCrouch : VisionDotStanding;
        Vector3 forward = eye.forward;
        if (distance > close && distance > 0.01f && Vector3.Dot(forward, to / distance) < dot) return false;
        // In sight: nothing but the enemy itself or the player lies between.
        Transform enemyRoot = Enemy != null && Enemy.EnemyParent != null ? Enemy.EnemyParent.transform : transform.root;
        foreach (var hit in Physics.RaycastAll(eye.position, to, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(enemyRoot) || hit.collider.transform.IsChildOf(player.transform)) continue;
            return false;
        }
        return true;
    }
}

// The game's wrapper around the nav agent that moves the enemy's controller.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    private float _defaultSpeed = -1f, _defaultAcceleration;
    private float _overrideTimer, _disableTimer, _stopTimer;

    private void Awake() => FindAgent();

    private void FindAgent()
    {
        if (Agent == null) Agent = GetComponent<NavMeshAgent>() ?? gameObject.AddComponent<NavMeshAgent>();
        if (_defaultSpeed < 0f) { _defaultSpeed = Agent.speed; _defaultAcceleration = Agent.acceleration; }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (_overrideTimer > 0f && (_overrideTimer -= dt) <= 0f) { Agent.speed = _defaultSpeed; Agent.acceleration = _defaultAcceleration; }
        if (_disableTimer > 0f && (_disableTimer -= dt) <= 0f) Enable();
        if (_stopTimer > 0f && (_stopTimer -= dt) <= 0f && Agent.enabled) Agent.isStopped = false;
    }

    public void SetDestination(Vector3 destination)
    {
        FindAgent();
        if (Agent.enabled && Agent.isOnNavMesh) Agent.SetDestination(destination);
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        FindAgent();
        Agent.speed = speed;
        Agent.acceleration = acceleration;
        _overrideTimer = time;
    }

    public void Disable(float time)
    {
        FindAgent();
        Agent.enabled = false;
        _disableTimer = time;
    }

    public void Enable()
    {
        FindAgent();
        _disableTimer = 0f;
        Agent.enabled = true;
    }

    public void Stop(float time)
    {
        FindAgent();
        if (Agent.enabled) Agent.isStopped = true;
        _stopTimer = time;
    }

    public void Warp(Vector3 position, bool _keepDestination = false)
    {
        FindAgent();
        if (Agent.enabled) Agent.Warp(position);
        else transform.position = position;
    }

    public void AgentMove(Vector3 position) => Warp(position);

    public NavMeshPath CalculatePath(Vector3 target)
    {
        var path = new NavMeshPath();
        NavMesh.CalculatePath(transform.position, target, NavMesh.AllAreas, path);
        return path;
    }
}

public class EnemyJump : MonoBehaviour
{
    public bool jumping;
    public float stuckDisableTimer;

    private void Update() { if (stuckDisableTimer > 0f) stuckDisableTimer -= Time.deltaTime; }

    public void StuckDisable(float time) => stuckDisableTimer = Mathf.Max(stuckDisableTimer, time);
}

// Grounded: something solid lies just under the enemy's body.
public class EnemyGrounded : MonoBehaviour
{
    public bool grounded;
    private Enemy _enemy;

    private void Update()
    {
        if (_enemy == null) _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
        var body = _enemy != null ? _enemy.Rigidbody : null;
        if (body == null) { grounded = true; return; }
        Bounds b = body.BodyBounds();
        grounded = false;
        foreach (var hit in Physics.RaycastAll(b.center, Vector3.down, b.extents.y + 0.15f, ~0, QueryTriggerInteraction.Ignore))
            if (hit.collider != null && !hit.collider.transform.IsChildOf(body.transform)) { grounded = true; break; }
    }
}

// A game enemy AI that the mod's enemies switch off.
public class EnemyFloater : MonoBehaviour { }
